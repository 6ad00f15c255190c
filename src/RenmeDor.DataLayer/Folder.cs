using System;
using System.Collections;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A catalog folder (table Folders).
    /// </summary>
    [Table("Folders")]
    public class Folder : SecurityObject
    {
        public const int RootId = 1;
        public const int PublicRootId = 2;
        public const int PersonalRootId = 3;
        public const int RecycleBinId = 4;
        public const int PublicDataSrcRootId = 5;

        [Column("FolderId", Key = true)] public int Id;
        [Column("FolderName")] public string Name = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("ParentFolderId")] public int ParentId;
        [Column("CreateDate")] public DateTime CreateDate = DateTime.Now;
        [Column("LastModifiedDate")] public DateTime LastModifiedDate = DateTime.Now;
        [Column("OwnerId")] public int OwnerId;
        [Column("ModifiedId")] public int ModifiedId;
        [Column("CompanyId")] public int CompanyId;
        [Column("Inherited")] public bool Inherited = true;

        public override int ObjectId { get { return Id; } set { Id = value; } }

        public override int ParentFolderId { get { return ParentId; } }

        public override bool IsInherited { get { return Inherited; } }

        /// <summary>
        /// The built-in folders that can't be renamed, moved or deleted.
        /// </summary>
        public static bool IsKeyFolder(int id)
        {
            return id >= RootId && id <= PublicDataSrcRootId;
        }

        /// <summary>
        /// The names of the built-in folders stay as stored.
        /// </summary>
        public static string LocalizeFolderName(int id, string name)
        {
            return name;
        }

        /// <summary>
        /// The id of a company's own folder under the public root, or -1.
        /// </summary>
        public static int GetCompanyFolderId(int companyId, OleDbConnection cn)
        {
            Folder f = new Folder();
            f.Connection = cn;
            using (OleDbDataReader r = f.ExecuteReader("FolderId", string.Format("ParentFolderId = {0} AND CompanyId = {1} AND CompanyId <> {2}", PublicRootId, companyId, Company.MasterId)))
            {
                return r.Read() ? r.GetInt32(0) : -1;
            }
        }

        /// <summary>
        /// The folder's path from the root, in that language: "/Public Folders/Sales" (the root's name
        /// leads only with includeRoot).
        /// </summary>
        public string GetFolderPath(string language, bool includeRoot)
        {
            string path = string.Empty;
            Folder f = this;
            while (includeRoot || f.Id != RootId)
            {
                path = "/" + LocalizeFolderName(f.Id, f.Name) + path;
                Folder parent = new Folder();
                parent.Connection = Connection;
                parent.Id = f.ParentId;
                if (!parent.Load())
                {
                    break;
                }
                f = parent;
            }
            return path;
        }

        /// <summary>
        /// Moves the folder into an existing folder that is not the folder itself or below it; the
        /// built-in folders stay where they are.
        /// </summary>
        public void MoveTo(int newParentId)
        {
            if (IsKeyFolder(Id))
            {
                throw new Exception("System folder can not be moved.");
            }
            Folder parent = new Folder();
            parent.Connection = Connection;
            parent.Id = newParentId;
            if (!parent.Load())
            {
                throw new Exception("Specified parent folder does not exist.");
            }
            do
            {
                if (parent.Id == Id)
                {
                    throw new Exception("A folder can not be moved into itself or its subfolders.");
                }
                parent.Id = parent.ParentId;
            }
            while (parent.Load());
            ParentId = newParentId;
            UpdatePartial("ParentId");
        }

        /// <summary>
        /// Deletes the folder with everything in it.
        /// </summary>
        public void DeleteCascade()
        {
            foreach (Folder folder in GetChildren("folder"))
            {
                folder.DeleteCascade();
            }
            foreach (string kind in new[] { "report", "datasource", "shortcut", "foldershortcut" })
            {
                foreach (DataObject child in GetChildren(kind))
                {
                    child.Delete();
                }
            }
            Delete();
        }

        /// <summary>
        /// The children of one kind: "folder", "report", "datasource", "shortcut" or "foldershortcut".
        /// </summary>
        public ArrayList GetChildren(string kind)
        {
            DataObject child;
            switch (kind)
            {
                case "folder":
                    child = new Folder();
                    break;
                case "report":
                    child = new Report();
                    break;
                case "datasource":
                    child = new DataSource();
                    break;
                case "shortcut":
                    child = new Shortcut();
                    break;
                default:
                    child = new FolderShortcut();
                    break;
            }
            child.Connection = Connection;
            return child.FindAll(new[] { "ParentId" }, Id);
        }

        /// <summary>
        /// The folder as JSON for the user service, with the ids of its subfolders (Children), reports,
        /// shortcuts and folder shortcuts.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken ToJson()
        {
            Newtonsoft.Json.Linq.JObject json = new Newtonsoft.Json.Linq.JObject
            {
                { "Id", Id },
                { "Name", Name },
                { "Description", Description },
                { "Icon", "Folder" },
                { "ParentId", ParentId },
                { "OwnerId", OwnerId }
            };
            string[] kinds = { "folder", "report", "shortcut", "foldershortcut" };
            string[] names = { "Children", "Reports", "Shortcuts", "FolderShortcuts" };
            for (int i = 0; i < kinds.Length; i++)
            {
                Newtonsoft.Json.Linq.JArray ids = new Newtonsoft.Json.Linq.JArray();
                foreach (SecurityObject child in GetChildren(kinds[i]))
                {
                    ids.Add(child.ObjectId);
                }
                json.Add(names[i], ids);
            }
            return json;
        }
    }
}
