using System;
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
        [Column("BookmarkName")] public string BookmarkName = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("ReportId", Key = true)] public int ReportId;
        [Column("OwnerId")] public int OwnerId;
        [Column("IsPublic")] public bool IsPublic;
        [Column("Definition")] public MemoryStream Definition;

        public DeserializationBinder Binder;
        public DashboardContainer Container;

        /// <summary>
        /// Copies the owner's bookmarks of one report to another report.
        /// </summary>
        public void CopyTo(int srcReportId, int destReportId, int ownerId)
        {
            throw new NotImplementedException();
        }

        public void SaveCompDataSrcs()
        {
            throw new NotImplementedException();
        }

        public void SaveEmptyCompDataSrc()
        {
            throw new NotImplementedException();
        }
    }
}
