using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// A table of a package: a source table or query (DbEntity) or the fact view, with its columns.
    /// Its rows are read from the staging database through Connection (opened when closed, left to
    /// the caller to close), each column under its alias with its value mappings and buckets applied.
    /// </summary>
    [Serializable]
    public abstract class GenericEntity
    {
        public string Name;
        public List<EntityColumn> Columns = new List<EntityColumn>();
        public ColumnsVisibility ColumnsVisibility = new ColumnsVisibility();

        /// <summary>
        /// The rows (0-based) of the page that GetReader(true) reads: BeginRowNum up to, not
        /// including, EndRowNum.
        /// </summary>
        public int BeginRowNum;
        public int EndRowNum;

        [NonSerialized]
        private SqlConnection _connection;

        [NonSerialized]
        private string _cachedData;

        /// <summary>
        /// The package the entity belongs to (its staging database), once the package has taken it.
        /// </summary>
        internal DataPackageDefV2 Package;

        /// <summary>
        /// The staging connection the entity's data is read through.
        /// </summary>
        [XmlIgnore]
        public SqlConnection Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }

        /// <summary>
        /// The last page of rows sent to the designer's grid.
        /// </summary>
        [XmlIgnore]
        public string CachedData
        {
            get { return _cachedData; }
            set { _cachedData = value; }
        }

        /// <summary>
        /// The column of that alias (any case) that is not marked for deletion, or null.
        /// </summary>
        public EntityColumn FindColumn(string alias)
        {
            return Columns.Find(c => !c.MarkedForDelete && string.Equals(c.Alias, alias, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The column of that name (any case), or null.
        /// </summary>
        public EntityColumn FindColumnByName(string name)
        {
            return Columns.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The columns of those aliases (or names), skipping the ones there are not.
        /// </summary>
        public List<EntityColumn> FindColumns(string[] names)
        {
            return (names ?? new string[0]).Select(n => FindColumn(n) ?? FindColumnByName(n)).Where(c => c != null).ToList();
        }

        /// <summary>
        /// The lookup that joins on the column; none on a source table.
        /// </summary>
        public virtual EntityRelationship FindRelationshipByMappingSource(EntityColumn column)
        {
            return null;
        }

        /// <summary>
        /// Takes the column out; true when the caller must refresh its lists of lookups. A source
        /// table's column stays staged, marked for deletion.
        /// </summary>
        public virtual bool RemoveColumn(EntityColumn column)
        {
            column.MarkedForDelete = true;
            return false;
        }

        /// <summary>
        /// The name itself when no column has it as alias, else the name with the first free number.
        /// </summary>
        public string GetValidColumnAlias(string name)
        {
            string alias = name;
            for (int n = 1; FindColumn(alias) != null; n++)
            {
                alias = name + n;
            }
            return alias;
        }

        /// <summary>
        /// Sorts the grid by the column of that alias ("asc", "desc", else unsorted) alone; true when
        /// that changed the sorting.
        /// </summary>
        public bool ChangeSorting(string by, string dir)
        {
            EntityColumn column = string.IsNullOrEmpty(by) ? null : FindColumn(by);
            ColumnSortOrder order = "asc".Equals(dir, StringComparison.OrdinalIgnoreCase) ? ColumnSortOrder.Asc
                : "desc".Equals(dir, StringComparison.OrdinalIgnoreCase) ? ColumnSortOrder.Desc : ColumnSortOrder.None;
            bool changed = false;
            foreach (EntityColumn c in Columns)
            {
                ColumnSortOrder wanted = c == column ? order : ColumnSortOrder.None;
                changed |= c.UISortOrder != wanted;
                c.UISortOrder = wanted;
            }
            return changed;
        }

        /// <summary>
        /// The rows: the page BeginRowNum–EndRowNum in the grid's sorting, or all of them. Without a
        /// connection set the entity reads through one of its own, closed with the reader.
        /// </summary>
        public SqlDataReader GetReader(bool paged)
        {
            string sql = GetSelect(true);
            List<string> order = Columns.Where(c => !c.MarkedForDelete && c.UISortOrder != ColumnSortOrder.None)
                .Select(c => Quote(c.Alias) + (c.UISortOrder == ColumnSortOrder.Desc ? " DESC" : " ASC")).ToList();
            if (paged)
            {
                sql += " ORDER BY " + (order.Count > 0 ? string.Join(", ", order) : "(SELECT NULL)")
                    + string.Format(CultureInfo.InvariantCulture, " OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", Math.Max(0, BeginRowNum), Math.Max(0, EndRowNum - BeginRowNum));
            }
            else if (order.Count > 0)
            {
                sql += " ORDER BY " + string.Join(", ", order);
            }
            if (Connection == null)
            {
                SqlConnection own = Package.GetConnection();
                own.Open();
                return new SqlCommand(sql, own) { CommandTimeout = 0 }.ExecuteReader(CommandBehavior.CloseConnection);
            }
            return new SqlCommand(sql, OpenConnection()) { CommandTimeout = 0 }.ExecuteReader();
        }

        public int GetRowCount()
        {
            return Convert.ToInt32(new SqlCommand("SELECT COUNT(*) FROM " + FromClause(null), OpenConnection()).ExecuteScalar());
        }

        /// <summary>
        /// The number of distinct values of the column (of that alias or name), as staged.
        /// </summary>
        public int GetDistinctCount(string column)
        {
            string x = RawColumn(column);
            return Convert.ToInt32(new SqlCommand("SELECT COUNT(*) FROM (SELECT " + x + " AS v FROM " + FromClause(null) + " GROUP BY " + x + ") d", OpenConnection()).ExecuteScalar());
        }

        /// <summary>
        /// The distinct staged values of the column (of that alias or name), in order, at most top of
        /// them (all when negative): Value, the Count of its rows, and the value again in the place of
        /// its mapped value.
        /// </summary>
        public IDataReader SelectDistinct(string column, int top)
        {
            string x = RawColumn(column);
            string sql = "SELECT " + (top >= 0 ? "TOP " + top.ToString(CultureInfo.InvariantCulture) + " " : string.Empty)
                + x + " AS [Value], COUNT(*) AS [Count], " + x + " AS [Mapped] FROM " + FromClause(null) + " GROUP BY " + x + " ORDER BY 1";
            return new SqlCommand(sql, OpenConnection()).ExecuteReader();
        }

        /// <summary>
        /// Indexes the staging table on the columns.
        /// </summary>
        public void CreateIndex(IDbConnection cn, IEnumerable<EntityColumn> columns)
        {
            List<EntityColumn> list = columns.Where(c => c != null).ToList();
            if (list.Count > 0)
            {
                Execute(cn, "CREATE INDEX " + Quote(IndexName(list)) + " ON " + Quote(Name) + " (" + string.Join(", ", list.Select(c => Quote(c.Name))) + ")");
            }
        }

        public void DropIndex(IDbConnection cn, IEnumerable<EntityColumn> columns)
        {
            List<EntityColumn> list = columns.Where(c => c != null).ToList();
            if (list.Count > 0)
            {
                Execute(cn, "DROP INDEX IF EXISTS " + Quote(IndexName(list)) + " ON " + Quote(Name));
            }
        }

        /// <summary>
        /// The SELECT of the rows, each column not marked for deletion under its alias; transformed:
        /// with value mappings and buckets applied.
        /// </summary>
        internal string GetSelect(bool transformed)
        {
            Dictionary<GenericEntity, string> aliases = new Dictionary<GenericEntity, string>();
            string from = FromClause(aliases);
            List<string> columns = Columns.Where(c => !c.MarkedForDelete).Select(c => ColumnSql(c, aliases, transformed) + " AS " + Quote(c.Alias)).ToList();
            return "SELECT " + (columns.Count > 0 ? string.Join(", ", columns) : "NULL AS " + Quote("none")) + " FROM " + from;
        }

        /// <summary>
        /// The FROM clause of the rows; aliases, when given, takes the table alias of each entity read.
        /// </summary>
        internal virtual string FromClause(Dictionary<GenericEntity, string> aliases)
        {
            if (aliases != null)
            {
                aliases[this] = "t0";
            }
            return Quote(Name) + " t0";
        }

        /// <summary>
        /// The SQL of a column's value: its expression, or its table's column (NULL when its table is
        /// not read), transformed by its value mappings or buckets.
        /// </summary>
        internal virtual string ColumnSql(EntityColumn c, Dictionary<GenericEntity, string> aliases, bool transformed)
        {
            string raw;
            string alias;
            if (c.IsUserDefined)
            {
                raw = "(" + c.Expression + ")";
            }
            else if (aliases.TryGetValue(c.Entity ?? this, out alias))
            {
                raw = alias + "." + Quote(c.Name);
            }
            else
            {
                return "NULL";
            }
            if (!transformed)
            {
                return raw;
            }
            if (c.ValueMappings != null && c.ValueMappings.Count > 0)
            {
                string text = "LTRIM(RTRIM(CAST(" + raw + " AS nvarchar(max))))";
                ValueMapping none = c.ValueMappings.Find(m => m.Origin == "null");
                return "CASE" + (none != null ? " WHEN " + raw + " IS NULL THEN " + Literal(none.Target) : string.Empty)
                    + string.Concat(c.ValueMappings.Where(m => m != none).Select(m => " WHEN " + text + " = " + Literal(m.Origin) + " THEN " + Literal(m.Target)))
                    + " ELSE " + text + " END";
            }
            if (c.Buckets != null && c.Buckets.Count > 0)
            {
                string x = raw;
                if (c.IsDateTime)
                {
                    string from = c.Buckets.DateType == DateDiscretion.Beginning && c.Buckets.BaseDate != null ? ColumnSql(c.Buckets.BaseDate, aliases, false)
                        : c.Buckets.DateType == DateDiscretion.Reference ? Literal(c.Buckets.UserDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) : "GETDATE()";
                    x = "DATEDIFF(day, " + from + ", " + raw + ")";
                }
                return "CASE" + string.Concat(c.Buckets.Select(b => string.Format(CultureInfo.InvariantCulture, " WHEN {0} >= {1} AND {0} < {2} THEN {3}", x, b.Begin, b.End, Literal(b.Description)))) + " ELSE NULL END";
            }
            return raw;
        }

        /// <summary>
        /// The entity's connection, opened when it is closed.
        /// </summary>
        internal SqlConnection OpenConnection()
        {
            if (Connection == null)
            {
                throw new InvalidOperationException(string.Format("{0} has no staging connection.", Name));
            }
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }
            return Connection;
        }

        private string RawColumn(string column)
        {
            EntityColumn c = FindColumn(column) ?? FindColumnByName(column);
            if (c == null)
            {
                throw new ArgumentException(string.Format("{0} has no column {1}.", Name, column));
            }
            Dictionary<GenericEntity, string> aliases = new Dictionary<GenericEntity, string>();
            FromClause(aliases);
            return ColumnSql(c, aliases, false);
        }

        private string IndexName(List<EntityColumn> columns)
        {
            return "ix_" + Name + "_" + string.Join("_", columns.Select(c => c.Name));
        }

        private static void Execute(IDbConnection cn, string sql)
        {
            SqlConnection sc = (SqlConnection)cn;
            if (sc.State != ConnectionState.Open)
            {
                sc.Open();
            }
            new SqlCommand(sql, sc).ExecuteNonQuery();
        }

        internal static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        internal static string Literal(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
    }
}
