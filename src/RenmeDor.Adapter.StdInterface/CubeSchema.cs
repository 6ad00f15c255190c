/*
 * Builds a cube's schema in a single constructor pass over the schema rowsets of an open
 * AdomdConnection, and then answers name lookups from the result. Cube dimensions are stored as
 * Hierarchy objects; each of their hierarchies is stored as a Dimension named
 * "Dimension.Hierarchy", holding its levels without the (All) level. Every Dimension is kept both
 * in its owner's list and in the flat Dimensions list used by GetDimension. KPIs are keyed by
 * name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using Microsoft.AnalysisServices.AdomdClient;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The schema of one cube as the designers show it: its measures, its dimensions (Hierarchies)
    /// with their attribute hierarchies (Dimensions) and levels, and its KPIs.
    /// </summary>
    [Serializable]
    public class CubeSchema
    {
        public StringCollection Measures = new StringCollection();
        public ArrayList MeasureObjects = new ArrayList();
        public List<string> MeasureDisplayFolders = new List<string>();
        public List<string> MeasureGroups = new List<string>();
        public ArrayList Dimensions = new ArrayList();
        public List<Hierarchy> Hierarchies = new List<Hierarchy>();
        public Hashtable KPIs = new Hashtable();
        public double VersionNumber;

        /// <summary>
        /// Reads the cube's schema rowsets through an open connection on its catalog.
        /// </summary>
        public CubeSchema(AdomdConnection cn, string catalog, string cube)
        {
            // Only the major part of the server version is kept; for example, "11.0.2100" gives
            // 11.
            VersionNumber = double.Parse(cn.ServerVersion.Split('.')[0]);
            foreach (DataRow r in Rows(cn, "MDSCHEMA_MEASURES", catalog, null, cube))
            {
                // Measures and MeasureObjects are filled in the same loop, so their entries share
                // one order.
                Measures.Add((string)r["MEASURE_NAME"]);
                MeasureObjects.Add(new Measure { Name = (string)r["MEASURE_NAME"], Caption = (string)r["MEASURE_CAPTION"] });
            }
            foreach (DataRow d in Rows(cn, "MDSCHEMA_DIMENSIONS", catalog, null, cube))
            {
                // The dimension's default hierarchy is kept as its KeyAttribute, in the form the
                // rowset returns it.
                Hierarchy owner = new Hierarchy { Name = (string)d["DIMENSION_NAME"], Caption = (string)d["DIMENSION_CAPTION"], KeyAttribute = (string)d["DEFAULT_HIERARCHY"] };
                Dimension.DimensionTypes type = (Dimension.DimensionTypes)(int)d["DIMENSION_TYPE"];
                // Hierarchies are restricted by dimension unique name at index 3, so each owner
                // receives only its own hierarchies.
                foreach (DataRow h in Rows(cn, "MDSCHEMA_HIERARCHIES", catalog, null, cube, d["DIMENSION_UNIQUE_NAME"]))
                {
                    // Every hierarchy inherits the dimension type of its owner. With owner
                    // "Product" and hierarchy "Category", the name is "Product.Category".
                    Dimension dim = new Dimension { Name = owner.Name + "." + (string)h["HIERARCHY_NAME"], Caption = (string)h["HIERARCHY_CAPTION"], DimensionType = type, Hierarchy = owner };
                    // Levels numbered 0 are skipped, leaving only the levels below the top level.
                    foreach (DataRow l in Rows(cn, "MDSCHEMA_LEVELS", catalog, null, cube, null, h["HIERARCHY_UNIQUE_NAME"]).Where(l => (int)l["LEVEL_NUMBER"] > 0))
                    {
                        dim.Levels.Add(new Level { Name = (string)l["LEVEL_UNIQUE_NAME"], Caption = (string)l["LEVEL_CAPTION"], LevelType = (Level.LevelTypes)(int)l["LEVEL_TYPE"] });
                    }
                    // A hierarchy counts as an attribute when exactly one level remains after that
                    // filter; zero or several remaining levels make it a hierarchy.
                    dim.IsAttribute = dim.Levels.Count == 1;
                    dim.Icon = dim.IsAttribute ? "attribute.svg" : "hierarchy.svg";
                    owner.Dimensions.Add(dim);
                    Dimensions.Add(dim);
                }
                Hierarchies.Add(owner);
            }
            foreach (DataRow k in Rows(cn, "MDSCHEMA_KPIS", catalog, null, cube))
            {
                // Assigning through the indexer means a later KPI with the same name replaces an
                // earlier one instead of throwing.
                KPIs[(string)k["KPI_NAME"]] = new KPI { Name = (string)k["KPI_NAME"], Caption = (string)k["KPI_CAPTION"] };
            }
        }

        private static IEnumerable<DataRow> Rows(AdomdConnection cn, string schema, params object[] restrictions)
        {
            return cn.GetSchemaDataSet(schema, restrictions).Tables[0].Rows.Cast<DataRow>();
        }

        /// <summary>
        /// The hierarchy or attribute named "Dimension.Hierarchy", with or without brackets; null
        /// when the schema has none.
        /// </summary>
        public Dimension GetDimension(string name)
        {
            // The matching is case-insensitive, and the first match in rowset order wins.
            // "[Product].[Category]" is looked up as "Product.Category".
            return Dimensions.Cast<Dimension>().FirstOrDefault(d => string.Equals(d.Name, Unbracket(name), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The cube dimension of that name, with or without brackets, or null.
        /// </summary>
        public Hierarchy GetHierarchy(string name)
        {
            return Hierarchies.FirstOrDefault(h => string.Equals(h.Name, Unbracket(name), StringComparison.OrdinalIgnoreCase));
        }

        private static string Unbracket(string name)
        {
            // A null name becomes empty and therefore matches only an item whose name is empty.
            return (name ?? string.Empty).Replace("[", string.Empty).Replace("]", string.Empty);
        }
    }
}
