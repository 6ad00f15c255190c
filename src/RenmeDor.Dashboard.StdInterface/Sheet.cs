using System;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A tab of a dashboard.
    /// </summary>
    [Serializable]
    public class Sheet
    {
        public int Id;
        public string Name = string.Empty;
        public int Color = 0xffffff;
    }
}
