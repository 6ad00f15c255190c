using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using RenmeDor.DataLayer;
using RenmeDor.UniversalData.Adapter;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// A data package (version 2): its sources (adapter groups and their tables), its fact view, its
    /// staging database LocalDbName on the Relay server holding the imported rows, and its cube.
    /// </summary>
    [Serializable]
    public class DataPackageDefV2 : DataPackageDef
    {
        public FactView FactView = new FactView();
        public List<AdapterGroup> Adapters = new List<AdapterGroup>();
        public string LocalDbName;
        public bool NewCopied;
        public bool NewlyImported;

        [NonSerialized]
        private DataImporter _currentImporter;

        private DbEntity _primaryEntity;

        public DataImporter CurrentImporter
        {
            get { return _currentImporter; }
            set { _currentImporter = value; }
        }

        /// <summary>
        /// The fact table: the one set, else the table marked primary.
        /// </summary>
        public DbEntity PrimaryEntity
        {
            get { return _primaryEntity ?? Entities.FirstOrDefault(e => e.IsPrimary); }
            set { _primaryEntity = value; }
        }

        /// <summary>
        /// The adapter of the fact table.
        /// </summary>
        public BaseAdapter PrimaryAdapter
        {
            get
            {
                DbEntity primary = PrimaryEntity;
                AdapterGroup group = Adapters.Find(g => g.Entities.Contains(primary));
                return group == null ? null : group.Adapter;
            }
        }

        internal IEnumerable<DbEntity> Entities
        {
            get { return Adapters.SelectMany(g => g.Entities).Where(e => !e.MarkedForDelete); }
        }

        /// <summary>
        /// A new, closed connection to the staging database.
        /// </summary>
        public SqlConnection GetConnection()
        {
            return new SqlConnection(Relay.ToConnectionString(LocalDbName));
        }

        /// <summary>
        /// The table at that place among the package's tables (its sources in order, their tables in
        /// order), or null.
        /// </summary>
        public DbEntity FindEntityByRuntimeIndex(int index)
        {
            List<DbEntity> all = Adapters.SelectMany(g => g.Entities).ToList();
            return index >= 0 && index < all.Count ? all[index] : null;
        }

        public DbEntity FindEntityByName(string name)
        {
            return Entities.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public AdapterGroup FindAdapterGroup(BaseAdapter adapter)
        {
            return Adapters.Find(g => g.Adapter == adapter);
        }

        /// <summary>
        /// The group whose adapter reads the same source as this one (the same file, or server and
        /// database).
        /// </summary>
        public AdapterGroup FindAdapterGroupByContent(BaseAdapter adapter)
        {
            return Adapters.Find(g => g.Adapter.IsSameSource(adapter));
        }

        /// <summary>
        /// "Query" and the first number that no table of the package is named with.
        /// </summary>
        public string GetValidQueryName()
        {
            int n = 1;
            while (Adapters.Exists(g => g.FindEntity("Query" + n) != null))
            {
                n++;
            }
            return "Query" + n;
        }

        /// <summary>
        /// Drops the fact view's columns of tables the package no longer has.
        /// </summary>
        public void CleanupOrphans()
        {
            List<DbEntity> tables = Entities.ToList();
            FactView.Columns.RemoveAll(c => c.Entity is DbEntity && !tables.Contains((DbEntity)c.Entity));
        }

        /// <summary>
        /// An importer of the group's tables into the staging database (null when there are none);
        /// onTableImported, when given, is called with each table once its rows are in.
        /// </summary>
        public DataImporter GetImporter(AdapterGroup group, Action<DbEntity> onTableImported)
        {
            List<DbEntity> tables = group.Entities.Where(e => !e.MarkedForDelete).ToList();
            return tables.Count == 0 ? null : new DataImporter(this, tables, onTableImported);
        }

        /// <summary>
        /// Makes the staging database "to" a copy of "from" (on the Relay server).
        /// </summary>
        public void CopyTempDatabase(string from, string to)
        {
            string saved = LocalDbName;
            try
            {
                LocalDbName = to;
                CreateTempDatabase();
                using (SqlConnection source = new SqlConnection(Relay.ToConnectionString(from)))
                using (SqlConnection target = GetConnection())
                {
                    source.Open();
                    target.Open();
                    foreach (DataRow table in source.GetSchema("Tables").Rows)
                    {
                        string name = (string)table["TABLE_NAME"];
                        using (SqlDataReader rows = new SqlCommand("SELECT * FROM " + FactView.Quote(name), source).ExecuteReader())
                        {
                            StageTable(target, name, rows);
                        }
                    }
                }
            }
            finally
            {
                LocalDbName = saved;
            }
        }

        /// <summary>
        /// Drops the staging database.
        /// </summary>
        public void DeleteTempDatabase()
        {
            using (SqlConnection cn = new SqlConnection(Relay.ToConnectionString(null)))
            {
                cn.Open();
                new SqlCommand("DROP DATABASE IF EXISTS " + FactView.Quote(LocalDbName), cn).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds the cube from the staged fact rows on Database.ServerName: each attribute column a
        /// dimension of its values, each measure column a measure with its aggregation. The outcome is
        /// written to the process log. (The stand-in server always processes in full, at once.)
        /// </summary>
        public void ProcessData(DataPackageConfig config, bool incremental, bool background)
        {
            DateTime start = DateTime.Now;
            try
            {
                int rows;
                Database.Deploy(BuildCube(out rows));
                Processed = true;
                LastProcessed = DateTime.Now;
                LastErrorMessage = null;
                WriteLog(string.Format("Processed the cube {0} of {1} rows.", Database.Cube.Name, rows), start);
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                WriteLog(ex.Message, start);
                throw;
            }
        }

        /// <summary>
        /// Removes the package's database from the Analysis Services server.
        /// </summary>
        public void DeleteAnalysisDatabase()
        {
            Database.Delete();
        }

        /// <summary>
        /// Creates the staging database when it cannot be opened.
        /// </summary>
        internal void CreateTempDatabase()
        {
            try
            {
                using (SqlConnection cn = GetConnection())
                {
                    cn.Open();
                    return;
                }
            }
            catch (SqlException)
            {
            }
            using (SqlConnection cn = new SqlConnection(Relay.ToConnectionString(null)))
            {
                cn.Open();
                new SqlCommand("CREATE DATABASE " + FactView.Quote(LocalDbName), cn).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies the table's source rows into its staging table, renaming the table first when
        /// another table of the package has its name.
        /// </summary>
        internal void ImportTable(DbEntity table)
        {
            string name = table.Name;
            for (int n = 1; Entities.Any(e => e != table && string.Equals(e.Name, table.Name, StringComparison.OrdinalIgnoreCase)); n++)
            {
                table.Name = name + n;
            }
            using (SqlConnection cn = GetConnection())
            using (IDataReader rows = table.Adapter.GetReader(table))
            {
                cn.Open();
                table.RowCount = StageTable(cn, table.Name, rows);
            }
        }

        /// <summary>
        /// (Re)creates the staging table with the reader's columns and copies its rows in; the number
        /// of rows staged.
        /// </summary>
        private static long StageTable(SqlConnection cn, string table, IDataReader rows)
        {
            List<string> columns = new List<string>();
            for (int i = 0; i < rows.FieldCount; i++)
            {
                columns.Add(FactView.Quote(rows.GetName(i)) + " " + SqlType(rows.GetFieldType(i)) + " NULL");
            }
            new SqlCommand("DROP TABLE IF EXISTS " + FactView.Quote(table), cn).ExecuteNonQuery();
            new SqlCommand("CREATE TABLE " + FactView.Quote(table) + " (" + string.Join(", ", columns) + ")", cn).ExecuteNonQuery();
            using (SqlBulkCopy bulk = new SqlBulkCopy(cn))
            {
                bulk.DestinationTableName = FactView.Quote(table);
                bulk.BulkCopyTimeout = 0;
                bulk.WriteToServer(rows);
            }
            return Convert.ToInt64(new SqlCommand("SELECT COUNT(*) FROM " + FactView.Quote(table), cn).ExecuteScalar());
        }

        private static string SqlType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return "bit";
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    return "int";
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return "bigint";
                case TypeCode.Single:
                case TypeCode.Double:
                    return "float";
                case TypeCode.Decimal:
                    return "decimal(28, 8)";
                case TypeCode.DateTime:
                    return "datetime";
                default:
                    return "nvarchar(max)";
            }
        }

        /// <summary>
        /// The cube database of the fact rows, in the OLAP stand-in's format.
        /// </summary>
        private XElement BuildCube(out int rowCount)
        {
            DbEntity primary = PrimaryEntity;
            if (primary == null)
            {
                throw new Exception("The package has no fact table.");
            }
            List<EntityColumn> columns = FactView.Columns.Where(c => FactView.IsFrom(c, primary)).ToList();
            List<EntityColumn> attributes = columns.Where(c => c.Type == EntityColumnType.Attribute && c.Visible && !c.IsSystemObject).ToList();
            List<EntityColumn> measures = columns.Where(c => c.Type == EntityColumnType.Measure && !c.IsSystemObject).ToList();
            List<SortedSet<string>> members = attributes.Select(a => new SortedSet<string>(StringComparer.OrdinalIgnoreCase)).ToList();
            XElement cube = new XElement("Cube", new XAttribute("Name", Database.Cube.Name));
            List<XElement> facts = new List<XElement>();
            using (SqlConnection cn = GetConnection())
            {
                cn.Open();
                using (SqlDataReader reader = new SqlCommand(FactView.GetSelect(primary), cn).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        XElement fact = new XElement("Fact");
                        for (int a = 0; a < attributes.Count; a++)
                        {
                            string member = MemberName(reader[columns.IndexOf(attributes[a])]);
                            members[a].Add(member);
                            fact.SetAttributeValue(XmlConvert.EncodeLocalName(attributes[a].Alias), member);
                        }
                        for (int m = 0; m < measures.Count; m++)
                        {
                            object value = reader[columns.IndexOf(measures[m])];
                            if (!(value is DBNull))
                            {
                                double number = measures[m].IsNumber ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 1;
                                fact.SetAttributeValue("m" + m, number.ToString("R", CultureInfo.InvariantCulture));
                            }
                        }
                        facts.Add(fact);
                    }
                }
            }
            for (int a = 0; a < attributes.Count; a++)
            {
                cube.Add(new XElement("Dimension", new XAttribute("Name", attributes[a].Alias), new XAttribute("Hierarchy", attributes[a].Alias),
                    new XElement("Level", new XAttribute("Name", attributes[a].Alias)),
                    members[a].Select(v => new XElement("Member", new XAttribute("Name", v)))));
            }
            for (int m = 0; m < measures.Count; m++)
            {
                cube.Add(new XElement("Measure", new XAttribute("Name", measures[m].Alias), new XAttribute("Column", "m" + m),
                    new XAttribute("Aggregate", measures[m].Aggregation.ToString()), new XAttribute("FormatString", measures[m].FormatString ?? string.Empty)));
            }
            cube.Add(facts);
            rowCount = facts.Count;
            return new XElement("Database", new XAttribute("Name", Database.DatabaseName), new XAttribute("Description", Database.Name), cube);
        }

        /// <summary>
        /// A value as a member name: dates as yyyy-MM-dd (with the time when it has one), a missing
        /// value as "Unknown".
        /// </summary>
        private static string MemberName(object value)
        {
            if (value is DBNull || value == null || Convert.ToString(value, CultureInfo.InvariantCulture).Trim().Length == 0)
            {
                return "Unknown";
            }
            if (value is DateTime)
            {
                DateTime d = (DateTime)value;
                return d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        private void WriteLog(string message, DateTime start)
        {
            OleDbConnection cn = GlobalCache.Current.GetConnection();
            try
            {
                ProcessLog log = new ProcessLog();
                log.Connection = cn;
                log.PackageId = PackageId;
                log.Date = start;
                log.Message = message;
                log.Duration = (DateTime.Now - start).TotalSeconds;
                log.Insert();
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }
    }
}
