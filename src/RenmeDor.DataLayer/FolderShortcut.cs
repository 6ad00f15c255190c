/*
 * Maps one row of FolderShortcuts: a catalog entry that lives in one folder (ParentId) and opens
 * another (FolderId). ToJson turns it into the flat object the user service sends, built from the
 * fields alone with no database query.
 */
using System;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A shortcut to a folder (table FolderShortcuts).
    /// </summary>
    [Table("FolderShortcuts")]
    public class FolderShortcut : SecurityObject
    {
        [Column("FolderShortcutId", Key = true)] public int Id;
        [Column("FolderShortcutName")] public string Name = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("ParentFolderId")] public int ParentId;
        /// <summary>
        /// The folder the shortcut opens, as opposed to ParentId, the folder that holds it.
        /// </summary>
        [Column("FolderId")] public int FolderId;
        [Column("CreateDate")] public DateTime CreateDate = DateTime.Now;
        [Column("LastModifiedDate")] public DateTime LastModifiedDate = DateTime.Now;
        [Column("OwnerId")] public int OwnerId;
        [Column("ModifiedId")] public int ModifiedId;
        [Column("Inherited")] public bool Inherited = true;

        public override int ObjectId { get { return Id; } set { Id = value; } }

        public override int ParentFolderId { get { return ParentId; } }

        public override bool IsInherited { get { return Inherited; } }

        /// <summary>
        /// The folder shortcut as JSON for the user service, with the folder it opens.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken ToJson()
        {
            // Unlike Folder.ToJson, no child ids are listed, and the fixed Icon value tells the
            // client which kind of catalog entry this is.
            return new Newtonsoft.Json.Linq.JObject
            {
                { "Id", Id },
                { "Name", Name },
                { "Description", Description },
                { "Icon", "FolderShortcut" },
                { "ParentId", ParentId },
                { "FolderId", FolderId }
            };
        }
    }
}
