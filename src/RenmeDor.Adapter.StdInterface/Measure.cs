using System;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A measure of a cube schema, with its display folder and measure group.
    /// </summary>
    [Serializable]
    public class Measure
    {
        public string Name = string.Empty;
        public string Caption = string.Empty;
        public string Icon = "measure.svg";
        public string DisplayFolder = string.Empty;
        public string GroupName = string.Empty;
    }
}
