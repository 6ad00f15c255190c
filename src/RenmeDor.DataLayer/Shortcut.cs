/*
 * Maps a row of Shortcuts to a SecurityObject, so shortcuts get policies, copying and
 * duplicate-name checks from the base class. ObjectId stands for Id, and permissions are keyed by
 * the type name "Shortcut". CopyTo, PreventDuplicateName and Update use the indexer names Name,
 * ParentId, OwnerId, CreateDate and LastModifiedDate, which match these fields.
 */
using System;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A shortcut to a report (table Shortcuts).
    /// </summary>
    [Table("Shortcuts")]
    public class Shortcut : SecurityObject
    {
        [Column("ShortcutId", Key = true)] public int Id;
        [Column("ShortcutName")] public string Name = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("FolderId")] public int ParentId;
        [Column("ReportId")] public int ReportId;
        [Column("CreateDate")] public DateTime CreateDate = DateTime.Now;
        [Column("LastModifiedDate")] public DateTime LastModifiedDate = DateTime.Now;
        /// <summary>
        /// The base OwnerId property reads this field by reflection, using the name "OwnerId".
        /// </summary>
        [Column("OwnerId")] public int OwnerId;
        [Column("ModifiedId")] public int ModifiedId;
        [Column("Inherited")] public bool Inherited = true;

        /// <summary>
        /// CopyTo sets ObjectId to the new id, which therefore becomes this shortcut's Id.
        /// </summary>
        public override int ObjectId { get { return Id; } set { Id = value; } }

        public override int ParentFolderId { get { return ParentId; } }

        public override bool IsInherited { get { return Inherited; } }

        /// <summary>
        /// The shortcut as JSON for the user service, with the report it opens.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken ToJson()
        {
            // Icon is always "Shortcut". FolderId carries ParentId.
            return new Newtonsoft.Json.Linq.JObject
            {
                { "Id", Id },
                { "Name", Name },
                { "Description", Description },
                { "Icon", "Shortcut" },
                { "FolderId", ParentId },
                { "ReportId", ReportId }
            };
        }
    }
}
