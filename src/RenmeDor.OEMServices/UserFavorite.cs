/*
 * Pairs an owner's user id with a favourite report's id and name; the bool and Exception
 * constructors carry only BaseState's success flag or error.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A report in a user's favourites.
    /// </summary>
    public class UserFavorite : BaseState
    {
        public UserFavorite()
        {
        }

        public UserFavorite(bool success)
            : base(success)
        {
        }

        public UserFavorite(Exception e)
            : base(e)
        {
        }

        public int OwnerId { get; set; }

        public int ReportId { get; set; }

        public string ReportName { get; set; }
    }
}
