namespace RenmeDor.DataLayer
{
    [Table("AnalyticalPatterns")]
    public class AnalyticalPattern : DataObject
    {
        [Column("PatternId", Key = true)] public int Id;
    }
}
