using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using RenmeDor.UniversalData;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// The orders in which package lists are sorted.
    /// </summary>
    public enum PackageSortBy
    {
        Name,
        Owner,
        LastProcessed,
        LastModified,
        Source
    }

    [Table("DataPackages")]
    public class DataPackage : DataObject
    {
        [Column("PackageId", Key = true)] public int Id;
        [Column("PackageName")] public string Name = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("StorageType")] public int StorageType;
        [Column("CreateDate")] public DateTime CreateDate = DateTime.Now;
        [Column("LastModifiedDate")] public DateTime LastModifiedDate = DateTime.Now;
        [Column("OwnerId")] public int OwnerId;
        [Column("ModifiedId")] public int ModifiedId;
        [Column("Version")] public int Version;

        /// <summary>
        /// The registry id of the fact table's adapter; -1 until it is looked up.
        /// </summary>
        [Column("PrimaryAdapter")] public int PrimaryAdapter = -1;

        /// <summary>
        /// "Never processed", as kept in LastProcessed; DateTime.MaxValue is taken for it.
        /// </summary>
        public static readonly DateTime Unprocessed = new DateTime(9999, 12, 31);

        /// <summary>
        /// The definition (a DataPackageDefV2 for version 2), stored serialized.
        /// </summary>
        public object PackageDef;

        /// <summary>
        /// Resolves the definition's types when it is read; set before Load.
        /// </summary>
        public SerializationBinder Binder;

        /// <summary>
        /// The name before an unsaved rename (not stored).
        /// </summary>
        public string OriginalName = string.Empty;

        private DateTime _lastProcessed = Unprocessed;

        [Column("LastProcessedDate")]
        public DateTime LastProcessed
        {
            get { return _lastProcessed; }
            set { _lastProcessed = value == DateTime.MaxValue ? Unprocessed : value; }
        }

        [Column("PackageDef")]
        private MemoryStream Definition
        {
            get
            {
                if (PackageDef == null)
                {
                    return null;
                }
                MemoryStream ms = new MemoryStream();
                new BinaryFormatter().Serialize(ms, PackageDef);
                return ms;
            }
            set
            {
                PackageDef = null;
                if (value != null && value.Length > 0)
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = Binder;
                    PackageDef = formatter.Deserialize(value);
                    Stamp();
                }
            }
        }

        /// <summary>
        /// Gives the definition the package's id and, once processed, takes its processing time.
        /// </summary>
        private void Stamp()
        {
            DataPackageDef def = PackageDef as DataPackageDef;
            if (def != null)
            {
                def.PackageId = Id;
                if (def.Processed && def.LastProcessed > DateTime.MinValue)
                {
                    LastProcessed = def.LastProcessed;
                }
            }
        }

        public override void Insert()
        {
            Stamp();
            base.Insert();
        }

        public override void Update()
        {
            Stamp();
            base.Update();
        }

        /// <summary>
        /// Updates the package when it is stored (as modified now by the current user), else inserts it.
        /// </summary>
        public void Save()
        {
            if (IsExists())
            {
                LastModifiedDate = DateTime.Now;
                UserSession session = System.Web.HttpContext.Current == null ? null : UserSession.Current;
                if (session != null)
                {
                    ModifiedId = session.Profile.Id;
                }
                Update();
            }
            else
            {
                Insert();
            }
        }

        public bool IsExists()
        {
            return Convert.ToInt32(ExecuteScalar("SELECT COUNT(*) FROM DataPackages WHERE PackageId = ?", Id)) > 0;
        }

        /// <summary>
        /// Whether another package has that name.
        /// </summary>
        public bool IsNameExists(string name)
        {
            return Convert.ToInt32(ExecuteScalar("SELECT COUNT(*) FROM DataPackages WHERE PackageName = ? AND PackageId <> ?", name, Id)) > 0;
        }

        /// <summary>
        /// The owner's packages of a version: id, name, description, owner id, owner name, last
        /// processed, last modified, primary adapter (or null).
        /// </summary>
        public DataTable QueryDataPackage(int ownerId, int version, PackageSortBy sortBy, bool ascending)
        {
            DataTable table = new DataTable(TableName);
            using (OleDbCommand cmd = CreateCommand("SELECT p.PackageId, p.PackageName, p.Description, p.OwnerId, COALESCE(o.UserName, '') AS OwnerName, "
                + "p.LastProcessedDate, p.LastModifiedDate, p.PrimaryAdapter FROM DataPackages p LEFT JOIN Profiles o ON o.UserId = p.OwnerId "
                + "WHERE p.OwnerId = ? AND p.Version = ? ORDER BY " + OrderBy(sortBy, ascending), ownerId, version))
            using (OleDbDataReader reader = cmd.ExecuteReader())
            {
                table.Load(reader);
            }
            return table;
        }

        /// <summary>
        /// The owner's packages of a version as the package grid shows them: id, Name, Description,
        /// Owner, Last Processed, Last Modified, Source (registry id, -1 when unknown), Modified By.
        /// </summary>
        public OleDbDataReader GetDataPackageReader(OleDbConnection cn, int ownerId, int version, PackageSortBy sortBy, bool ascending)
        {
            Connection = cn;
            using (OleDbCommand cmd = CreateCommand("SELECT p.PackageId, p.PackageName AS \"Name\", p.Description AS \"Description\", "
                + "COALESCE(o.UserName, '') AS \"Owner\", p.LastProcessedDate AS \"Last Processed\", p.LastModifiedDate AS \"Last Modified\", "
                + "COALESCE(p.PrimaryAdapter, -1) AS \"Source\", m.UserName AS \"Modified By\" FROM DataPackages p "
                + "LEFT JOIN Profiles o ON o.UserId = p.OwnerId LEFT JOIN Profiles m ON m.UserId = p.ModifiedId "
                + "WHERE p.OwnerId = ? AND p.Version = ? ORDER BY " + OrderBy(sortBy, ascending), ownerId, version))
            {
                return cmd.ExecuteReader();
            }
        }

        private static string OrderBy(PackageSortBy sortBy, bool ascending)
        {
            string column;
            switch (sortBy)
            {
                case PackageSortBy.Owner:
                    column = "COALESCE(o.UserName, '')";
                    break;
                case PackageSortBy.LastProcessed:
                    column = "p.LastProcessedDate";
                    break;
                case PackageSortBy.LastModified:
                    column = "p.LastModifiedDate";
                    break;
                case PackageSortBy.Source:
                    column = "COALESCE(p.PrimaryAdapter, -1)";
                    break;
                default:
                    column = "p.PackageName";
                    break;
            }
            string direction = ascending ? " ASC" : " DESC";
            return column + direction + ", p.PackageName" + direction;
        }
    }
}
