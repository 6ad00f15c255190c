using System;

namespace RenmeDor
{
    public class MemoryProfiler
    {
        public string GetCSV(int count)
        {
            throw new NotImplementedException();
        }
    }
}
