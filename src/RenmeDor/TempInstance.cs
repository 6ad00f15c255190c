using System;

namespace RenmeDor
{
    /// <summary>
    /// A report opened for an OEM caller, kept in GlobalCache.TempInstances under its id.
    /// </summary>
    public class TempInstance
    {
        public string Id = Guid.NewGuid().ToString();
        public DataLayer.Report Report;
    }
}
