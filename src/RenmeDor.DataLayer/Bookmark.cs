/*
 * Maps one bookmark row, keyed by BookmarkId and ReportId, and keeps its dashboard in two forms:
 * the stored Definition bytes, and a live DashboardContainer read from them on first access.
 * Insert and Update first serialize a live container back into Definition. They then write the row
 * through DataObject and record the container's component data sources in ReportCDSInfo under the
 * same two keys. Delete removes both. Save chooses between Insert and Update by counting rows that
 * have the two key values.
 */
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
        [Column("LastExecute")] public DateTime LastExecute = DateTime.Now;

        /// <summary>
        /// Handed to DashboardContainer.Deserialize, so it has to be set before Container is first
        /// read from a loaded Definition.
        /// </summary>
        public DeserializationBinder Binder;
        private MemoryStream definition;
        private DashboardContainer container;

        /// <summary>
        /// The stored dashboard; setting it drops the live container, which is read from it again.
        /// </summary>
        [Column("Definition")]
        public MemoryStream Definition
        {
            get { return definition; }
            // Dropping the container makes the next Container read deserialize the new bytes
            // instead of returning a dashboard built from the old ones.
            set { definition = value; container = null; }
        }

        public DashboardContainer Container
        {
            get
            {
                // A null or empty Definition leaves the container null, and SaveCompDataSrcs then
                // records an empty list of data sources.
                if (container == null && definition != null && definition.Length > 0)
                {
                    container = DashboardContainer.Deserialize(definition, Binder);
                }
                return container;
            }
            set { container = value; }
        }

        /// <summary>
        /// Copies the owner's bookmarks of one report to another report.
        /// </summary>
        public void CopyTo(int srcReportId, int destReportId, int ownerId)
        {
            foreach (Bookmark b in FindAll(new[] { "ReportId", "OwnerId" }, srcReportId, ownerId))
            {
                // Each copy keeps its BookmarkId and takes the destination ReportId. Its
                // Definition bytes are inserted unchanged, because the copy's container was never
                // read, so StoreContainer does nothing.
                b.ReportId = destReportId;
                b.Insert();
            }
        }

        public override void Insert()
        {
            // Serializing first puts any edit made through Container into the Definition column
            // that base.Insert writes.
            StoreContainer();
            base.Insert();
            // Runs only after the row itself has been written.
            SaveCompDataSrcsOrEmpty();
        }

        public override void Update()
        {
            StoreContainer();
            base.Update();
            SaveCompDataSrcsOrEmpty();
        }

        public override void Delete()
        {
            base.Delete();
            ReportCDSInfo.Delete(Connection, ReportId, BookmarkId);
        }

        private void StoreContainer()
        {
            if (container != null)
            {
                definition = container.Serialize();
            }
        }

        private void SaveCompDataSrcsOrEmpty()
        {
            try
            {
                SaveCompDataSrcs();
            }
            catch
            {
                // On any exception, the bookmark still gets a ReportCDSInfo record holding the
                // single ComponentDataSource.Empty entry.
                SaveEmptyCompDataSrc();
            }
        }

        /// <summary>
        /// Records the cubes of the bookmark's components in ReportCDSInfos.
        /// </summary>
        public void SaveCompDataSrcs()
        {
            ReportCDSInfo.Save(Connection, ReportId, BookmarkId, Container == null ? new ComponentDataSource[0] : Container.CompDataSrcsInContainer);
        }

        public void SaveEmptyCompDataSrc()
        {
            ReportCDSInfo.Save(Connection, ReportId, BookmarkId, new[] { ComponentDataSource.Empty });
        }

        /// <summary>
        /// Writes the bookmark with its dashboard (a new one is inserted).
        /// </summary>
        public void Save()
        {
            // For BookmarkId 7 in report 3, the filter reads "BookmarkId = 7 AND ReportId = 3".
            if (GetRecordCount(string.Format("BookmarkId = {0} AND ReportId = {1}", BookmarkId, ReportId)) == 0)
            {
                Insert();
            }
            else
            {
                Update();
            }
        }
    }
}
