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
        public LevelTypes LevelType;

        /// <summary>
        /// The type of a level (OLE DB for OLAP MDLEVEL_TYPE_*; MonthOfYear: the month attribute
        /// of a year, which no schema rowset gives).
        /// </summary>
        public enum LevelTypes
        {
            Regular = 0x0,
            All = 0x1,
            TimeYear = 0x14,
            TimeHalfYear = 0x24,
            TimeQuarter = 0x44,
            TimeMonth = 0x84,
            TimeWeek = 0x104,
            TimeDay = 0x204,
            MonthOfYear = 0x1084
        }
    }
}
