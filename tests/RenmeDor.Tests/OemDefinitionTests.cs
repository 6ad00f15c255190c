/*
 * Tests the OEM definition methods: exporting reports to XML, JSON and trace files, and importing
 * them into another folder with a replacement data source, database and cube. It also covers
 * uploading a definition in base64 chunks and changing the data source each report part reads.
 * Reports are created through OemReportTests.OemSignIn and SavedSalesReport. Cubes reads the
 * ReportCDSInfos rows straight from the database, so the tests can check what was stored beside
 * what the service returns. ClearCatalog runs inside the hosted application to blank each part's
 * catalog name before the service is called.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM SOAP service: report definitions to a file and back, imports, and the cubes reports read.</summary>
    public class OemDefinitionTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public OemDefinitionTests(SiteFixture site) => this.site = site;

        static void Ok(XElement result) => Assert.True("true" == Field(result, "Success"), Field(result, "Message"));

        /// <summary>
        /// Joins each row's source id, database and cube with slashes, and the rows with semicolons
        /// in BookmarkId order; two rows give e.g. "31/HR DB/Staff;31/HR DB/Staff".
        /// </summary>
        string Cubes(int reportId) => string.Join(";", site.Query("SELECT DataSourceId, DatabaseName, CubeName FROM ReportCDSInfos WHERE ReportId = @p0 ORDER BY BookmarkId", reportId)
            .Select(r => string.Join("/", r)));

        [Fact]
        public void ReportsGoToAFileAndComeBackInAnotherFolderOnAnotherCube()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            // Both reports start on 30/Sales DB/Sales, as the JSON and trace assertions show.
            int north = OemReportTests.SavedSalesReport(call, "North", 2), south = OemReportTests.SavedSalesReport(call, "South", 2);
            site.Execute("INSERT INTO Folders (FolderId, FolderName, ParentFolderId, OwnerId) VALUES (60, 'Archive', 2, 1)");
            // Copies north's definition into bookmark 8, so the exports that include bookmarks
            // have one to write.
            site.Execute("INSERT INTO Bookmarks (BookmarkId, BookmarkName, ReportId, OwnerId, Definition) SELECT 8, 'Q1', ReportId, 1, Definition FROM Reports WHERE ReportId = @p0", north);
            // All three files go under the site's temporary folder; a path outside it is refused
            // further down.
            string file = Path.Combine(site.SitePath, "temporary", "reports.xml"), json = Path.Combine(site.SitePath, "temporary", "north.json.xml"), trace = Path.Combine(site.SitePath, "temporary", "north.trace.xml");
            Ok(call("ExportReportsToFile", $"<folderId>2</folderId><fileName>{file}</fileName><includeBookmark>true</includeBookmark>"));
            Ok(call("ExportReportToFileJSON", $"<reportId>{north}</reportId><fileName>{json}</fileName><includeBookmark>false</includeBookmark>"));
            Ok(call("ExportReportToFileTrace", $"<reportId>{north}</reportId><fileName>{trace}</fileName><includeBookmark>true</includeBookmark>"));
            XElement exported = XElement.Load(file);
            Assert.Equal(new[] { "North", "South" }, exported.Elements("Report").Select(r => (string)r.Attribute("ReportName")).OrderBy(n => n));
            // The bookmark's owner is written as the user name, not the numeric id.
            Assert.Equal("administrator", (string)exported.Element("Bookmark").Attribute("OwnerId"));
            Assert.Contains("\"Type\":\"Analyzer\",\"ClientId\":\"Analyzer1\",\"Caption\":\"North\",\"Sources\":[\"30/Sales DB/Sales\"]", File.ReadAllText(json));
            Assert.Contains("Analyzer Analyzer1 \"North\" 30/Sales DB/Sales", File.ReadAllText(trace));
            // The trace export, asked to include bookmarks, carries exactly one Bookmark element.
            Assert.Single(XElement.Load(trace).Elements("Bookmark"));
            string outside = Path.Combine(site.SitePath, "reports.xml");
            // Exporting to the site root fails and leaves no file behind.
            Assert.Equal("false", Field(call("ExportReportToFile", $"<reportId>{north}</reportId><fileName>{outside}</fileName><includeBookmark>false</includeBookmark>"), "Success"));
            Assert.False(File.Exists(outside));
            // Even a valid export copied outside the temporary folder cannot be imported from
            // there.
            File.Copy(file, outside);
            Assert.Equal("false", Field(call("ImportReportsFromFile", $"<fileName>{outside}</fileName><ownerId>-1</ownerId><folderId>60</folderId><dataSourceId>-1</dataSourceId><asDatabaseName></asDatabaseName><asCubeName></asCubeName>"), "Success"));

            // With ownerId -1 the new reports in folder 60 are expected to be owned by user 1, and
            // their parts are moved to 31/HR DB/Staff.
            Ok(call("ImportReportsFromFile", $"<fileName>{file}</fileName><ownerId>-1</ownerId><folderId>60</folderId><dataSourceId>31</dataSourceId><asDatabaseName>HR DB</asDatabaseName><asCubeName>Staff</asCubeName>"));
            Assert.Equal(2L, site.Scalar("SELECT COUNT(*) FROM Reports WHERE FolderId = 60 AND OwnerId = 1"));
            Assert.Equal("31/HR DB/Staff;31/HR DB/Staff", Cubes(north));
            // Importing with -1 and empty names keeps south's original cube.
            Ok(call("ImportReportFromFile", $"<reportId>{south}</reportId><fileName>{file}</fileName><ownerId>1</ownerId><folderId>-1</folderId><dataSourceId>-1</dataSourceId><asDatabaseName></asDatabaseName><asCubeName></asCubeName>"));
            Assert.Equal("30/Sales DB/Sales", Cubes(south));

            Assert.Equal(new[] { "North" }, OemCatalogTests.Names(call("FindReportsByComponentDataSource", "<cds><DataSourceId>31</DataSourceId><CubeName>Staff</CubeName></cds>")));
            // A filter that matches no part changes nothing, and the message says so.
            Assert.StartsWith("No ComponentDataSource changed!", Field(call("ChangeReportComponentDataSource", $"<reportId>{north}</reportId><filter><CubeName>Nope</CubeName></filter><newCds><CubeName>Sales</CubeName></newCds>"), "Message"));
            // For north, now on Staff, the reload message names [Sales Amount]; for south, still
            // on Sales, it is empty below.
            Assert.Contains("[Sales Amount]", Field(call("ReloadComponentObjectNames", $"<reportId>{north}</reportId>"), "Message"));
            Ok(call("ChangeReportComponentDataSource", $"<reportId>{north}</reportId><filter><DataSourceId>31</DataSourceId></filter><newCds><DataSourceId>30</DataSourceId><DatabaseName>Sales DB</DatabaseName><CubeName>Budget</CubeName></newCds>"));
            XElement sources = call("GetReportComponentDataSources", $"<reportId>{north}</reportId>");
            // A single entry is listed, while the ReportCDSInfos check below holds two rows.
            Assert.Equal("30 Sales DB Budget", string.Join("|", sources.Elements().Select(e => Field(e, "DataSourceId") + " " + Field(e, "DatabaseName") + " " + Field(e, "CubeName"))));
            Assert.Equal("30/Sales DB/Budget;30/Sales DB/Budget", Cubes(north));
            XElement reloaded = call("ReloadComponentObjectNames", $"<reportId>{south}</reportId>");
            Ok(reloaded);
            Assert.Equal("", Field(reloaded, "Message"));

            // ExportReportSchema returns a table name in Text; editing that table's rows and
            // importing it changes south's cube.
            XElement schema = call("ExportReportSchema", $"<reportIdList><int>{south}</int></reportIdList>");
            string table = Field(schema, "Text");
            site.Execute($"UPDATE {table} SET DatabaseName = 'HR DB', CubeName = 'Staff'");
            Ok(call("ImportReportSchema", $"<tableName>{table}</tableName>"));
            Assert.Equal("30/HR DB/Staff", Cubes(south));
            // A name containing ";" is refused, and the message quotes the name.
            Assert.Equal("Not a valid table name: x;y", Field(call("ImportReportSchema", "<tableName>x;y</tableName>"), "Message"));

            XElement copy = call("CopyReport", $"<reportId>{south}</reportId><destFolderId>60</destFolderId><newOwnerId>-1</newOwnerId>");
            // The copy keeps the cube info that south had at that point.
            Assert.Equal("30/HR DB/Staff", Cubes(int.Parse(Field(copy, "Id"))));
        }

        [Fact]
        public void ChunkedDefinitionsImportFoldersReportsBookmarksAndDataSources()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int source = OemReportTests.SavedSalesReport(call, "Source", 2);
            // The stored definition bytes are base64-encoded so they can travel inside the XML
            // parameters.
            string base64 = Convert.ToBase64String((byte[])site.Scalar("SELECT Definition FROM Reports WHERE ReportId = @p0", source));
            // The returned handle names the definition that the appended chunks build up and that
            // the later imports reference.
            int handle = int.Parse(call("CreateDefinition64", "").Value);
            // The split at 100 characters requires the encoded definition to be longer than 100.
            foreach (string chunk in new[] { base64.Substring(0, 100), base64.Substring(100) })
                call("AppendDefinition64", $"<handle>{handle}</handle><definition64>{chunk}</definition64>");

            // Two folders named Imported are imported under folder 2. The one renamed "Imported
            // (2)" is expected to receive the reports imported with parentId 2.
            foreach (int id in new[] { 701, 2 })
                Ok(call("ImportFolder", $"<id>{id}</id><name>Imported</name><description></description><ownerId>1</ownerId><parentId>2</parentId><inherited>true</inherited>"));
            int folder = (int)site.Scalar("SELECT FolderId FROM Folders WHERE FolderName = 'Imported (2)' AND ParentFolderId = 2");
            // The same report imported twice: the second copy is named "Source (2)".
            for (int i = 0; i < 2; i++)
                Ok(call("ImportReport", $"<id>{source}</id><name>Source</name><description>d</description><ownerId>1</ownerId><parentId>2</parentId><inherited>true</inherited><handle>{handle}</handle>"));
            Assert.Equal(new object[] { "Source", "Source (2)" }, site.Query("SELECT ReportName FROM Reports WHERE FolderId = @p0 ORDER BY 1", folder).Select(r => r[0]));
            Ok(call("ImportBookmark", $"<id>9</id><name>Mark</name><description></description><ownerId>1</ownerId><reportId>{source}</reportId><isPublic>true</isPublic><handle>{handle}</handle>"));
            // Bookmark 9 is expected on a report other than source, and marked public.
            Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM Bookmarks WHERE BookmarkId = 9 AND ReportId <> @p0 AND IsPublic = 'Y'", source));
            foreach (var (id, parent) in new[] { (32, 5), (34, 2) })
                Ok(call("ImportDataSource", $"<id>{id}</id><name>Old cubes</name><description></description><dataSourceType>3</dataSourceType><serverName>localhost</serverName><initialCatalog>HR DB</initialCatalog><certType>0</certType><ownerId>1</ownerId><parentId>{parent}</parentId><inherited>true</inherited>"));
            // Source 32, with parent 5, stays in folder 5, while 34, with parent 2, lands in the
            // Imported (2) folder.
            Assert.Equal(new object[] { 5, folder }, site.Query("SELECT FolderId FROM DataSources WHERE DataSrcId IN (32, 34) ORDER BY DataSrcId").Select(r => r[0]));
            Ok(call("ImportReportWithDataSourceInfo", $"<id>77</id><name>Lost</name><description></description><ownerId>1</ownerId><parentId>2</parentId><inherited>true</inherited><handle>{handle}</handle><dataSourceId>33</dataSourceId><asDatabaseName></asDatabaseName><asCubeName></asCubeName>"));
            // Report 77 was imported with data source 33, which does not exist, so 33 is listed as
            // a null reference; source lists none.
            Assert.Equal(new[] { "33" }, call("ListReportNullRefDataSources", "<reportId>77</reportId>").Elements().Select(e => Field(e, "Id")));
            Assert.Empty(call("ListReportNullRefDataSources", $"<reportId>{source}</reportId>").Elements());
            Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM DataSources WHERE DataSrcId = 32"));
        }

        /// <summary>Empties the catalog of a saved report's parts (in the hosted application).</summary>
        public static void ClearCatalog(int reportId)
        {
            // Loads the saved report with its binder through the hosted application's connection,
            // blanks CatalogName on every part and saves it.
            using (var cn = GlobalCache.Current.GetConnection())
            {
                var report = new DataLayer.Report { Connection = cn, Id = reportId, Binder = new DeserializationBinder() };
                report.Load();
                // Each part is cast to CubeBasedComponent, so this suits only reports whose parts
                // are all of that kind.
                foreach (Dashboard.StdInterface.CubeBasedComponent c in report.Container.ComponentsInContainer)
                    c.CatalogName = "";
                report.Update();
            }
        }

        [Fact]
        public void PartsWithNoCatalogChangeTheirCube()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int report = OemReportTests.SavedSalesReport(call, "No catalog", 2);
            // Run in the hosted application, so the stored report has no catalog before the
            // change.
            site.Invoke(typeof(OemDefinitionTests), "ClearCatalog", report);
            Ok(call("ChangeReportComponentDataSource", $"<reportId>{report}</reportId><filter><DataSourceId>30</DataSourceId></filter><newCds><CubeName>Budget</CubeName></newCds>"));
            // With no catalog, the entry reads source 30, an empty database and Budget, hence the
            // double space.
            Assert.Equal("30  Budget", string.Join("|", call("GetReportComponentDataSources", $"<reportId>{report}</reportId>").Elements()
                .Select(e => Field(e, "DataSourceId") + " " + Field(e, "DatabaseName") + " " + Field(e, "CubeName"))));
        }
    }
}
