// Stand-in for System.Data.SqlClient (SQL Server): bulk copy of rows into a table, as batched INSERTs
// through Npgsql.

using System.Collections.Generic;
using System.Linq;
using System.Text;
using Npgsql;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Copies the rows of a reader into a table of an open connection, column by ordinal.
    /// </summary>
    public sealed class SqlBulkCopy : IDisposable
    {
        /// <summary>
        /// Rows go in fixed batches of 200, and there is no BatchSize property. SqlClient's
        /// BatchSize defaults to 0, which sends all rows as one batch.
        /// </summary>
        private const int BatchRows = 200;
        private readonly SqlConnection connection;

        public SqlBulkCopy(SqlConnection connection)
        {
            this.connection = connection;
        }

        public string DestinationTableName { get; set; }

        /// <summary>Seconds a batch may take; 0 waits for ever.</summary>
        public int BulkCopyTimeout { get; set; } = 30;

        /// <summary>
        /// Inserts every row of the reader in one transaction; the reader's columns go to the table's
        /// columns in order.
        /// </summary>
        public void WriteToServer(IDataReader reader)
        {
            string table = SqlServerRewriter.Rewrite(DestinationTableName, connection.DatabasesAreSchemas);
            List<string> columns = new List<string>();
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT * FROM " + table + " WHERE 1 = 0", connection.Inner))
            using (NpgsqlDataReader r = cmd.ExecuteReader())
            {
                for (int i = 0; i < r.FieldCount; i++)
                {
                    columns.Add("\"" + r.GetName(i).Replace("\"", "\"\"") + "\"");
                }
            }
            int count = Math.Min(columns.Count, reader.FieldCount);
            string head = "INSERT INTO " + table + " (" + string.Join(", ", columns.Take(count)) + ") VALUES ";
            // All batches share one transaction, so a failure leaves no row copied. SqlClient,
            // when run without a transaction, does not roll back batches it has already written.
            using (NpgsqlTransaction tx = connection.Inner.BeginTransaction())
            {
                try
                {
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[count];
                        for (int i = 0; i < count; i++)
                        {
                            row[i] = reader.GetValue(i);
                        }
                        rows.Add(row);
                        if (rows.Count == BatchRows)
                        {
                            Insert(head, rows, tx);
                        }
                    }
                    Insert(head, rows, tx);
                    tx.Commit();
                }
                catch (PostgresException ex)
                {
                    throw new SqlException(ex.MessageText, ex);
                }
            }
        }

        private void Insert(string head, List<object[]> rows, NpgsqlTransaction tx)
        {
            if (rows.Count == 0)
            {
                return;
            }
            StringBuilder sql = new StringBuilder(head);
            using (NpgsqlCommand cmd = new NpgsqlCommand { Connection = connection.Inner, Transaction = tx, CommandTimeout = BulkCopyTimeout })
            {
                for (int r = 0; r < rows.Count; r++)
                {
                    sql.Append(r == 0 ? "(" : ", (");
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        string name = "p" + r + "_" + c;
                        sql.Append(c == 0 ? "@" : ", @").Append(name);
                        cmd.Parameters.AddWithValue(name, rows[r][c] ?? DBNull.Value);
                    }
                    sql.Append(')');
                }
                cmd.CommandText = sql.ToString();
                cmd.ExecuteNonQuery();
            }
            rows.Clear();
        }

        public void Dispose()
        {
        }
    }
}
