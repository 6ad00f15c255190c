/*
 * Web service operations that list a user's favorite reports, export and import reports and
 * bookmarks through XML files in the site's temporary folder, and find, read and rewrite the data
 * sources used by report and bookmark dashboards. They also read and update analytical patterns
 * and hand schema export and import to SchemaExporter. Each public method first validates the
 * security context, then runs PreCheck and a license check, and only then touches data. No public
 * method lets an exception escape: it returns a result object built from the exception instead.
 * Export methods add nodes to an XML file, and the import methods later read those same nodes back
 * by their ReportId and BookmarkId attributes.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Xml;
using System.Xml.XPath;
using System.Security;
using RenmeDor;
using RenmeDor.DataLayer;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.Services;
using System.Web;
using System.Web.Configuration;
using RenmeDor.WebUI.WebParts.OLAP;
using RenmeDor.WebUI.PagesAnalyzerViewer;
using System.Security.Cryptography;
using RenmeDor.OEMUtils;
using RenmeDor.UniversalData.Common;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Dashboard.Snapshot;
using Newtonsoft.Json;
using AnalyzerExportInterface;
using AnalyzerMobile.Web.OEMServices.Common;
using System.Linq.Expressions;

namespace RenmeDor.OEMServices
{
    public partial class Analyzer2005 : BaseService
    {
        /// <summary>
        /// Returns the favorites of ownerId read from the data layer's reader by column position: 0
        /// is the owner id, 1 the report id and 2 the report name. If any step fails, including a
        /// cast of a DBNull column, the rows already read stay in the list and one more
        /// UserFavorite built from the exception is added at the end.
        /// </summary>
        [WebMethod(true)]
        public List<UserFavorite> ListUserFavorites(SecurityContext context, int ownerId)
        {
            List<UserFavorite> result = new List<UserFavorite>();
            OleDbConnection conn = null;
            OleDbDataReader reader = null;
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                // This method checks the mobile license, not the general license used by the
                // methods below.
                CheckMobileLicense();

                conn = GOC.GetConnection();
                RenmeDor.DataLayer.UserFavorite favoriteObj = new RenmeDor.DataLayer.UserFavorite();
                favoriteObj.Connection = conn;
                reader = favoriteObj.ListUserFavorites(ownerId);
                while (reader.Read())
                {
                    UserFavorite f = new UserFavorite();
                    f.OwnerId = (int)reader[0];
                    f.ReportId = (int)reader[1];
                    f.ReportName = (string)reader[2];
                    result.Add(f);
                }

            }
            catch (Exception ex)
            {
                result.Add(new UserFavorite(ex));
            }
            finally
            {
                // Runs on success and on failure, so the reader and connection are released even
                // when Read or a cast throws.
                Utility.CloseReaderAndConnection(reader, conn);
            }
            return result;
        }

        #region Report Schema Operations

        /// <summary>
        /// The path of a report file of the export and import methods: a name in the site's folder
        /// temporary, where it must stay.
        /// </summary>
        string TemporaryFile(string fileName)
        {
            // The trailing separator makes the prefix check below match whole folder names. For
            // example, with C:\site\temporary\ as the folder, a sibling such as
            // C:\site\temporaryX\a.xml does not pass.
            string folder = Path.GetFullPath(Server.MapPath("~/temporary")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves any ".." segments before the check. For example, "a.xml" gives
            // C:\site\temporary\a.xml and passes, while "..\web.config" resolves outside the
            // folder and is rejected.
            string path = Path.GetFullPath(Path.Combine(folder, fileName));
            // The comparison is ordinal, so it is case-sensitive and ignores culture.
            if (!path.StartsWith(folder, StringComparison.Ordinal))
            {
                throw new SecurityException("The file must be in the folder temporary of the site: " + fileName);
            }
            return path;
        }

        /// <summary>
        /// Adds one report to an XML file in binary form. If the file already exists its nodes are
        /// kept and the new ones are added, so repeated calls collect several reports in one file.
        /// Validation, PreCheck and the license check run inside the try, so any failure comes back
        /// as BaseState(ex).
        /// </summary>
        [WebMethod(true)]
        public BaseState ExportReportToFile(SecurityContext context, int reportId, string fileName, bool includeBookmark)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();
                // Replaces the caller's name with the checked full path; every later file access
                // uses this value.
                fileName = TemporaryFile(fileName);

                XmlDocument schemaDoc = new XmlDocument();
                if (File.Exists(fileName))
                {
                    schemaDoc.Load(fileName);
                }
                else
                {
                    // A file that does not exist yet starts as an empty Reports root, which the
                    // import XPath queries expect as the document element.
                    schemaDoc.LoadXml(@"<?xml version='1.0' encoding='UTF-8'?><Reports></Reports>");
                }
                ExportReportToFile(reportId, includeBookmark, schemaDoc, ExportReportType.Binary);
                // Saving happens only after the export call returns. If the export throws, the
                // file on disk is left as it was.
                schemaDoc.Save(fileName);

                return new BaseState(true);
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        /// <summary>
        /// Same as ExportReportToFile except that the report is written with ExportReportType.JSON.
        /// </summary>
        [WebMethod(true)]
        public BaseState ExportReportToFileJSON(SecurityContext context, int reportId, string fileName, bool includeBookmark)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();
                fileName = TemporaryFile(fileName);

                XmlDocument schemaDoc = new XmlDocument();
                if (File.Exists(fileName))
                {
                    schemaDoc.Load(fileName);
                }
                else
                {
                    schemaDoc.LoadXml(@"<?xml version='1.0' encoding='UTF-8'?><Reports></Reports>");
                }
                ExportReportToFile(reportId, includeBookmark, schemaDoc, ExportReportType.JSON);
                schemaDoc.Save(fileName);

                return new BaseState(true);
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        /// <summary>
        /// Same as ExportReportToFile except that the report is written with
        /// ExportReportType.Trace.
        /// </summary>
        [WebMethod(true)]
        public BaseState ExportReportToFileTrace(SecurityContext context, int reportId, string fileName, bool includeBookmark)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();
                fileName = TemporaryFile(fileName);

                XmlDocument schemaDoc = new XmlDocument();
                if (File.Exists(fileName))
                {
                    schemaDoc.Load(fileName);
                }
                else
                {
                    schemaDoc.LoadXml(@"<?xml version='1.0' encoding='UTF-8'?><Reports></Reports>");
                }
                ExportReportToFile(reportId, includeBookmark, schemaDoc, ExportReportType.Trace);
                schemaDoc.Save(fileName);

                return new BaseState(true);
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        /// <summary>
        /// Exports every report whose FolderId equals folderId into one file in binary form. A
        /// folder with no reports still saves the file, with an empty Reports root if the file is
        /// new.
        /// </summary>
        [WebMethod(true)]
        public BaseState ExportReportsToFile(SecurityContext context, int folderId, string fileName, bool includeBookmark)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();
                fileName = TemporaryFile(fileName);

                XmlDocument schemaDoc = new XmlDocument();
                if (File.Exists(fileName))
                {
                    schemaDoc.Load(fileName);
                }
                else
                {
                    schemaDoc.LoadXml(@"<?xml version='1.0' encoding='UTF-8'?><Reports></Reports>");
                }
                // The ids are collected first, and the reader and connection are closed at the end
                // of the using blocks before any report is exported. This way no reader stays open
                // while each export does its own data access.
                List<int> reportList = new List<int>();
                Report reportObj = new Report();
                // folderId is an int, so the filter text is always a plain number.
                using (reportObj.Connection = GOC.GetConnection())
                using (OleDbDataReader reader = reportObj.ExecuteReader("FolderId=" + folderId))
                {
                    while (reader.Read())
                    {
                        reportList.Add((int)reader["ReportId"]);
                    }
                }

                // Reports are added to the same document one after another. If one fails, the
                // exception skips the Save, so none of this call's reports reach the file.
                foreach (int reportId in reportList)
                {
                    ExportReportToFile(reportId, includeBookmark, schemaDoc, ExportReportType.Binary);
                }

                schemaDoc.Save(fileName);

                return new BaseState(true);
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        /// <summary>
        /// Same as ExportReportsToFile except that each report is written with
        /// ExportReportType.JSON.
        /// </summary>
        [WebMethod(true)]
        public BaseState ExportReportsToFileJSON(SecurityContext context, int folderId, string fileName, bool includeBookmark)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();
                fileName = TemporaryFile(fileName);

                XmlDocument schemaDoc = new XmlDocument();
                if (File.Exists(fileName))
                {
                    schemaDoc.Load(fileName);
                }
                else
                {
                    schemaDoc.LoadXml(@"<?xml version='1.0' encoding='UTF-8'?><Reports></Reports>");
                }
                List<int> reportList = new List<int>();
                Report reportObj = new Report();
                using (reportObj.Connection = GOC.GetConnection())
                using (OleDbDataReader reader = reportObj.ExecuteReader("FolderId=" + folderId))
                {
                    while (reader.Read())
                    {
                        reportList.Add((int)reader["ReportId"]);
                    }
                }

                foreach (int reportId in reportList)
                {
                    ExportReportToFile(reportId, includeBookmark, schemaDoc, ExportReportType.JSON);
                }

                schemaDoc.Save(fileName);

                return new BaseState(true);
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        /// <summary>
        /// Same as ExportReportsToFile except that each report is written with
        /// ExportReportType.Trace.
        /// </summary>
        [WebMethod(true)]
        public BaseState ExportReportsToFileTrace(SecurityContext context, int folderId, string fileName, bool includeBookmark)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();
                fileName = TemporaryFile(fileName);

                XmlDocument schemaDoc = new XmlDocument();
                if (File.Exists(fileName))
                {
                    schemaDoc.Load(fileName);
                }
                else
                {
                    schemaDoc.LoadXml(@"<?xml version='1.0' encoding='UTF-8'?><Reports></Reports>");
                }
                List<int> reportList = new List<int>();
                Report reportObj = new Report();
                using (reportObj.Connection = GOC.GetConnection())
                using (OleDbDataReader reader = reportObj.ExecuteReader("FolderId=" + folderId))
                {
                    while (reader.Read())
                    {
                        reportList.Add((int)reader["ReportId"]);
                    }
                }

                foreach (int reportId in reportList)
                {
                    ExportReportToFile(reportId, includeBookmark, schemaDoc, ExportReportType.Trace);
                }

                schemaDoc.Save(fileName);

                return new BaseState(true);
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        /// <summary>
        /// Writes one bookmark as a Bookmark element under the document root. Any earlier element
        /// with the same ReportId and BookmarkId is removed first, so exporting again replaces the
        /// bookmark instead of duplicating it.
        /// </summary>
        void ExportBookmarkToFile(int reportId, int bookmarkId, XmlDocument doc)
        {
            // Both ids are ints, so the formatted XPath is always a well-formed numeric attribute
            // match.
            XmlNode oldBookmarkNode = doc.SelectSingleNode(String.Format("/Reports/Bookmark[@ReportId='{0}' and @BookmarkId='{1}']", reportId, bookmarkId));
            if (oldBookmarkNode != null)
            {
                doc.DocumentElement.RemoveChild(oldBookmarkNode);
            }

            DataLayer.Bookmark bookmark = new DataLayer.Bookmark();
            using (OleDbConnection conn = GOC.GetConnection())
            {
                bookmark.Connection = conn;
                bookmark.BookmarkId = bookmarkId;
                bookmark.ReportId = reportId;
                bookmark.Binder = new DeserializationBinder();
                // If Load returns false, an exception is thrown and the document is left without
                // this bookmark, because the old node was already removed and no new one is
                // appended.
                if (!bookmark.Load())
                {
                    throw new Exception("Cannot load Bookmark! Bookmark Id:" + bookmarkId);
                }
            }

            XmlElement bookmarkElement = doc.CreateElement("Bookmark");
            bookmarkElement.SetAttribute("Description", bookmark.Description);
            bookmarkElement.SetAttribute("ReportId", bookmark.ReportId.ToString());
            bookmarkElement.SetAttribute("IsPublic", bookmark.IsPublic ? "Y" : "N");
            bookmarkElement.SetAttribute("BookmarkName", bookmark.BookmarkName);
            bookmarkElement.SetAttribute("BookmarkId", bookmark.BookmarkId.ToString());

            // The OwnerId attribute holds the owner's user name, not the numeric id. On import
            // this lets the owner be found again by name, even on a system where the numeric ids
            // differ.
            UserProfile p = GOC.GetUserProfile(bookmark.OwnerId);
            if (p == null)
            {
                throw new Exception("Cannot load Bookmark Owner! Owner Id:" + bookmark.OwnerId);
            }
            else
            {
                bookmarkElement.SetAttribute("OwnerId", p.UserName);
            }

            bookmarkElement.AppendChild(doc.CreateElement("Definition"));
            // The Definition child holds the bookmark's definition bytes as Base64 text.
            // ImportBookmarkFromFile decodes it with Convert.FromBase64String.
            bookmarkElement.LastChild.AppendChild(doc.CreateTextNode(Convert.ToBase64String(bookmark.Definition.ToArray())));

            // Appending happens last, so a bookmark whose owner cannot be found is never written.
            doc.DocumentElement.AppendChild(bookmarkElement);
        }

        /// <summary>
        /// Imports the single Report node whose ReportId attribute equals reportId, together with
        /// that report's bookmarks in the same file. The file must already exist, because Load
        /// throws for a missing file and that becomes BaseState(ex).
        /// </summary>
        [WebMethod(true)]
        public BaseState ImportReportFromFile(SecurityContext context, int reportId, string fileName, int ownerId, int folderId, int dataSourceId, string asDatabaseName, string asCubeName)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();
                fileName = TemporaryFile(fileName);

                XmlDocument schemaDoc = new XmlDocument();
                schemaDoc.Load(fileName);

                // reportId is an int, so the XPath always compares against a numeric string, for
                // example Report[@ReportId='42'].
                XmlNode reportNode = schemaDoc.SelectSingleNode(String.Format("/Reports/Report[@ReportId='{0}']", reportId));
                if (reportNode == null)
                {
                    throw new Exception("Cannot not find Report! Report Id:" + reportId);
                }

                ImportReportFromFile(ownerId, reportNode, folderId, dataSourceId, asDatabaseName, asCubeName, schemaDoc);

                return new BaseState(true);
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        /// <summary>
        /// Imports every Report node in the file, in document order. Each report runs in its own
        /// batch, so if a later report fails, the reports imported before it stay and the rest are
        /// skipped.
        /// </summary>
        [WebMethod(true)]
        public BaseState ImportReportsFromFile(SecurityContext context, string fileName, int ownerId, int folderId, int dataSourceId, string asDatabaseName, string asCubeName)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();
                fileName = TemporaryFile(fileName);

                XmlDocument schemaDoc = new XmlDocument();
                schemaDoc.Load(fileName);

                foreach (XmlNode reportNode in schemaDoc.SelectNodes("/Reports/Report"))
                {
                    ImportReportFromFile(ownerId, reportNode, folderId, dataSourceId, asDatabaseName, asCubeName, schemaDoc);
                }

                return new BaseState(true);
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        /// <summary>
        /// Builds one Sync batch for a report: first a Cleanup job for the report's id, then a
        /// Create job filled from the node's attributes, then one Create job per bookmark of that
        /// report. The whole batch runs only at the end. A missing attribute or Definition child
        /// throws a NullReferenceException before anything is executed.
        /// </summary>
        void ImportReportFromFile(int ownerId, XmlNode rpt, int folderId, int dataSourceId, string asDatabaseName, string asCubeName, XmlDocument doc)
        {
            // The imported report keeps the id written in the file; it is not given a new id.
            int reportId = int.Parse(rpt.Attributes["ReportId"].Value);

            BatchRunner br = new BatchRunner(BatchJobType.Sync, null);

            Report cleanup = new Report();
            cleanup.Id = reportId;
            cleanup.JobType = BatchJobType.Cleanup;
            // Cleanup is added before Create, so the batch handles the existing data for this id
            // before the new report is created.
            br.Add(cleanup);

            Report cr = new Report();
            cr.Binder = new DeserializationBinder();
            cr.Id = reportId;
            cr.JobType = BatchJobType.Create;
            br.Add(cr);

            cr.Name = rpt.Attributes["ReportName"].Value;
            cr.Description = rpt.Attributes["Description"].Value;
            // A folderId of -1 means the FolderId attribute from the file is used. Any other
            // value, such as 7, places the report in folder 7.
            cr.ParentId = folderId == -1 ? int.Parse(rpt.Attributes["FolderId"].Value) : folderId;
            cr.Inherited = rpt.Attributes["Inherited"].Value == "Y";
            cr.ModifiedId = int.Parse(rpt.Attributes["ModifiedId"].Value);
            cr.MobileAccessible = rpt.Attributes["MobileAccessible"].Value == "Y";

            // An ownerId of -1 means the owner is found by the user name stored in the OwnerId
            // attribute. If no profile matches, the exception stops the import before the batch
            // runs.
            if (ownerId == -1)
            {
                UserProfile p = GOC.FindProfileByUsername(rpt.Attributes["OwnerId"].Value, true);
                if (p == null)
                {
                    throw new Exception("Cannot find User Profile! User Id:" + rpt.Attributes["OwnerId"].Value);
                }
                else
                {
                    cr.OwnerId = p.Id;
                }
            }
            else
            {
                cr.OwnerId = ownerId;
            }

            byte[] definition = Convert.FromBase64String(rpt.SelectSingleNode("./Definition").InnerText);
            cr.Definition = new MemoryStream(definition);

            DashboardContainer container = cr.Container;
            // The report's container gets a fresh Guid, and the same Guid is passed to each of
            // this report's bookmarks below.
            container.Id = Guid.NewGuid();

            // The data source is overridden when at least one of the three values is given: a
            // dataSourceId other than -1, or a non-empty database or cube name. If all three are
            // -1 or empty, the sources stored in the definition are kept.
            if (dataSourceId != -1 || asDatabaseName != string.Empty || asCubeName != string.Empty)
            {
                RenmeDor.Dashboard.StdInterface.ComponentDataSource cds = new RenmeDor.Dashboard.StdInterface.ComponentDataSource(dataSourceId, asDatabaseName, asCubeName);
                foreach (DashboardComponent c in container.ComponentsInContainer)
                {
                    // Every component in the container receives ComponentDataSource.Empty and the
                    // new source through SetSources.
                    c.SetSources(RenmeDor.Dashboard.StdInterface.ComponentDataSource.Empty, cds);
                }
            }

            // Only Bookmark nodes with the same ReportId are attached to this report's batch.
            foreach (XmlNode bm in doc.SelectNodes(String.Format("/Reports/Bookmark[@ReportId='{0}']", reportId)))
            {
                ImportBookmarkFromFile(br, container.Id, bm, ownerId, dataSourceId, asDatabaseName, asCubeName);
            }

            // The connection is given to the runner only for Execute and is disposed right after,
            // whether Execute succeeds or throws.
            using (br.Connection = GOC.GetConnection())
            {
                br.Execute();
            }
        }

        /// <summary>
        /// Adds a Create job for one bookmark to the report's batch and fills it from the node. The
        /// bookmark keeps the ReportId and BookmarkId written in the file, and its container takes
        /// the report's new container id.
        /// </summary>
        void ImportBookmarkFromFile(BatchRunner br, Guid containerId, XmlNode bm, int ownerId, int dataSourceId, string asDatabaseName, string asCubeName)
        {
            int reportId = int.Parse(bm.Attributes["ReportId"].Value);
            int bookmarkId = int.Parse(bm.Attributes["BookmarkId"].Value);

            DataLayer.Bookmark b = new DataLayer.Bookmark();
            b.Binder = new DeserializationBinder();
            b.ReportId = reportId;
            b.BookmarkId = bookmarkId;
            b.JobType = BatchJobType.Create;
            // The job is added to the batch before its fields are set; the values are read when
            // the batch executes.
            br.Add(b);

            b.Description = bm.Attributes["Description"].Value;
            b.IsPublic = bm.Attributes["IsPublic"].Value == "Y";
            b.BookmarkName = bm.Attributes["BookmarkName"].Value;

            // Unlike the report, the owner here is looked up by user name when ownerId is 0 as
            // well as when it is -1.
            if (ownerId == 0 || ownerId == -1)
            {
                UserProfile p = GOC.FindProfileByUsername(bm.Attributes["OwnerId"].Value, true);
                if (p == null)
                {
                    throw new Exception("Cannot find User Profile! User Id:" + bm.Attributes["OwnerId"].Value);
                }
                else
                {
                    b.OwnerId = p.Id;
                }
            }
            else
            {
                b.OwnerId = ownerId;
            }

            byte[] definition = Convert.FromBase64String(bm.SelectSingleNode("./Definition").InnerText);
            b.Definition = new MemoryStream(definition);

            DashboardContainer container = b.Container;
            container.Id = containerId;

            // Uses the same override rule as the report: the source is replaced when dataSourceId
            // is not -1 or either name is non-empty.
            if (dataSourceId != -1 || asDatabaseName != string.Empty || asCubeName != string.Empty)
            {
                RenmeDor.Dashboard.StdInterface.ComponentDataSource cds = new RenmeDor.Dashboard.StdInterface.ComponentDataSource(dataSourceId, asDatabaseName, asCubeName);
                foreach (DashboardComponent c in container.ComponentsInContainer)
                {
                    c.SetSources(RenmeDor.Dashboard.StdInterface.ComponentDataSource.Empty, cds);
                }
            }
        }

        /// <summary>
        /// Returns the catalog entries of reports that have a data source row matching the given
        /// values. A DataSourceId of 0 or -1 and empty names are left out of the filter. This
        /// method also requires CheckAdmin to pass.
        /// </summary>
        [WebMethod(true)]
        public CatalogItem[] FindReportsByComponentDataSource(SecurityContext context, ComponentDataSource cds)
        {
            List<CatalogItem> catalogItems = new List<CatalogItem>();
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();
                CheckAdmin();

                // Only rows whose BookmarkId is -1 are searched.
                string reportIdQuery = "SELECT ReportId FROM ReportCDSInfos WHERE BookmarkId = -1";

                // For example, DataSourceId 5 with DatabaseName "Sales" and an empty CubeName
                // gives "... WHERE BookmarkId = -1 AND DataSourceId = '5' AND DatabaseName =
                // 'Sales'".
                if (cds.DataSourceId != -1 && cds.DataSourceId != 0)
                {
                    reportIdQuery += String.Format(" AND DataSourceId = '{0}'", cds.DataSourceId);
                }
                if (!string.IsNullOrEmpty(cds.DatabaseName))
                {
                    // Each single quote in the name is doubled so it stays inside the SQL string
                    // literal.
                    reportIdQuery += String.Format(" AND DatabaseName = '{0}'", cds.DatabaseName.Replace("'", "''"));
                }
                if (!string.IsNullOrEmpty(cds.CubeName))
                {
                    reportIdQuery += String.Format(" AND CubeName = '{0}'", cds.CubeName.Replace("'", "''"));
                }

                // The subquery becomes an IN condition on ReportId, which LoadCatalogItem uses to
                // select the reports.
                string whereCond = String.Format("ReportId in ({0})", reportIdQuery);

                using (OleDbConnection conn = GOC.GetConnection())
                {
                    catalogItems = MetaHelper.LoadCatalogItem(CatalogItemType.Report, whereCond, conn, false);
                }

                return catalogItems.ToArray();
            }
            catch (Exception ex)
            {
                return new CatalogItem[] { new CatalogItem(ex) };
            }
        }

        /// <summary>
        /// Rewrites the matching data sources in a report's dashboard and in each of its bookmarks'
        /// dashboards, using ModifyComponentDataSourcesInContainer. A null filter or a null new
        /// source is replaced by a new ComponentDataSource.
        /// </summary>
        [WebMethod(true)]
        public BaseState ChangeReportComponentDataSource(SecurityContext context, int reportId, ComponentDataSource filter, ComponentDataSource newCds)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();

                if (filter == null)
                {
                    filter = new ComponentDataSource();
                }
                if (newCds == null)
                {
                    newCds = new ComponentDataSource();
                }

                Report reportObj = new Report();
                reportObj.Binder = new DeserializationBinder();
                reportObj.Id = reportId;

                DataLayer.Bookmark bookmarkObj = new DataLayer.Bookmark();
                bookmarkObj.Binder = new DeserializationBinder();
                bookmarkObj.ReportId = reportId;

                bool changed = false;

                using (OleDbConnection conn = GOC.GetConnection())
                {
                    conn.Open();

                    reportObj.Connection = conn;
                    // Only a report that fails to load stops the method here. The Load results of
                    // the bookmarks below are not checked.
                    if (!reportObj.Load())
                    {
                        throw new Exception("Failed to load Report! Report Id: " + reportId);
                    }
                    DashboardContainer dashboard = reportObj.Container;

                    changed |= ModifyComponentDataSourcesInContainer(dashboard, filter, newCds);

                    // The report is saved even when nothing in it matched the filter.
                    reportObj.Update();

                    bookmarkObj.Connection = conn;
                    List<int> bookmarkIdList = new List<int>();
                    // The bookmark ids are read into a list first, so the reader is closed before
                    // Load and Update reuse the same connection.
                    using (OleDbDataReader reader = bookmarkObj.ExecuteReader("BookmarkId", "ReportId=" + reportId))
                    {
                        while (reader.Read())
                        {
                            bookmarkIdList.Add(reader.GetInt32(0));
                        }
                    }

                    foreach (int bookmarkId in bookmarkIdList)
                    {
                        // One Bookmark object is reused: each pass sets its id, loads it, changes
                        // it and saves it.
                        bookmarkObj.BookmarkId = bookmarkId;
                        bookmarkObj.Load();

                        dashboard = bookmarkObj.Container;
                        changed |= ModifyComponentDataSourcesInContainer(dashboard, filter, newCds);

                        bookmarkObj.Update();
                    }
                }
                // This check runs after all updates are saved. If no source matched anywhere, a
                // failure state is returned even though unchanged records were written.
                if (!changed)
                {
                    throw new Exception("No ComponentDataSource changed! Report Id: " + reportId + ", filter CDS: " + filter.ToString());
                }
                else
                {
                    return new BaseState(true);
                }
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        /// <summary>
        /// Goes through the container's data sources and rewrites each one that matches the filter.
        /// A filter DataSourceId of 0 or -1 and empty filter names match anything. Returns true if
        /// at least one source matched, even when its new values are the same as the old ones.
        /// </summary>
        static bool ModifyComponentDataSourcesInContainer(DashboardContainer container, ComponentDataSource filter, ComponentDataSource newCds)
        {
            bool changed = false;
            foreach (RenmeDor.Dashboard.StdInterface.ComponentDataSource cds in container.CompDataSrcsInContainer)
            {
                if (filter.DataSourceId != 0 && filter.DataSourceId != -1 && filter.DataSourceId != cds.DataSourceId)
                {
                    continue;
                }

                // The filter's DatabaseName is compared with CatalogName, and its CubeName with
                // DataObjectName.
                if (!string.IsNullOrEmpty(filter.DatabaseName) && filter.DatabaseName != cds.CatalogName)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(filter.CubeName) && filter.CubeName != cds.DataObjectName)
                {
                    continue;
                }

                // Each field of the replacement falls back to the current value when the new value
                // is 0, -1 or empty. For example, a new source with DataSourceId 7 and empty names
                // turns {3, "A", "C"} into {7, "A", "C"}.
                RenmeDor.Dashboard.StdInterface.ComponentDataSource newCdsItem = default(RenmeDor.Dashboard.StdInterface.ComponentDataSource);
                newCdsItem.DataSourceId = (newCds.DataSourceId == 0 || newCds.DataSourceId == -1) ? cds.DataSourceId : newCds.DataSourceId;
                newCdsItem.CatalogName = string.IsNullOrEmpty(newCds.DatabaseName) ? cds.CatalogName : newCds.DatabaseName;
                newCdsItem.DataObjectName = string.IsNullOrEmpty(newCds.CubeName) ? cds.DataObjectName : newCds.CubeName;

                RenmeDor.SecurityObjectUtils.ModifyComponentDataSource(container, cds, newCdsItem);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Lists the data sources used by a report's dashboard and by each of its bookmarks'
        /// dashboards. Each result is converted to the service's ComponentDataSource type.
        /// </summary>
        [WebMethod(true)]
        public ComponentDataSource[] GetReportComponentDataSources(SecurityContext context, int reportId)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();

                Report reportObj = new Report();
                reportObj.Binder = new DeserializationBinder();
                reportObj.Id = reportId;

                DataLayer.Bookmark bookmarkObj = new DataLayer.Bookmark();
                bookmarkObj.Binder = new DeserializationBinder();
                bookmarkObj.ReportId = reportId;

                List<RenmeDor.Dashboard.StdInterface.ComponentDataSource> cdsList = new List<RenmeDor.Dashboard.StdInterface.ComponentDataSource>();

                using (OleDbConnection conn = GOC.GetConnection())
                {
                    conn.Open();

                    reportObj.Connection = conn;
                    // The result of Load is not checked here. If the report is not found, what the
                    // container holds is decided by the data layer.
                    reportObj.Load();

                    DashboardContainer dashboard = reportObj.Container;
                    // The report's own sources are added all at once, without removing duplicates.
                    cdsList.AddRange(dashboard.CompDataSrcsInContainer);

                    bookmarkObj.Connection = conn;
                    List<int> bookmarkIdList = new List<int>();
                    using (OleDbDataReader reader = bookmarkObj.ExecuteReader("BookmarkId", "ReportId=" + reportId))
                    {
                        while (reader.Read())
                        {
                            bookmarkIdList.Add(reader.GetInt32(0));
                        }
                    }

                    foreach (int bookmarkId in bookmarkIdList)
                    {
                        bookmarkObj.BookmarkId = bookmarkId;
                        bookmarkObj.Load();

                        dashboard = bookmarkObj.Container;
                        foreach (RenmeDor.Dashboard.StdInterface.ComponentDataSource cds in dashboard.CompDataSrcsInContainer)
                        {
                            // A bookmark's source is added only if Contains, which uses the type's
                            // Equals, does not find it already in the list.
                            if (!cdsList.Contains(cds))
                            {
                                cdsList.Add(cds);
                            }
                        }
                    }
                }

                List<ComponentDataSource> result = new List<ComponentDataSource>();
                foreach (RenmeDor.Dashboard.StdInterface.ComponentDataSource cds in cdsList)
                {
                    result.Add(new ComponentDataSource(cds));
                }
                return result.ToArray();
            }
            catch (Exception ex)
            {
                return new ComponentDataSource[] { new ComponentDataSource(ex) };
            }
        }

        #endregion

        #region Universal Exporter

        /// <summary>
        /// Returns the first pattern whose PatternId equals patternId. If none matches, the thrown
        /// exception comes back as an AnalyticalPattern built from it.
        /// </summary>
        [WebMethod(true)]
        public AnalyticalPattern GetAnalyticalPattern(SecurityContext context, int patternId)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();

                using (OleDbConnection conn = GOC.GetConnection())
                {
                    List<AnalyticalPattern> patterns = MetaHelper.LoadAnalyticalPattern("PatternId=" + patternId, conn);
                    if (patterns.Count > 0)
                    {
                        return patterns[0];
                    }
                    else
                    {
                        throw new Exception("Cannot find AnalyticalPattern with PatternId=" + patternId);
                    }
                }
            }
            catch (Exception ex)
            {
                return new AnalyticalPattern(ex);
            }
        }

        /// <summary>
        /// Copies the incoming pattern's fields onto a data layer object and updates it. The
        /// CreatedBy value is saved as OwnerId.
        /// </summary>
        [WebMethod(true)]
        public AnalyticalPattern UpdateAnalyticalPattern(SecurityContext context, AnalyticalPattern pattern)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();

                RenmeDor.DataLayer.AnalyticalPattern patternObj = new RenmeDor.DataLayer.AnalyticalPattern();
                patternObj.PatternId = pattern.Id;
                patternObj.PatternName = pattern.Name;
                patternObj.Description = pattern.Description;
                patternObj.DataSourceId = pattern.DataSourceId;
                patternObj.DatabaseName = pattern.DatabaseName;
                patternObj.CubeName = pattern.CubeName;
                patternObj.OwnerId = pattern.CreatedBy;
                patternObj.CompanyId = pattern.CompanyId;
                patternObj.Individual = pattern.Individual;
                patternObj.IsMeasure = pattern.IsMeasure;
                patternObj.IsPublic = pattern.IsPublic;
                patternObj.FolderId = pattern.FolderId;

                using (OleDbConnection conn = GOC.GetConnection())
                {
                    conn.Open();
                    patternObj.Connection = conn;
                    patternObj.Update();
                    // Returns the caller's own pattern object; no values are read back from the
                    // database.
                    return pattern;
                }
            }
            catch (Exception ex)
            {
                return new AnalyticalPattern(ex);
            }
        }

        /// <summary>
        /// Changes only the data source id, database name and cube name of a pattern. The record is
        /// loaded first, and then UpdatePartial writes just those three columns.
        /// </summary>
        [WebMethod(true)]
        public BaseState ChangeAnalyticalPatternDataSourceInfo(SecurityContext context, int patternId, int dataSourceId, string asDatabaseName, string asCubeName)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();

                RenmeDor.DataLayer.AnalyticalPattern patternObj = new RenmeDor.DataLayer.AnalyticalPattern();
                patternObj.PatternId = patternId;

                using (OleDbConnection conn = GOC.GetConnection())
                {
                    conn.Open();
                    patternObj.Connection = conn;
                    // The result of Load is not checked before the update.
                    patternObj.Load();

                    patternObj.DataSourceId = dataSourceId;
                    patternObj.DatabaseName = asDatabaseName;
                    patternObj.CubeName = asCubeName;

                    patternObj.UpdatePartial("DataSourceId", "DatabaseName", "CubeName");
                }

                return new BaseState(true);
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        #endregion

        #region Report SchemaExporter

        /// <summary>
        /// Asks SchemaExporter to export the given reports and returns its outcome. The text of the
        /// result is the exporter's TableName, which is the value ImportReportSchema expects.
        /// </summary>
        [WebMethod(true)]
        public TextResult ExportReportSchema(SecurityContext context, int[] reportIdList)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();

                SchemaExporter se = new SchemaExporter();
                se.ExportSchemaByReportId(reportIdList);

                return new TextResult(se.Success, se.TableName, se.ErrorMessage);
            }
            catch (Exception ex)
            {
                return new TextResult(ex);
            }
        }

        /// <summary>
        /// Imports a schema from the named table through SchemaExporter. When the exporter reports
        /// failure, its ErrorMessage is copied into the returned state's Message.
        /// </summary>
        [WebMethod(true)]
        public BaseState ImportReportSchema(SecurityContext context, string tableName)
        {
            try
            {
                SecurityContext.Validate(context);

                PreCheck();
                CheckLicense();

                SchemaExporter se = new SchemaExporter();
                se.ImportSchemaByTableName(tableName);

                BaseState ret = new BaseState(se.Success);
                if (!se.Success)
                {
                    ret.Message = se.ErrorMessage;
                }
                return ret;
            }
            catch (Exception ex)
            {
                return new BaseState(ex);
            }
        }

        #endregion
    }
}
