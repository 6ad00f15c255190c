/*
 * Models a catalog shortcut, a CatalogItem that points at a report through ReportId. All
 * constructors except the catalog-item form set ItemType to Shortcut. That form takes the type
 * from its caller and leaves ReportId at zero, so a shortcut built that way has no target until
 * ReportId is set.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A catalog shortcut to a report.
    /// </summary>
    public class Shortcut : CatalogItem
    {
        public Shortcut()
        {
            ItemType = CatalogItemType.Shortcut;
        }

        public Shortcut(bool success)
            : base(success)
        {
            ItemType = CatalogItemType.Shortcut;
        }

        public Shortcut(Exception e)
            : base(e)
        {
            ItemType = CatalogItemType.Shortcut;
        }

        /// <summary>
        /// Catalog-item form, used by MetaHelper.LoadCatalogItem through Activator.CreateInstance.
        /// </summary>
        public Shortcut(int id, string name, string description, CatalogItemType itemType, int parentId, string path,
            DateTime creationDate, DateTime modifiedDate, int createdBy, int modifiedBy)
            : base(id, name, description, itemType, parentId, path, creationDate, modifiedDate, createdBy, modifiedBy)
        {
        }

        /// <summary>
        /// The only constructor that fills ReportId; the item type is not a parameter here.
        /// </summary>
        public Shortcut(int id, string name, string description, int parentId, string path, int reportId,
            DateTime creationDate, DateTime modifiedDate, int createdBy, int modifiedBy)
            : base(id, name, description, CatalogItemType.Shortcut, parentId, path, creationDate, modifiedDate, createdBy, modifiedBy)
        {
            ReportId = reportId;
        }

        public int ReportId { get; set; }
    }
}
