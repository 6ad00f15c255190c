using System;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A report in a user's favourites (table UserFavorites).
    /// </summary>
    [Table("UserFavorites")]
    public class UserFavorite : DataObject
    {
        [Column("OwnerId", Key = true)] public int OwnerId;
        [Column("ReportId", Key = true)] public int ReportId;

        public bool IsExists()
        {
            return FindAll(new[] { "OwnerId", "ReportId" }, OwnerId, ReportId).Count > 0;
        }

        /// <summary>
        /// The owner's favourites: OwnerId, ReportId, ReportName, by report name.
        /// </summary>
        public OleDbDataReader ListUserFavorites(int ownerId)
        {
            using (OleDbCommand cmd = CreateCommand("SELECT f.OwnerId, f.ReportId, r.ReportName FROM UserFavorites f JOIN Reports r ON r.ReportId = f.ReportId WHERE f.OwnerId = ? ORDER BY r.ReportName", ownerId))
            {
                return cmd.ExecuteReader();
            }
        }
    }
}
