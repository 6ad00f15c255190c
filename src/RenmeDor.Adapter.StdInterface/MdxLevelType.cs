namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The type of a level (OLE DB for OLAP MDLEVEL_TYPE_*).
    /// </summary>
    public enum MdxLevelType
    {
        Regular = 0x0,
        All = 0x1,
        TimeYears = 0x14,
        TimeHalfYears = 0x24,
        TimeQuarters = 0x44,
        TimeMonths = 0x84,
        TimeWeeks = 0x104,
        TimeDays = 0x204
    }
}
