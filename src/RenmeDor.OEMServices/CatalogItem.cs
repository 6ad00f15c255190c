/*
 * Base of the catalog items the OEM services return: folders, reports, shortcuts and data sources.
 * The XmlInclude attributes let the XML serializer emit the listed subclasses where a CatalogItem
 * is declared. Constructors range from an empty successful item to a failed one built from an
 * exception, and to full forms that also carry the company.
 */
using System;
using System.Xml.Serialization;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A folder, report, shortcut or data source of the catalog.
    /// </summary>
    [XmlInclude(typeof(Shortcut))]
    [XmlInclude(typeof(FolderShortcut))]
    [XmlInclude(typeof(DataSource))]
    public class CatalogItem : BaseState
    {
        public CatalogItem()
        {
        }

        /// <summary>
        /// Sets only the success flag; a false value gives a failed item with no message.
        /// </summary>
        public CatalogItem(bool success)
            : base(success)
        {
        }

        public CatalogItem(Exception e)
            : base(e)
        {
        }

        /// <summary>
        /// Short form holding only the id and name. ItemType stays at its default, Folder, the
        /// enum's first member.
        /// </summary>
        public CatalogItem(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public CatalogItem(int id, string name, string description, CatalogItemType itemType, int parentId, string path,
            DateTime creationDate, DateTime modifiedDate, int createdBy, int modifiedBy)
        {
            Id = id;
            Name = name;
            Description = description;
            ItemType = itemType;
            ParentId = parentId;
            Path = path;
            CreationDate = creationDate;
            ModifiedDate = modifiedDate;
            CreatedBy = createdBy;
            ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// Runs the ten-argument constructor first, then adds the company id.
        /// </summary>
        public CatalogItem(int id, string name, string description, CatalogItemType itemType, int parentId, string path,
            DateTime creationDate, DateTime modifiedDate, int createdBy, int modifiedBy, int companyId)
            : this(id, name, description, itemType, parentId, path, creationDate, modifiedDate, createdBy, modifiedBy)
        {
            CompanyId = companyId;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public CatalogItemType ItemType { get; set; }

        public int ParentId { get; set; }

        public string Path { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Owner's user id; 0 or -1 means not given.
        /// </summary>
        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        public int CompanyId { get; set; }
    }
}
