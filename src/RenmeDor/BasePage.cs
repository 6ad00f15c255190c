using System;
using System.Data.OleDb;

namespace RenmeDor
{
    /// <summary>
    /// The base of the application's pages.
    /// </summary>
    public class BasePage : System.Web.UI.Page
    {
        public GlobalCache GOC
        {
            get { return GlobalCache.Current; }
        }

        /// <summary>
        /// A new, closed repository connection.
        /// </summary>
        public OleDbConnection AllocConnection()
        {
            return GOC.GetConnection();
        }

        /// <summary>
        /// A new positive id for a catalog row.
        /// </summary>
        public static int AllocUniqueId()
        {
            return Guid.NewGuid().GetHashCode() & int.MaxValue;
        }

        /// <summary>
        /// The signed-in user's session.
        /// </summary>
        public UserSession CurrentSession
        {
            get { return UserSession.Current; }
        }

        /// <summary>
        /// The language code of the session (Session["CurrentLanguage"]).
        /// </summary>
        public string CurrentLanguage
        {
            get { return Session["CurrentLanguage"] as string; }
        }
    }
}
