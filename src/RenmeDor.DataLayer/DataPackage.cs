namespace RenmeDor.DataLayer
{
    [Table("DataPackages")]
    public class DataPackage : DataObject
    {
        [Column("PackageId", Key = true)] public int Id;
    }
}
