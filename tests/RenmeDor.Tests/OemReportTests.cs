/*
 * Drives report instances through the OEM SOAP service against data source 30 and checks rendered
 * output and instance state inside the hosted app through Probe. OemSignIn seeds the data sources,
 * turns the OEM licence on and returns a call delegate that puts the caller's context before every
 * argument string. Report, Pivot and Instance build the XML argument fragments, and Ok asserts
 * success and passes the answer on. An instance exists from its create or open call until
 * CloseReport, and settings, rendering and instance URLs only work in between.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM SOAP service: report instances over the OLAP stand-in's cubes, definitions and their cubes.</summary>
    public class OemReportTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public OemReportTests(SiteFixture site) => this.site = site;

        /// <summary>
        /// Argument fragment naming data source 30, its database and the Sales cube, used by the
        /// create calls.
        /// </summary>
        const string SalesDb = "<dataSourceId>30</dataSourceId><databaseName>Sales DB</databaseName><cubeName>Sales</cubeName>";

        /// <summary>Signs in with the OEM licence set and data sources 30 (the stand-in's Sales DB) and 31 (its HR DB).</summary>
        internal static Func<string, string, XElement> OemSignIn(SiteFixture site, string user, string password)
        {
            site.Client("administrator", "RenmeDor!1").Get("/DynamicDefault.css.ashx");
            // ON CONFLICT DO NOTHING lets every test and every signed-in user call this again on
            // the shared fixture without duplicate-key failures.
            site.Execute("INSERT INTO DataSources (DataSrcId, DataSrcName, SourceType, ServerName, InitialCatalog, FolderId, OwnerId) "
                + "VALUES (30, 'Sales cubes', 3, 'localhost', 'Sales DB', 5, 1), (31, 'HR cubes', 3, 'localhost', 'HR DB', 5, 1) ON CONFLICT DO NOTHING");
            // The OEM licence level is set before sign-in, so the report methods accept this
            // caller.
            site.Invoke(typeof(Probe), "SetOemLicence", true);
            var (client, context) = OemCatalogTests.SignIn(site, user, password);
            // The delegate captures the client and context. For example, call("OpenReport",
            // "<reportId>5</reportId>") sends the context followed by that element.
            return (method, args) => Call(client, method, context + args);
        }

        /// <summary>
        /// The name and ParentId (the target folder) together decide whether a create or save-as is
        /// refused as a duplicate.
        /// </summary>
        internal static string Report(string name, int parentId) =>
            $"<report><Name>{name}</Name><ItemType>Report</ItemType><ParentId>{parentId}</ParentId></report>";

        /// <summary>
        /// Both lists are comma-separated, and each name becomes one Dimension or Measure element.
        /// Columns is always empty and Slicer empty by default. For example,
        /// Pivot("[Product].[Category]", "Sales Amount,Order Count") yields one Dimension and two
        /// Measure elements. A name containing a comma cannot be passed.
        /// </summary>
        static string Pivot(string rows, string measures, string slicer = "") =>
            "<pivotTable><Slicer>" + slicer + "</Slicer><Rows>" + string.Concat(rows.Split(',').Select(r => $"<Dimension><Name>{r}</Name></Dimension>"))
            + "</Rows><Columns/><Measures>" + string.Concat(measures.Split(',').Select(m => $"<Measure><Name>{m}</Name></Measure>")) + "</Measures></pivotTable>";

        /// <summary>
        /// An instance is addressed by both its own Id and its ReportId, copied from a create or
        /// open answer.
        /// </summary>
        static string Instance(XElement ri) => $"<instance><Id>{Field(ri, "Id")}</Id><ReportId>{Field(ri, "ReportId")}</ReportId></instance>";

        static XElement Ok(XElement result)
        {
            // The service's Message becomes the assertion's failure text, so a refused call shows
            // why.
            Assert.True("true" == Field(result, "Success"), Field(result, "Message"));
            return result;
        }

        /// <summary>A saved report of the Sales cube: Sales Amount by category.</summary>
        internal static int SavedSalesReport(Func<string, string, XElement> call, string name, int folderId)
        {
            // Creates the report with no hidden buttons and both panels visible.
            XElement ri = Ok(call("CreateReportWithOptions3", Report(name, folderId) + SalesDb + Pivot("[Product].[Category]", "Sales Amount")
                + "<hiddenButtons/><schemaVisible>true</schemaVisible><dataSourceVisible>true</dataSourceVisible>"));
            // Closing with saveBeforeClose true writes the report. After this only the ReportId is
            // still usable.
            Ok(call("CloseReport", Instance(ri) + "<saveBeforeClose>true</saveBeforeClose>"));
            return int.Parse(Field(ri, "ReportId"));
        }

        /// <summary>
        /// Returns null once the instance has been closed.
        /// </summary>
        string Render(XElement ri) => (string)site.Invoke(typeof(Probe), "RenderInstance", Field(ri, "Id"));

        [Fact]
        public void InstancesRenderTheCubeAndKeepTheCallersSettingsUntilClosed()
        {
            var call = OemSignIn(site, "administrator", "RenmeDor!1");
            // The instance starts with two measures, one additional Budget cube, one hidden
            // button, the data source panel hidden and connection parameters.
            XElement ri = Ok(call("CreateReportWithOptions3", Report("Sales by category", 2) + SalesDb + Pivot("[Product].[Category]", "Sales Amount,Order Count")
                + "<cubes><AdditionalCube><DataSourceId>30</DataSourceId><DatabaseName>Sales DB</DatabaseName><CubeName>Budget</CubeName></AdditionalCube></cubes>"
                + "<hiddenButtons><ToolbarButton>All</ToolbarButton></hiddenButtons><schemaVisible>true</schemaVisible><dataSourceVisible>false</dataSourceVisible>"
                + "<connectionParams><Timeout>30</Timeout><ConnectTimeout>5</ConnectTimeout><CustomData>x</CustomData></connectionParams>"));
            // The single component is named Analyzer1, the name InitializeCube and
            // InitializePivotTable use below.
            Assert.Equal("Analyzer1", ri.Element(XName.Get("ComponentNames", Ns)).Elements().Single().Value);
            string html = Render(ri);
            // Each row is the category header followed by the measures in the order sent: Sales
            // Amount, then Order Count.
            Assert.Contains("<th>Bikes</th><td>14,600.00</td><td>12</td>", html);
            Assert.Contains("<th>Accessories</th><td>278.00</td><td>18</td>", html);
            // Probe joins these fields with '|': PPS mode, number of additional cubes, hidden
            // buttons as integers, custom button count, schema and data-source visibility, session
            // id, and report filter. Empty parts mean null or none.
            Assert.Equal("None|1|-1||False,True||", (string)site.Invoke(typeof(Probe), "InstanceSettings", Field(ri, "Id")));

            // The ampersands are escaped because the members travel inside XML. The two members
            // narrow Bikes to a smaller total.
            Ok(call("AssignReportFilter", Instance(ri) + "<members><string>[Time].[Calendar].&amp;[2024]</string><string>[Region].[Country].&amp;[USA]</string></members>"));
            Assert.Contains("<th>Bikes</th><td>2,500.00</td><td>2</td>", Render(ri));
            Ok(call("SetPPSMode", Instance(ri) + "<mode>None</mode>"));
            Ok(call("ClearAdditionalCubes", Instance(ri)));
            Ok(call("HideToolbarButtons", Instance(ri) + "<buttons/>"));
            Ok(call("AddCustomToolbarButtons", Instance(ri) + "<buttons><CustomButton><Id>b1</Id><Caption>Go</Caption></CustomButton></buttons>"));
            Ok(call("HideSchemaTreePanel", Instance(ri) + "<dataSourceOnly>false</dataSourceOnly>"));
            // The same call from a fresh client with no signed-in session is refused, while the
            // caller's own session succeeds.
            Assert.Equal("false", Field(Call(site.Client(), "LimitReportInstanceScope", "<ri><Id>" + Field(ri, "Id") + "</Id></ri>"), "Success"));
            Ok(call("LimitReportInstanceScope", "<ri><Id>" + Field(ri, "Id") + "</Id></ri>"));
            // After the calls above: additional cubes cleared, no hidden buttons, one custom
            // button, both panels hidden, a session marker set, and the filter kept with its
            // ampersands unescaped.
            Assert.Equal("None|||1|False,False|__will_be_assigned_on_first_call|[Time].[Calendar].&[2024],[Region].[Country].&[USA]",
                (string)site.Invoke(typeof(Probe), "InstanceSettings", Field(ri, "Id")));
            Ok(call("ClearCustomToolbarButtons", Instance(ri)));
            Ok(call("AssignReportFilter", Instance(ri) + "<members><string>[Time].[Calendar].&amp;[2024]</string></members>"));

            // Budget, listed as an additional cube, can be made the component's cube, while an
            // unknown cube name is refused with a message.
            Ok(call("InitializeCube", Instance(ri) + "<componentName>Analyzer1</componentName><dataSourceId>30</dataSourceId><databaseName>Sales DB</databaseName><cubeName>Budget</cubeName>"));
            Assert.Equal("Can not assign cube.", Field(call("InitializeCube", Instance(ri) + "<componentName>Analyzer1</componentName><dataSourceId>30</dataSourceId><databaseName>Sales DB</databaseName><cubeName>Nope</cubeName>"), "Message"));
            // A new pivot on the Budget cube replaces the Sales layout in the rendered output.
            Ok(call("InitializePivotTable", Instance(ri) + "<componentName>Analyzer1</componentName>" + Pivot("[Region].[Country]", "Budget Amount")));
            Assert.Contains("<th>USA</th><td>2,800.00</td>", Render(ri));

            Ok(call("SaveReport", Instance(ri)));
            int reportId = int.Parse(Field(ri, "ReportId"));
            // Saving stores one ReportCDSInfos row for the Budget cube of this report.
            Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM ReportCDSInfos WHERE ReportId = @p0 AND BookmarkId = -1 AND DataSourceId = 30 AND CubeName = 'Budget'", reportId));
            // A bookmark is inserted directly, to see whether SaveReportAs copies it to the new
            // report.
            site.Execute("INSERT INTO Bookmarks (BookmarkId, BookmarkName, ReportId, OwnerId) VALUES (7, 'Mine', @p0, 1)", reportId);
            // The same name in the same folder is refused, while a new name creates a copy that
            // carries the bookmark.
            Assert.Equal("Duplicated object already exists in the specified folder.", Field(call("SaveReportAs", Instance(ri) + "<parentId>2</parentId><newName>Sales by category</newName>"), "Message"));
            int copyId = int.Parse(Field(Ok(call("SaveReportAs", Instance(ri) + "<parentId>2</parentId><newName>Budget by country</newName>")), "ReportId"));
            Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM Bookmarks WHERE ReportId = @p0 AND BookmarkName = 'Mine'", copyId));

            string url = (string)call("GetReportInstanceUrl", Instance(ri) + "<serverPath>host/app</serverPath>");
            Assert.StartsWith("http://host/app/dashboard/designer.aspx?action=open&instanceid=", url);
            Assert.StartsWith("https://", (string)call("GetSecureReportInstanceUrl", Instance(ri) + "<serverPath>host/app</serverPath>"));
            // The link form names the saved report instead of the instance and carries folder, tab
            // and token parameters.
            Assert.StartsWith($"http://host/app/dashboard/designer.aspx?action=open&reportid={reportId}&folderid=0&tabindex=0&token=", (string)call("GetReportLinkUrl", $"<reportId>{reportId}</reportId><serverPath>host/app</serverPath>"));
            // The view state and PDF menu item become the query flags at the end of the Text
            // field.
            Assert.EndsWith("&pv=1&pdf=1&pt=1", Field(call("GetReportLinkUrlWithOptions", $"<reportId>{reportId}</reportId><serverPath>host/app</serverPath><reportViewState>Presentation</reportViewState><hideToolbar>false</hideToolbar><menuItems><PresentationViewMenuItem>ExportToPDF</PresentationViewMenuItem></menuItems>"), "Text"));

            Ok(call("CloseReport", Instance(ri) + "<saveBeforeClose>false</saveBeforeClose>"));
            // After closing without saving, the instance is gone: nothing renders, settings calls
            // are refused and the instance URL is empty.
            Assert.Null(Render(ri));
            Assert.Equal("Report instance not found.", Field(call("SetPPSMode", Instance(ri) + "<mode>None</mode>"), "Message"));
            Assert.Equal("", (string)call("GetReportInstanceUrl", Instance(ri) + "<serverPath>host</serverPath>"));
        }

        [Fact]
        public void ReportsOpenForThoseAllowedWithTheFilterGiven()
        {
            site.AddAccount("bob", "pw-bob");
            var call = OemSignIn(site, "administrator", "RenmeDor!1");
            int reportId = SavedSalesReport(call, "Open me", 2);
            // CreateReport refuses the existing name, while the AllowDuplicated variant creates a
            // second report with it.
            Assert.Equal("Duplicated object already exists in the specified folder.", Field(call("CreateReport", Report("Open me", 2) + "<save>true</save>"), "Message"));
            Ok(call("CreateReportAllowDuplicated", Report("Open me", 2) + "<save>true</save>"));
            Assert.Equal(2L, site.Scalar("SELECT COUNT(*) FROM Reports WHERE ReportName = 'Open me'"));

            XElement ri = Ok(call("OpenReportWithOptions3", $"<reportId>{reportId}</reportId><hiddenButtons/><schemaVisible>true</schemaVisible><dataSourceVisible>true</dataSourceVisible>"
                + "<reportFilter><string>[Time].[Calendar].&amp;[2023]</string></reportFilter>"));
            Assert.Contains("<th>Bikes</th><td>7,100.00</td>", Render(ri));
            Assert.Contains("<th>Bikes</th><td>14,600.00</td>", Render(Ok(call("OpenReport", $"<reportId>{reportId}</reportId>"))));
            // The other open variants succeed with their own option sets.
            Ok(call("OpenReportWithOptions", $"<reportId>{reportId}</reportId><hiddenButtons/><schemaVisible>false</schemaVisible><dataSourceVisible>true</dataSourceVisible>"));
            Ok(call("OpenReportWithOptions2", $"<reportId>{reportId}</reportId><hiddenButtons/><schemaVisible>true</schemaVisible><dataSourceVisible>true</dataSourceVisible><reportFilter/>"));

            var bob = OemSignIn(site, "bob", "pw-bob");
            // bob is refused before any policy names him.
            Assert.Equal("Access denied: Incorrect permission.", Field(bob("OpenReport", $"<reportId>{reportId}</reportId>"), "Message"));
            string bobId = site.Scalar("SELECT UserId FROM Profiles WHERE UserName = 'bob'").ToString();
            // A policy row for bob is added and inheritance is turned off on the report, after
            // which bob's open succeeds.
            site.Execute("INSERT INTO ObjectPolicies VALUES (@p0, 'Report', @p1, 0, 3); UPDATE Reports SET Inherited = 'N' WHERE ReportId = @p0", reportId, int.Parse(bobId));
            Ok(bob("OpenReport", $"<reportId>{reportId}</reportId>"));
        }
    }
}
