/*
 * Maps one chart-template folder row and adds a query that lists an owner's folders as id-name
 * pairs sorted by name, read through the inherited DataObject connection.
 */
using System.Collections.Generic;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A folder of a user's chart templates (ParentId -1: a top folder).
    /// </summary>
    [Table("ChartTemplateFolders")]
    public class ChartTemplateFolder : DataObject
    {
        [Column("FolderId", Key = true)] public int FolderId;
        [Column("FolderName")] public string FolderName = string.Empty;
        [Column("ParentId")] public int ParentId = -1;
        [Column("OwnerId")] public int OwnerId;
        [Column("CompanyId")] public int CompanyId;

        /// <summary>
        /// The owner's folders (id, name) by name.
        /// </summary>
        public List<KeyValuePair<int, string>> ListFolders(int ownerId)
        {
            List<KeyValuePair<int, string>> folders = new List<KeyValuePair<int, string>>();
            // The owner id fills the single positional placeholder, and CreateCommand opens the
            // connection if it is not open.
            using (OleDbCommand cmd = CreateCommand("SELECT FolderId, FolderName FROM ChartTemplateFolders WHERE OwnerId = ? ORDER BY FolderName", ownerId))
            using (OleDbDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    folders.Add(new KeyValuePair<int, string>(reader.GetInt32(0), reader.GetString(1)));
                }
            }
            // The list is empty when the owner has no folders; a NULL FolderName makes GetString
            // throw.
            return folders;
        }
    }
}
