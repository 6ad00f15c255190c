namespace RenmeDor.DataLayer
{
    [Table("DisplayFolders")]
    public class DisplayFolder : DataObject
    {
        [Column("FolderId", Key = true)] public int Id;
    }
}
