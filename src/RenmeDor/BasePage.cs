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
        /// The page that opened this one (query value frompage).
        /// </summary>
        public string FromPage
        {
            get { return Request.QueryString["frompage"]; }
        }

        /// <summary>
        /// What the page is asked to do (query value action).
        /// </summary>
        public string Action
        {
            get { return Request.QueryString["action"]; }
        }
    }
}
