/*
 * Serves page-level data-source and schema browsing: it lists data sources, caches loaded
 * DataSource objects in the page's GOC, and gets an ISchemaReader from the adapter registry that
 * matches each source's SourceType. Most schema methods follow one path: load the DataSource,
 * allocate a reader, build a ConnectionInfo from stored credentials or a refresh token, then
 * flatten the returned members into arrays of names or pairs. Pattern methods read saved patterns
 * and favorites over the caller's OleDbConnection and build SchemaMember tree nodes linked by Name
 * and ParentName. They read the current UserSession profile, so a session must exist.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Web.UI;
using System.Data.OleDb;
using System.Data;

using RenmeDor.Adapter.StdInterface;
using RenmeDor.DataLayer;

namespace RenmeDor
{
    /// <summary>
    /// Holds only static helpers and keeps no fields; the state they share is the page's GOC cache,
    /// GlobalCache.Current and the current UserSession.
    /// </summary>
    public class DataCenter
    {
        /// <summary>
        /// Builds one Triplet per data source the owner can reach, holding the DataSrcId, a display
        /// text and the OwnerId, in the order the reader returns rows. The text is the trimmed
        /// DataSrcName prefixed with "+" when the row's FolderId equals Folder.PublicDataSrcRootId
        /// and "-" otherwise. For example, " Sales " in the public root folder shows as "+ Sales".
        /// No rows give an empty ArrayList.
        /// </summary>
        public static ArrayList GetDataSources(OleDbConnection connection, int ownerId)
        {
            ArrayList dsList = new ArrayList();
            // Declared outside the try so the finally block can reach it; it is still null there
            // if RetrieveAccessibleItems throws.
            OleDbDataReader reader = null;
            // The DataSource here only runs the query over the caller's connection; it is never
            // loaded.
            DataSource ds = new DataSource();
            try
            {
                ds.Connection = connection;
                reader = ds.RetrieveAccessibleItems(ownerId);
                while (reader.Read())
                {
                    int folderId = reader.GetInt32(reader.GetOrdinal("FolderId"));
                    string itemText = string.Format("{0} {1}", folderId == Folder.PublicDataSrcRootId ? "+" : "-", reader["DataSrcName"].ToString().Trim());
                    dsList.Add(new Triplet(reader["DataSrcId"], itemText, reader["OwnerId"]));
                }
            }
            finally
            {
                // The reader is closed on success and on failure, together with the connection
                // that was passed in, so a caller that goes on using that connection finds it closed.
                Utility.CloseReaderAndConnection(reader, ds.Connection);
            }

            return dsList;
        }
        /// <summary>
        /// Returns the DataSource for id from page.GOC.DataSources, loading and caching it on the
        /// first request. A load uses a fresh connection from page.AllocConnection, and the finally
        /// block closes that connection even after a successful load, so the cached object keeps a
        /// reference to a closed connection. If Load throws, nothing is stored and the next call
        /// tries the load again.
        /// </summary>
        public static DataSource GetDataSource(BasePage page, int id)
        {
            object obj = page.GOC.DataSources[id];
            if (obj == null)
            {
                DataSource ds = null;
                try
                {
                    ds = new DataSource();
                    ds.Connection = page.AllocConnection();
                    ds.Id = id;
                    ds.Load();
                    // The object is cached only after Load returns, so a load that throws leaves
                    // no entry behind.
                    page.GOC.DataSources[id] = ds;
                    // The result is fixed here, and the finally block still runs before control
                    // leaves the method.
                    return ds;
                }
                finally
                {
                    Utility.CloseConnection(ds.Connection);
                }
            }
            else
            {
                return (DataSource)obj;
            }

        }
        /// <summary>
        /// Looks up the registry by the decimal text of the source type and casts the entry to
        /// AdapterRegistry; for example, SourceType 3 uses the key "3".
        /// </summary>
        public static AdapterRegistry GetAdapterRegistry(BasePage page, int srcType)
        {
            return (AdapterRegistry)page.GOC.SiteConfiguration.RegisteredAdapters[srcType.ToString()];
        }
        /// <summary>
        /// Two-step lookup used by the schema methods: the cached DataSource supplies SourceType,
        /// that picks the adapter registry, and the registry allocates the schema reader.
        /// </summary>
        public static ISchemaReader AllocSchemaReader(BasePage page, int datasrcId)
        {
            DataSource ds = GetDataSource(page, datasrcId);
            return GetAdapterRegistry(page, ds.SourceType).AllocSchemaReader();
        }
        /// <summary>
        /// Same lookup as the overload above, but it also hands back the DataSource so callers can
        /// read its server, catalog and credential fields without a second cache lookup.
        /// </summary>
        public static ISchemaReader AllocSchemaReader(BasePage page, int datasrcId, out DataSource ds)
        {
            ds = GetDataSource(page, datasrcId);
            return GetAdapterRegistry(page, ds.SourceType).AllocSchemaReader();
        }
        /// <summary>
        /// Returns true only when the adapter's TypenamePrefix, once lowercased, equals "yukon", so
        /// "Yukon" and "YUKON" also match.
        /// </summary>
        public static bool PerspectiveSupported(BasePage page, int datasrcId)
        {
            DataSource ds = GetDataSource(page, datasrcId);

            return GetAdapterRegistry(page, ds.SourceType).TypenamePrefix.ToLower().Equals("yukon");
        }
        /// <summary>
        /// Passes null as the connection argument, which the overload below forwards unchanged to
        /// the schema reader.
        /// </summary>
        public static string[] GetDatabases(BasePage page, int datasrcId)
        {
            return GetDatabases(null, page, datasrcId);
        }
        public static string[] GetDatabases(IDbConnection cn, BasePage page, int datasrcId)
        {
            DataSource ds;
            ISchemaReader sr = AllocSchemaReader(page, datasrcId, out ds);
            ConnectionInfo ci = null;
            // The credential rule used by every schema method here: an empty RefreshToken selects
            // the overload that takes stored credentials, and any other value selects the token
            // overload. A null token also takes the token branch, since null is not equal to
            // string.Empty. The final flag is true only for CertificationType.CustomAssertion.
            if (ds.RefreshToken == string.Empty)
            {
                // The connection info starts from the stored InitialCatalog, whereas the cube and
                // member queries use the catalog the caller passes.
                ci = sr.CreateConnectionInfo(ds.ServerName, ds.InitialCatalog, ds.UserId, ds.Password, ds.CertType == CertificationType.CustomAssertion);
            }
            else
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, ds.InitialCatalog, ds.RefreshToken, ds.CertType == CertificationType.CustomAssertion);
            }
            return sr.QueryDatabases(cn, ci);
        }
        /// <summary>
        /// Passes a null connection through to the full overload.
        /// </summary>
        public static string[][] GetCubes(BasePage page, int datasrcId, string catalogName)
        {
            return GetCubes(null, page, datasrcId, catalogName);
        }
        /// <summary>
        /// Lists the cubes of catalogName, which takes the place of the stored InitialCatalog in
        /// the connection info, and returns the reader's jagged array unchanged.
        /// </summary>
        public static string[][] GetCubes(IDbConnection cn, BasePage page, int datasrcId, string catalogName)
        {
            DataSource ds;
            ISchemaReader sr = AllocSchemaReader(page, datasrcId, out ds);
            ConnectionInfo ci = null;
            if (ds.RefreshToken == string.Empty)
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.UserId, ds.Password, ds.CertType == CertificationType.CustomAssertion);
            }
            else
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.RefreshToken, ds.CertType == CertificationType.CustomAssertion);
            }
            return sr.QueryCubes(cn, ci);
        }
        /// <summary>
        /// Passes a null connection through to the full overload.
        /// </summary>
        public static string[][] GetPerspectives(BasePage page, int datasrcId, string catalogName, string cubeName)
        {
            return GetPerspectives(null, page, datasrcId, catalogName, cubeName);
        }
        /// <summary>
        /// Lists a cube's perspectives as pairs of description and name. When there is no token, it
        /// uses the overload that takes only server, catalog and the assertion flag, so the stored
        /// UserId and Password are not passed, unlike GetDatabases and GetCubes.
        /// </summary>
        public static string[][] GetPerspectives(IDbConnection cn, BasePage page, int datasrcId, string catalogName, string cubeName)
        {
            DataSource ds;
            ISchemaReader sr = AllocSchemaReader(page, datasrcId, out ds);

            ConnectionInfo ci = null;
            if (ds.RefreshToken == string.Empty)
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.CertType == CertificationType.CustomAssertion);
            }
            else
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.RefreshToken, ds.CertType == CertificationType.CustomAssertion);
            }
            // Perspectives are asked for as children of the cube, with the keyword "perspectives"
            // and an empty path.
            SchemaMemberCollection perspectives = sr.QueryChildren(cn, ci, cubeName, SchemaMemberType.Other, "perspectives", "");
            string[][] items = new string[perspectives.Count][];
            for (int i = 0; i < items.Length; i++)
            {
                // Description comes first: a perspective described "Sales View" and named
                // "SalesView" becomes {"Sales View", "SalesView"}. An empty collection gives an
                // empty outer array rather than null.
                items[i] = new string[] { perspectives[i].Description, perspectives[i].Name };
            }


            return items;
        }
        /// <summary>
        /// Asks the reader for members without building a ConnectionInfo. It passes one option,
        /// keyed "dp", whose value is the site's IsDataPackage flag, and reads that flag from
        /// GlobalCache.Current rather than from page.GOC.
        /// </summary>
        public static SchemaMemberCollection QueryMembers(BasePage page, int datasrcId)
        {
            return AllocSchemaReader(page, datasrcId)
                .QueryMembers(new KeyValuePair<string, bool>("dp", GlobalCache.Current.SiteConfiguration.IsDataPackage));
        }
        /// <summary>
        /// General child query: it builds the connection info with full credentials or the refresh
        /// token, then passes memberType, memberName and path to the reader unchanged, without a
        /// connection object.
        /// </summary>
        public static SchemaMemberCollection QueryChildren(BasePage page, int datasrcId, string catalogName, string cubeName, SchemaMemberType memberType, string memberName, string path)
        {
            DataSource ds;
            ISchemaReader sr = AllocSchemaReader(page, datasrcId, out ds);
            ConnectionInfo ci = null;
            if (ds.RefreshToken == string.Empty)
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.UserId, ds.Password, ds.CertType == CertificationType.CustomAssertion);
            }
            else
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.RefreshToken, ds.CertType == CertificationType.CustomAssertion);
            }
            // Set after the connection info is created and before the query, so both credential
            // branches carry the flag into QueryChildren.
            ci.IgnoreDSOQuery = true;
            return sr.QueryChildren(ci, cubeName, memberType, memberName, path);
        }

        /// <summary>
        /// Returns only the Name of each child of the cube's "Measures" node, in the order the
        /// reader gives them. When there is no token, no stored user id or password is passed, and
        /// IgnoreDSOQuery is left as CreateConnectionInfo set it.
        /// </summary>
        public static string[] QueryMeasures(BasePage page, int datasrcId, string catalogName, string cubeName)
        {
            DataSource ds;
            ISchemaReader sr = AllocSchemaReader(page, datasrcId, out ds);
            ConnectionInfo ci = null;
            if (ds.RefreshToken == string.Empty)
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.CertType == CertificationType.CustomAssertion);
            }
            else
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.RefreshToken, ds.CertType == CertificationType.CustomAssertion);
            }
            SchemaMemberCollection members = sr.QueryChildren(ci, cubeName, SchemaMemberType.Other, "Measures", "");
            string[] items = new string[members.Count];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = members[i].Name;
            }
            return items;
        }


        public static Pair[] QueryMemberProperties(BasePage page, int datasrcId, string catalogName, string cubeName)
        {
            //the logic is same with queryMeasures,first we need get all dimaneion Name ,seconde get all perperties name of dimansion.
            // then the String combine value of PerpertyName and DimensionName is value of Pair
            //the compined value is intent to query the real field name in table.
            DataSource ds;
            ISchemaReader sr = AllocSchemaReader(page, datasrcId, out ds);
            ConnectionInfo ci = null;
            if (ds.RefreshToken == string.Empty)
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.CertType == CertificationType.CustomAssertion);
            }
            else
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.RefreshToken, ds.CertType == CertificationType.CustomAssertion);
            }
            // Example for the loop below: a member named "City" whose ParentName is "Customer"
            // becomes Pair("City", "Customer.City"), so First holds the bare name and Second the
            // qualified one.
            SchemaMemberCollection members = sr.QueryChildren(ci, cubeName, SchemaMemberType.Other, "cubeprops", "");
            Pair[] items = new Pair[members.Count];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = new Pair(
                    members[i].Name,
                    string.Format("{0}.{1}", members[i].ParentName, members[i].Name)
                    );
            }
            return items;

        }


        /// <summary>
        /// Lists the names of the cube's dimensions with the "dimensions" keyword; when nothing is
        /// returned, the result is an empty array.
        /// </summary>
        public static string[] QueryDimensions(BasePage page, int datasrcId, string catalogName, string cubeName)
        {
            DataSource ds;
            ISchemaReader sr = AllocSchemaReader(page, datasrcId, out ds);
            ConnectionInfo ci = null;
            if (ds.RefreshToken == string.Empty)
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.CertType == CertificationType.CustomAssertion);
            }
            else
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.RefreshToken, ds.CertType == CertificationType.CustomAssertion);
            }
            SchemaMemberCollection members = sr.QueryChildren(ci, cubeName, SchemaMemberType.Other, "dimensions", "");
            string[] items = new string[members.Count];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = members[i].Name;
            }
            return items;
        }
        /// <summary>
        /// Same shape as QueryDimensions, using the "hierarchies" keyword; when there is no token,
        /// stored credentials are likewise left out.
        /// </summary>
        public static string[] QueryHierarchies(BasePage page, int datasrcId, string catalogName, string cubeName)
        {
            DataSource ds;
            ISchemaReader sr = AllocSchemaReader(page, datasrcId, out ds);
            ConnectionInfo ci = null;
            if (ds.RefreshToken == string.Empty)
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.CertType == CertificationType.CustomAssertion);
            }
            else
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.RefreshToken, ds.CertType == CertificationType.CustomAssertion);
            }
            SchemaMemberCollection members = sr.QueryChildren(ci, cubeName, SchemaMemberType.Other, "hierarchies", "");
            string[] items = new string[members.Count];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = members[i].Name;
            }
            return items;
        }

        /// <summary>
        /// Lists the level names of one dimension. For example, dimensionName "Product" gives the
        /// path "Dimension/Product/Levels/", which ends in a slash because no level is named.
        /// Unlike the cube-wide queries above, this one passes stored credentials and sets
        /// IgnoreDSOQuery, as QueryChildren does.
        /// </summary>
        public static string[] QueryLevels(BasePage page, int datasrcId, string catalogName, string cubeName, string dimensionName)
        {
            // this is AS specific parameter. we can provide encapsulated version for non-AS sp
            string path = string.Format("Dimension/{0}/Levels/", dimensionName);
            DataSource ds;
            ISchemaReader sr = AllocSchemaReader(page, datasrcId, out ds);

            ConnectionInfo ci = null;
            if (ds.RefreshToken == string.Empty)
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.UserId, ds.Password, ds.CertType == CertificationType.CustomAssertion);
            }
            else
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.RefreshToken, ds.CertType == CertificationType.CustomAssertion);
            }
            ci.IgnoreDSOQuery = true;

            SchemaMemberCollection members = sr.QueryChildren(ci, cubeName, SchemaMemberType.Other, "levels", path);
            string[] items = new string[members.Count];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = members[i].Name;
            }
            return items;
        }


        /// <summary>
        /// Lists the member property names of one level with the "memprops" keyword. For example,
        /// dimension "Product" and level "Category" give the path
        /// "Dimension/Product/Levels/Category", with no trailing slash. The four-argument overload
        /// instead returns Pairs for the whole cube.
        /// </summary>
        public static string[] QueryMemberProperties(BasePage page, int datasrcId, string catalogName, string cubeName, string dimensionName, string levelName)
        {
            // this is AS specific parameter. we can provide encapsulated version for non-AS sp
            string path = string.Format("Dimension/{0}/Levels/{1}", dimensionName, levelName);
            DataSource ds;
            ISchemaReader sr = AllocSchemaReader(page, datasrcId, out ds);
            ConnectionInfo ci = null;
            if (ds.RefreshToken == string.Empty)
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.UserId, ds.Password, ds.CertType == CertificationType.CustomAssertion);
            }
            else
            {
                ci = sr.CreateConnectionInfo(ds.ServerName, catalogName, ds.RefreshToken, ds.CertType == CertificationType.CustomAssertion);
            }
            ci.IgnoreDSOQuery = true;

            SchemaMemberCollection members = sr.QueryChildren(ci, cubeName, SchemaMemberType.Other, "memprops", path);
            string[] items = new string[members.Count];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = members[i].Name;
            }
            return items;
        }

        /// <summary>
        /// Builds a folder node without touching a database: name fills both ClassName and Name,
        /// caption goes into Description, and HasChildren is true so the node can be expanded under
        /// ParentName "patterns".
        /// </summary>
        public static SchemaMember CreatePatternFolder(string caption, string name)
        {
            return new SchemaMember()
            {
                ClassType = SchemaMemberType.OLAPObject,
                ClassName = name,
                Description = caption,
                Name = name,
                ParentName = "patterns",
                Icon = "folder.svg",
                HasChildren = true
            };
        }

        /// <summary>
        /// Reads the current user's favorite patterns for one data source, database and cube and
        /// turns them into tree nodes. Only the reader is closed at the end; the caller's
        /// connection stays open, unlike in GetDataSources.
        /// </summary>
        public static List<SchemaMember> QueryFavorites(OleDbConnection cn, int datasrcId, string dbName, string cubeName)
        {
            List<SchemaMember> items = new List<SchemaMember>();
            OleDbDataReader reader = null;
            try
            {
                FavoritePatterns favePatterns = new FavoritePatterns();
                favePatterns.Connection = cn;
                reader = favePatterns.ListFavoritePatterns(UserSession.Current.Profile.Id, datasrcId, dbName, cubeName);
                while (reader.Read())
                {
                    // IsMeasure and Individual are compared in lower case with "y", so "Y" and "y"
                    // count as true, and any other value, including an empty one, counts as false.
                    bool isMeasureRef = reader["IsMeasure"].ToString().ToLower() == "y";
                    SchemaMember item = new SchemaMember();

                    item.ClassType = SchemaMemberType.OLAPObject;
                    item.ClassName = isMeasureRef ? "mpattern" : "pattern";
                    item.Description = reader["PatternName"].ToString();
                    // PatternId is unboxed as an int and its text becomes the node name; for
                    // example, 42 becomes "42".
                    item.Name = ((int)reader["PatternId"]).ToString();
                    item.ParentName = "favpattern";
                    item.HasChildren = reader["Individual"].ToString().ToLower() == "y";
                    item.Icon = isMeasureRef ? "../measuregroup.svg" : "bsm.gif";

                    items.Add(item);
                }
                // sort the list by name, folder first
                if (items.Count > 0)
                {
                    items.Sort(new SchemaMemberComparer(false));
                }

                return items;
            }
            finally
            {
                Utility.CloseReader(reader);
            }
        }
        /// <summary>
        /// Single-company sites use Company.MasterId; multi-company sites use the current user's
        /// CompanyId.
        /// </summary>
        private static int GetCompanyId()
        {
            if (!GlobalCache.Current.SiteConfiguration.IsMultiComp) return Company.MasterId; else return UserSession.Current.Profile.CompanyId;
        }
        /// <summary>
        /// Builds the top level of the personal or shared pattern tree. A row with a null or empty
        /// FolderName becomes a pattern node; a row with a folder name only records its FolderId,
        /// so patterns inside folders do not appear here. For example, rows (folder 5 "Q1", pattern
        /// A), (folder 5 "Q1", pattern B) and (no folder, pattern C) give a folder node named "5"
        /// and described "Q1", followed by pattern C.
        /// </summary>
        public static List<SchemaMember> QueryPatterns(OleDbConnection cn, int datasrcId, string dbName, string cubeName, bool shared)
        {
            List<SchemaMember> items = new List<SchemaMember>();
            OleDbDataReader reader = null;
            try
            {
                AnalyticalPattern pattern = new AnalyticalPattern();
                pattern.Connection = cn;
                UserProfile user = UserSession.Current.Profile;
                // Passes -1 as the folder argument, where QueryPatternsInFolder passes a parsed
                // folder id.
                reader = pattern.QueryPattern(user.Id, GetCompanyId(), datasrcId, dbName, cubeName, -1, shared);
                Hashtable folders = new Hashtable();
                List<SchemaMember> patterns = new List<SchemaMember>();  // keep pattern separated from folder as we want them to be layed down the name ordering if any
                IDictionaryEnumerator it;
                while (reader.Read())
                {
                    int folderId = (int)reader["FolderId"];
                    string folderName = (string)reader["FolderName"];

                    if (String.IsNullOrEmpty(folderName))
                    {
                        bool isMeasureRef = reader["IsMeasure"].ToString().ToLower() == "y";
                        SchemaMember pat = new SchemaMember();
                        pat.ClassType = SchemaMemberType.OLAPObject;
                        pat.ClassName = isMeasureRef ? "mpattern" : "pattern";
                        pat.Description = reader["PatternName"].ToString();
                        pat.Name = ((int)reader["PatternId"]).ToString();
                        // ParentName records the branch that was asked for, personal or shared,
                        // not a folder.
                        pat.ParentName = shared ? "sharedpattern" : "personalpattern";
                        pat.HasChildren = reader["Individual"].ToString().ToLower() == "y";

                        if (user.Id == (int)reader["OwnerId"])
                            pat.Icon = isMeasureRef ? "../measuregroup.svg" : "../pattern.svg";
                        else
                            pat.Icon = isMeasureRef ? "../measuregroup.svg" : "../pattern.svg";

                        patterns.Add(pat);
                    }
                    else if (!folders.Contains(folderId))
                    {
                        folders.Add(folderId, folderName);
                    }
                }

                // Hashtable enumeration order is not defined, so the folder nodes are in no set
                // order until the sort below.
                it = folders.GetEnumerator();
                while (it.MoveNext())
                {
                    SchemaMember folder = new SchemaMember();
                    folder.ClassType = SchemaMemberType.OLAPObject;
                    folder.ClassName = "patternfolder";
                    folder.Description = it.Value.ToString();
                    folder.Name = it.Key.ToString();
                    folder.ParentName = shared ? "sharedpattern" : "personalpattern";
                    folder.Icon = "folder.svg";
                    folder.HasChildren = true;

                    items.Add(folder);
                }

                // sort the list by name, folder first
                if (items.Count > 0)
                {
                    items.Sort(new SchemaMemberComparer(false));
                }
                if (patterns.Count > 0)
                {
                    patterns.Sort(new SchemaMemberComparer(false));
                }

                items.AddRange(patterns);  // append the patterns after sort

                return items;
            }
            finally
            {
                Utility.CloseReader(reader);
            }
        }


        /// <summary>
        /// Lists the patterns in one folder. dispFolder goes through int.Parse and must be a
        /// decimal folder id, such as the "5" that QueryPatterns stores in a folder node's Name.
        /// Text that is not a number throws FormatException before QueryPattern is called. Every
        /// row becomes a pattern node, the list is sorted, and only the reader is closed.
        /// </summary>
        public static List<SchemaMember> QueryPatternsInFolder(OleDbConnection cn, int datasrcId, string dbName, string cubeName, string dispFolder, bool shared)
        {
            List<SchemaMember> items = new List<SchemaMember>();
            OleDbDataReader reader = null;
            try
            {
                AnalyticalPattern pattern = new AnalyticalPattern();
                pattern.Connection = cn;
                UserProfile user = UserSession.Current.Profile;
                reader = pattern.QueryPattern(user.Id, GetCompanyId(), datasrcId, dbName, cubeName, int.Parse(dispFolder), shared);
                while (reader.Read())
                {
                    bool isMeasureRef = reader["IsMeasure"].ToString().ToLower() == "y";
                    SchemaMember pat = new SchemaMember();
                    pat.ClassType = SchemaMemberType.OLAPObject;
                    pat.ClassName = isMeasureRef ? "mpattern" : "pattern";
                    pat.Description = reader["PatternName"].ToString();
                    pat.Name = ((int)reader["PatternId"]).ToString();
                    pat.ParentName = shared ? "sharedpattern" : "personalpattern";
                    pat.HasChildren = reader["Individual"].ToString().ToLower() == "y";

                    if (user.Id == (int)reader["OwnerId"])
                        pat.Icon = isMeasureRef ? "../measuregroup.svg" : "../pattern.svg";
                    else
                        pat.Icon = isMeasureRef ? "../measuregroup.svg" : "../pattern.svg";

                    items.Add(pat);
                }

                if (items.Count > 0)
                {
                    items.Sort(new SchemaMemberComparer(false));
                }

                return items;
            }
            finally
            {
                Utility.CloseReader(reader);
            }
        }

        /// <summary>
        /// Expands one saved pattern into child nodes and returns an empty list when Load returns
        /// false. A measure pattern lists the levels of its first dimension as measure nodes; any
        /// other pattern gets one node per dimension. Each node's ParentName is the pattern id as
        /// text; for example, 42 gives "42".
        /// </summary>
        public static List<SchemaMember> QueryPatternDetails(OleDbConnection cn, int patternId)
        {
            List<SchemaMember> items = new List<SchemaMember>();
            AnalyticalPattern pattern = new AnalyticalPattern();
            pattern.PatternId = patternId;
            pattern.Connection = cn;
            // The binder is assigned before Load so it is in place when the pattern is read.
            pattern.Binder = new DeserializationBinder();
            if (pattern.Load())
            {
                SchemaMember smember;
                // The cast expects pattern.Pattern to hold the StdInterface Pattern type; any
                // other type throws InvalidCastException.
                RenmeDor.Adapter.StdInterface.Pattern pat = (RenmeDor.Adapter.StdInterface.Pattern)pattern.Pattern;
                if (pattern.IsMeasure)
                {
                    // A measure pattern with no dimensions gives an empty list; dimensions after
                    // the first are not read.
                    if (pat.Dimensions.Count > 0)
                    {
                        // only measure pattern will be dispaly with its caption as YLevel will not have a caption for its measure (the name)
                        // but not speical caption for the measure.
                        foreach (IMdxLevel lev in pat.Dimensions[0].Levels)
                        {
                            smember = new SchemaMember();
                            smember.ClassType = SchemaMemberType.OLAPObject;
                            smember.ClassName = "patternmeasure";
                            smember.Description = lev.Caption;
                            smember.Name = lev.Name;
                            smember.ParentName = patternId.ToString();
                            smember.Icon = "../measure.svg";
                            smember.HasChildren = false;   // children of measures can be always folded to be measure.xxx
                            items.Add(smember);
                        }
                    }
                }
                else
                {
                    foreach (IMdxDimension dim in pat.Dimensions)
                    {
                        smember = new SchemaMember();
                        smember.ClassType = SchemaMemberType.OLAPObject;
                        smember.ClassName = "patterndim";
                        smember.Description = dim.Caption;
                        smember.Name = dim.Name;
                        smember.ParentName = patternId.ToString();
                        // For example, a dimension with three levels gets the hierarchy icon, and
                        // one with a single level gets the attribute icon.
                        smember.Icon = dim.Levels.Count > 1 ? "../hierarchy.svg" : "../attribute.svg";
                        smember.HasChildren = false;  //ignore children, even it has, to query performance
                        items.Add(smember);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Deletes the saved pattern by id over the caller's connection; the connection and id are
        /// set before Delete is called.
        /// </summary>
        public static void DeletePattern(OleDbConnection cn, int patternId)
        {
            AnalyticalPattern pattern = new AnalyticalPattern();
            pattern.Connection = cn;
            pattern.PatternId = patternId;
            pattern.Delete();
        }

        /// <summary>
        /// Adds or removes one user's favorite pattern. When delete is true, Delete is called and
        /// any exception it throws passes through unchanged.
        /// </summary>
        public static void FavePattern(OleDbConnection cn, int userId, int patternId, bool delete)
        {
            FavoritePatterns favePatterns = new FavoritePatterns();
            favePatterns.Connection = cn;
            favePatterns.UserId = userId;
            favePatterns.PatternId = patternId;
            if (delete)
            {
                favePatterns.Delete();
            }
            else
            {
                try
                {
                    favePatterns.Save();
                }
                catch
                {
                    throw new Exception("This pattern is already exists in favorites!!");
                }
            }
        }
    }
}
