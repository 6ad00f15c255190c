using System.Collections.Generic;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A display folder of analytical patterns (table DisplayFolders); ParentId -1 is a top folder.
    /// </summary>
    [Table("DisplayFolders")]
    public class DisplayFolder : DataObject
    {
        [Column("FolderId", Key = true)] public int FolderId;
        [Column("FolderName")] public string FolderName = string.Empty;
        [Column("ParentId")] public int ParentId;
        [Column("OwnerId")] public int OwnerId;
        [Column("CompanyId")] public int CompanyId;

        /// <summary>
        /// The folders of that owner by name: id and name.
        /// </summary>
        public List<KeyValuePair<int, string>> ListFolders(int ownerId)
        {
            List<KeyValuePair<int, string>> folders = new List<KeyValuePair<int, string>>();
            using (OleDbDataReader r = CreateCommand("SELECT FolderId, FolderName FROM DisplayFolders WHERE OwnerId = ? ORDER BY FolderName", ownerId).ExecuteReader())
            {
                while (r.Read())
                {
                    folders.Add(new KeyValuePair<int, string>(r.GetInt32(0), r.GetString(1)));
                }
            }
            return folders;
        }
    }
}
