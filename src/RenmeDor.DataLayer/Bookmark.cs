using System.IO;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A saved state of a report (table Bookmarks).
    /// </summary>
    [Table("Bookmarks")]
    public class Bookmark : DataObject
    {
        [Column("BookmarkId", Key = true)] public int BookmarkId;
        [Column("ReportId", Key = true)] public int ReportId;
        [Column("Definition")] public MemoryStream Definition;

        public DeserializationBinder Binder;
        public DashboardContainer Container;
    }
}
