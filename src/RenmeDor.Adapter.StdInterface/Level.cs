using System;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A level of a schema hierarchy; Name is its unique name.
    /// </summary>
    [Serializable]
    public class Level
    {
        public string Name = string.Empty;
        public string Caption = string.Empty;
        public MdxLevelType LevelType;
    }
}
