// Stand-in for the ADOMD.NET client of Analysis Services: a connection to the stand-in server
// (AdomdServer), which knows the server "localhost" only.

using System;
using System.Data;
using System.Linq;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// A connection to a server and one of its databases (the connection string's Catalog).
    /// </summary>
    public sealed class AdomdConnection : IDbConnection
    {
        private string connectionString = string.Empty;
        private string server = string.Empty;
        private string catalog = string.Empty;
        private ConnectionState state = ConnectionState.Closed;

        public AdomdConnection()
        {
        }

        public AdomdConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Keys read: Data Source, Catalog (or Initial Catalog); the others are ignored.
        /// </summary>
        public string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? string.Empty;
                server = catalog = string.Empty;
                foreach (string part in connectionString.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq < 0)
                    {
                        continue;
                    }
                    string key = part.Substring(0, eq).Trim().ToLowerInvariant();
                    string val = part.Substring(eq + 1).Trim();
                    if (key == "data source")
                    {
                        server = val;
                    }
                    else if (key == "catalog" || key == "initial catalog")
                    {
                        catalog = val;
                    }
                }
            }
        }

        /// <summary>
        /// The current database (the catalog).
        /// </summary>
        public string Database
        {
            get { return catalog; }
        }

        /// <summary>
        /// The version of the server (that of Analysis Services 2016).
        /// </summary>
        public string ServerVersion
        {
            get
            {
                CheckOpen();
                return "13.0.1601.5";
            }
        }

        public ConnectionState State
        {
            get { return state; }
        }

        int IDbConnection.ConnectionTimeout
        {
            get { return 0; }
        }

        /// <summary>
        /// Opens the connection (nothing happens when it is open already); the server must be
        /// "localhost" and the catalog, when given, one of its databases.
        /// </summary>
        public void Open()
        {
            if (state == ConnectionState.Open)
            {
                return;
            }
            if (!string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                throw new AdomdConnectionException(string.Format("A connection cannot be made. Ensure that the server '{0}' is running.", server));
            }
            if (catalog.Length > 0)
            {
                FindDatabase(catalog);
            }
            state = ConnectionState.Open;
        }

        public void Close()
        {
            state = ConnectionState.Closed;
        }

        public void Dispose()
        {
            Close();
        }

        public void ChangeDatabase(string databaseName)
        {
            if (state == ConnectionState.Open)
            {
                FindDatabase(databaseName);
            }
            catalog = databaseName ?? string.Empty;
        }

        public AdomdCommand CreateCommand()
        {
            return new AdomdCommand(string.Empty, this);
        }

        IDbCommand IDbConnection.CreateCommand()
        {
            throw new NotSupportedException("The ADOMD stand-in runs MDX through AdomdCommand.ExecuteCellSet only.");
        }

        IDbTransaction IDbConnection.BeginTransaction()
        {
            throw new NotSupportedException("Analysis Services connections take no transactions here.");
        }

        IDbTransaction IDbConnection.BeginTransaction(IsolationLevel il)
        {
            throw new NotSupportedException("Analysis Services connections take no transactions here.");
        }

        /// <summary>
        /// A schema rowset (DBSCHEMA_CATALOGS, MDSCHEMA_CUBES, _DIMENSIONS, _HIERARCHIES, _LEVELS,
        /// _MEASURES, _MEMBERS) as the one table of a data set. Restriction i, when not null, keeps
        /// the rows whose column i equals it (ignoring case); a missing catalog restriction means
        /// the connection's catalog.
        /// </summary>
        public DataSet GetSchemaDataSet(string schemaName, object[] restrictions)
        {
            CheckOpen();
            return SchemaRowsets.Get(schemaName, restrictions ?? new object[0], catalog);
        }

        internal void CheckOpen()
        {
            if (state != ConnectionState.Open)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
        }

        /// <summary>
        /// The database of that name (the connection's catalog when empty, else the first one).
        /// </summary>
        internal static OlapDatabase FindDatabase(string name)
        {
            OlapDatabase db = string.IsNullOrEmpty(name)
                ? AdomdServer.Databases.FirstOrDefault()
                : AdomdServer.Databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (db == null)
            {
                throw new AdomdConnectionException(string.Format("Either the database '{0}' does not exist, or the user does not have permission to access it.", name));
            }
            return db;
        }
    }
}
