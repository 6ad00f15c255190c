using System;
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
    }
}
