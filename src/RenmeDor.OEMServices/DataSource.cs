/*
 * A catalog item that also holds the source kind, server name and initial catalog. The
 * constructors without an item type set ItemType to DataSource themselves. The two forms that take
 * an itemType argument pass it on to CatalogItem unchanged.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A data source of the catalog.
    /// </summary>
    public class DataSource : CatalogItem
    {
        /// <summary>
        /// Without this, ItemType would keep its default of Folder, the enum's first member.
        /// </summary>
        public DataSource()
        {
            ItemType = CatalogItemType.DataSource;
        }

        public DataSource(bool success)
            : base(success)
        {
            ItemType = CatalogItemType.DataSource;
        }

        public DataSource(Exception e)
            : base(e)
        {
            ItemType = CatalogItemType.DataSource;
        }

        /// <summary>
        /// Catalog-item form, used by MetaHelper.LoadCatalogItem through Activator.CreateInstance.
        /// </summary>
        public DataSource(int id, string name, string description, CatalogItemType itemType, int parentId, string path,
            DateTime creationDate, DateTime modifiedDate, int createdBy, int modifiedBy)
            : base(id, name, description, itemType, parentId, path, creationDate, modifiedDate, createdBy, modifiedBy)
        {
        }

        /// <summary>
        /// Uses the itemType argument as given, so the caller must pass DataSource for the item to
        /// report its own kind.
        /// </summary>
        public DataSource(int id, string name, string description, CatalogItemType itemType, int parentId, string path,
            DataSourceType sourceType, string serverName, string initialCatalog,
            DateTime creationDate, DateTime modifiedDate, int createdBy, int modifiedBy)
            : base(id, name, description, itemType, parentId, path, creationDate, modifiedDate, createdBy, modifiedBy)
        {
            SourceType = sourceType;
            ServerName = serverName;
            InitialCatalog = initialCatalog;
        }

        public DataSourceType SourceType { get; set; }

        public string ServerName { get; set; }

        public string InitialCatalog { get; set; }
    }
}
