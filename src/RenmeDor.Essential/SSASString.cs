using System;

namespace RenmeDor.Essential
{
    public static class SSASString
    {
        public static string GetSafeName(string name)
        {
            throw new NotImplementedException();
        }
    }
}
