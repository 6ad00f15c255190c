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
        public MdxDimentionType DimensionType;
        public Hierarchy Hierarchy;
        public List<Level> Levels = new List<Level>();
    }
}
