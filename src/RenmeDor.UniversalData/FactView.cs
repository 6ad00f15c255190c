using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using RenmeDor.UniversalData.Adapter;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// The rows the package's cube is built from: columns of its tables, each an attribute or a measure
    /// under its alias.
    /// </summary>
    [Serializable]
    public class FactView : GenericEntity
    {
        /// <summary>
        /// Words that may not name a cube object.
        /// </summary>
        private static readonly string[] ReservedWords = { "All", "Measures", "Members", "Children", "Dimension", "Hierarchy", "Level", "Select", "From", "Where", "On" };

        public FactView()
        {
            Name = "FactView";
        }

        public void Clear()
        {
            Columns.Clear();
            FactSql = null;
        }

        /// <summary>
        /// Adds the table's columns: numbers as summed measures, the others as attributes.
        /// </summary>
        public void CopyColumns(DbEntity table)
        {
            foreach (EntityColumn c in table.Columns)
            {
                EntityColumn fc = c.Clone();
                fc.Source = c;
                fc.Entity = table;
                fc.Type = c.IsNumber ? EntityColumnType.Measure : EntityColumnType.Attribute;
                fc.Aggregation = ColumnAggregation.Sum;
                Columns.Add(fc);
            }
        }

        /// <summary>
        /// Gives a column whose alias is a reserved word the alias with "_" after it.
        /// </summary>
        public void CheckReservedWord()
        {
            foreach (EntityColumn c in Columns)
            {
                if (ReservedWords.Any(w => w.Equals(c.Alias, StringComparison.OrdinalIgnoreCase)))
                {
                    c.Alias = c.Alias + "_";
                }
            }
        }

        public List<CalculatedMeasure> CalculatedMeasures = new List<CalculatedMeasure>();
        public List<HierarchySetting> Hierarchies = new List<HierarchySetting>();
        public List<EntityRelationship> Relationships = new List<EntityRelationship>();
        public List<DrillthroughColumn> DrillthroughAttributes = new List<DrillthroughColumn>();
        public List<DrillthroughColumn> DrillthroughMeasures = new List<DrillthroughColumn>();

        /// <summary>Columns were added since the lookups' indexes were last checked.</summary>
        public bool Dirty;

        /// <summary>The SELECT on the staging tables that the fact rows come from, in the place of the fact table.</summary>
        public string FactSql;

        /// <summary>The lookup the designer works on (the last one made).</summary>
        public object CurrentRelationship;

        /// <summary>
        /// A column of a drillthrough action: its name, place and whether it is shown.
        /// </summary>
        [Serializable]
        public class DrillthroughColumn
        {
            public string Name;
            public int Index;
            public bool Enabled;

            public DrillthroughColumn(string name, int index, bool enabled)
            {
                Name = name;
                Index = index;
                Enabled = enabled;
            }
        }

        /// <summary>
        /// The fact view's column that shows that column of a table (or is it), or null.
        /// </summary>
        public EntityColumn FindColumn(EntityColumn column)
        {
            if (column == null)
            {
                return null;
            }
            return Columns.Find(f => !f.MarkedForDelete && (f == column || f.Source == column
                || (!f.IsUserDefined && f.Entity == column.Entity && string.Equals(f.Name, column.Name, StringComparison.OrdinalIgnoreCase))));
        }

        public CalculatedMeasure FindCalculatedMeasure(string name)
        {
            return CalculatedMeasures.Find(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public HierarchySetting FindHierarchy(string name)
        {
            return Hierarchies.Find(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The lookup of the table, or null.
        /// </summary>
        public EntityRelationship FindRelationship(DbEntity table)
        {
            return Relationships.Find(r => r.Destination == table);
        }

        public override EntityRelationship FindRelationshipByMappingSource(EntityColumn column)
        {
            return Relationships.Find(r => r.Mappings.Exists(m => m.Source == column));
        }

        /// <summary>
        /// True when a hierarchy, a lookup or another column's settings (key, name, member property,
        /// the date its buckets count from) use the column.
        /// </summary>
        public bool IsColumnReferenced(EntityColumn column)
        {
            return column != null && (Hierarchies.Exists(h => h.LevelColumns.Contains(column))
                || Relationships.Exists(r => r.Mappings.Exists(m => m.Source == column))
                || Columns.Exists(o => o != column && (o.KeyColumn == column || o.NameColumn == column || o.RelatedColumns.Contains(column)
                    || (o.Buckets != null && o.Buckets.BaseDate == column))));
        }

        /// <summary>
        /// Takes the column out of the fact view, its lookup and its drillthrough; true when it was a
        /// lookup's column.
        /// </summary>
        public override bool RemoveColumn(EntityColumn column)
        {
            Columns.Remove(column);
            DrillthroughAttributes.RemoveAll(d => d.Name == column.Alias);
            DrillthroughMeasures.RemoveAll(d => d.Name == column.Alias);
            bool lookup = false;
            foreach (EntityRelationship r in Relationships)
            {
                lookup |= r.Columns.Remove(column);
            }
            return lookup;
        }

        /// <summary>
        /// Indexes the looked-up tables on their mapped columns again after columns were added.
        /// </summary>
        public void CheckIndexes(SqlConnection cn)
        {
            if (!Dirty)
            {
                return;
            }
            foreach (EntityRelationship r in Relationships)
            {
                IEnumerable<EntityColumn> keys = r.Mappings.Select(m => m.Destination);
                r.Destination.DropIndex(cn, keys);
                r.Destination.CreateIndex(cn, keys);
            }
            Dirty = false;
        }

        /// <summary>
        /// Takes the fact rows from the SELECT (on the staging tables) with its columns, keeping the
        /// user-defined ones and dropping the lookups; an empty statement goes back to the fact table.
        /// </summary>
        public void ApplyFactSql(string sql)
        {
            Relationships.Clear();
            CurrentRelationship = null;
            if (string.IsNullOrWhiteSpace(sql))
            {
                FactSql = null;
                Clear();
                CopyColumns(Package.PrimaryEntity);
                return;
            }
            List<EntityColumn> columns = new List<EntityColumn>();
            using (SqlConnection cn = Package.GetConnection())
            {
                cn.Open();
                using (SqlDataReader r = new SqlCommand("SELECT * FROM (" + sql + ") q WHERE 1 = 0", cn).ExecuteReader())
                {
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        EntityColumn c = new EntityColumn(r.GetName(i), r.GetFieldType(i));
                        c.Type = c.IsNumber ? EntityColumnType.Measure : EntityColumnType.Attribute;
                        columns.Add(c);
                    }
                }
            }
            FactSql = sql;
            Columns.RemoveAll(c => !c.IsUserDefined);
            Columns.InsertRange(0, columns);
        }

        /// <summary>
        /// The type of the expression's value on the fact rows; throws when the staging database
        /// cannot evaluate it.
        /// </summary>
        public Type EvaluateUserExpression(string name, string expr)
        {
            using (SqlConnection cn = Package.GetConnection())
            {
                cn.Open();
                using (SqlDataReader r = new SqlCommand("SELECT (" + expr + ") AS " + Quote(name) + " FROM " + FromClause(new Dictionary<GenericEntity, string>()) + " WHERE 1 = 0", cn).ExecuteReader())
                {
                    return r.GetFieldType(0);
                }
            }
        }

        /// <summary>
        /// Throws when the staging database cannot read the fact rows as the columns say.
        /// </summary>
        public void Validate()
        {
            using (SqlConnection cn = Package.GetConnection())
            {
                cn.Open();
                new SqlCommand(GetSelect(true) + " WHERE 1 = 0", cn).ExecuteReader().Close();
            }
        }

        /// <summary>
        /// Forgets the rows read for the designer, after the tables are imported again.
        /// </summary>
        public void ResetStatistics()
        {
            CachedData = null;
            foreach (DbEntity e in Package.Entities)
            {
                e.CachedData = null;
            }
        }

        /// <summary>
        /// The fact table (or the fact SQL) as t0, each lookup's table joined as t1, t2 … on its mappings.
        /// </summary>
        internal override string FromClause(Dictionary<GenericEntity, string> aliases)
        {
            aliases = aliases ?? new Dictionary<GenericEntity, string>();
            aliases[this] = "t0";
            string from;
            if (FactSql != null)
            {
                from = "(" + FactSql + ") t0";
            }
            else
            {
                DbEntity primary = Package.PrimaryEntity;
                if (primary == null)
                {
                    throw new InvalidOperationException("The package has no fact table.");
                }
                aliases[primary] = "t0";
                from = Quote(primary.Name) + " t0";
            }
            int n = 1;
            foreach (EntityRelationship r in Relationships.Where(r => !r.Destination.MarkedForDelete))
            {
                string alias = "t" + n++;
                string on = string.Join(" AND ", r.Mappings.Select(m => ColumnSql(m.Source, aliases, false) + " = " + alias + "." + Quote(m.Destination.Name)));
                aliases[r.Destination] = alias;
                from += (r.OuterJoin ? " LEFT OUTER JOIN " : " INNER JOIN ") + Quote(r.Destination.Name) + " " + alias + " ON " + on;
            }
            return from;
        }
    }
}
