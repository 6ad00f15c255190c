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
        public bool Active;
        public bool RuntimeVisible = true;
        public bool SkipFromExportAll;
        /// <summary>The sheet's own export options, or null for the report's.</summary>
        public ExportOptions ExportSettings;
    }
}
