using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// A table of a package: a source table or query (DbEntity) or the fact view, with its columns.
    /// </summary>
    [Serializable]
    public abstract class GenericEntity
    {
        public string Name;
        public List<EntityColumn> Columns = new List<EntityColumn>();

        [NonSerialized]
        private SqlConnection _connection;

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
    }
}
