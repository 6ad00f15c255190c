/*
 * These tests drive the dashboard designer over HTTP and check what it returns. Each test signs in
 * through the shared SiteFixture, seeds rows with SQL, then opens designer.aspx or sends request
 * processor commands, and checks the XML or HTML replies with regular expressions and LINQ to XML.
 * Client seeds data sources, and SalesReport builds a report whose first part already shows the
 * Category hierarchy. That report gives most tests a container id and a filled part to act on.
 * DesignerProbe runs inside the hosted application through SiteFixture.Invoke, to read or set
 * state that HTTP cannot reach: session snapshots, session values, pattern definitions and the
 * fixed database and cube settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Xml.Linq;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.Snapshot;
using RenmeDor.DataLayer;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>The report designer page and its request processor, over the OLAP stand-in's cubes.</summary>
    public class DesignerTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// xUnit builds one SiteFixture for the whole class, so database rows and site settings
        /// written by one test are still there in the next.
        /// </summary>
        readonly SiteFixture site;

        /// <summary>
        /// The fixture arrives from xUnit's IClassFixture injection; the constructor runs again for
        /// every test, but the fixture instance does not change.
        /// </summary>
        public DesignerTests(SiteFixture site) => this.site = site;

        /// <summary>A signed-in caller; data sources 30 (Sales DB), 31 (HR DB) and 32 (in the recycle bin).</summary>
        SiteClient Client(string user = "administrator", string password = "RenmeDor!1")
        {
            SiteClient client = site.Client(user, password);
            // Requests the dynamic stylesheet handler once after signing in and discards the
            // reply; only the request itself matters here.
            client.Get("/DynamicDefault.css.ashx");
            // ON CONFLICT DO NOTHING makes the seeding idempotent, so every test, and a test that
            // calls Client twice, can run it without duplicate key errors. All three sources have
            // type 3 and owner 1. Sources 30 and 31 sit in folder 5, while source 32 sits in
            // folder 4.
            site.Execute("INSERT INTO DataSources (DataSrcId, DataSrcName, SourceType, ServerName, InitialCatalog, FolderId, OwnerId) VALUES "
                + "(30, 'Sales cubes', 3, 'localhost', 'Sales DB', 5, 1), (31, 'HR cubes', 3, 'localhost', 'HR DB', 5, 1), (32, 'Binned', 3, 'localhost', 'HR DB', 4, 1) ON CONFLICT DO NOTHING");
            return client;
        }

        /// <summary>A request processor command; the parameters are sent URL-encoded.</summary>
        internal static string Rp(SiteClient client, string command, string parameters, string more = "") =>
            client.Get("/dashboard/requestprocessor.aspx?xmlhttp=true&reqcmd=" + command + "&reqparams=" + Uri.EscapeDataString(parameters) + more).Body;

        /// <summary>Opens designer.aspx; the page with the ids of its dashboard and report.</summary>
        internal static (string Html, string Cid, string Rid) Designer(SiteClient client, string query)
        {
            // The query is appended as given, so callers must pass it already URL-encoded.
            string html = client.Get("/dashboard/designer.aspx?" + query).Body;
            // Hidden returns an empty string when an input is missing, so a page that failed to
            // build a dashboard yields empty ids rather than an exception.
            return (html, Hidden(html, "ContainerId"), Hidden(html, "OpenReportId"));
        }

        /// <summary>A new report on the Sales cube open in the designer (in My Reports unless a folder is given).</summary>
        (string Html, string Cid, string Rid) SalesReport(SiteClient client, int folderId = 3)
        {
            // Folder 3 is the default; the saving tests pass 0 or 3 to see where the report lands.
            var report = Designer(client, "action=create&folderid=" + folderId);
            // The component parameters are container, part column, a placeholder, source, catalog,
            // cube, drop kind and hierarchy. Dropping the Category hierarchy on col_Analyzer1
            // produces the Bikes row that many later assertions look for.
            Rp(client, "appendrow", $"component:{report.Cid}:col_Analyzer1:_:30:Sales DB:Sales:hierarchy:Product:[Product].[Category]");
            return report;
        }

        /// <summary>
        /// The pattern needs the id attribute to come before value inside the same tag; a failed
        /// match leaves group 1 empty, so the result is "" and never null.
        /// </summary>
        static string Hidden(string html, string id) => Regex.Match(html, "id=\"" + id + "\"[^>]*value=\"([^\"]*)\"").Groups[1].Value;

        /// <summary>The size XML the client sends, URL-encoded (request validation refuses markup).</summary>
        static string Size(int width, int height) => Uri.EscapeDataString($"<Size Width=\"{width}\" Height=\"{height}\"/>");

        /// <summary>
        /// Parsing throws on an empty or non-XML reply, so the tests that expect "" compare the raw
        /// reply instead of going through Html.
        /// </summary>
        internal static string Html(string reply) => XElement.Parse(reply).Element("HTML").Value;

        /// <summary>
        /// Error replies carry their text in a Message element rather than in HTML.
        /// </summary>
        static string Message(string reply) => XElement.Parse(reply).Element("Message").Value;

        /// <summary>The client ids of the parts in document order.</summary>
        internal static string Parts(string html) => string.Join(",", Regex.Matches(html, "<div id=\"(\\w+)\" class=\"part").Cast<Match>().Select(m => m.Groups[1].Value));

        /// <summary>
        /// Finds the column div whose first child is the given part and returns that column's id;
        /// if the part is not the first child of a column, the result is "".
        /// </summary>
        internal static string ColumnOf(string html, string part) => Regex.Match(html, "<div id=\"(\\w+)\" class=\"column\"[^>]*><div id=\"" + part + "\"").Groups[1].Value;

        /// <summary>
        /// Casting an XAttribute to string yields null when the attribute is missing, so absent
        /// attributes show up as null entries rather than exceptions.
        /// </summary>
        static string[] Attrs(string xml, string element, string attribute) =>
            XElement.Parse(xml).Elements(element).Select(e => (string)e.Attribute(attribute)).ToArray();

        [Fact]
        public void TokenSourcesReadTheCatalogAsked()
        {
            // Called only for its seeding side effect; the returned client is not needed.
            Client();
            // Source 33 stores the Sales DB catalog and a refresh token, yet the queries below
            // name HR DB. The Staff measures and levels that come back show that the catalog
            // argument, not the stored catalog, decides what is read.
            site.Execute("INSERT INTO DataSources (DataSrcId, DataSrcName, SourceType, ServerName, InitialCatalog, FolderId, OwnerId, RefreshToken) VALUES (33, 'Token', 3, 'localhost', 'Sales DB', 4, 1, 't') ON CONFLICT DO NOTHING");
            // site.Run executes the lambda inside the hosted application, so DataCenter is called
            // directly with a fresh BasePage.
            Assert.Equal("Headcount|Department", site.Run(() => string.Join(",", DataCenter.QueryMeasures(new BasePage(), 33, "HR DB", "Staff"))
                + "|" + string.Join(",", DataCenter.QueryLevels(new BasePage(), 33, "HR DB", "Staff", "Department"))));
        }

        [Fact]
        public void SchemaIsBrowsedFromTheCatalogAndTheCubeFile()
        {
            // A second account whose view of data sources is narrowed below.
            site.AddAccount("bob", "pw-bob");
            SiteClient admin = Client(), bob = Client("bob", "pw-bob");
            // Setting Inherited to 'N' on source 30 and adding a policy row for the second account
            // leaves that account with only Sales cubes, as the next assertions show. The
            // administrator still sees both.
            site.Execute("UPDATE DataSources SET Inherited = 'N' WHERE DataSrcId = 30; INSERT INTO ObjectPolicies SELECT 30, 'DataSource', UserId, 0, 2 FROM Profiles WHERE UserName = 'bob' ON CONFLICT DO NOTHING");
            // The administrator gets 31 before 30, and source 32 is absent from the list.
            Assert.Equal(new[] { "31", "30" }, Attrs(Rp(admin, "getdatasources", "1"), "DataSource", "Id"));
            // Listed names carry a leading "+ " before the source name.
            Assert.Equal(new[] { "+ Sales cubes" }, Attrs(Rp(bob, "getdatasources", "1"), "DataSource", "Name"));
            Assert.Equal("yukon", XElement.Parse(Rp(bob, "getdatasourceinfo", "30")).Value);
            Assert.Equal(new[] { "Sales DB", "HR DB" }, Attrs(Rp(bob, "getdatabases", "30"), "Database", "Name"));
            Assert.Equal(new[] { "Sales", "Budget" }, Attrs(Rp(bob, "getcubes", "30:Sales DB"), "Cube", "Name"));
            Assert.Equal(new[] { "Staff" }, Attrs(Rp(bob, "getperspectives", "31:HR DB:Staff"), "Perspective", "Name"));
            Assert.Equal(new[] { "measures", "dimensions", "patterns" }, Attrs(Rp(bob, "getmembers", "30"), "Member", "Name"));

            // Builds the getchildren parameter as source:catalog:cube: followed by a node path,
            // and joins the Desc attribute of each child.
            string children(string p) => string.Join(",", Attrs(Rp(bob, "getchildren", "30:Sales DB:Sales:" + p), "Child", "Desc"));
            // Measures come back in alphabetical order.
            Assert.Equal("Order Count,Sales Amount,Unit Price", children("catalog:measures:_:"));
            Assert.Equal("Product,Region,Time", children("catalog:dimensions:_:"));
            Assert.Equal("[Time].[Calendar]", children("member:hierarchies:_:Dimension/Time"));
            // Levels come in hierarchy order here, from Year down to Day, unlike the schema tree
            // later in this file, which sorts them.
            Assert.Equal("Year,Quarter,Month,Day", children("member:levels:_:Dimension/Time"));
            // A member path ending in a key such as &[...] lists that member's children.
            Assert.Equal("Q1 2023,Q3 2023", children("member:member:_:Dimension/Time/Members/[Time].[Calendar].&[2023]"));
            Assert.Equal("sharedpattern,personalpattern,favpattern", children("catalog:patterns:_:"));
            // The same patterns node read through Text gives the display captions, while Desc
            // gives the internal names.
            Assert.Equal(new[] { "Shared patterns", "My patterns", "Favorites" }, Attrs(Rp(bob, "getchildren", "30:Sales DB:Sales:catalog:patterns:_:"), "Child", "Text"));

            // An unknown catalog produces an error Message rather than an empty list.
            Assert.StartsWith("Either the database 'Nope' does not exist", Message(Rp(bob, "getcubes", "30:Nope")));
        }

        [Fact]
        public void PatternsAreListedByFolderFavouredAndDeleted()
        {
            SiteClient admin = Client();
            // Folder 50 and four patterns are seeded. Pattern 60 is public, 61 is a public measure
            // pattern in folder 50, 62 is private, and 63 belongs to the Budget cube, so it should
            // not appear under Sales.
            site.Execute("INSERT INTO DisplayFolders VALUES (50, 'Quarterly', 0, 1, 0) ON CONFLICT DO NOTHING; INSERT INTO AnalyticalPatterns (PatternId, PatternName, DataSourceId, DatabaseName, CubeName, OwnerId, IsMeasure, IsPublic, FolderId) VALUES "
                + "(60, 'Top bikes', 30, 'Sales DB', 'Sales', 1, 'N', 'Y', 0), (61, 'Margins', 30, 'Sales DB', 'Sales', 1, 'Y', 'Y', 50), (62, 'Mine', 30, 'Sales DB', 'Sales', 1, 'N', 'N', 0), (63, 'Other cube', 30, 'Sales DB', 'Budget', 1, 'N', 'Y', 0) ON CONFLICT DO NOTHING");
            // Pattern 61 needs a definition before its measures can be listed, so the probe writes
            // one inside the application.
            site.Invoke(typeof(DesignerProbe), "SavePattern", 61, "Sales Amount,Order Count");
            // Each child is rendered as Name=Text, so the node kind and the caption are checked
            // together.
            string children(string p) => string.Join(",", XElement.Parse(Rp(admin, "getchildren", "30:Sales DB:Sales:member:" + p)).Elements().Select(e => e.Attribute("Name").Value + "=" + e.Attribute("Text").Value));

            // The shared root lists the folder before the loose public pattern; private pattern 62
            // and Budget pattern 63 are absent.
            Assert.Equal("patternfolder=Quarterly,pattern=Top bikes", children("sharedpattern:_:"));
            Assert.Equal("pattern=Mine", children("personalpattern:_:"));
            // Inside folder 50, a measure pattern appears with the node kind mpattern rather than
            // pattern.
            Assert.Equal("mpattern=Margins", children("patternfolder:_:patterns/sharedpattern/50/x"));
            // The measures come back in the order they were given to SavePattern.
            Assert.Equal("patternmeasure=Sales Amount,patternmeasure=Order Count", children("mpattern:_:patterns/61/x"));

            // A first favpattern succeeds with an empty body; the second call for the same pattern
            // returns a message instead.
            Assert.Equal("", Rp(admin, "favpattern", "60"));
            Assert.Equal("This pattern is already exists in favorites!!", Message(Rp(admin, "favpattern", "60")));
            Assert.Equal("pattern=Top bikes", children("favpattern:_:"));
            Rp(admin, "unfavpattern", "60");
            Assert.Equal("", children("favpattern:_:"));
            Rp(admin, "deletepattern", "62");
            // COUNT(*) comes back as a long, hence 0L.
            Assert.Equal(0L, site.Scalar("SELECT COUNT(*) FROM AnalyticalPatterns WHERE PatternId = 62"));
        }

        [Fact]
        public void DashboardRendersInTheSizesAndFontsAsked()
        {
            SiteClient admin = Client();
            var (_, cid, _) = SalesReport(admin);
            // The renderdashboard parameter is container:width:height.
            string html = Html(Rp(admin, "renderdashboard", cid + ":800:600"));
            Assert.Contains("width:800px;height:600px", html);
            Assert.Contains("<th>Bikes</th><td>14,600.00</td><td>12</td><td>1,208.33</td>", html);
            // reloaddashboard takes the size as URL-encoded XML instead of two numbers.
            Assert.Contains("width:900px;height:700px", Html(Rp(admin, "reloaddashboard", cid + ":" + Size(900, 700))));
            // The locale travels as a separate localeid query argument; the rendered font size
            // stays at the default 100%.
            Assert.Contains("class=\"dashboard border\" style=\"font-size:100%;width:640px;height:480px\"", Html(Rp(admin, "renderdashboardwithlocale", cid + ":" + Size(640, 480), "&localeid=1036")));
            // The layout configuration view adds the layout class to the dashboard.
            Assert.Contains("class=\"dashboard layout border\"", Html(Rp(admin, "configlayout", cid)));
            // Without a size, renderdashboard still renders the stored content.
            Assert.Contains("<th>Bikes</th>", Html(Rp(admin, "renderdashboard", cid)));

            // updatesize sets the dashboard size and per-part sizes from one XML document.
            Rp(admin, "updatesize", cid + ":" + Uri.EscapeDataString("<Size Width=\"500\" Height=\"400\"><Part Id=\"col_Analyzer1\" Width=\"300\" Height=\"200\"/></Size>"));
            // An initsize after updatesize leaves the 500 by 400 size in place, as the next render
            // shows.
            Rp(admin, "initsize", cid + ":_:10:20");
            Assert.Contains("width:500px;height:400px", Html(Rp(admin, "renderdashboard", cid)));
            // The part size is given height first: 150:250 renders as width:250px;height:150px.
            Rp(admin, "updatepartsize", cid + ":col_Analyzer1:150:250");
            Assert.Contains("style=\"width:250px;height:150px\"", Html(Rp(admin, "renderdashboard", cid)));
            // redraw returns just the part, under its part id Analyzer1 rather than its column id,
            // and uses the same height-then-width order. So 120:240 becomes 240 wide and 120 high.
            string part = Html(Rp(admin, "redraw", cid + ":col_Analyzer1:120:240:True"));
            Assert.StartsWith("<div id=\"Analyzer1\" class=\"part\" style=\"width:240px;height:120px\">", part);
            Assert.Contains("<th>Bikes</th>", part);
            // The size given to redraw persists into later full renders.
            Assert.Contains("style=\"width:240px;height:120px\"", Html(Rp(admin, "renderdashboard", cid)));

            // Only resetfontlarge returns an HTML element worth parsing here; the medium and
            // default replies are searched as raw text.
            Assert.Contains("font-size:140%", Html(Rp(admin, "resetfontlarge", cid)));
            Assert.Contains("font-size:120%", Rp(admin, "resetfontmedium", cid));
            Assert.Contains("font-size:100%", Rp(admin, "resetfontdefault", cid));
            // An unknown container id gives an empty body, not an error message.
            Assert.Equal("", Rp(admin, "renderdashboard", Guid.NewGuid() + ":800:600"));
        }

        [Fact]
        public void PartsAreAddedMovedCopiedAndDeleted()
        {
            SiteClient admin = Client();
            var (_, cid, _) = SalesReport(admin);
            // addpart parameters are container, position, anchor column, part type and size; each
            // new part is numbered per type, so the first web link is WebLink1.
            string html = Html(Rp(admin, "addpart", $"{cid}:aftercolumn:col_Analyzer1:WebLink:{Size(900, 700)}"));
            Assert.Equal("Analyzer1,WebLink1", Parts(html));
            // Later moves and deletes address the web link by its column id, not by its part id.
            string link = ColumnOf(html, "WebLink1");
            string row = Regex.Match(html, "<div id=\"(\\w+)\" class=\"row\">").Groups[1].Value;
            // The moving column goes before the anchor column; the placeholder field is unused in
            // this call.
            Assert.Equal("WebLink1,Analyzer1", Parts(Html(Rp(admin, "movepart", $"{cid}:beforecolumn:col_Analyzer1:{link}:_:{Size(900, 700)}"))));
            // A copy takes the next number of its type and the same query, so the Bikes figures
            // appear twice.
            html = Html(Rp(admin, "copypart", $"{cid}:afterrow:{row}:col_Analyzer1:_:{Size(900, 700)}"));
            Assert.Equal("WebLink1,Analyzer1,Analyzer2", Parts(html));
            Assert.Equal(2, Regex.Matches(html, "<th>Bikes</th><td>14,600.00</td>").Count);
            // afterchildrow nests the copy's column inside col_Analyzer1, which then holds two
            // rows, as the next regex checks.
            html = Html(Rp(admin, "movepart", $"{cid}:afterchildrow:col_Analyzer1:{ColumnOf(html, "Analyzer2")}:_:{Size(900, 700)}"));
            Assert.Matches("<div id=\"col_Analyzer1\" class=\"column\"><div id=\"\\w+\" class=\"row\">.*Analyzer1.*</div><div id=\"\\w+\" class=\"row\">.*Analyzer2", html);
            // beforerootcolumn needs no anchor and puts the new chart ahead of every other part.
            Assert.Equal("QuickChart1,WebLink1,Analyzer1,Analyzer2", Parts(Html(Rp(admin, "addpart", $"{cid}:beforerootcolumn:_:QuickChart:{Size(900, 700)}"))));
            // An anchor row that does not exist surfaces as a null-reference message in the reply.
            Assert.Equal("Object reference not set to an instance of an object", Message(Rp(admin, "addpart", $"{cid}:afterrow:nosuchrow:WebLink:{Size(900, 700)}")));

            html = Html(Rp(admin, "deletepart", $"{cid}:{link}"));
            Assert.Equal("QuickChart1,Analyzer1,Analyzer2", Parts(html));
            // The removal of Analyzer2's column is not checked on its own; the next reply shows
            // the combined result.
            Rp(admin, "deletepart", $"{cid}:{ColumnOf(html, "Analyzer2")}");
            html = Html(Rp(admin, "deletepart", $"{cid}:{ColumnOf(html, "QuickChart1")}"));
            Assert.Equal("Analyzer1", Parts(html));
            // Removing the last part is refused with a message, and the part stays.
            Assert.Equal("A report needs at least one part: the last part cannot be deleted.", Message(Rp(admin, "deletepart", $"{cid}:{ColumnOf(html, "Analyzer1")}")));

            string col = ColumnOf(html, "Analyzer1");
            Html(Rp(admin, "addpart", $"{cid}:aftercolumn:{col}:RSLink:{Size(900, 700)}"));
            // While a part is maximized, rendering shows only that part; the RSLink added just
            // before is hidden.
            Rp(admin, "maximizepart", $"{cid}:{col}:True");
            Assert.Equal("Analyzer1", Parts(Html(Rp(admin, "renderdashboard", cid))));
            Rp(admin, "maximizepart", $"{cid}:{col}:False");
            // The group id is written to the column as a data-group attribute, as the next reply
            // shows.
            Rp(admin, "setgroupid", $"{cid}:{col}:4");
            // The dashboard rendered with a border earlier; after switchborder, its class is plain
            // "dashboard".
            html = Html(Rp(admin, "switchborder", $"{cid}:{Size(900, 700)}"));
            Assert.Equal("Analyzer1,RSLink1", Parts(html));
            Assert.Contains("class=\"dashboard\"", html);
            Assert.Contains($"<div id=\"{col}\" class=\"column\" data-group=\"4\"", html);
            // The layout XML names only the RSLink column. The result places RSLink's row before
            // the row that holds col_Analyzer1.
            html = Html(Rp(admin, "updatelayout", $"{cid}:" + Uri.EscapeDataString($"<Layout><Row><Column Id=\"{ColumnOf(html, "RSLink1")}\"/></Row></Layout>")));
            Assert.Matches("class=\"row\"><div id=\"\\w+\" class=\"column\"[^>]*><div id=\"RSLink1\".*class=\"row\"><div id=\"" + col, html);
        }

        [Fact]
        public void SheetsAreInsertedRenamedMovedAndDeleted()
        {
            SiteClient admin = Client();
            var (_, cid, _) = SalesReport(admin);
            // Formats each sheet tab as its name, plus "*" when it is current and "#colour" when
            // its background is not white.
            string sheets(string reply) => string.Join(",", Regex.Matches(Html(reply), "<li data-index=\"\\d\" data-id=\"\\d+\" class=\"sheet( current)?\" style=\"background:#(\\w+)\">([^<]*)").Cast<Match>()
                .Select(m => m.Groups[3].Value + (m.Groups[1].Length > 0 ? "*" : "") + (m.Groups[2].Value == "ffffff" ? "" : "#" + m.Groups[2].Value)));
            // insertsheet puts a new sheet at index 1 holding one part of the named type and makes
            // it current.
            string reply = Rp(admin, "insertsheet", $"{cid}:{Size(900, 700)}:_:1:MetricsViewer");
            Assert.Equal("Sheet1,Sheet2*", sheets(reply));
            Assert.Equal("MetricsViewer1", Parts(Html(reply)));
            // Keeps the new sheet's data-id, because switching uses ids while rename, colour, move
            // and delete use indexes.
            string id = Regex.Match(Html(reply), "data-id=\"(\\d+)\" class=\"sheet current\"").Groups[1].Value;
            Rp(admin, "renamesheet", $"{cid}:_:1:" + Uri.EscapeDataString("Key figures"));
            // The colour is sent as a decimal integer and comes back as the hex background ff0000
            // checked below.
            Rp(admin, "changesheetcolor", $"{cid}:_:1:16711680");
            // Moves the sheet at index 1 to index 0.
            Rp(admin, "movesheet", $"{cid}:_:1:0");
            // Switching to id 0 shows Analyzer1, the original sheet, even though index 0 now holds
            // the renamed sheet. This confirms that the third field is a data-id, not an index.
            Assert.Equal("Analyzer1", Parts(Html(Rp(admin, "switchsheet", $"{cid}:undefined:0"))));
            reply = Rp(admin, "switchsheet", $"{cid}:undefined:{id}");
            Assert.Equal("Key figures*#ff0000,Sheet1", sheets(reply));
            Assert.Equal("MetricsViewer1", Parts(Html(reply)));
            // Index 1 now holds Sheet1, so deleting it leaves the renamed sheet current.
            reply = Rp(admin, "deletesheet", $"{cid}:_:1");
            Assert.Equal("Key figures*#ff0000", sheets(reply));
            Assert.Equal("MetricsViewer1", Parts(Html(reply)));
            // Deleting the only remaining sheet leaves it in place, and the tab list is unchanged.
            Assert.Equal("Key figures*#ff0000", sheets(Rp(admin, "deletesheet", $"{cid}:_:0")));
        }

        [Fact]
        public void LinkedPartsShowWhatTheirSourcesPoint()
        {
            SiteClient admin = Client();
            var (_, cid, _) = SalesReport(admin);
            // Cuts one part out of the page: either up to the end of its first table, or up to the
            // closing divs for parts without a table. Both matches are non-greedy.
            string part(string reply, string id) => Regex.Match(Html(reply), "<div id=\"" + id + "\" class=\"part[^\"]*\">.*?</table>|<div id=\"" + id + "\" class=\"part[^\"]*\"[^>]*>.*?</div></div>").Value;
            string size = Size(900, 700);
            Assert.Contains("<th>Sales Amount</th><td>14,600.00</td>",
                part(Rp(admin, "quickviewsrc", $"{cid}:_:col_Analyzer1:{size}:30:Sales DB:Sales:[Product].[Category].&[Bikes],[Measures].[Sales Amount]"), "SourceViewer1"));
            Assert.Contains("<th>Order Count</th><td>44</td>", part(Rp(admin, "quickviewblock", $"{cid}:{size}:col_Analyzer1:_:1"), "MetricsViewer1"));
            // A second identical call adds a second viewer, numbered MetricsViewer2.
            Assert.Contains("<th>Order Count</th><td>44</td>", part(Rp(admin, "quickviewblock", $"{cid}:{size}:col_Analyzer1:_:1"), "MetricsViewer2"));
            string reply = Rp(admin, "newactlink", $"{cid}:{size}:col_Analyzer1:1:" + Uri.EscapeDataString("http://example.com/?q=1&r=2"));
            // The ampersand in the URL is HTML-encoded inside the iframe's src.
            Assert.Contains("<iframe src=\"http://example.com/?q=1&amp;r=2\"></iframe>", part(reply, "WebLink1"));
            // viewinlink appends the given markup as it was sent, at the end of the part.
            Assert.EndsWith("<b>Hello</b></div>", Html(Rp(admin, "viewinlink", $"_:{cid}:{ColumnOf(Html(reply), "WebLink1")}:0:" + Uri.EscapeDataString("<b>Hello</b>"))));
            // Bar widths are relative to the largest value: USA's 17 gives 100%, and Canada's 12
            // gives 12/17 ≈ 0.706, shown as 71%.
            Assert.Contains("<tr><th>USA</th><td><div class=\"bar\" style=\"width:100%\"></div>17</td></tr><tr><th>Canada</th><td><div class=\"bar\" style=\"width:71%\"></div>12</td></tr>",
                part(Rp(admin, "zoomscorecard", $"{cid}:{size}:col_Analyzer1:[Region].[Country]:Order Count"), "QuickChart1"));
            // The trailing fields of createrslink are kept together as the data-postredraw value.
            Assert.Contains("data-postredraw=\"rs:Sales:2024\"", part(Rp(admin, "createrslink", $"{cid}:_:col_Analyzer1:{size}:rs:Sales:2024"), "RSLink1"));
            string drill = "{\"dataSourceId\":30,\"catalog\":\"Sales DB\",\"cube\":\"Sales\",\"measure\":\"Sales Amount\",\"member\":\"[Time].[Calendar].&[2024]\"}";
            // chartObject is itself a JSON string nested inside the serialized request, and the
            // empty size is sent as "".
            reply = Rp(admin, "drill2uchart", Newtonsoft.Json.JsonConvert.SerializeObject(new { containerId = cid, partId = "col_Analyzer1", size = "", chartObject = drill }));
            Assert.Contains("<tr><th>Q1 2024</th><td><div class=\"bar\" style=\"width:47%\"></div>2,580.00</td></tr><tr><th>Q2 2024</th>", part(reply, "UniversalChart1"));
            // Selecting a member for the part filters it, so Bikes drops from 14,600.00 to
            // 7,100.00.
            Assert.Contains("<th>Bikes</th><td>7,100.00</td>", part(Rp(admin, "postselection", $"{cid}:{size}:col_Analyzer1:" + Uri.EscapeDataString("[Time].[Calendar].&[2023]")), "Analyzer1"));
            // postselection on a web link part returns an error message that names PostSelection.
            Assert.Contains("PostSelection", Message(Rp(admin, "postselection", $"{cid}:{size}:{ColumnOf(Html(reply), "WebLink1")}:x")));
        }

        [Fact]
        public void BookmarksOpenUpdateAndGo()
        {
            SiteClient admin = Client();
            var (_, cid, rid) = SalesReport(admin);
            // The report must be saved before the SQL below can copy its Definition into bookmark
            // 7.
            Rp(admin, "savereport", $"{Size(900, 700)}:{cid}:_:{rid}");
            // The bookmark starts with an old LastExecute, so the refresh checked below is
            // visible.
            site.Execute("INSERT INTO Bookmarks (BookmarkId, BookmarkName, ReportId, OwnerId, LastExecute, Definition) SELECT 7, 'Mine', ReportId, 1, '2020-01-01', Definition FROM Reports WHERE ReportId = @p0", int.Parse(rid));
            // The web link is added after the bookmark's definition was copied, so the bookmark
            // does not contain it.
            Assert.Equal("Analyzer1,WebLink1", Parts(Html(Rp(admin, "addpart", $"{cid}:aftercolumn:col_Analyzer1:WebLink:{Size(900, 700)}"))));

            // Opening the bookmark replaces the container's layout with the bookmark's, which
            // drops the web link again.
            string html = Html(Rp(admin, "openbookmark", $"{cid}:{rid}:7"));
            Assert.Equal("Analyzer1", Parts(html));
            Assert.Contains("<th>Bikes</th><td>14,600.00</td>", html);
            // Opening the bookmark refreshes LastExecute to within the last five minutes.
            Assert.True((DateTime)site.Scalar("SELECT LastExecute FROM Bookmarks WHERE BookmarkId = 7") > DateTime.Now.AddMinutes(-5));
            Rp(admin, "addpart", $"{cid}:aftercolumn:col_Analyzer1:RSLink:{Size(900, 700)}");
            // updatebookmark takes only the container, so it updates the bookmark last opened
            // there. That bookmark now holds the RSLink, while the web link added afterwards stays
            // out.
            Rp(admin, "updatebookmark", cid);
            Rp(admin, "addpart", $"{cid}:aftercolumn:col_Analyzer1:WebLink:{Size(900, 700)}");
            Assert.Equal("Analyzer1,RSLink1", Parts(Html(Rp(admin, "openbookmark", $"{cid}:{rid}:7"))));
            Rp(admin, "removebookmark", $"_:{rid}:7");
            Assert.Equal(0L, site.Scalar("SELECT COUNT(*) FROM Bookmarks WHERE ReportId = @p0", int.Parse(rid)));
            // Opening a removed bookmark returns an empty body.
            Assert.Equal("", Rp(admin, "openbookmark", $"{cid}:{rid}:7"));
        }

        [Fact]
        public void SnapshotsAndMailDraftsCarryNotes()
        {
            SiteClient admin = Client();
            var (_, cid, _) = SalesReport(admin);
            // The user session is cached under "user@sessionId"; DesignerProbe.Snapshot reads it
            // with this key.
            string key = "administrator@" + admin.Cookies["ASP.NET_SessionId"];
            string id = XElement.Parse(Rp(admin, "createsnapshot", cid)).Element("Snapshot").Attribute("Id").Value;
            string note(string reply) => XElement.Parse(reply).Element("NewNote").Value;
            // The first note gets default geometry and is numbered note1.
            Assert.Equal("<div id=\"note1\" class=\"quicknote\" style=\"left:10px;top:10px;width:200px;height:100px\"></div>", note(Rp(admin, "addnote", "s:" + id)));
            Assert.Contains("id=\"note2\" class=\"quicknote\" style=\"left:10px;top:10px;", note(Rp(admin, "addnote", "s:" + id)));
            // "|2" means the snapshot's HTML is empty and two notes are attached.
            Assert.Equal("|2", site.Invoke(typeof(DesignerProbe), "Snapshot", key, int.Parse(id)));

            // A mail draft is a snapshot of one part with its own note numbering, so its first
            // note is note1 again.
            string mail = XElement.Parse(Rp(admin, "createmailmessage", cid + ":col_Analyzer1")).Element("Snapshot").Attribute("Id").Value;
            Assert.Contains("id=\"note1\"", note(Rp(admin, "addnote", "s:" + mail)));
            // The draft's HTML begins with the part's markup, including its caption.
            Assert.StartsWith("<div id=\"Analyzer1\" class=\"part\"><div class=\"caption\">New Report</div><table class=\"pivot\"><tr><th></th><th>Sales Amount</th>", (string)site.Invoke(typeof(DesignerProbe), "Snapshot", key, int.Parse(mail)));
            // A non-numeric snapshot id gives an empty body, as does an unknown container.
            Assert.Equal("", Rp(admin, "addnote", "s:notanumber"));
            Assert.Equal("", Rp(admin, "createsnapshot", Guid.NewGuid().ToString()));

            // Without recipients in the session, the command fails with a null-reference message.
            Assert.Equal("Object reference not set to an instance of an object", Message(Rp(admin, "addrecipients", "_")));
            // The session value is set inside the application, because no request shown here sets
            // it.
            site.Invoke(typeof(DesignerProbe), "SetSession", admin.Cookies["ASP.NET_SessionId"], "__temp_recipients", "ann@example.com;bob@example.com");
            Assert.Equal("ann@example.com;bob@example.com", XElement.Parse(Rp(admin, "addrecipients", "_")).Element("Recipients").Value);
        }

        [Fact]
        public void ReportsAreSavedByThoseAllowedAndClosed()
        {
            site.AddAccount("carl", "pw-carl");
            SiteClient admin = Client(), carl = Client("carl", "pw-carl");
            // Grants the second account a policy on folder 2.
            site.Execute("INSERT INTO ObjectPolicies SELECT 2, 'Folder', UserId, 0, 3 FROM Profiles WHERE UserName = 'carl' ON CONFLICT DO NOTHING");
            // Created with folder 0, and saved into folder 2, as the next assertion shows.
            var (_, cid, rid) = SalesReport(admin, 0);
            Rp(admin, "savereport", $"{Size(900, 700)}:{cid}:_:{rid}");
            // FolderId comes back as an int, so 2 is compared without a long suffix.
            Assert.Equal(2, site.Scalar("SELECT FolderId FROM Reports WHERE ReportId = @p0", int.Parse(rid)));
            // Saving also records which source and cube the report uses.
            Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM ReportCDSInfos WHERE ReportId = @p0 AND DataSourceId = 30 AND CubeName = 'Sales'", int.Parse(rid)));
            // Compares definitions by their md5 so that only a short hash is read back.
            string definition() => (string)site.Scalar("SELECT md5(Definition) FROM Reports WHERE ReportId = @p0", int.Parse(rid));
            string saved = definition();

            string publicCid = Designer(carl, "action=open&reportid=" + rid).Cid;
            Rp(carl, "addpart", $"{publicCid}:aftercolumn:col_Analyzer1:WebLink:{Size(900, 700)}");
            Rp(carl, "savereport", $"{Size(900, 700)}:{publicCid}:_:{rid}");
            // The other account's save of the administrator's report leaves the stored definition
            // unchanged.
            Assert.Equal(saved, definition());
            // A report the account creates itself in folder 3 is saved into folder 3.
            var (_, ownCid, ownRid) = SalesReport(carl, 3);
            Rp(carl, "savereport", $"{Size(900, 700)}:{ownCid}:_:{ownRid}");
            Assert.Equal(3, site.Scalar("SELECT FolderId FROM Reports WHERE ReportId = @p0", int.Parse(ownRid)));
            Rp(admin, "addpart", $"{cid}:aftercolumn:col_Analyzer1:WebLink:{Size(900, 700)}");
            Rp(admin, "savereport", $"{Size(900, 700)}:{cid}:_:{rid}");
            // The owner's save after the same change does alter the definition.
            Assert.NotEqual(saved, definition());

            // Closing the report frees its container, so rendering it afterwards gives an empty
            // body.
            Rp(carl, "closereport", "_:" + ownRid);
            Assert.Equal("", Rp(carl, "renderdashboard", ownCid));
            // The other container the same account had open still renders, including the part
            // added earlier.
            Assert.Contains("WebLink1", Rp(carl, "renderdashboard", publicCid));
        }

        [Fact]
        public void AdminBatchesBackfillCubeRecordsAndLoadProfiles()
        {
            SiteClient admin = Client();
            var (_, cid, rid) = SalesReport(admin);
            Rp(admin, "savereport", $"{Size(900, 700)}:{cid}:_:{rid}");
            // Copies the report under the next id, then clears every cube record, so the batch has
            // rows to backfill.
            site.Execute("INSERT INTO Reports (ReportId, ReportName, FolderId, OwnerId, Definition) SELECT ReportId + 1, 'Copy', 3, 1, Definition FROM Reports WHERE ReportId = @p0; DELETE FROM ReportCDSInfos", int.Parse(rid));
            // The batch works through reports and bookmarks together, so both tables are counted.
            long unsaved = (long)site.Scalar("SELECT (SELECT COUNT(*) FROM Reports) + (SELECT COUNT(*) FROM Bookmarks)");
            XElement result = XElement.Parse(Rp(admin, "savereportcdsinfos", "1")).Element("Result");
            // With a batch size of 1, one item is done and the rest remain; for example, 5 rows
            // give done 1 and remain 4.
            Assert.Equal(new[] { "1", (unsaved - 1).ToString() }, new[] { (string)result.Attribute("done"), (string)result.Attribute("remain") });
            // A batch of 1000 clears what is left.
            Assert.Equal("0", (string)XElement.Parse(Rp(admin, "savereportcdsinfos", "1000")).Element("Result").Attribute("remain"));
            Assert.Equal(2L, site.Scalar("SELECT COUNT(*) FROM ReportCDSInfos WHERE ReportId IN (@p0, @p0 + 1) AND DataSourceId = 30 AND CubeName = 'Sales'", int.Parse(rid)));

            long profiles = (long)site.Scalar("SELECT COUNT(*) FROM Profiles");
            // Starting after user id -1 with a batch of 1 processes one profile, and the lowest
            // user id is reported as lastUserId.
            result = XElement.Parse(Rp(admin, "loaduserprofiles", "-1:1:true")).Element("Result");
            Assert.Equal(new[] { "1", site.Scalar("SELECT MIN(UserId) FROM Profiles").ToString() }, new[] { (string)result.Attribute("done"), (string)result.Attribute("lastUserId") });
            // A batch size of -1 processes every profile in one call.
            Assert.Equal(profiles.ToString(), (string)XElement.Parse(Rp(admin, "loaduserprofiles", "-1:-1:false")).Element("Result").Attribute("done"));
        }

        [Fact]
        public void ComponentRequestsReachThePartAndFallBack()
        {
            SiteClient admin = Client();
            var (_, cid, _) = SalesReport(admin);
            // Shared prefix for component commands: container, part, placeholder, source, catalog
            // and cube.
            string drop = $"{cid}:col_Analyzer1:_:30:Sales DB:Sales:";
            // Filtering on one country changes the Bikes figures to 4,900.00 and 4.
            string html = Html(Rp(admin, "appendfilter", "component:" + drop + "member:_:[Region].[Country].&[USA]"));
            Assert.StartsWith("<div id=\"Analyzer1\" class=\"part\">", html);
            Assert.Contains("<th>Bikes</th><td>4,900.00</td><td>4</td><td>1,225.00</td>", html);
            // The componentx2 variant wraps the part's HTML in an Override element instead of an
            // HTML element.
            XElement overridden = XElement.Parse(Rp(admin, "appendrow", "componentx2:" + drop + "measure:Measures:Order Count"));
            Assert.Contains("<th>Bikes</th><td>4</td></tr>", overridden.Element("Override").Value);
            // The componentx variant returns an empty body but keeps the change, as the next
            // render shows the added Unit Price.
            Assert.Equal("", Rp(admin, "appendrow", "componentx:" + drop + "measure:Measures:Unit Price"));
            Assert.Contains("<th>Bikes</th><td>4</td><td>1,225.00</td></tr>", Html(Rp(admin, "renderdashboard", cid)));
            // fallback returns the part without the Unit Price column, as it was before the
            // componentx change.
            Assert.Contains("<th>Bikes</th><td>4</td></tr>", Html(Rp(admin, "fallback", $"_:{cid}:col_Analyzer1")));
            // An unknown cube is refused with a message.
            Assert.Equal("Can not assign cube.", Message(Rp(admin, "appendrow", $"component:{cid}:col_Analyzer1:_:30:Sales DB:Nope:hierarchy:_:[Product].[Category]")));
            Assert.Contains("<th>Bikes</th><td>4</td></tr>", Html(Rp(admin, "sortrows", $"component:{cid}:col_Analyzer1")));

            // A client that has not signed in gets the plain text "expired" instead of XML.
            Assert.Equal("expired", site.Client().Get("/dashboard/requestprocessor.aspx?xmlhttp=true&reqcmd=getdatabases&reqparams=30").Body);
            site.Invoke(typeof(Probe), "SetExpired", false);
            SiteClient oem = site.Client();
            // A SOAP logon with an expiration yields a context id that can authenticate requests
            // without a session.
            string context = Field(Call(oem, "LogonUser", Logon("administrator", "RenmeDor!1") + "<expiration>20</expiration>"), "Id");
            Assert.Equal(new[] { "Sales DB", "HR DB" }, Attrs(Rp(oem, "getdatabases", "30", "&context=" + context), "Database", "Name"));
            // An unknown context id is refused with a plain-text reply.
            Assert.Equal("Invalid security context.", Rp(site.Client(), "getdatabases", "30", "&context=999"));
        }

        [Fact]
        public void DesignerShowsTheReportAndTheDataMenu()
        {
            site.AddAccount("dora", "pw-dora");
            SiteClient admin = Client();
            var (_, cid, rid) = SalesReport(admin);
            Rp(admin, "savereport", $"{Size(900, 700)}:{cid}:_:{rid}");
            // Lists the captions of one select element, marking the selected option with "*".
            string options(string html, string list) => string.Join(",", Regex.Matches(Regex.Match(html, "<select name=\"" + list + "\".*?</select>", RegexOptions.Singleline).Value, "<option (selected=\"selected\" )?value=\"([^\"]*)\">([^<]*)")
                .Cast<Match>().Select(m => m.Groups[3].Value + (m.Groups[1].Length > 0 ? "*" : "")));

            // The extra folderid, tabindex and token arguments do not stop the saved report from
            // opening.
            var page = Designer(admin, $"action=open&reportid={rid}&folderid=0&tabindex=0&token=x");
            Assert.Contains("<th>Bikes</th><td>14,600.00</td>", page.Html);
            Assert.Equal(rid, page.Rid);
            Assert.Contains("<th>Bikes</th>", Rp(admin, "renderdashboard", page.Cid));
            // The page preselects HR cubes as the data source while preselecting Sales DB and the
            // Sales cube.
            Assert.Equal("+ HR cubes*,+ Sales cubes", options(page.Html, "DataSources"));
            Assert.Equal("Sales DB*,HR DB", options(page.Html, "Databases"));
            Assert.Equal("Sales*,Budget", options(page.Html, "Cubes"));
            Assert.Equal("Sales", options(page.Html, "Perspectives"));

            // Fixed names pin the database and cube for new reports; they are cleared right after
            // the page is fetched so later tests see the normal lists.
            site.Invoke(typeof(DesignerProbe), "SetFixed", "HR DB", "Staff");
            string fixedHtml = Designer(admin, "action=create").Html;
            site.Invoke(typeof(DesignerProbe), "SetFixed", "", "");
            Assert.Equal("HR DB*", options(fixedHtml, "Databases"));
            Assert.Equal("Staff*", options(fixedHtml, "Cubes"));
            // While fixed, both selects render disabled.
            Assert.Contains("<select name=\"Databases\" id=\"Databases\" class=\"aspNetDisabled\">", fixedHtml);
            Assert.Contains("<select name=\"Cubes\" id=\"Cubes\" class=\"aspNetDisabled\">", fixedHtml);
            // The new report shows the Staff cube's Headcount rather than the Sales figures.
            Assert.Contains("<th>Headcount</th></tr><tr><td>19</td>", fixedHtml);

            SiteClient dora = Client("dora", "pw-dora");
            page = Designer(dora, "action=create");
            // With no data source available, the page shows a message and no report row is written
            // for its id.
            Assert.Contains("No data source is available to you. Ask your administrator for a data source.", page.Html);
            Assert.Equal(0L, site.Scalar("SELECT COUNT(*) FROM Reports WHERE ReportId = @p0", int.Parse(page.Rid)));
            Assert.Contains("class=\"error\">Access denied: Incorrect permission.</span>", Designer(dora, "action=open&reportid=" + rid).Html);
            // A client that has not signed in gets HTTP 401 from the designer.
            Assert.Equal(401, site.Client().Get("/dashboard/designer.aspx?action=create").Status);

            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            try
            {
                // Creates a report through the OEM service with a pivot definition that matches
                // SalesReport's drop.
                XElement ri = call("CreateReportWithOptions3", OemReportTests.Report("Seen by OEM", 2) + "<dataSourceId>30</dataSourceId><databaseName>Sales DB</databaseName><cubeName>Sales</cubeName>"
                    + "<pivotTable><Slicer/><Rows><Dimension><Name>[Product].[Category]</Name></Dimension></Rows><Columns/><Measures><Measure><Name>Sales Amount</Name></Measure></Measures></pivotTable>"
                    + "<hiddenButtons/><schemaVisible>true</schemaVisible><dataSourceVisible>true</dataSourceVisible>");
                string url = (string)call("GetReportInstanceUrl", $"<instance><Id>{Field(ri, "Id")}</Id><ReportId>{Field(ri, "ReportId")}</ReportId></instance><serverPath>localhost</serverPath>");
                SiteClient viewer = site.Client();
                // Only the query part of the returned URL is used, so the server path in it does
                // not matter.
                page = Designer(viewer, url.Substring(url.IndexOf('?') + 1));
                Assert.Contains("<th>Bikes</th><td>14,600.00</td>", page.Html);
                Assert.Contains("<th>Bikes</th><td>14,600.00</td>", Rp(viewer, "renderdashboard", page.Cid));
            }
            finally
            {
                // Runs even when an assertion fails, so the licence flag does not leak into other
                // tests.
                site.Invoke(typeof(Probe), "SetOemLicence", false);
            }
        }

        [Fact]
        public void SchemaTreeFillsFromTheCubeAndKeepsCriteriaPerNode()
        {
            SiteClient admin = Client();
            var (_, cid, _) = SalesReport(admin);
            string path = $"/dashboard/dialogs/common/SchemaTree.aspx?containerId={cid}&partId=col_Analyzer1&mode=";
            // Reads the data-tag values inside the tree container and HTML-decodes them, because
            // they hold bracketed member names.
            string tags(string mode) => string.Join(",", Regex.Matches(Regex.Match(admin.Get(path + mode).Body, "class=\"ultrawebtree\">.*?</div>").Value, "data-tag=\"([^\"]*)\"").Cast<Match>().Select(m => HttpUtility.HtmlDecode(m.Groups[1].Value)));
            // This tree sorts levels alphabetically (Day, Month, Quarter, Year), unlike the
            // getchildren order used earlier in this file.
            Assert.Equal("MS,M:Order Count,M:Sales Amount,M:Unit Price,DS,D:Time,D:Time.Calendar,L:[Time].[Calendar].[Day],L:[Time].[Calendar].[Month],L:[Time].[Calendar].[Quarter],L:[Time].[Calendar].[Year],"
                + "D:Product,D:Product.Category,L:[Product].[Category].[Category],D:Region,D:Region.Country,L:[Region].[Country].[Country],UDS", tags("all"));
            Assert.Equal("MS,M:Order Count,M:Sales Amount,M:Unit Price", tags("measures"));
            // The attributes mode keeps the Time dimension but none of its hierarchies or levels.
            Assert.Equal("DS,D:Time,D:Product,D:Product.Category,L:[Product].[Category].[Category],D:Region,D:Region.Country,L:[Region].[Country].[Country]", tags("attributes"));
            Assert.Equal("DS,D:Time,D:Time.Calendar", tags("time"));
            Assert.Equal("Margin,Sales Growth", tags("kpis"));
            Assert.Contains("alt=\"\"/>Measures<ul>", admin.Get(path + "measures").Body);

            string html = admin.Get(path + "time").Body;
            // Posts the page back with all its hidden fields, plus the chosen node, criterion and
            // values, and the pressed button as its own key.
            string post(string button, string tag, string criterion = "None", string first = "", string second = "")
            {
                // The hidden-field pattern relies on name, id and value appearing in that order.
                Dictionary<string, string> form = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
                form["NodeTag"] = tag; form["Criterion"] = criterion; form["First"] = first; form["Second"] = second; form[button] = button;
                // html is replaced after each post so the next post carries the state the server
                // returned.
                html = admin.PostForm(path + "time", form).Body;
                return string.Join("|", Regex.Matches(html, "<li data-tag=\"[^\"]*\">([^<]*)</li>").Cast<Match>().Select(m => m.Groups[1].Value));
            }
            Assert.Equal("D:Time.Calendar Greater 2023", post("SetButton", "D:Time.Calendar", "Greater", "2023"));
            // An empty node tag applies the criterion to dummyRoot.
            Assert.Equal("D:Time.Calendar Greater 2023|dummyRoot Top 5", post("SetButton", "", "Top", "5"));
            // Setting a criterion again on the same node replaces it rather than adding a second
            // entry.
            Assert.Equal("D:Time.Calendar Between 2023 2024|dummyRoot Top 5", post("SetButton", "D:Time.Calendar", "Between", "2023", "2024"));
            Assert.Equal("dummyRoot Top 5", post("RemoveButton", "D:Time.Calendar"));
            // The release button clears every criterion.
            Assert.Equal("", post("ReleaseButton", ""));
        }
    }

    /// <summary>Reads and sets designer state inside the hosted application (called through SiteFixture.Invoke).</summary>
    public static class DesignerProbe
    {
        /// <summary>Stores a measure pattern whose first dimension holds the named measures.</summary>
        public static void SavePattern(int id, string measures)
        {
            // The measures become levels of a dimension named Measures, each level named
            // [Measures].[name] and captioned with the bare name.
            MdxDimension dim = new MdxDimension { Name = "Measures" };
            dim.Levels.AddRange(measures.Split(',').Select(m => new MdxLevel { Name = "[Measures].[" + m + "]", Caption = m }));
            // The pattern row must already exist; the test seeds it before calling.
            AnalyticalPattern pattern = new AnalyticalPattern { PatternId = id, Connection = GlobalCache.Current.GetConnection() };
            pattern.Pattern = new Pattern { Dimensions = { dim } };
            pattern.UpdatePartial("Definition");
            // The connection taken from the cache is closed once the update has run.
            pattern.Connection.Close();
        }

        /// <summary>The HTML and the note count of a snapshot the user session keeps.</summary>
        public static string Snapshot(string userKey, int id)
        {
            // Throws if the session key is absent or the id is not one of its snapshots.
            DashboardSnapshot snapshot = (DashboardSnapshot)((UserSession)HttpRuntime.Cache[userKey]).TempSnapshots[id];
            // The "|count" suffix is added only when notes exist, so "|2" means empty HTML and two
            // notes.
            return snapshot.Html + (snapshot.QuickNotes.Count == 0 ? "" : "|" + snapshot.QuickNotes.Count);
        }

        public static void SetSession(string sessionId, string key, string value)
        {
            // Reads the private _sessions list of the SessionTracker singleton through reflection.
            var sessions = (List<HttpSessionState>)typeof(SessionTracker).GetField("_sessions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(SessionTracker.GetInstance());
            // Sets the value on every session with that id, holding the list's lock while doing
            // so.
            lock (sessions)
                sessions.Where(s => s.SessionID == sessionId).ToList().ForEach(s => s[key] = value);
        }

        public static void SetFixed(string database, string cube)
        {
            // Passing empty strings, as the designer test does afterwards, clears the fixed
            // database and cube again.
            GlobalCache.Current.SiteConfiguration.FixedASDBName = database;
            GlobalCache.Current.SiteConfiguration.FixedCubeName = cube;
        }
    }
}
