using System;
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

        /// <summary>
        /// The SELECT of the fact rows from the staging table of the fact table: each column of it
        /// under its alias.
        /// </summary>
        internal string GetSelect(DbEntity primary)
        {
            string columns = string.Join(", ", Columns.Where(c => IsFrom(c, primary)).Select(c => Quote(c.Name) + " AS " + Quote(c.Alias)));
            return "SELECT " + columns + " FROM " + Quote(primary.Name);
        }

        internal static bool IsFrom(EntityColumn c, DbEntity table)
        {
            return !c.MarkedForDelete && c.Entity == table;
        }

        internal static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
