using System;
using System.Collections.Generic;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// An attribute or user hierarchy of a cube dimension, named "Dimension.Hierarchy", with its levels.
    /// </summary>
    [Serializable]
    public class Dimension
    {
        public string Name = string.Empty;
        public string Caption = string.Empty;
        public string Icon = string.Empty;
        public string DisplayFolder = string.Empty;
        public bool IsAttribute;
        public DimensionTypes DimensionType;
        public Hierarchy Hierarchy;
        public List<Level> Levels = new List<Level>();

        /// <summary>
        /// The type of a cube dimension (OLE DB for OLAP MD_DIMTYPE_*; Fasttrack: the product's
        /// own quick-analysis dimensions, which no schema rowset gives).
        /// </summary>
        public enum DimensionTypes
        {
            Unknown = 0,
            Time = 1,
            Measure = 2,
            Other = 3,
            Fasttrack = 0x100
        }

        /// <summary>
        /// True when one of its levels is of that type.
        /// </summary>
        public bool ContainsType(Level.LevelTypes levelType)
        {
            return Levels.Exists(l => l.LevelType == levelType);
        }
    }
}
