/*
 * Answers schema questions about an Analysis Services server by reading OLE DB for OLAP schema
 * rowsets through an AdomdConnection. Every public query goes through Use, which works either on
 * the caller's connection or on a short-lived connection built from the ConnectionInfo. Rows
 * passes positional restrictions to GetSchemaDataSet. Children turns a slash-separated path and a
 * lower-cased member name into one rowset query, resolving the hierarchy with Hierarchy and member
 * lists with Members. Each result row becomes a SchemaMember through Item. The ConnectionInfo
 * factories replace null arguments with empty strings, so ConnectionString and Catalog see only
 * empty values, never null ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AnalysisServices.AdomdClient;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The schema reader of Analysis Services ("yukon"): reads the schema rowsets of an
    /// AdomdConnection.
    /// </summary>
    public class AdomdSchemaReader : ISchemaReader, IMdxQuery
    {
        /// <summary>
        /// The other two overloads start from this one, so server and catalog get the same null
        /// handling in every case.
        /// </summary>
        public ConnectionInfo CreateConnectionInfo(string server, string catalog, bool customAssertion)
        {
            return new ConnectionInfo { Server = server ?? string.Empty, InitialCatalog = catalog ?? string.Empty, CustomAssertion = customAssertion };
        }

        public ConnectionInfo CreateConnectionInfo(string server, string catalog, string token, bool customAssertion)
        {
            ConnectionInfo ci = CreateConnectionInfo(server, catalog, customAssertion);
            ci.Token = token ?? string.Empty;
            return ci;
        }

        public ConnectionInfo CreateConnectionInfo(string server, string catalog, string userId, string password, bool customAssertion)
        {
            ConnectionInfo ci = CreateConnectionInfo(server, catalog, customAssertion);
            ci.UserId = userId ?? string.Empty;
            ci.Password = password ?? string.Empty;
            return ci;
        }

        public string[] QueryDatabases(IDbConnection cn, ConnectionInfo ci)
        {
            // DBSCHEMA_CATALOGS is read without restrictions, so the result holds one database
            // name for each row the server returns.
            return Use(cn, ci, c => Rows(c, "DBSCHEMA_CATALOGS").Select(r => (string)r["CATALOG_NAME"]).ToArray());
        }

        public string[][] QueryCubes(IDbConnection cn, ConnectionInfo ci)
        {
            // Each entry is a pair of {caption, name}. An empty InitialCatalog becomes a null
            // restriction through Catalog, which leaves the catalog unrestricted.
            return Use(cn, ci, c => Rows(c, "MDSCHEMA_CUBES", Catalog(ci)).Select(r => new[] { (string)r["CUBE_CAPTION"], (string)r["CUBE_NAME"] }).ToArray());
        }

        public SchemaMemberCollection QueryChildren(IDbConnection cn, ConnectionInfo ci, string cube, SchemaMemberType memberType, string memberName, string path, int? limit = null)
        {
            // The member name is lower-cased because the switch in Children compares it with
            // lower-case labels. A null path becomes empty and then yields no dimension.
            return Use(cn, ci, c => Children(c, Catalog(ci), cube, (memberName ?? string.Empty).ToLowerInvariant(), path ?? string.Empty, limit));
        }

        public SchemaMemberCollection QueryChildren(ConnectionInfo ci, string cube, SchemaMemberType memberType, string memberName, string path)
        {
            // Passing a null connection makes Use open its own connection from ci and close it
            // afterwards.
            return QueryChildren(null, ci, cube, memberType, memberName, path);
        }

        /// <summary>
        /// The measures, the dimensions and the analysis patterns of the cube; the OLAP adapter
        /// lists the same nodes on a data-package site.
        /// </summary>
        public SchemaMemberCollection QueryMembers(KeyValuePair<string, bool> option)
        {
            // Returns the three fixed top-level nodes without touching the server; the option
            // argument does not affect the result.
            return new SchemaMemberCollection
            {
                Item(SchemaMemberType.Catalog, "measures", "Measures", "Measures", string.Empty, "measuregroup.svg", true),
                Item(SchemaMemberType.Catalog, "dimensions", "Dimensions", "Dimensions", string.Empty, "folder.svg", true),
                Item(SchemaMemberType.Catalog, "patterns", "Patterns", "Patterns", string.Empty, "folder.svg", true)
            };
        }

        private SchemaMemberCollection Children(AdomdConnection cn, string catalog, string cube, string memberName, string path, int? limit)
        {
            // Dimension/{dim}[/Levels/[{level}]][/Members/[{member}]]
            string[] p = path.Split('/');
            // Example: the path "Dimension/Product/Levels/Category/Members/Bikes/Road" splits into
            // seven parts and gives dim "Product". An empty path or a first part other than
            // "Dimension" leaves dim null.
            string dim = p.Length > 1 && string.Equals(p[0], "Dimension", StringComparison.OrdinalIgnoreCase) && p[1].Length > 0 ? p[1] : null;
            string level = null;
            string member = null;
            int i = 2;
            // The Levels segment is optional. When it is present, the index moves past it and its
            // value, so the Members check looks at the following segment (index 4 in the example).
            if (i < p.Length && string.Equals(p[i], "Levels", StringComparison.OrdinalIgnoreCase))
            {
                level = i + 1 < p.Length && p[i + 1].Length > 0 ? p[i + 1] : null;
                i += 2;
            }
            if (i < p.Length && string.Equals(p[i], "Members", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after "Members" is joined again, so a member name that contains "/"
                // survives. In the example, member becomes "Bikes/Road".
                member = string.Join("/", p.Skip(i + 1));
                member = member.Length > 0 ? member : null;
            }

            SchemaMemberCollection items = new SchemaMemberCollection();
            // The hierarchy is looked up once for every call that names a dimension, even for the
            // member names that do not use it.
            string hier = dim == null ? null : Hierarchy(cn, catalog, cube, dim);
            switch (memberName)
            {
                case "perspectives":
                    items.AddRange(Rows(cn, "MDSCHEMA_CUBES", catalog, null, cube).Select(r => Item(SchemaMemberType.OLAPObject, "perspective", (string)r["CUBE_NAME"], (string)r["CUBE_CAPTION"], string.Empty, "cube.svg", false)));
                    break;
                case "measures":
                    items.AddRange(Rows(cn, "MDSCHEMA_MEASURES", catalog, null, cube).Select(r => Item(SchemaMemberType.OLAPObject, "measure", (string)r["MEASURE_NAME"], (string)r["MEASURE_CAPTION"], "Measures", "measure.svg", false)));
                    break;
                case "dimensions":
                    items.AddRange(Rows(cn, "MDSCHEMA_DIMENSIONS", catalog, null, cube).Select(r => Item(SchemaMemberType.OLAPObject, "dimension", (string)r["DIMENSION_NAME"], (string)r["DIMENSION_CAPTION"], cube, "dimension.svg", true)));
                    break;
                case "hierarchies":
                    // With no dimension in the path, all of the cube's hierarchies are listed.
                    // With a dimension whose hierarchy cannot be found, nothing is listed. Index 5
                    // of the restrictions is HIERARCHY_UNIQUE_NAME.
                    if (dim == null || hier != null)
                    {
                        items.AddRange(Rows(cn, "MDSCHEMA_HIERARCHIES", catalog, null, cube, null, null, hier).Select(r => Item(SchemaMemberType.OLAPObject, "hierarchy", (string)r["HIERARCHY_UNIQUE_NAME"], (string)r["HIERARCHY_CAPTION"], Unquote((string)r["DIMENSION_UNIQUE_NAME"]), "hierarchy.svg", true)));
                    }
                    break;
                case "levels":
                    // Levels and members need a resolved hierarchy; without one the collection is
                    // returned empty, and so is any member name the switch does not match.
                    if (hier != null)
                    {
                        // The (All) level is left out.
                        items.AddRange(Rows(cn, "MDSCHEMA_LEVELS", catalog, null, cube, null, hier).Where(r => (int)r["LEVEL_NUMBER"] > 0).Select(r => Item(SchemaMemberType.Level, "level", (string)r["LEVEL_NAME"], (string)r["LEVEL_CAPTION"], hier, "level.svg", true)));
                    }
                    break;
                case "member":
                    if (hier != null)
                    {
                        // A null limit means no cap. The limit is applied after Members has
                        // already built its full list.
                        items.AddRange(Members(cn, catalog, cube, hier, level, member).Take(limit ?? int.MaxValue));
                    }
                    break;
            }
            return items;
        }

        /// <summary>
        /// The children of the member (a unique name or a name), else the members of the level,
        /// else the top members (the All member) of the hierarchy.
        /// </summary>
        private IEnumerable<SchemaMember> Members(AdomdConnection cn, string catalog, string cube, string hier, string level, string member)
        {
            // These are the positional restrictions of MDSCHEMA_MEMBERS: catalog at 0, cube at 2
            // and hierarchy unique name at 4. Exactly one further slot is filled, depending on
            // what the path named.
            object[] r = new object[11];
            r[0] = catalog;
            r[2] = cube;
            r[4] = hier;
            if (member != null)
            {
                // A member given without a leading "[" is treated as a plain name. The first
                // member row with that name in the hierarchy supplies its unique name, and if none
                // matches the result is empty.
                if (!member.StartsWith("["))
                {
                    DataRow named = Rows(cn, "MDSCHEMA_MEMBERS", catalog, null, cube, null, hier, null, null, member).FirstOrDefault();
                    if (named == null)
                    {
                        return new SchemaMember[0];
                    }
                    member = (string)named["MEMBER_UNIQUE_NAME"];
                }
                r[10] = member;
            }
            else if (level != null)
            {
                // A bare level name is qualified with the hierarchy and any "]" in it is doubled.
                // For example, hierarchy "[Product].[Category]" and level "Sub]Cat" give
                // "[Product].[Category].[Sub]]Cat]".
                r[5] = level.StartsWith("[") ? level : hier + ".[" + level.Replace("]", "]]") + "]";
            }
            else
            {
                // With neither a member nor a level, the query is restricted to level number 0,
                // the top members of the hierarchy.
                r[6] = 0;
            }
            // The member's caption becomes its Name and its unique name becomes its Description.
            // Top members, whose parent name is empty, take the hierarchy as their parent. A
            // member has children when its CHILDREN_CARDINALITY is above 0.
            return Rows(cn, "MDSCHEMA_MEMBERS", r).Select(m => Item(SchemaMemberType.Member, "member", (string)m["MEMBER_CAPTION"], (string)m["MEMBER_UNIQUE_NAME"],
                ((string)m["PARENT_UNIQUE_NAME"]).Length > 0 ? (string)m["PARENT_UNIQUE_NAME"] : hier, "member.svg", (int)m["CHILDREN_CARDINALITY"] > 0)).ToList();
        }

        /// <summary>
        /// The unique name of the hierarchy that "Dim", "Dim.Hier" or "[Dim].[Hier]" names (the
        /// dimension's first hierarchy when Hier is not one of its hierarchies), or null.
        /// </summary>
        private static string Hierarchy(AdomdConnection cn, string catalog, string cube, string dim)
        {
            // Brackets are stripped before splitting, so "[Product].[Category]" and
            // "Product.Category" both give the parts Product and Category.
            string[] names = dim.Replace("[", string.Empty).Replace("]", string.Empty).Split('.');
            string dimension = "[" + names[0] + "]";
            // The second part is matched against HIERARCHY_NAME (restriction index 4) inside the
            // bracketed dimension.
            DataRow row = names.Length > 1 ? Rows(cn, "MDSCHEMA_HIERARCHIES", catalog, null, cube, dimension, names[1]).FirstOrDefault() : null;
            // When no second part was given, or no hierarchy matched it, the dimension's first
            // hierarchy row is used. A dimension with no hierarchies yields null.
            row = row ?? Rows(cn, "MDSCHEMA_HIERARCHIES", catalog, null, cube, dimension).FirstOrDefault();
            return row == null ? null : (string)row["HIERARCHY_UNIQUE_NAME"];
        }

        private static SchemaMember Item(SchemaMemberType type, string className, string name, string description, string parent, string icon, bool hasChildren)
        {
            return new SchemaMember { ClassType = type, ClassName = className, Name = name, Description = description, ParentName = parent, Icon = icon, HasChildren = hasChildren };
        }

        private static string Unquote(string name)
        {
            // Only a fully bracketed name is unwrapped, with doubled brackets reduced, so "[A]]B]"
            // becomes "A]B". Any other name is returned unchanged.
            return name.StartsWith("[") && name.EndsWith("]") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
        }

        private static string Catalog(ConnectionInfo ci)
        {
            // An empty catalog turns into null so that, as a restriction, it leaves the catalog
            // unrestricted.
            return string.IsNullOrEmpty(ci.InitialCatalog) ? null : ci.InitialCatalog;
        }

        private static IEnumerable<DataRow> Rows(AdomdConnection cn, string schema, params object[] restrictions)
        {
            // Only the first table of the returned data set is read. Rows are enumerated lazily,
            // and the server call happens when this method runs.
            return cn.GetSchemaDataSet(schema, restrictions).Tables[0].Rows.Cast<DataRow>();
        }

        /// <summary>
        /// Runs the query on the given connection (opened when closed) or, given null, on a
        /// connection of its own to ci, closed after.
        /// </summary>
        private static T Use<T>(IDbConnection cn, ConnectionInfo ci, Func<AdomdConnection, T> query)
        {
            AdomdConnection c = cn as AdomdConnection;
            // A connection of another provider is rejected before anything is opened.
            if (cn != null && c == null)
            {
                throw new ArgumentException("The OLAP schema reader reads through an AdomdConnection.", "cn");
            }
            // A connection is created only when the caller passed none. The finally block closes
            // only this one and leaves a caller's connection open.
            AdomdConnection own = cn == null ? new AdomdConnection(ci.ConnectionString) : null;
            c = c ?? own;
            try
            {
                // A caller's closed connection is opened here and stays open after the query has
                // run.
                if (c.State != ConnectionState.Open)
                {
                    c.Open();
                }
                return query(c);
            }
            finally
            {
                if (own != null)
                {
                    own.Close();
                }
            }
        }

        public IDbConnection GetConnection(ConnectionInfo ci)
        {
            // The connection is returned unopened, and the caller owns it.
            return new AdomdConnection(ci.ConnectionString);
        }

        public CellSet ExecuteCellSet(string statement, IDbConnection cn)
        {
            // The connection is cast directly, so passing anything other than an AdomdConnection
            // throws an InvalidCastException.
            using (AdomdCommand cmd = new AdomdCommand(statement, (AdomdConnection)cn))
            {
                return cmd.ExecuteCellSet();
            }
        }

        public IDataReader ExecuteReader(string statement, IDbConnection cn)
        {
            using (AdomdCommand cmd = new AdomdCommand(statement, (AdomdConnection)cn))
            {
                return cmd.ExecuteReader();
            }
        }
    }
}
