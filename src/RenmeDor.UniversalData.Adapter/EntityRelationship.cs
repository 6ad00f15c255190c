using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// A column of the source matched with a column of the looked-up table.
    /// </summary>
    [Serializable]
    public class ColumnMapping
    {
        public EntityColumn Source;
        public EntityColumn Destination;
    }

    /// <summary>
    /// A lookup: the rows of Source (the fact view) joined to the table Destination on the mapped
    /// columns (an outer join keeps the rows without a match), bringing Columns of it into the source.
    /// </summary>
    [Serializable]
    public class EntityRelationship : ICloneable
    {
        public GenericEntity Source;
        public DbEntity Destination;
        public List<ColumnMapping> Mappings = new List<ColumnMapping>();

        /// <summary>The source's columns taken from the destination.</summary>
        public List<EntityColumn> Columns = new List<EntityColumn>();

        /// <summary>A lookup that the package keeps for itself (not listed to the user).</summary>
        public bool IsSystemObject;
        public bool OuterJoin;

        public bool ContainsColumn(string name)
        {
            return Columns.Exists(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A copy with copies of its mappings and lists.
        /// </summary>
        public object Clone()
        {
            EntityRelationship copy = (EntityRelationship)MemberwiseClone();
            copy.Mappings = Mappings.Select(m => new ColumnMapping { Source = m.Source, Destination = m.Destination }).ToList();
            copy.Columns = new List<EntityColumn>(Columns);
            return copy;
        }

        /// <summary>
        /// Throws unless each mapping names a column and the mapped columns of the staged destination
        /// identify its rows, so that the lookup repeats no source row.
        /// </summary>
        public void Validate(IDbConnection cn)
        {
            if (Mappings.Count == 0 || Mappings.Exists(m => m.Source == null || m.Destination == null))
            {
                throw new InvalidOperationException(string.Format("The lookup of {0} maps a column that does not exist.", Destination.Name));
            }
            SqlConnection sc = (SqlConnection)cn;
            if (sc.State != ConnectionState.Open)
            {
                sc.Open();
            }
            string keys = string.Join(", ", Mappings.Select(m => GenericEntity.Quote(m.Destination.Name)));
            object repeated = new SqlCommand("SELECT COUNT(*) FROM (SELECT " + keys + " FROM " + GenericEntity.Quote(Destination.Name) + " GROUP BY " + keys + " HAVING COUNT(*) > 1) d", sc).ExecuteScalar();
            if (Convert.ToInt64(repeated) > 0)
            {
                throw new InvalidOperationException(string.Format("The values of {0} repeat in {1}: the lookup would repeat rows.", string.Join(", ", Mappings.Select(m => m.Destination.Name)), Destination.Name));
            }
        }
    }
}
