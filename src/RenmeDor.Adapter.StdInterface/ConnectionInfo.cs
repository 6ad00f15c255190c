using System;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// Where and as whom a schema reader connects: server, catalog and credentials of a data source.
    /// </summary>
    [Serializable]
    public class ConnectionInfo
    {
        public string Server = string.Empty;
        public string InitialCatalog = string.Empty;
        public string UserId = string.Empty;
        public string Password = string.Empty;
        public string Token = string.Empty;
        public bool CustomAssertion;

        /// <summary>
        /// Skip the server's management (DSO) queries, reading schema rowsets only.
        /// </summary>
        public bool IgnoreDSOQuery;

        /// <summary>
        /// Include calculated members in member lists.
        /// </summary>
        public bool AddCalculatedMembers = true;

        /// <summary>
        /// The ADOMD connection string: Data Source, Catalog and the credentials given.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                string s = "Data Source=" + Server;
                if (!string.IsNullOrEmpty(InitialCatalog))
                {
                    s += ";Catalog=" + InitialCatalog;
                }
                if (!string.IsNullOrEmpty(UserId))
                {
                    s += ";User ID=" + UserId + ";Password=" + Password;
                }
                return s;
            }
        }
    }
}
