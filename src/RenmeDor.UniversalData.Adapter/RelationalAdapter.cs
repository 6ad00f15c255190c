using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// A SQL Server database: its tables, or a SELECT statement, read with SQL Server sign-in.
    /// </summary>
    [Serializable]
    public class RelationalAdapter : BaseAdapter
    {
        public SqlInfo ServerInfo = new SqlInfo();

        /// <summary>
        /// Opens and closes a connection to the server; throws the server's error.
        /// </summary>
        public void TestConnection()
        {
            using (SqlConnection cn = new SqlConnection(ServerInfo.ToConnectionString(ServerInfo.DatabaseName)))
            {
                cn.Open();
            }
        }

        /// <summary>
        /// The user tables of the database, named [schema].[table].
        /// </summary>
        public DbEntity[] ListTable()
        {
            List<DbEntity> tables = new List<DbEntity>();
            using (SqlConnection cn = new SqlConnection(ServerInfo.ToConnectionString(ServerInfo.DatabaseName)))
            {
                cn.Open();
                foreach (DataRow row in cn.GetSchema("Tables").Rows)
                {
                    DbEntity table = new DbEntity();
                    table.Adapter = this;
                    table.Database = ServerInfo.DatabaseName;
                    table.Name = (string)row["TABLE_NAME"];
                    table.QualifiedName = QuoteName((string)row["TABLE_SCHEMA"] + "." + table.Name);
                    tables.Add(table);
                }
            }
            return tables.ToArray();
        }

        /// <summary>
        /// The table's first rows as ReaderSerializer XML.
        /// </summary>
        public string PreviewTable(string table)
        {
            return Preview(ServerInfo.DatabaseName, "SELECT TOP " + PreviewRows + " * FROM " + QuoteName(table));
        }

        /// <summary>
        /// The statement's first rows as ReaderSerializer XML.
        /// </summary>
        public override string PreviewSqlStatement(string sql)
        {
            return Preview(ServerInfo.DatabaseName, "SELECT TOP " + PreviewRows + " * FROM (" + sql + ") q");
        }

        private string Preview(string database, string sql)
        {
            using (SqlConnection cn = new SqlConnection(ServerInfo.ToConnectionString(database)))
            {
                cn.Open();
                using (SqlDataReader reader = new SqlCommand(sql, cn).ExecuteReader())
                {
                    return new ReaderSerializer().Serialize(reader);
                }
            }
        }

        public override void CopyRuntimeInfo(BaseAdapter adapter)
        {
            ServerInfo.CopyFrom(((RelationalAdapter)adapter).ServerInfo);
        }

        internal override bool IsSameSource(BaseAdapter adapter)
        {
            RelationalAdapter other = adapter as RelationalAdapter;
            return other != null && string.Equals(ServerInfo.ServerName, other.ServerInfo.ServerName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ServerInfo.DatabaseName, other.ServerInfo.DatabaseName, StringComparison.OrdinalIgnoreCase);
        }

        internal override List<EntityColumn> RetrieveColumns(DbEntity entity)
        {
            List<EntityColumn> columns = new List<EntityColumn>();
            using (SqlConnection cn = new SqlConnection(ServerInfo.ToConnectionString(DatabaseOf(entity))))
            {
                cn.Open();
                using (SqlDataReader reader = new SqlCommand("SELECT * FROM (" + SelectOf(entity) + ") q WHERE 1 = 0", cn).ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        columns.Add(new EntityColumn(reader.GetName(i), reader.GetFieldType(i)));
                    }
                }
            }
            return columns;
        }

        internal override IDataReader GetReader(DbEntity entity)
        {
            SqlConnection cn = new SqlConnection(ServerInfo.ToConnectionString(DatabaseOf(entity)));
            cn.Open();
            return new SqlCommand(SelectOf(entity), cn) { CommandTimeout = 0 }.ExecuteReader(CommandBehavior.CloseConnection);
        }

        private string DatabaseOf(DbEntity entity)
        {
            return string.IsNullOrEmpty(entity.Database) ? ServerInfo.DatabaseName : entity.Database;
        }

        private static string SelectOf(DbEntity entity)
        {
            return entity.Type == DbEntityType.Query ? entity.CommandText : "SELECT * FROM " + QuoteName(entity.QualifiedName ?? entity.Name);
        }
    }
}
