// Stand-in for System.Data.OleDb (Mono's throws NotImplementedException): this connection hands on to
// PostgreSQL through Npgsql. It takes an OleDb-style connection string and maps its keys to Npgsql's.

using System.Data.Common;
using Npgsql;

namespace System.Data.OleDb
{
    /// <summary>
    /// A connection to the repository database, kept in PostgreSQL and reached through Npgsql.
    /// </summary>
    public sealed class OleDbConnection : DbConnection
    {
        private string connectionString = string.Empty;
        private string catalog = string.Empty;
        private string host = string.Empty;
        private NpgsqlConnection inner;

        /// <summary>Creates a connection with no connection string.</summary>
        public OleDbConnection()
        {
        }

        /// <summary>Creates a connection with an OleDb-style connection string.</summary>
        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// The OleDb-style connection string, for example
        /// <c>Data Source=127.0.0.1;Initial Catalog=renmedor;User ID=renmedor;Password=renmedor</c>.
        /// </summary>
        public override string ConnectionString
        {
            get
            {
                return connectionString;
            }
            set
            {
                if (State != ConnectionState.Closed)
                {
                    throw new InvalidOperationException("The ConnectionString property cannot be changed while the connection is open.");
                }
                connectionString = value ?? string.Empty;
                ReadConnectionString();
                DropInner();
            }
        }

        /// <summary>The catalog (PostgreSQL database) named by the connection string.</summary>
        public override string Database
        {
            get { return catalog; }
        }

        /// <summary>The host named by the connection string's Data Source.</summary>
        public override string DataSource
        {
            get { return host; }
        }

        /// <summary>The PostgreSQL server version; the connection must be open.</summary>
        public override string ServerVersion
        {
            get
            {
                if (State != ConnectionState.Open)
                {
                    throw new InvalidOperationException("Invalid operation. The connection is closed.");
                }
                return inner.ServerVersion;
            }
        }

        /// <summary>Seconds to wait while opening, from Connect Timeout (15 when not given).</summary>
        public override int ConnectionTimeout
        {
            get
            {
                NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(ToNpgsqlConnectionString());
                return builder.Timeout;
            }
        }

        /// <summary>Whether the connection is open, closed or broken.</summary>
        public override ConnectionState State
        {
            get
            {
                if (inner == null)
                {
                    return ConnectionState.Closed;
                }
                ConnectionState state = inner.State;
                if ((state & ConnectionState.Broken) != 0)
                {
                    return ConnectionState.Broken;
                }
                if ((state & ConnectionState.Open) != 0)
                {
                    return ConnectionState.Open;
                }
                return state == ConnectionState.Connecting ? ConnectionState.Connecting : ConnectionState.Closed;
            }
        }

        /// <summary>The transaction begun on this connection and not yet committed or rolled back.</summary>
        internal OleDbTransaction ActiveTransaction { get; set; }

        /// <summary>The open Npgsql connection underneath.</summary>
        internal NpgsqlConnection Inner
        {
            get { return inner; }
        }

        /// <summary>Opens the connection; it must be closed.</summary>
        public override void Open()
        {
            ConnectionState state = State;
            if (state == ConnectionState.Open || state == ConnectionState.Connecting)
            {
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            }
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            }
            if (inner == null || state == ConnectionState.Broken)
            {
                DropInner();
                inner = new NpgsqlConnection(ToNpgsqlConnectionString());
            }
            inner.Open();
        }

        /// <summary>Closes the connection, rolling back a pending transaction. Closing twice is allowed.</summary>
        public override void Close()
        {
            OleDbTransaction transaction = ActiveTransaction;
            ActiveTransaction = null;
            if (transaction != null)
            {
                transaction.Abandon();
            }
            if (inner != null)
            {
                inner.Close();
            }
        }

        /// <summary>Switches to another catalog, reopening the connection when it is open.</summary>
        public override void ChangeDatabase(string databaseName)
        {
            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentException("Database name is not valid.", nameof(databaseName));
            }
            bool wasOpen = State == ConnectionState.Open;
            Close();
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            foreach (string key in new[] { "Initial Catalog", "Database" })
            {
                builder.Remove(key);
            }
            builder["Initial Catalog"] = databaseName;
            connectionString = builder.ConnectionString;
            ReadConnectionString();
            DropInner();
            if (wasOpen)
            {
                Open();
            }
        }

        /// <summary>Begins a transaction; commands on this connection then run in it.</summary>
        public new OleDbTransaction BeginTransaction()
        {
            return BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>Begins a transaction at the given isolation level.</summary>
        public new OleDbTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            if (State != ConnectionState.Open)
            {
                throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
            }
            if (ActiveTransaction != null)
            {
                throw new InvalidOperationException("OleDbConnection does not support parallel transactions.");
            }
            if (isolationLevel == IsolationLevel.Unspecified)
            {
                isolationLevel = IsolationLevel.ReadCommitted;
            }
            OleDbTransaction transaction = new OleDbTransaction(this, inner.BeginTransaction(isolationLevel), isolationLevel);
            ActiveTransaction = transaction;
            return transaction;
        }

        /// <summary>Creates a command on this connection.</summary>
        public new OleDbCommand CreateCommand()
        {
            return new OleDbCommand(null, this);
        }

        /// <inheritdoc/>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return BeginTransaction(isolationLevel);
        }

        /// <inheritdoc/>
        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        /// <summary>Closes the connection when disposed; the finalizer does nothing.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
                DropInner();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Turns the OleDb-style connection string into an Npgsql one: Data Source (<c>host</c>,
        /// <c>host:port</c> or <c>host,port</c>) becomes Host and Port, Initial Catalog becomes Database,
        /// User ID becomes Username, Connect Timeout becomes Timeout; Provider and Integrated Security are
        /// dropped; other keys pass through.
        /// </summary>
        internal string ToNpgsqlConnectionString()
        {
            DbConnectionStringBuilder source = new DbConnectionStringBuilder();
            source.ConnectionString = connectionString;
            NpgsqlConnectionStringBuilder target = new NpgsqlConnectionStringBuilder();
            foreach (string key in source.Keys)
            {
                string value = Convert.ToString(source[key]);
                switch (Normalize(key))
                {
                    case "provider":
                    case "integratedsecurity":
                    case "trustedconnection":
                        break;
                    case "datasource":
                    case "server":
                    case "host":
                    case "address":
                    case "addr":
                    case "networkaddress":
                        string port;
                        target.Host = SplitHost(value, out port);
                        if (port != null)
                        {
                            target.Port = int.Parse(port.Trim());
                        }
                        break;
                    case "initialcatalog":
                    case "database":
                        target.Database = value;
                        break;
                    case "userid":
                    case "uid":
                    case "user":
                    case "username":
                        target.Username = value;
                        break;
                    case "password":
                    case "pwd":
                        target.Password = value;
                        break;
                    case "connecttimeout":
                    case "connectiontimeout":
                        target.Timeout = int.Parse(value.Trim());
                        break;
                    default:
                        target[key] = value;
                        break;
                }
            }
            return target.ConnectionString;
        }

        /// <summary>Reads the catalog and host shown by <see cref="Database"/> and <see cref="DataSource"/>.</summary>
        private void ReadConnectionString()
        {
            catalog = string.Empty;
            host = string.Empty;
            DbConnectionStringBuilder source = new DbConnectionStringBuilder();
            source.ConnectionString = connectionString;
            foreach (string key in source.Keys)
            {
                string value = Convert.ToString(source[key]);
                switch (Normalize(key))
                {
                    case "datasource":
                    case "server":
                    case "host":
                    case "address":
                    case "addr":
                    case "networkaddress":
                        string port;
                        host = SplitHost(value, out port);
                        break;
                    case "initialcatalog":
                    case "database":
                        catalog = value;
                        break;
                }
            }
        }

        /// <summary>Splits <c>host:port</c> or <c>host,port</c>; <paramref name="port"/> is null when absent.</summary>
        private static string SplitHost(string value, out string port)
        {
            port = null;
            value = value.Trim();
            int at = value.LastIndexOf(',');
            if (at < 0 && value.IndexOf(':') == value.LastIndexOf(':'))
            {
                at = value.IndexOf(':');
            }
            if (at > 0)
            {
                port = value.Substring(at + 1);
                value = value.Substring(0, at).Trim();
            }
            return value;
        }

        /// <summary>Lower-cases a key and drops its spaces, so "User ID" and "userid" compare equal.</summary>
        private static string Normalize(string key)
        {
            return key.Replace(" ", string.Empty).ToLowerInvariant();
        }

        /// <summary>Disposes the Npgsql connection, returning it to Npgsql's pool.</summary>
        private void DropInner()
        {
            if (inner != null)
            {
                inner.Dispose();
                inner = null;
            }
        }
    }
}
