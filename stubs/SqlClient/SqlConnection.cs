// Stand-in for System.Data.SqlClient (SQL Server, which this machine has not): the connection hands on
// to PostgreSQL through Npgsql. A server named host\instance is the PostgreSQL database "instance" on
// host, each of its SQL Server databases a schema of it (CREATE/DROP DATABASE make and drop schemas);
// a server named host alone is the PostgreSQL server there, each SQL Server database a PostgreSQL one.

using System.Data.Common;
using Npgsql;

namespace System.Data.SqlClient
{
    /// <summary>
    /// A connection to a SQL Server database, kept in PostgreSQL. Keys read: Data Source (or Server),
    /// Initial Catalog (or Database), User ID, Password, Integrated Security, Connect Timeout; other keys
    /// are SQL Server options the stand-in does not need and are ignored.
    /// </summary>
    public sealed class SqlConnection : IDbConnection
    {
        private string connectionString = string.Empty;
        private string dataSource = string.Empty;
        private string host = string.Empty;
        private int port = 5432;
        private string instance;
        private string catalog = string.Empty;
        private string user = string.Empty;
        private string password = string.Empty;
        private bool integrated;
        private int timeout = 15;
        private NpgsqlConnection inner;

        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? string.Empty;
                Read();
            }
        }

        public int ConnectionTimeout
        {
            get { return timeout; }
        }

        public string Database
        {
            // Gives the catalog from the connection string, and an empty string when none is
            // named, even while the connection is open. SqlClient reports the database the open
            // connection is actually using.
            get { return catalog; }
        }

        public string DataSource
        {
            get { return dataSource; }
        }

        public ConnectionState State
        {
            get { return inner != null && (inner.State & ConnectionState.Open) != 0 ? ConnectionState.Open : ConnectionState.Closed; }
        }

        /// <summary>True when the server is host\instance: its databases are schemas.</summary>
        internal bool DatabasesAreSchemas
        {
            get { return instance != null; }
        }

        internal NpgsqlConnection Inner
        {
            get { return inner; }
        }

        private bool NoCatalog
        {
            get { return catalog.Length == 0 || catalog.Equals("master", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Opens the connection. Windows (integrated) sign-in is refused, as a server outside the domain
        /// refuses it; a database that does not exist gives SQL Server's error.
        /// </summary>
        public void Open()
        {
            if (State == ConnectionState.Open)
            {
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            }
            if (integrated)
            {
                throw new SqlException("Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
            }
            NpgsqlConnectionStringBuilder b = new NpgsqlConnectionStringBuilder
            {
                Host = host,
                Port = port,
                Username = user,
                Password = password,
                Timeout = timeout,
                Database = instance ?? (NoCatalog ? "postgres" : catalog)
            };
            if (instance != null && !NoCatalog)
            {
                b.SearchPath = "\"" + catalog.ToLowerInvariant() + "\"";
            }
            Close();
            inner = new NpgsqlConnection(b.ConnectionString);
            try
            {
                inner.Open();
            }
            catch (PostgresException ex)
            {
                Close();
                if (ex.SqlState == "28P01" || ex.SqlState == "28000")
                {
                    throw new SqlException(string.Format("Login failed for user '{0}'.", user), ex);
                }
                if (ex.SqlState == "3D000")
                {
                    throw CannotOpen(ex);
                }
                throw new SqlException(ex.MessageText, ex);
            }
            catch (NpgsqlException ex)
            {
                Close();
                throw new SqlException("A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible.", ex);
            }
            if (instance != null && !NoCatalog)
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT COUNT(*) FROM pg_namespace WHERE nspname = @name", inner))
                {
                    cmd.Parameters.AddWithValue("name", catalog.ToLowerInvariant());
                    if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    {
                        Close();
                        throw CannotOpen(null);
                    }
                }
            }
        }

        private SqlException CannotOpen(Exception inner)
        {
            return new SqlException(string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", catalog), inner);
        }

        public void Close()
        {
            if (inner != null)
            {
                inner.Dispose();
                inner = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(null, this);
        }

        /// <summary>
        /// SqlClient returns a SqlCommand here, but this stub throws for any call made through the
        /// interface.
        /// </summary>
        IDbCommand IDbConnection.CreateCommand()
        {
            throw new NotSupportedException("The stand-in's commands are SqlCommand only.");
        }

        public void ChangeDatabase(string databaseName)
        {
            // SqlClient switches the open connection to that database, but this stub throws.
            throw new NotSupportedException("The stand-in connects to one database; make a connection for another.");
        }

        /// <summary>
        /// SqlClient begins a SqlTransaction on either overload, but this stub throws on both.
        /// </summary>
        IDbTransaction IDbConnection.BeginTransaction()
        {
            throw new NotSupportedException("The stand-in runs each command on its own.");
        }

        IDbTransaction IDbConnection.BeginTransaction(IsolationLevel il)
        {
            throw new NotSupportedException("The stand-in runs each command on its own.");
        }

        /// <summary>
        /// The "Tables" collection: TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE of the user tables
        /// of this database (their schema is dbo when databases are schemas).
        /// </summary>
        public DataTable GetSchema(string collectionName)
        {
            if (!"Tables".Equals(collectionName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format("The requested collection ({0}) is not defined.", collectionName));
            }
            DataTable table = new DataTable("Tables");
            foreach (string column in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" })
            {
                table.Columns.Add(column, typeof(string));
            }
            // Only base tables are listed. SqlClient's Tables collection also lists views, with a
            // TABLE_TYPE of VIEW.
            string sql = "SELECT table_schema, table_name FROM information_schema.tables WHERE table_type = 'BASE TABLE' AND "
                + (instance != null ? "table_schema = @schema" : "table_schema NOT IN ('pg_catalog', 'information_schema')")
                + " ORDER BY table_schema, table_name";
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, inner))
            {
                cmd.Parameters.AddWithValue("schema", catalog.ToLowerInvariant());
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        table.Rows.Add(catalog, instance != null ? "dbo" : r.GetString(0), r.GetString(1), "BASE TABLE");
                    }
                }
            }
            return table;
        }

        private void Read()
        {
            DbConnectionStringBuilder source = new DbConnectionStringBuilder();
            source.ConnectionString = connectionString;
            dataSource = host = catalog = user = password = string.Empty;
            instance = null;
            integrated = false;
            // When the server value has no ",port" part, the port is PostgreSQL's 5432 rather than
            // SQL Server's 1433.
            port = 5432;
            timeout = 15;
            foreach (string key in source.Keys)
            {
                string value = Convert.ToString(source[key]).Trim();
                // Keys that are not listed below are skipped, whereas SqlClient throws
                // ArgumentException for a keyword it does not support.
                switch (key.Replace(" ", string.Empty).ToLowerInvariant())
                {
                    case "datasource":
                    case "server":
                    case "address":
                        dataSource = value;
                        int slash = value.IndexOf('\\');
                        if (slash >= 0)
                        {
                            instance = value.Substring(slash + 1);
                            value = value.Substring(0, slash);
                        }
                        int comma = value.IndexOf(',');
                        if (comma >= 0)
                        {
                            port = int.Parse(value.Substring(comma + 1));
                            value = value.Substring(0, comma);
                        }
                        host = value.Trim() == "." || value.Trim().Equals("(local)", StringComparison.OrdinalIgnoreCase) ? "127.0.0.1" : value.Trim();
                        break;
                    case "initialcatalog":
                    case "database":
                        catalog = value;
                        break;
                    case "userid":
                    case "uid":
                    case "user":
                        user = value;
                        break;
                    case "password":
                    case "pwd":
                        password = value;
                        break;
                    case "integratedsecurity":
                    case "trustedconnection":
                        integrated = value.Equals("sspi", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "connecttimeout":
                    case "connectiontimeout":
                        // A timeout or port that is not a number makes int.Parse throw
                        // FormatException, whereas SqlClient throws ArgumentException for an
                        // invalid value.
                        timeout = int.Parse(value);
                        break;
                }
            }
        }
    }
}
