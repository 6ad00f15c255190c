using System;
using RenmeDor.Security.StdInterface;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// How to reach a SQL Server database: the server, the database, and SQL Server sign-in (the
    /// password kept encrypted with CryptoService) or Windows sign-in.
    /// </summary>
    [Serializable]
    public class SqlInfo
    {
        public string ServerName = string.Empty;
        public string DatabaseName = string.Empty;
        public int ConnectionTimeout;
        public string AdditionalProperties = string.Empty;
        public bool IntegratedAuthentication;
        public string Username = string.Empty;
        public string Password = string.Empty;

        public void CopyFrom(SqlInfo other)
        {
            ServerName = other.ServerName;
            DatabaseName = other.DatabaseName;
            ConnectionTimeout = other.ConnectionTimeout;
            AdditionalProperties = other.AdditionalProperties;
            IntegratedAuthentication = other.IntegratedAuthentication;
            Username = other.Username;
            Password = other.Password;
        }

        /// <summary>
        /// A SqlClient connection string to a database of this server (master when none is given).
        /// </summary>
        internal string ToConnectionString(string database)
        {
            string cs = string.Format("Data Source={0};Initial Catalog={1};", Quote(ServerName), Quote(string.IsNullOrEmpty(database) ? "master" : database));
            if (IntegratedAuthentication)
            {
                cs += "Integrated Security=SSPI;";
            }
            else
            {
                cs += string.Format("User ID={0};Password={1};", Quote(Username), Quote(string.IsNullOrEmpty(Password) ? string.Empty : CryptoService.Decrypt(Password)));
            }
            if (ConnectionTimeout > 0)
            {
                cs += string.Format("Connect Timeout={0};", ConnectionTimeout);
            }
            return cs + AdditionalProperties;
        }

        private static string Quote(string value)
        {
            value = value ?? string.Empty;
            return value.IndexOfAny(new[] { ';', '=', '"', '\'' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
