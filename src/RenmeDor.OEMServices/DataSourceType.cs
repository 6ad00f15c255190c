namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Kind of a data source; MetaHelper maps it to the stored values 0, 1, 3 and 4.
    /// </summary>
    public enum DataSourceType
    {
        sql,
        oracle,
        olap,
        generic
    }
}
