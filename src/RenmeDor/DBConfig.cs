using System.Data.Common;
using RenmeDor.Security.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The repository database's server and sign-in, as a SQL Server client reaches it: staging
    /// databases of data packages go there by default. The repository is a PostgreSQL database, so
    /// its server is named host\database, the form under which the SqlClient stand-in keeps further
    /// databases as schemas of that database. The password is kept encrypted (CryptoService).
    /// </summary>
    public class DBConfig
    {
        public string ServerName = string.Empty;
        public bool IsSSPI;
        public string UserId = string.Empty;
        public string Password = string.Empty;

        /// <summary>
        /// The settings of a repository connection string (Data Source, Initial Catalog, User ID,
        /// Password, Integrated Security).
        /// </summary>
        public DBConfig(string connectionString)
        {
            DbConnectionStringBuilder b = new DbConnectionStringBuilder();
            b.ConnectionString = connectionString;
            string host = Read(b, "Data Source", "Server");
            string catalog = Read(b, "Initial Catalog", "Database");
            ServerName = string.IsNullOrEmpty(catalog) ? host : host + "\\" + catalog;
            string sspi = Read(b, "Integrated Security", "Trusted_Connection").ToLowerInvariant();
            IsSSPI = sspi == "sspi" || sspi == "true" || sspi == "yes";
            UserId = Read(b, "User ID", "UID");
            Password = CryptoService.Encrypt(Read(b, "Password", "PWD"));
        }

        private static string Read(DbConnectionStringBuilder b, string key, string other)
        {
            object value;
            return b.TryGetValue(key, out value) || b.TryGetValue(other, out value) ? value.ToString() : string.Empty;
        }
    }
}
