/*
 * Stores a saved analysis pattern on a cube as a row of AnalyticalPatterns, with the pattern
 * object kept binary-serialized in the Definition stream. Pattern serializes on set and
 * deserializes on get, using Binder when one is set. QueryPattern lists a cube's patterns, either
 * shared within a company or personal to one user, each with its display folder's name.
 */
using System.Data.OleDb;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A saved analysis pattern on a cube (table AnalyticalPatterns).
    /// </summary>
    [Table("AnalyticalPatterns")]
    public class AnalyticalPattern : DataObject
    {
        [Column("PatternId", Key = true)] public int PatternId;
        [Column("PatternName")] public string PatternName = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("DataSourceId")] public int DataSourceId;
        [Column("DatabaseName")] public string DatabaseName = string.Empty;
        [Column("CubeName")] public string CubeName = string.Empty;
        [Column("OwnerId")] public int OwnerId;
        [Column("CompanyId")] public int CompanyId;
        [Column("Individual")] public bool Individual;
        [Column("IsMeasure")] public bool IsMeasure;
        [Column("IsPublic")] public bool IsPublic;
        [Column("FolderId")] public int FolderId;
        [Column("Definition")] public MemoryStream Definition;

        public DeserializationBinder Binder;

        /// <summary>
        /// The saved pattern (an Adapter.StdInterface.Pattern), read from and written to Definition.
        /// </summary>
        public object Pattern
        {
            get
            {
                // A missing or zero-length Definition reads as null rather than failing in
                // Deserialize, so a row with no saved pattern yields no pattern.
                if (Definition == null || Definition.Length == 0)
                {
                    return null;
                }
                BinaryFormatter formatter = new BinaryFormatter();
                if (Binder != null)
                {
                    formatter.Binder = Binder;
                }
                // Rewinds first, because the setter leaves the stream's position at its end after
                // serializing, and a read from there would fail.
                Definition.Position = 0;
                return formatter.Deserialize(Definition);
            }
            set
            {
                // Each set replaces Definition with a fresh stream, so a later get reads the new
                // value.
                Definition = new MemoryStream();
                new BinaryFormatter().Serialize(Definition, value);
            }
        }

        /// <summary>
        /// The patterns on a cube, with the name of their display folder ("" when in none): the
        /// company's shared ones, or the user's own personal ones; folderId -1 means any folder.
        /// </summary>
        public OleDbDataReader QueryPattern(int userId, int companyId, int dataSourceId, string databaseName, string cubeName, int folderId, bool shared)
        {
            // folderId fills two markers: with -1 the "? = -1" test matches every folder, and
            // otherwise only patterns whose FolderId equals it match.
            string sql = "SELECT p.PatternId, p.PatternName, p.OwnerId, p.Individual, p.IsMeasure, p.FolderId, COALESCE(f.FolderName, '') AS FolderName "
                + "FROM AnalyticalPatterns p LEFT JOIN DisplayFolders f ON f.FolderId = p.FolderId "
                + "WHERE p.DataSourceId = ? AND p.DatabaseName = ? AND p.CubeName = ? AND (? = -1 OR p.FolderId = ?) AND "
                + (shared ? "p.IsPublic = 'Y' AND p.CompanyId = ?" : "p.IsPublic = 'N' AND p.OwnerId = ?") + " ORDER BY p.PatternName";
            // Values bind in the order of the ? markers; the last is companyId for shared patterns
            // and userId for personal ones.
            return CreateCommand(sql, dataSourceId, databaseName, cubeName, folderId, folderId, shared ? companyId : userId).ExecuteReader();
        }
    }
}
