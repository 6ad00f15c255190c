/*
 * Maps one row of the DataSources table onto public fields through Column attributes, and exposes
 * its key, parent folder and inheritance flag to the SecurityObject base through overrides. A new
 * instance starts in the public data-source root folder and inherits its folder's permissions.
 * RetrieveAccessibleItems reads the catalog's data sources for a caller that then filters them.
 */
using System;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A cube data source of the catalog (table DataSources).
    /// </summary>
    [Table("DataSources")]
    public class DataSource : SecurityObject
    {
        [Column("DataSrcId", Key = true)] public int Id;
        [Column("DataSrcName")] public string Name = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("SourceType")] public int SourceType;
        [Column("ServerName")] public string ServerName = string.Empty;
        [Column("InitialCatalog")] public string InitialCatalog = string.Empty;
        [Column("CertType")] public CertificationType CertType;
        [Column("UserId")] public string UserId = string.Empty;
        [Column("Password")] public string Password = string.Empty;
        /// <summary>
        /// Unless set, a new data source is placed under Folder.PublicDataSrcRootId (5).
        /// </summary>
        [Column("FolderId")] public int ParentId = Folder.PublicDataSrcRootId;
        [Column("Inherited")] public bool Inherited = true;
        [Column("CreateDate")] public DateTime CreateDate = DateTime.Now;
        [Column("OwnerId")] public int OwnerId;
        [Column("LastModifiedDate")] public DateTime LastModifiedDate = DateTime.Now;
        [Column("ModifiedId")] public int ModifiedId;
        [Column("CompanyId")] public int CompanyId;
        [Column("RefreshToken")] public string RefreshToken = string.Empty;

        /// <summary>
        /// Policies in ObjectPolicies refer to a data source by this id, which is the DataSrcId
        /// column.
        /// </summary>
        public override int ObjectId { get { return Id; } set { Id = value; } }

        public override int ParentFolderId { get { return ParentId; } }

        public override bool IsInherited { get { return Inherited; } }

        /// <summary>
        /// The data sources of the catalog (DataSrcId, DataSrcName, FolderId, OwnerId) by name; the
        /// caller leaves out those the user may not use.
        /// </summary>
        public OleDbDataReader RetrieveAccessibleItems(int ownerId)
        {
            // The query has no WHERE clause, so every row comes back sorted by DataSrcName; the
            // caller owns the open reader and must dispose it.
            return CreateCommand("SELECT DataSrcId, DataSrcName, FolderId, OwnerId FROM DataSources ORDER BY DataSrcName").ExecuteReader();
        }
    }
}
