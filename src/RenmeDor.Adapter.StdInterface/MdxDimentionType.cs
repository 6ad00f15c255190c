namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The type of a cube dimension (OLE DB for OLAP MD_DIMTYPE_*).
    /// </summary>
    public enum MdxDimentionType
    {
        Unknown = 0,
        Time = 1,
        Measure = 2,
        Other = 3
    }
}
