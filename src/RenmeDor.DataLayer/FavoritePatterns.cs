using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A user's favourite analysis pattern (table FavoritePatterns).
    /// </summary>
    [Table("FavoritePatterns")]
    public class FavoritePatterns : DataObject
    {
        [Column("UserId", Key = true)] public int UserId;
        [Column("PatternId", Key = true)] public int PatternId;

        public void Save()
        {
            Insert();
        }

        /// <summary>
        /// The user's favourite patterns on a cube, by name.
        /// </summary>
        public OleDbDataReader ListFavoritePatterns(int userId, int dataSourceId, string databaseName, string cubeName)
        {
            return CreateCommand("SELECT p.PatternId, p.PatternName, p.Individual, p.IsMeasure FROM FavoritePatterns f JOIN AnalyticalPatterns p ON p.PatternId = f.PatternId "
                + "WHERE f.UserId = ? AND p.DataSourceId = ? AND p.DatabaseName = ? AND p.CubeName = ? ORDER BY p.PatternName", userId, dataSourceId, databaseName, cubeName).ExecuteReader();
        }
    }
}
