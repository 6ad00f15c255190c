// Stand-in for System.Data.SqlClient (SQL Server): a command, its text turned into PostgreSQL by
// SqlServerRewriter and run through Npgsql on the connection's PostgreSQL connection.

using System.Collections.Generic;
using Npgsql;

namespace System.Data.SqlClient
{
    /// <summary>
    /// A T-SQL command with @name parameters.
    /// </summary>
    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand()
        {
            Parameters = new SqlParameterCollection();
        }

        public SqlCommand(string commandText, SqlConnection connection)
            : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public SqlConnection Connection { get; set; }

        /// <summary>Seconds before the command is given up; 0 waits for ever.</summary>
        public int CommandTimeout { get; set; } = 30;

        public SqlParameterCollection Parameters { get; private set; }

        public SqlDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        /// <summary>
        /// Runs the command; with CommandBehavior.CloseConnection, closing the reader closes the
        /// connection.
        /// </summary>
        public SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            NpgsqlCommand cmd = Prepare();
            try
            {
                return new SqlDataReader(cmd.ExecuteReader(), behavior == CommandBehavior.CloseConnection ? Connection : null);
            }
            catch (PostgresException ex)
            {
                throw new SqlException(ex.MessageText, ex);
            }
        }

        public int ExecuteNonQuery()
        {
            using (NpgsqlCommand cmd = Prepare())
            {
                try
                {
                    return cmd.ExecuteNonQuery();
                }
                catch (PostgresException ex)
                {
                    throw new SqlException(ex.MessageText, ex);
                }
            }
        }

        public object ExecuteScalar()
        {
            using (NpgsqlCommand cmd = Prepare())
            {
                try
                {
                    return cmd.ExecuteScalar();
                }
                catch (PostgresException ex)
                {
                    throw new SqlException(ex.MessageText, ex);
                }
            }
        }

        private NpgsqlCommand Prepare()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
            {
                // The message names ExecuteReader even when ExecuteNonQuery or ExecuteScalar
                // called, unlike SqlClient, which names the method that was called.
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
            }
            NpgsqlCommand cmd = new NpgsqlCommand(SqlServerRewriter.Rewrite(CommandText, Connection.DatabasesAreSchemas), Connection.Inner);
            cmd.CommandTimeout = CommandTimeout;
            foreach (SqlParameter p in Parameters)
            {
                // A null Value is sent as DBNull here, whereas SqlClient treats a parameter whose
                // Value is null as not supplied and the server reports an error.
                cmd.Parameters.AddWithValue(p.ParameterName.TrimStart('@'), p.Value ?? DBNull.Value);
            }
            return cmd;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The parameters of a command.
    /// </summary>
    public sealed class SqlParameterCollection : List<SqlParameter>
    {
        public SqlParameter AddWithValue(string parameterName, object value)
        {
            SqlParameter p = new SqlParameter { ParameterName = parameterName, Value = value };
            Add(p);
            return p;
        }
    }

    /// <summary>
    /// A named value of a command.
    /// </summary>
    public sealed class SqlParameter
    {
        public string ParameterName { get; set; }

        public object Value { get; set; }
    }
}
