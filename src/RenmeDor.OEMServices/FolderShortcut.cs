/*
 * A catalog item that points to another folder through FolderId. The constructors without an item
 * type force ItemType to FolderShortcut, while the catalog-item form takes it from its caller.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A catalog shortcut to a folder.
    /// </summary>
    public class FolderShortcut : CatalogItem
    {
        /// <summary>
        /// Without this, ItemType would keep its default of Folder.
        /// </summary>
        public FolderShortcut()
        {
            ItemType = CatalogItemType.FolderShortcut;
        }

        public FolderShortcut(bool success)
            : base(success)
        {
            ItemType = CatalogItemType.FolderShortcut;
        }

        public FolderShortcut(Exception e)
            : base(e)
        {
            ItemType = CatalogItemType.FolderShortcut;
        }

        /// <summary>
        /// Catalog-item form, used by MetaHelper.LoadCatalogItem through Activator.CreateInstance.
        /// </summary>
        public FolderShortcut(int id, string name, string description, CatalogItemType itemType, int parentId, string path,
            DateTime creationDate, DateTime modifiedDate, int createdBy, int modifiedBy)
            : base(id, name, description, itemType, parentId, path, creationDate, modifiedDate, createdBy, modifiedBy)
        {
        }

        /// <summary>
        /// Passes FolderShortcut as the item type itself, unlike the catalog-item form above.
        /// </summary>
        public FolderShortcut(int id, string name, string description, int parentId, string path, int folderId,
            DateTime creationDate, DateTime modifiedDate, int createdBy, int modifiedBy)
            : base(id, name, description, CatalogItemType.FolderShortcut, parentId, path, creationDate, modifiedDate, createdBy, modifiedBy)
        {
            FolderId = folderId;
        }

        /// <summary>
        /// The folder the shortcut points to.
        /// </summary>
        public int FolderId { get; set; }
    }
}
