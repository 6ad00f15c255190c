using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace RenmeDor.UniversalData.Adapter
{
    public enum DbEntityType
    {
        Table,
        Query
    }

    /// <summary>
    /// A source table (or query) of an adapter; importing copies its rows into the staging table of
    /// the same name.
    /// </summary>
    [Serializable]
    public class DbEntity : GenericEntity
    {
        [XmlIgnore]
        public BaseAdapter Adapter;

        public string Database = string.Empty;
        public string QualifiedName;
        public string CommandText;
        public DbEntityType Type;
        public bool IsPrimary;
        public bool MarkedForDelete;

        /// <summary>
        /// The rows staged by the last import.
        /// </summary>
        public long RowCount;

        /// <summary>
        /// Reads the columns (names and types) from the source.
        /// </summary>
        public void RetrieveColumns()
        {
            Columns = Adapter.RetrieveColumns(this);
            foreach (EntityColumn c in Columns)
            {
                c.Entity = this;
            }
        }

        /// <summary>
        /// True when both name the same table of the same database.
        /// </summary>
        internal bool IsSameSource(DbEntity other)
        {
            return string.Equals(Database ?? string.Empty, other.Database ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(QualifiedName ?? Name, other.QualifiedName ?? other.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(CommandText ?? string.Empty, other.CommandText ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>The last schema changes found against the source, until they are processed.</summary>
        public SchemaChanges LastChanges;

        /// <summary>The table of a new upload that this table is checked against.</summary>
        public string ValidationTableName = string.Empty;

        public RefreshMode RefreshMode;

        /// <summary>The columns that identify a row when rows are merged.</summary>
        public string[] RefreshKeys = new string[0];

        /// <summary>The SELECT that reads the new rows from a database source, for Append and Merge.</summary>
        public string RefreshCommand = string.Empty;
        public RefreshCommandType RefreshCommandType;

        /// <summary>A refresh of the next import from another table of a new upload, in its own mode.</summary>
        public bool ManualRefresh;
        public string TempSourceName = string.Empty;
        public string TempQualifiedSourceName = string.Empty;
        public RefreshMode TempRefreshMode;

        [NonSerialized]
        private Action _postCustomRefreshAction;

        /// <summary>
        /// Run by a refresh in the place of reading the table from its source, after the other tables.
        /// </summary>
        [XmlIgnore]
        public Action PostCustomRefreshAction
        {
            get { return _postCustomRefreshAction; }
            set { _postCustomRefreshAction = value; }
        }

        /// <summary>
        /// The differences between the table's columns and its source's now (a new upload, or the
        /// table's query); kept as LastChanges.
        /// </summary>
        public SchemaChanges ValidateSchemaChanges()
        {
            return Compare(Adapter.RetrieveColumns(this));
        }

        /// <summary>
        /// The differences between the table's columns and those of the query sql on its source.
        /// </summary>
        public SchemaChanges ValidateSchemaChanges(string sql)
        {
            DbEntity query = new DbEntity { Adapter = Adapter, Name = Name, Database = Database, Type = DbEntityType.Query, CommandText = sql };
            return Compare(Adapter.RetrieveColumns(query));
        }

        private SchemaChanges Compare(List<EntityColumn> source)
        {
            SchemaChanges changes = new SchemaChanges { EntityName = Name, NewColumns = source };
            foreach (EntityColumn c in source)
            {
                EntityColumn mine = FindColumnByName(c.Name);
                if (mine == null)
                {
                    changes.Added.Add(c.Name);
                }
                else if (mine.DataType != c.DataType)
                {
                    changes.TypeChanged.Add(c.Name);
                }
            }
            changes.Removed.AddRange(Columns.Where(c => !source.Exists(s => string.Equals(s.Name, c.Name, StringComparison.OrdinalIgnoreCase))).Select(c => c.Name));
            changes.Changed = changes.Added.Count + changes.Removed.Count + changes.TypeChanged.Count > 0;
            LastChanges = changes;
            return changes;
        }
    }
}
