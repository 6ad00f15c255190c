using System;
using System.Collections;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A report of the catalog (table Reports); Definition holds the serialized dashboard.
    /// </summary>
    [Table("Reports")]
    public class Report : SecurityObject
    {
        [Column("ReportId", Key = true)] public int Id;
        [Column("ReportName")] public string Name = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("FolderId")] public int ParentId;
        [Column("CreateDate")] public DateTime CreateDate = DateTime.Now;
        [Column("LastModifiedDate")] public DateTime LastModifiedDate = DateTime.Now;
        [Column("OwnerId")] public int OwnerId;
        [Column("ModifiedId")] public int ModifiedId;
        [Column("CompanyId")] public int CompanyId;
        [Column("Inherited")] public bool Inherited = true;
        [Column("MobileAccessible")] public bool MobileAccessible;
        [Column("LastAccessDate")] public DateTime LastAccessDate = DateTime.Now;

        public DeserializationBinder Binder;
        public bool NewCreated;
        private MemoryStream definition;
        private DashboardContainer container;
        public DateTime log_openReport;
        public int log_openTime;
        public int LastBookmarkId = -1;

        public override int ObjectId { get { return Id; } set { Id = value; } }

        public override int ParentFolderId { get { return ParentId; } }

        public override bool IsInherited { get { return Inherited; } }

        public static int GetCount(OleDbConnection cn)
        {
            Report r = new Report();
            r.Connection = cn;
            return r.GetRecordCount();
        }

        /// <summary>
        /// The stored dashboard; setting it drops the live container, which is read from it again.
        /// </summary>
        [Column("Definition")]
        public MemoryStream Definition
        {
            get { return definition; }
            set { definition = value; container = null; }
        }

        /// <summary>
        /// The live dashboard, deserialized from the definition on first use.
        /// </summary>
        public DashboardContainer Container
        {
            get
            {
                if (container == null && definition != null && definition.Length > 0)
                {
                    container = DashboardContainer.Deserialize(definition, Binder);
                    container.Report = this;
                }
                return container;
            }
            set { container = value; }
        }

        /// <summary>
        /// The data sources the report's components read.
        /// </summary>
        public ArrayList DataSourceIdList
        {
            get { return new ArrayList(Container.CompDataSrcsInContainer.Select(c => c.DataSourceId).Distinct().ToList()); }
        }

        public void CheckConsistencies()
        {
            Container.Report = this;
        }

        public void UpdateLastAccessDate()
        {
            LastAccessDate = DateTime.Now;
            UpdatePartial("LastAccessDate");
        }

        /// <summary>
        /// Writes the report with its dashboard back to the repository (a new report is inserted).
        /// </summary>
        public void Save()
        {
            if (GetRecordCount("ReportId = " + Id) == 0)
            {
                Insert();
            }
            else
            {
                Update();
            }
            NewCreated = false;
        }

        public override void Insert()
        {
            StoreContainer();
            base.Insert();
            SaveCompDataSrcsOrEmpty();
        }

        public override void Update()
        {
            StoreContainer();
            base.Update();
            SaveCompDataSrcsOrEmpty();
        }

        /// <summary>
        /// Deletes the report with its bookmarks and their cube records.
        /// </summary>
        public override void Delete()
        {
            base.Delete();
            ExecuteNonQuery("DELETE FROM Bookmarks WHERE ReportId = ?", Id);
            ExecuteNonQuery("DELETE FROM ReportCDSInfos WHERE ReportId = ?", Id);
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
                SaveEmptyCompDataSrc();
            }
        }

        /// <summary>
        /// Records the cubes of the report's components in ReportCDSInfos.
        /// </summary>
        public void SaveCompDataSrcs()
        {
            ReportCDSInfo.Save(Connection, Id, -1, Container == null ? new ComponentDataSource[0] : Container.CompDataSrcsInContainer);
        }

        public void SaveEmptyCompDataSrc()
        {
            ReportCDSInfo.Save(Connection, Id, -1, new[] { ComponentDataSource.Empty });
        }

        /// <summary>
        /// The report as JSON for the user service: id, name, description, folder, owner and dates.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken ToJson()
        {
            return new Newtonsoft.Json.Linq.JObject
            {
                { "Id", Id },
                { "Name", Name },
                { "Description", Description },
                { "Icon", "Report" },
                { "FolderId", ParentId },
                { "OwnerId", OwnerId },
                { "MobileAccessible", MobileAccessible },
                { "CreateDate", CreateDate },
                { "LastModifiedDate", LastModifiedDate }
            };
        }
    }
}
