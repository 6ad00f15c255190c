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
            throw new NotImplementedException();
        }

        /// <summary>
        /// The owner's favourites: OwnerId, ReportId, ReportName.
        /// </summary>
        public OleDbDataReader ListUserFavorites(int ownerId)
        {
            throw new NotImplementedException();
        }
    }
}
