// Stand-in for Analysis Services: the schema rowsets (catalogs, cubes, dimensions, hierarchies,
// levels, measures, members, KPIs) computed from the cube data file.

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// Builds the schema rowsets that AdomdConnection.GetSchemaDataSet answers.
    /// </summary>
    internal static class SchemaRowsets
    {
        /// <summary>
        /// Each rowset has only the columns listed here, with ":Int32" marking an integer column.
        /// The rowsets of Analysis Services have many more columns, such as LAST_SCHEMA_UPDATE in
        /// MDSCHEMA_CUBES.
        /// </summary>
        private static readonly Dictionary<string, string[]> columns = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "DBSCHEMA_CATALOGS", new[] { "CATALOG_NAME", "DESCRIPTION" } },
            { "MDSCHEMA_CUBES", new[] { "CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "CUBE_TYPE", "CUBE_CAPTION", "DESCRIPTION" } },
            { "MDSCHEMA_DIMENSIONS", new[] { "CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "DIMENSION_NAME", "DIMENSION_UNIQUE_NAME", "DIMENSION_CAPTION", "DIMENSION_TYPE:Int32", "DEFAULT_HIERARCHY" } },
            { "MDSCHEMA_HIERARCHIES", new[] { "CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "DIMENSION_UNIQUE_NAME", "HIERARCHY_NAME", "HIERARCHY_UNIQUE_NAME", "HIERARCHY_CAPTION", "ALL_MEMBER" } },
            { "MDSCHEMA_LEVELS", new[] { "CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "DIMENSION_UNIQUE_NAME", "HIERARCHY_UNIQUE_NAME", "LEVEL_NAME", "LEVEL_UNIQUE_NAME", "LEVEL_CAPTION", "LEVEL_NUMBER:Int32", "LEVEL_CARDINALITY:Int32", "LEVEL_TYPE:Int32" } },
            { "MDSCHEMA_MEASURES", new[] { "CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "MEASURE_NAME", "MEASURE_UNIQUE_NAME", "MEASURE_CAPTION", "MEASURE_AGGREGATOR", "DEFAULT_FORMAT_STRING" } },
            { "MDSCHEMA_KPIS", new[] { "CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "MEASUREGROUP_NAME", "KPI_NAME", "KPI_CAPTION" } },
            { "MDSCHEMA_MEMBERS", new[] { "CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "DIMENSION_UNIQUE_NAME", "HIERARCHY_UNIQUE_NAME", "LEVEL_UNIQUE_NAME", "LEVEL_NUMBER:Int32", "MEMBER_NAME", "MEMBER_UNIQUE_NAME", "MEMBER_CAPTION", "PARENT_UNIQUE_NAME", "CHILDREN_CARDINALITY:Int32" } }
        };

        public static DataSet Get(string schemaName, object[] restrictions, string catalog)
        {
            string[] cols;
            if (schemaName == null || !columns.TryGetValue(schemaName, out cols))
            {
                throw new AdomdErrorResponseException(string.Format("The schema rowset '{0}' is not known.", schemaName));
            }
            DataTable table = new DataTable(schemaName.ToUpperInvariant());
            foreach (string col in cols)
            {
                string[] parts = col.Split(':');
                table.Columns.Add(parts[0], parts.Length > 1 ? typeof(int) : typeof(string));
            }

            string wanted = restrictions.Length > 0 && restrictions[0] != null ? restrictions[0].ToString() : null;
            IEnumerable<OlapDatabase> dbs = table.TableName == "DBSCHEMA_CATALOGS"
                ? AdomdServer.Databases
                : AdomdServer.Databases.Where(d => string.Equals(d.Name, wanted ?? AdomdConnection.FindDatabase(catalog).Name, StringComparison.OrdinalIgnoreCase));
            foreach (OlapDatabase db in dbs)
            {
                Fill(table, db);
            }

            for (int i = 0; i < restrictions.Length && i < cols.Length; i++)
            {
                if (restrictions[i] == null)
                {
                    continue;
                }
                string value = Convert.ToString(restrictions[i], CultureInfo.InvariantCulture);
                foreach (DataRow row in table.Select())
                {
                    if (!string.Equals(Convert.ToString(row[i], CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase))
                    {
                        table.Rows.Remove(row);
                    }
                }
            }

            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }

        private static void Fill(DataTable table, OlapDatabase db)
        {
            if (table.TableName == "DBSCHEMA_CATALOGS")
            {
                table.Rows.Add(db.Name, db.Description);
                return;
            }
            foreach (OlapCube cube in db.Cubes)
            {
                switch (table.TableName)
                {
                    case "MDSCHEMA_CUBES":
                        table.Rows.Add(db.Name, string.Empty, cube.Name, "CUBE", cube.Name, string.Empty);
                        break;
                    case "MDSCHEMA_DIMENSIONS":
                        foreach (OlapHierarchy h in cube.Hierarchies)
                        {
                            // This stub gives no row for the Measures dimension. Analysis Services
                            // lists that dimension in MDSCHEMA_DIMENSIONS with DIMENSION_TYPE 2.
                            table.Rows.Add(db.Name, string.Empty, cube.Name, h.Dimension, h.DimensionUniqueName, h.Dimension, h.IsTime ? 1 : 3, h.UniqueName);
                        }
                        break;
                    case "MDSCHEMA_HIERARCHIES":
                        foreach (OlapHierarchy h in cube.Hierarchies)
                        {
                            table.Rows.Add(db.Name, string.Empty, cube.Name, h.DimensionUniqueName, h.Name, h.UniqueName, h.Name, h.All.UniqueName);
                        }
                        break;
                    case "MDSCHEMA_LEVELS":
                        foreach (OlapHierarchy h in cube.Hierarchies)
                        {
                            for (int i = 0; i < h.Levels.Count; i++)
                            {
                                table.Rows.Add(db.Name, string.Empty, cube.Name, h.DimensionUniqueName, h.UniqueName, h.Levels[i], h.LevelUniqueName(i), h.Levels[i], i, h.Members.Count(m => m.Depth == i), LevelType(h.LevelTypes[i]));
                            }
                        }
                        break;
                    case "MDSCHEMA_MEASURES":
                        foreach (OlapMeasure m in cube.Measures)
                        {
                            // MEASURE_AGGREGATOR here is the text of the measure's Aggregate
                            // attribute, such as "sum" or "avg". In Analysis Services this column
                            // is an integer code.
                            table.Rows.Add(db.Name, string.Empty, cube.Name, m.Name, m.Member.UniqueName, m.Name, m.Aggregate, m.FormatString);
                        }
                        break;
                    case "MDSCHEMA_KPIS":
                        foreach (KeyValuePair<string, string> k in cube.Kpis)
                        {
                            table.Rows.Add(db.Name, string.Empty, cube.Name, string.Empty, k.Key, k.Value.Length > 0 ? k.Value : k.Key);
                        }
                        break;
                    default:
                        foreach (OlapHierarchy h in cube.Hierarchies)
                        {
                            foreach (OlapMember m in h.Members)
                            {
                                table.Rows.Add(db.Name, string.Empty, cube.Name, h.DimensionUniqueName, h.UniqueName, m.LevelName, m.Depth, m.Name, m.UniqueName, m.Name, m.Parent == null ? string.Empty : m.Parent.UniqueName, m.Children.Count);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The OLE DB for OLAP level type (MDLEVEL_TYPE_*) of a level's Type attribute: All, a time
        /// level (TimeYears, TimeHalfYears, TimeQuarters, TimeMonths, TimeWeeks, TimeDays) or regular.
        /// </summary>
        private static int LevelType(string type)
        {
            switch (type)
            {
                case "All": return 0x1;
                case "TimeYears": return 0x14;
                case "TimeHalfYears": return 0x24;
                case "TimeQuarters": return 0x44;
                case "TimeMonths": return 0x84;
                case "TimeWeeks": return 0x104;
                case "TimeDays": return 0x204;
                default: return 0;
            }
        }
    }
}
