using System;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A key performance indicator of a cube schema.
    /// </summary>
    [Serializable]
    public class KPI
    {
        public string Name = string.Empty;
        public string Caption = string.Empty;
    }
}
