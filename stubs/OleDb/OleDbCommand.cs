// Stand-in for System.Data.OleDb (Mono's throws NotImplementedException): this command hands on to
// PostgreSQL through Npgsql, after turning the program's T-SQL forms into PostgreSQL (OleDbSqlRewriter).

using System.ComponentModel;
using System.Data.Common;
using Npgsql;

namespace System.Data.OleDb
{
    /// <summary>
    /// A SQL statement (or several separated by <c>;</c>) run against the repository database.
    /// <c>?</c> placeholders bind to the parameters by position; <c>@name</c> binds by name.
    /// </summary>
    public sealed class OleDbCommand : DbCommand
    {
        private string commandText = string.Empty;
        private int commandTimeout = 30;
        private CommandType commandType = CommandType.Text;
        private OleDbConnection connection;
        private OleDbTransaction transaction;
        private readonly OleDbParameterCollection parameters = new OleDbParameterCollection();

        /// <summary>Creates a command with no text.</summary>
        public OleDbCommand()
        {
            DesignTimeVisible = true;
            UpdatedRowSource = UpdateRowSource.Both;
        }

        /// <summary>Creates a command with text.</summary>
        public OleDbCommand(string cmdText)
            : this()
        {
            CommandText = cmdText;
        }

        /// <summary>Creates a command with text on a connection.</summary>
        public OleDbCommand(string cmdText, OleDbConnection connection)
            : this(cmdText)
        {
            this.connection = connection;
        }

        /// <summary>Creates a command with text on a connection, inside a transaction.</summary>
        public OleDbCommand(string cmdText, OleDbConnection connection, OleDbTransaction transaction)
            : this(cmdText, connection)
        {
            this.transaction = transaction;
        }

        /// <summary>The SQL text, as the program wrote it.</summary>
        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? string.Empty; }
        }

        /// <summary>Seconds before the command is abandoned (0 waits without limit).</summary>
        public override int CommandTimeout
        {
            get
            {
                return commandTimeout;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Invalid CommandTimeout value " + value + "; the value must be >= 0.");
                }
                commandTimeout = value;
            }
        }

        /// <summary>Text (the default) or StoredProcedure (a PostgreSQL function).</summary>
        public override CommandType CommandType
        {
            get { return commandType; }
            set { commandType = value; }
        }

        /// <summary>The connection the command runs on.</summary>
        public new OleDbConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        /// <summary>The transaction the command runs in; when unset, the connection's pending one.</summary>
        public new OleDbTransaction Transaction
        {
            get
            {
                if (transaction != null && transaction.Connection == null)
                {
                    transaction = null;
                }
                return transaction;
            }
            set
            {
                transaction = value;
            }
        }

        /// <summary>The parameters, bound in order to the <c>?</c> placeholders.</summary>
        public new OleDbParameterCollection Parameters
        {
            get { return parameters; }
        }

        /// <inheritdoc/>
        [Browsable(false)]
        public override bool DesignTimeVisible { get; set; }

        /// <inheritdoc/>
        public override UpdateRowSource UpdatedRowSource { get; set; }

        /// <inheritdoc/>
        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (OleDbConnection)value; }
        }

        /// <inheritdoc/>
        protected override DbTransaction DbTransaction
        {
            get { return Transaction; }
            set { transaction = (OleDbTransaction)value; }
        }

        /// <inheritdoc/>
        protected override DbParameterCollection DbParameterCollection
        {
            get { return parameters; }
        }

        /// <summary>Creates a parameter (not added to <see cref="Parameters"/>).</summary>
        public new OleDbParameter CreateParameter()
        {
            return new OleDbParameter();
        }

        /// <summary>Runs the command and returns its rows, already read in full.</summary>
        public new OleDbDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        /// <summary>Runs the command and returns its rows, already read in full.</summary>
        public new OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            bool closeConnection = (behavior & CommandBehavior.CloseConnection) != 0;
            using (NpgsqlCommand command = Build("ExecuteReader"))
            {
                NpgsqlDataReader source = command.ExecuteReader(behavior & ~CommandBehavior.CloseConnection);
                return OleDbDataReader.Buffer(source, closeConnection ? connection : null);
            }
        }

        /// <summary>
        /// Runs the command; returns the rows inserted, updated or deleted. A script that creates
        /// an extension (citext) makes the connection learn its types, and the pool forget the old.
        /// </summary>
        public override int ExecuteNonQuery()
        {
            using (NpgsqlCommand command = Build("ExecuteNonQuery"))
            {
                int result = command.ExecuteNonQuery();
                if (CommandText.IndexOf("CREATE EXTENSION", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    command.Connection.ReloadTypes();
                    NpgsqlConnection.ClearPool(command.Connection);
                }
                return result;
            }
        }

        /// <summary>Runs the command; returns the first column of the first row, or null.</summary>
        public override object ExecuteScalar()
        {
            using (NpgsqlCommand command = Build("ExecuteScalar"))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>Does nothing: statements are sent as they run.</summary>
        public override void Prepare()
        {
        }

        /// <summary>Does nothing: a command has finished by the time its call returns.</summary>
        public override void Cancel()
        {
        }

        /// <inheritdoc/>
        protected override DbParameter CreateDbParameter()
        {
            return CreateParameter();
        }

        /// <inheritdoc/>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReader(behavior);
        }

        /// <summary>
        /// Builds the Npgsql command: rewritten text, the parameters (renamed <c>p0</c>, <c>p1</c>… when the
        /// text uses <c>?</c>), the timeout and the pending transaction.
        /// </summary>
        private NpgsqlCommand Build(string method)
        {
            if (connection == null)
            {
                throw new InvalidOperationException(method + ": Connection property has not been initialized.");
            }
            if (connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException(method + " requires an open and available Connection. The connection's current state is " + connection.State.ToString().ToLowerInvariant() + ".");
            }
            if (string.IsNullOrEmpty(commandText))
            {
                throw new InvalidOperationException(method + ": CommandText property has not been initialized");
            }
            NpgsqlCommand command = new NpgsqlCommand();
            command.Connection = connection.Inner;
            command.CommandTimeout = commandTimeout;
            if (commandType == CommandType.StoredProcedure)
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = commandText;
                for (int i = 0; i < parameters.Count; i++)
                {
                    command.Parameters.Add(parameters[i].ToNpgsql(NameOf(parameters[i], i)));
                }
            }
            else
            {
                string text = commandType == CommandType.TableDirect ? "select * from " + commandText : commandText;
                int placeholders;
                command.CommandText = OleDbSqlRewriter.Rewrite(text, out placeholders);
                if (placeholders > 0)
                {
                    if (parameters.Count < placeholders)
                    {
                        command.Dispose();
                        throw new InvalidOperationException("No value given for one or more required parameters.");
                    }
                    for (int i = 0; i < placeholders; i++)
                    {
                        command.Parameters.Add(parameters[i].ToNpgsql("p" + i));
                    }
                }
                else
                {
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        command.Parameters.Add(parameters[i].ToNpgsql(NameOf(parameters[i], i)));
                    }
                }
            }
            OleDbTransaction pending = Transaction ?? connection.ActiveTransaction;
            if (pending != null && pending.Inner != null)
            {
                command.Transaction = pending.Inner;
            }
            return command;
        }

        /// <summary>A parameter's name without its <c>@</c>, or <c>p</c> and its position when it has none.</summary>
        private static string NameOf(OleDbParameter parameter, int index)
        {
            string name = parameter.ParameterName.TrimStart('@', ':');
            return name.Length == 0 ? "p" + index : name;
        }
    }
}
