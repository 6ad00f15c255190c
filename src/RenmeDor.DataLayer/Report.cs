using System;
using System.Collections;
using System.Data.OleDb;
using System.IO;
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
        [Column("Definition")] public MemoryStream Definition;

        public DeserializationBinder Binder;
        public bool NewCreated;
        public DashboardContainer Container;
        public DateTime log_openReport;
        public int log_openTime;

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
        /// The data sources the report's components read.
        /// </summary>
        public ArrayList DataSourceIdList
        {
            get { throw new NotImplementedException(); }
        }

        public void CheckConsistencies()
        {
            throw new NotImplementedException();
        }

        public void UpdateLastAccessDate()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes the report with its dashboard back to the repository.
        /// </summary>
        public void Save()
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
