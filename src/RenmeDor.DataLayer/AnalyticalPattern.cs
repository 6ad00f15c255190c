namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A saved analysis pattern on a cube (table AnalyticalPatterns).
    /// </summary>
    [Table("AnalyticalPatterns")]
    public class AnalyticalPattern : DataObject
    {
        [Column("PatternId", Key = true)] public int PatternId;
        [Column("PatternName")] public string PatternName = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("DataSourceId")] public int DataSourceId;
        [Column("DatabaseName")] public string DatabaseName = string.Empty;
        [Column("CubeName")] public string CubeName = string.Empty;
        [Column("OwnerId")] public int OwnerId;
        [Column("CompanyId")] public int CompanyId;
        [Column("Individual")] public bool Individual;
        [Column("IsMeasure")] public bool IsMeasure;
        [Column("IsPublic")] public bool IsPublic;
        [Column("FolderId")] public int FolderId;
    }
}
