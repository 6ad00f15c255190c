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

        public DataPackageDefV2()
        {
            Attach();
        }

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
        /// A new, closed connection to the staging database (on the site's staging server when the
        /// package names none yet).
        /// </summary>
        public SqlConnection GetConnection()
        {
            Attach();
            if (string.IsNullOrEmpty(Relay.ServerName))
            {
                DataPackageHandler.GetLocalSqlInfo(this);
            }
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
        /// another table of the package has its name. A table staged before takes the rows in its
        /// refresh mode (a manual refresh's, once): replaced, appended, or merged on its refresh keys;
        /// appended and merged rows of a database source come from its refresh command when it has one.
        /// </summary>
        internal void ImportTable(DbEntity table)
        {
            string name = table.Name;
            for (int n = 1; Entities.Any(e => e != table && string.Equals(e.Name, table.Name, StringComparison.OrdinalIgnoreCase)); n++)
            {
                table.Name = name + n;
            }
            RefreshMode mode = table.ManualRefresh ? table.TempRefreshMode : table.RefreshMode;
            DbEntity source = table;
            if (table.ManualRefresh && !string.IsNullOrEmpty(table.TempSourceName))
            {
                source = new DbEntity { Adapter = table.Adapter, Name = table.TempSourceName, QualifiedName = table.TempQualifiedSourceName, Database = table.Database, Columns = table.Columns };
            }
            else if (mode != RefreshMode.Replace && !string.IsNullOrEmpty(table.RefreshCommand) && table.Adapter is RelationalAdapter)
            {
                source = new DbEntity { Adapter = table.Adapter, Name = table.Name, Database = table.Database, Type = DbEntityType.Query, CommandText = table.RefreshCommand, Columns = table.Columns };
            }
            using (SqlConnection cn = GetConnection())
            using (IDataReader rows = table.Adapter.GetReader(source))
            {
                cn.Open();
                if (mode == RefreshMode.Replace || !IsStaged(cn, table.Name))
                {
                    table.RowCount = StageTable(cn, table.Name, rows);
                }
                else
                {
                    string target = FactView.Quote(table.Name), staged = FactView.Quote(table.Name + "__new");
                    StageTable(cn, table.Name + "__new", rows);
                    string[] keys = table.RefreshKeys ?? new string[0];
                    if (mode == RefreshMode.Merge && keys.Length > 0)
                    {
                        new SqlCommand("DELETE FROM " + target + " WHERE EXISTS (SELECT 1 FROM " + staged + " n WHERE "
                            + string.Join(" AND ", keys.Select(k => "n." + FactView.Quote(k) + " = " + target + "." + FactView.Quote(k))) + ")", cn).ExecuteNonQuery();
                    }
                    string columns = string.Join(", ", Enumerable.Range(0, rows.FieldCount).Select(i => FactView.Quote(rows.GetName(i))));
                    new SqlCommand("INSERT INTO " + target + " (" + columns + ") SELECT " + columns + " FROM " + staged, cn).ExecuteNonQuery();
                    new SqlCommand("DROP TABLE " + staged, cn).ExecuteNonQuery();
                    table.RowCount = Convert.ToInt64(new SqlCommand("SELECT COUNT(*) FROM " + target, cn).ExecuteScalar());
                }
            }
            table.ManualRefresh = false;
        }

        private static bool IsStaged(SqlConnection cn, string table)
        {
            try
            {
                new SqlCommand("SELECT COUNT(*) FROM " + FactView.Quote(table) + " WHERE 1 = 0", cn).ExecuteScalar();
                return true;
            }
            catch (SqlException)
            {
                return false;
            }
        }

        /// <summary>
        /// (Re)creates the staging table with the reader's columns and copies its rows in; the number
        /// of rows staged.
        /// </summary>
        internal static long StageTable(SqlConnection cn, string table, IDataReader rows)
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
            List<EntityColumn> columns = FactView.Columns.Where(c => !c.MarkedForDelete).ToList();
            List<EntityColumn> attributes = columns.Where(c => c.Type == EntityColumnType.Attribute && c.Visible && !c.IsSystemObject).ToList();
            List<EntityColumn> measures = columns.Where(c => c.Type == EntityColumnType.Measure && !c.IsSystemObject).ToList();
            List<SortedSet<string>> members = attributes.Select(a => new SortedSet<string>(StringComparer.OrdinalIgnoreCase)).ToList();
            XElement cube = new XElement("Cube", new XAttribute("Name", Database.Cube.Name), new XAttribute("Table", primary.Name));
            List<XElement> facts = new List<XElement>();
            using (SqlConnection cn = GetConnection())
            {
                cn.Open();
                using (SqlDataReader reader = new SqlCommand(FactView.GetSelect(true), cn).ExecuteReader())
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

        /// <summary>
        /// Gives the fact view and every table the package as theirs (their staging database).
        /// </summary>
        internal void Attach()
        {
            FactView.Package = this;
            foreach (DbEntity e in Adapters.SelectMany(g => g.Entities))
            {
                e.Package = this;
            }
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            Attach();
        }

        /// <summary>
        /// True when the fact view's settings or a lookup use the column (or the fact view's column of it).
        /// </summary>
        public bool IsColumnReferenced(EntityColumn column)
        {
            return column != null && (FactView.IsColumnReferenced(column) || FactView.IsColumnReferenced(FactView.FindColumn(column))
                || FactView.Relationships.Exists(r => r.Mappings.Exists(m => m.Destination == column)));
        }

        /// <summary>
        /// Drops the fact view's columns and lookups of tables the package no longer has.
        /// </summary>
        public void CleanupOrphans(SqlConnection cn)
        {
            CleanupOrphans();
            List<DbEntity> tables = Entities.ToList();
            FactView.Relationships.RemoveAll(r => !tables.Contains(r.Destination));
        }

        /// <summary>
        /// Drops the staging tables of the tables marked for deletion and takes them (and the sources
        /// left without tables) out of the package.
        /// </summary>
        public void CleanupEntities(SqlConnection cn)
        {
            foreach (AdapterGroup g in Adapters)
            {
                foreach (DbEntity e in g.Entities.Where(e => e.MarkedForDelete))
                {
                    if (cn.State != ConnectionState.Open)
                    {
                        cn.Open();
                    }
                    new SqlCommand("DROP TABLE IF EXISTS " + FactView.Quote(e.Name), cn).ExecuteNonQuery();
                    FactView.Columns.RemoveAll(c => c.Entity == e);
                    FactView.Relationships.RemoveAll(r => r.Destination == e);
                }
                g.Entities.RemoveAll(e => e.MarkedForDelete);
            }
            Adapters.RemoveAll(g => g.Entities.Count == 0);
        }

        /// <summary>
        /// Renames the staging database.
        /// </summary>
        public void RenameTempDatabase(string name)
        {
            using (SqlConnection cn = new SqlConnection(Relay.ToConnectionString(null)))
            {
                cn.Open();
                new SqlCommand("ALTER DATABASE " + FactView.Quote(LocalDbName) + " MODIFY NAME = " + FactView.Quote(name), cn).ExecuteNonQuery();
            }
            LocalDbName = name;
        }

        /// <summary>
        /// The sources and their tables as the designer lists them:
        /// &lt;entities&gt;&lt;adapter index type&gt;&lt;entity index name primary query/&gt;…&lt;/adapter&gt;…&lt;/entities&gt;;
        /// an entity's index is its runtime index.
        /// </summary>
        public string SerializeEntities()
        {
            XElement root = new XElement("entities");
            int index = 0;
            for (int g = 0; g < Adapters.Count; g++)
            {
                XElement group = new XElement("adapter", new XAttribute("index", g), new XAttribute("type", Adapters[g].Adapter.GetType().Name));
                foreach (DbEntity e in Adapters[g].Entities)
                {
                    if (!e.MarkedForDelete)
                    {
                        group.Add(new XElement("entity", new XAttribute("index", index), new XAttribute("name", e.Name), new XAttribute("primary", e == PrimaryEntity ? 1 : 0),
                            new XAttribute("query", e.Type == DbEntityType.Query ? 1 : 0)));
                    }
                    index++;
                }
                root.Add(group);
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The cube as the designer's cube tree shows it (the XML of CreateSerializableCube).
        /// </summary>
        public string SerializeCubeSchema()
        {
            using (System.IO.StringWriter sw = new System.IO.StringWriter())
            {
                new System.Xml.Serialization.XmlSerializer(typeof(AnalysisServices.SerialCube)).Serialize(sw, CreateSerializableCube());
                string xml = sw.ToString();
                return xml.Substring(xml.IndexOf("<SerialCube", StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// The cube that processing builds: a dimension of each visible attribute (with its member
        /// properties) and of each hierarchy, or in tabular mode a table of each table's columns; the
        /// measures and calculated measures.
        /// </summary>
        public AnalysisServices.SerialCube CreateSerializableCube()
        {
            AnalysisServices.SerialCube cube = new AnalysisServices.SerialCube { Name = Database.Cube.Name };
            List<EntityColumn> columns = FactView.Columns.Where(c => !c.MarkedForDelete && c.Visible && !c.IsSystemObject).ToList();
            if (IsTabularMode)
            {
                foreach (IGrouping<string, EntityColumn> table in columns.GroupBy(c => c.Entity == null ? FactView.Name : c.Entity.Name))
                {
                    AnalysisServices.SerialDimension d = new AnalysisServices.SerialDimension { Name = table.Key };
                    d.Attributes.AddRange(table.Select(c => c.Alias));
                    cube.Dimensions.Add(d);
                }
            }
            else
            {
                foreach (EntityColumn c in columns.Where(c => c.Type == EntityColumnType.Attribute))
                {
                    AnalysisServices.SerialDimension d = new AnalysisServices.SerialDimension { Name = c.Alias };
                    d.Attributes.Add(c.Alias);
                    d.Attributes.AddRange(c.RelatedColumns.Select(r => r.Alias));
                    cube.Dimensions.Add(d);
                }
                foreach (HierarchySetting h in FactView.Hierarchies)
                {
                    AnalysisServices.SerialDimension d = new AnalysisServices.SerialDimension { Name = h.Name };
                    d.Attributes.AddRange(h.LevelColumns.Select(c => c.Alias));
                    cube.Dimensions.Add(d);
                }
            }
            cube.Measures.AddRange(columns.Where(c => c.Type == EntityColumnType.Measure).Select(c => c.Alias));
            cube.CalculatedMeasures.AddRange(FactView.CalculatedMeasures.Select(m => m.Name));
            return cube;
        }

        /// <summary>
        /// Names in the changes the fact view's columns that processing them removes; throws when
        /// one of those is used by other settings.
        /// </summary>
        public void CheckChangeConflicts(SchemaChanges changes)
        {
            DbEntity table = Entities.FirstOrDefault(e => e.Name == changes.EntityName);
            changes.Conflicts.Clear();
            foreach (string name in changes.Removed.Concat(changes.TypeChanged))
            {
                EntityColumn c = FactView.FindColumn(table == null ? null : table.FindColumnByName(name));
                if (c != null)
                {
                    if (IsColumnReferenced(c))
                    {
                        throw new InvalidOperationException(string.Format("{0} is used by other settings of the package.", c.Alias));
                    }
                    changes.Conflicts.Add(c.Alias);
                }
            }
        }

        /// <summary>
        /// Applies the table's last schema changes to it, to its staging table (removed columns
        /// dropped, new ones added empty until the next import) and to the fact view (a new column of
        /// the fact table joins it); true when there were changes.
        /// </summary>
        public bool ProcessEntityChanges(DbEntity table)
        {
            SchemaChanges changes = table.LastChanges;
            if (changes == null || !changes.Changed)
            {
                return false;
            }
            using (SqlConnection cn = GetConnection())
            {
                cn.Open();
                foreach (string name in changes.Removed.Concat(changes.TypeChanged))
                {
                    EntityColumn old = table.FindColumnByName(name);
                    EntityColumn shown = FactView.FindColumn(old);
                    if (shown != null)
                    {
                        FactView.RemoveColumn(shown);
                    }
                    table.Columns.Remove(old);
                    new SqlCommand("ALTER TABLE " + FactView.Quote(table.Name) + " DROP COLUMN " + FactView.Quote(name), cn).ExecuteNonQuery();
                }
                foreach (EntityColumn c in changes.NewColumns.Where(n => changes.Added.Contains(n.Name) || changes.TypeChanged.Contains(n.Name)))
                {
                    c.Entity = table;
                    table.Columns.Add(c);
                    new SqlCommand("ALTER TABLE " + FactView.Quote(table.Name) + " ADD " + FactView.Quote(c.Name) + " " + SqlType(c.DataType) + " NULL", cn).ExecuteNonQuery();
                    if (table == PrimaryEntity && FactView.FactSql == null)
                    {
                        DbEntity single = new DbEntity { Columns = new List<EntityColumn> { c } };
                        FactView.CopyColumns(single);
                        FactView.Columns[FactView.Columns.Count - 1].Entity = table;
                    }
                }
            }
            table.CachedData = FactView.CachedData = null;
            return true;
        }

        /// <summary>
        /// Copies the settings of the named columns of another package's fact view onto this one's
        /// columns of the same name ("replace": also onto those changed here already; otherwise only
        /// onto those not yet renamed), adds its user-defined columns that this one lacks and, when
        /// asked, its hierarchies whose levels this one has.
        /// </summary>
        public void CopyColumns(FactView source, string[] columns, string existing, bool hierarchies)
        {
            foreach (EntityColumn from in source.FindColumns(columns))
            {
                EntityColumn to = from.IsUserDefined ? FactView.FindColumn(from.Alias) : FactView.Columns.Find(c => !c.IsUserDefined && !c.MarkedForDelete && string.Equals(c.Name, from.Name, StringComparison.OrdinalIgnoreCase));
                if (to == null)
                {
                    if (from.IsUserDefined)
                    {
                        EntityColumn copy = from.Clone();
                        copy.Entity = PrimaryEntity;
                        copy.Alias = FactView.GetValidColumnAlias(from.Alias);
                        copy.KeyColumn = copy.NameColumn = null;
                        copy.RelatedColumns.Clear();
                        FactView.Columns.Add(copy);
                    }
                    continue;
                }
                if (existing != "replace" && to.Alias != to.Name)
                {
                    continue;
                }
                EntityColumn holder = FactView.FindColumn(from.Alias);
                if (holder == null || holder == to)
                {
                    to.Alias = from.Alias;
                }
                to.Type = from.Type;
                to.Aggregation = from.Aggregation;
                to.Visible = from.Visible;
                to.DisplayFolder = from.DisplayFolder;
                to.FormatString = from.FormatString;
                to.DefaultFormats = from.DefaultFormats;
                to.AttributeType = from.AttributeType;
                to.Expression = from.Expression;
                to.ValueMappings = from.ValueMappings == null ? null : from.Clone().ValueMappings;
            }
            if (hierarchies)
            {
                foreach (HierarchySetting h in source.Hierarchies.Where(h => FactView.FindHierarchy(h.Name) == null))
                {
                    List<EntityColumn> levels = h.LevelColumns.Select(l => FactView.FindColumn(l.Alias)).ToList();
                    if (!levels.Contains(null))
                    {
                        FactView.Hierarchies.Add(new HierarchySetting { Name = h.Name, DisplayFolder = h.DisplayFolder, IsGeography = h.IsGeography, LevelColumns = levels });
                    }
                }
            }
        }

        /// <summary>
        /// Looks the table up from the fact view: mappings are pairs of a fact view column (alias) and
        /// a column of the table, columns the table's columns brought into the fact view after the
        /// last mapped one. The table is indexed on the mapped columns, which must identify its rows.
        /// The lookup becomes the designer's current one.
        /// </summary>
        public void LookupEntity(GenericEntity fact, DbEntity destination, string[] mappings, string[] columns, bool outerJoin)
        {
            FactView fv = (FactView)fact;
            if (fv.FindRelationship(destination) != null)
            {
                throw new InvalidOperationException(string.Format("{0} is looked up already.", destination.Name));
            }
            EntityRelationship r = new EntityRelationship { Source = fv, Destination = destination, OuterJoin = outerJoin };
            for (int i = 0; i + 1 < mappings.Length; i += 2)
            {
                r.Mappings.Add(new ColumnMapping { Source = fv.FindColumn(mappings[i]), Destination = destination.FindColumn(mappings[i + 1]) });
            }
            using (SqlConnection cn = GetConnection())
            {
                r.Validate(cn);
                destination.CreateIndex(cn, r.Mappings.Select(m => m.Destination));
            }
            int at = r.Mappings.Max(m => fv.Columns.IndexOf(m.Source));
            foreach (EntityColumn c in destination.FindColumns(columns))
            {
                EntityColumn looked = c.Clone();
                looked.Source = c;
                looked.Entity = destination;
                looked.Alias = fv.GetValidColumnAlias(c.Alias);
                r.Columns.Add(looked);
                fv.Columns.Insert(++at, looked);
            }
            fv.Relationships.Add(r);
            fv.CurrentRelationship = r;
        }

        /// <summary>
        /// Imports every table of the package from its source again (a table with a custom refresh
        /// action runs it instead, after the others); finished is called at the end, when it sets the
        /// importer's status itself.
        /// </summary>
        public void RefreshData(bool background, ImportFinished finished)
        {
            DataImporter importer = new DataImporter(this, Entities.ToList(), null);
            importer.PackageId = PackageId;
            importer.OnImportFinished = finished;
            CurrentImporter = importer;
            if (background)
            {
                importer.Execute();
            }
            else
            {
                importer.Run();
            }
        }
    }
}
