/*
 * Integration tests for the template handler, the chart catalog and the chart designer on the
 * Sales and Budget cubes of data source 30, plus chart template pages, user preferences and
 * template paths. Client signs in and adds data source 30. Report makes a designer report with one
 * table. Post and Ajax send requestdata XML and unpack the reply, and Form collects a page's
 * hidden fields so a postback can be replayed. TemplateProbe runs inside the site through Invoke
 * to point an insight at a measure and attribute before it is reanalysed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RenmeDor.Tests
{
    /// <summary>Report templates, the chart catalog, the chart designer's AJAX and the user preferences, on the OLAP stand-in's cubes.</summary>
    public class TemplateTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// Cubes is the JSON list sent with initcatalog. Each item becomes a catalog option whose
        /// value is SrcId,Database,Cube, for example 30,Sales DB,Sales.
        /// </summary>
        const string Handler = "/dashboard/templates/TemplateHandler.ashx", Cubes = "[{\"SrcId\":\"30\",\"Database\":\"Sales DB\",\"Cube\":\"Sales\"},{\"SrcId\":\"30\",\"Database\":\"Sales DB\",\"Cube\":\"Budget\"}]";
        readonly SiteFixture site;

        public TemplateTests(SiteFixture site) => this.site = site;

        SiteClient Client()
        {
            SiteClient client = site.Client("administrator", "RenmeDor!1");
            client.Get("/DynamicDefault.css.ashx");
            // ON CONFLICT DO NOTHING lets every test call Client against the one shared database
            // without a duplicate-key error.
            site.Execute("INSERT INTO DataSources (DataSrcId, DataSrcName, SourceType, ServerName, InitialCatalog, FolderId, OwnerId) VALUES "
                + "(30, 'Sales cubes', 3, 'localhost', 'Sales DB', 5, 1) ON CONFLICT DO NOTHING");
            return client;
        }

        /// <summary>A new report in the designer whose table shows the Sales cube's categories; its container id.</summary>
        static string Report(SiteClient client)
        {
            // Folder 3 holds the new report. Each appended path gives the component, data source
            // 30, database and cube, then the kind of item and its unique name.
            string cid = DesignerTests.Designer(client, "action=create&folderid=3").Cid;
            DesignerTests.Rp(client, "appendrow", $"component:{cid}:col_Analyzer1:_:30:Sales DB:Sales:hierarchy:Product:[Product].[Category]");
            DesignerTests.Rp(client, "appendcolumn", $"component:{cid}:col_Analyzer1:_:30:Sales DB:Sales:measure:Measures:[Measures].[Sales Amount]");
            return cid;
        }

        /// <summary>An AJAX post of a requestdata object made of the properties (name, value …); the answer.</summary>
        static string Post(SiteClient client, string path, params string[] properties) =>
            client.PostForm(path, new Dictionary<string, string> { { "requestdata", "<request>" + string.Concat(Enumerable.Range(0, properties.Length / 2).Select(i =>
                $"<{properties[2 * i]}>{SecurityElement.Escape(properties[2 * i + 1])}</{properties[2 * i]}>")) + "</request>" } }).Body;

        /// <summary>The type and content (JSON, or the message of an error) of an AJAX answer.</summary>
        static (string Type, string Content) Ajax(SiteClient client, string path, params string[] properties)
        {
            // An empty body, as initcatalog gives, becomes an empty pair.
            string body = Post(client, path, properties);
            if (body.Length == 0)
                return ("", "");
            XElement reply = XElement.Parse(body);
            // Content falls back from the json element to a ServerException message, then to the
            // reply's whole text, so JSON, error and plain replies all compare as strings.
            return ((string)reply.Attribute("type"), reply.Element("json")?.Value ?? reply.Element("ServerException")?.Element("Message")?.Value ?? reply.Value);
        }

        /// <summary>
        /// Joins the Name of each array item; for example, [{"Name":"A"},{"Name":"B"}] gives "A,B".
        /// </summary>
        static string Names(string json) => string.Join(",", JArray.Parse(json).Select(t => (string)t["Name"]));

        [Fact]
        public void CatalogListsCategoriesTemplatesAndTheCubesSent()
        {
            SiteClient admin = Client();
            // The catalog page fetched next lists the cubes that initcatalog was sent.
            Assert.Equal(("", ""), Ajax(admin, Handler, "command", "initcatalog", "cubes", Cubes, "info", "{\"Measure\":\"Order Count\"}"));
            string page = admin.Get("/dashboard/templates/forms/Catalog.aspx?IsNewReport=true").Body;
            Assert.Contains("<option value=\"30,Sales DB,Sales\">Sales</option>", page);
            Assert.Contains("<option value=\"30,Sales DB,Budget\">Budget</option>", page);
            Assert.Contains("value=\"Search...\"", page);

            var categories = Ajax(admin, Handler, "command", "listcategories");
            // The categories come back under the ErrorMessage type, but the content is the JSON
            // list that Names parses.
            Assert.Equal("ErrorMessage", categories.Type);
            Assert.Equal("Performance,Trends", Names(categories.Content));
            Assert.Equal("Sales,Targets", Names(JArray.Parse(categories.Content)[0]["SubCategories"].ToString()));
            Assert.Equal("Quarterly Performance", Names(Ajax(admin, Handler, "command", "listtemplates").Content));
            Assert.Equal("", Names(Ajax(admin, Handler, "command", "listtemplates", "isInsight", "true").Content));

            // A second initcatalog without cubes makes the catalog page redirect with the error in
            // its Location query. '+' is turned into a space first because UnescapeDataString does
            // not decode it.
            Ajax(admin, Handler, "command", "initcatalog");
            Assert.Contains("Catalog.aspx Object reference not set", Uri.UnescapeDataString(admin.Get("/dashboard/templates/forms/Catalog.aspx?IsNewReport=true").Headers["Location"].Replace('+', ' ')));
        }

        /// <summary>The hidden fields of a page's form with the fields given.</summary>
        static Dictionary<string, string> Form(string html, params string[] fields)
        {
            // Only hidden inputs written with name, id and value in that order are picked up.
            // Values are HTML-decoded so they post back as the page holds them, and a repeated
            // name makes ToDictionary throw.
            var form = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => System.Web.HttpUtility.HtmlDecode(m.Groups[2].Value));
            // fields are name/value pairs that add or override entries, such as __EVENTARGUMENT
            // set to Create; an odd count throws on the missing value.
            for (int i = 0; i < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            return form;
        }

        /// <summary>
        /// containerId is left last so that a designer's container id can be appended.
        /// </summary>
        const string Settings = "/dashboard/templates/templates/QuarterlyPerformance/Settings.aspx?dataSourceId=30&databaseName=Sales%20DB&cubeName=Sales&containerId=";

        [Fact]
        public void QuarterlyPerformanceBuildsTheReportFromTheCube()
        {
            SiteClient admin = Client();
            // The settings page offers the cube's measures, time hierarchies and attributes,
            // valued as Dimension.Hierarchy.
            string cid = DesignerTests.Designer(admin, "action=create&folderid=3").Cid, page = admin.Get(Settings + cid + "&IsNewReport=true").Body;
            Assert.Contains("<option value=\"Order Count\">Order Count</option>", page);
            Assert.Contains("<option value=\"Time.Calendar\">Calendar</option>", page);
            Assert.Matches("<option value=\"Product.Category\">Category</option>\\s*<option value=\"Region.Country\">Country</option>", page);
            Assert.Contains("var dialogCaption = 'Quarterly Performance Report';", page);

            // Posting with __EVENTARGUMENT Create builds the report and answers with script that
            // renders the dashboard again and closes the dialog.
            string reply = admin.PostForm(Settings + cid + "&IsNewReport=true", Form(page, "__EVENTARGUMENT", "Create", "ddlMeasure", "Sales Amount", "ddlTarget", "1.1",
                "ddlAttribute", "Product.Category", "ddlTime", "Time.Calendar")).Body;
            Assert.Contains("req_sendRequest('renderDashboard', __containerId, dashboardReloaded);", reply);
            Assert.Contains("client.closeDialog();", reply);
            string html = DesignerTests.Html(DesignerTests.Rp(admin, "renderdashboard", cid));
            // The template yields one table and three charts.
            Assert.Equal("Analyzer2,AnalyticChart1,AnalyticChart2,AnalyticChart3", DesignerTests.Parts(html));
            // Q2 2024 is selected on the table's column; the later figures cover 2024-04-01 to
            // 2024-06-30.
            DesignerTests.Rp(admin, "postselection", $"{cid}:_:{DesignerTests.ColumnOf(html, "Analyzer2")}:" + Uri.EscapeDataString("[Time].[Calendar].&[Q2 2024]"));
            html = DesignerTests.Html(DesignerTests.Rp(admin, "renderdashboard", cid));
            Assert.Contains("class=\"sheet current\" style=\"background:#ffffff\">Quarterly Performance</li></ul>", html);
            Assert.Contains("<option value=\"[Time].[Calendar].&amp;[2024-06-18]\">2024-06-18</option>", html);
            // Bikes traced: 1,952.50 is 7,100.00 × the 1.1 target ÷ 4, and 256.08% is 5,000.00 ÷
            // 1,952.50. Likewise 138.89% is 5,000.00 ÷ 3,600.00, 200.00% is 5,000.00 ÷ 2,500.00,
            // and 86.81% is 79 ÷ 91, the last two cells.
            Assert.Contains("<th>Bikes</th><td>7,100.00</td><td>5,000.00</td><td>1,952.50</td><td>256.08%</td><td>86.81%</td><td>3,600.00</td><td>138.89%</td><td>2,500.00</td><td>200.00%</td>"
                + "<td>2024-04-01</td><td>2024-06-18</td><td>2024-06-30</td><td>91</td><td>79</td>", html);
            // For Accessories, 41.25 is 150.00 × 1.1 ÷ 4. The two ratios below 100%, 48.00 ÷ 60.00
            // and 48.00 ÷ 80.00, carry the red style.
            Assert.Contains("<th>Accessories</th><td>150.00</td><td>48.00</td><td>41.25</td><td>116.36%</td><td>86.81%</td><td>60.00</td><td style=\"color:#ff0000\">80.00%</td><td>80.00</td><td style=\"color:#ff0000\">60.00%</td>", html);
            Assert.Contains("<tr><th>Clothing</th><td><div class=\"bar\" style=\"width:100%\"></div>400.00%<span class=\"line\" style=\"color:green\">86.81%</span></td></tr>", html);
        }

        [Fact]
        public void InsightsAreCreatedListedAnalysedAndDeleted()
        {
            SiteClient admin = Client();
            // With isInsight=true the template adds a BusinessInsight1 part to the report, and its
            // column id is what the insight commands take.
            string cid = Report(admin), url = Settings + cid + "&IsNewReport=false&isInsight=true";
            Assert.Contains("client.closeDialog();", admin.PostForm(url, Form(admin.Get(url).Body, "__EVENTARGUMENT", "Create")).Body);
            string part = DesignerTests.ColumnOf(DesignerTests.Html(DesignerTests.Rp(admin, "renderdashboard", cid)), "BusinessInsight1");
            JToken insight = JArray.Parse(Ajax(admin, Handler, "command", "listinsights", "containerid", cid, "partid", part).Content).Single();
            Assert.Equal("(Quarterly Performance),  and ", (string)insight["Name"]);

            // TemplateProbe sets the insight's measure and attribute inside the site, on the
            // designer held by this session.
            site.Invoke(typeof(TemplateProbe), "FocusInsight", "administrator@" + admin.Cookies["ASP.NET_SessionId"], cid, "Sales Amount", "Product.Category");
            Assert.Equal("ReturnSuccess", Ajax(admin, Handler, "command", "reanalyzeinsights", "containerid", cid, "partid", part).Type);
            JToken instances = JArray.Parse(Ajax(admin, Handler, "command", "listinsights", "containerid", cid, "partid", part).Content)[0]["Instances"];
            // Worked example: the category values 14,600, 735 and 278 average about 5,204, so
            // Bikes is above average and the other two are below.
            Assert.Equal("Above average:Bikes=14600|Below average:Clothing=735,Accessories=278", string.Join("|", instances.Select(i => i["Caption"] + ":"
                + string.Join(",", i["Details"].Select(d => d["Members"][0]["Caption"] + "=" + d["Value"])))));

            // Deleting an id that does not exist gives an error message. The real id then leaves
            // the list empty, and an unknown part id gets its own message.
            Assert.Equal(("ErrorMessage", "Unable to delete Insight."), Ajax(admin, Handler, "command", "deleteinsight", "containerid", cid, "partid", part, "insightid", Guid.NewGuid().ToString()));
            Assert.Equal("ReturnSuccess", Ajax(admin, Handler, "command", "deleteinsight", "containerid", cid, "partid", part, "insightid", (string)insight["Id"]).Type);
            Assert.Equal("[]", Ajax(admin, Handler, "command", "listinsights", "containerid", cid, "partid", part).Content);
            Assert.Equal("The report has no business insight part of that id.", Ajax(admin, Handler, "command", "listinsights", "containerid", cid, "partid", "nopart").Content);
        }

        [Fact]
        public void RequestsAreRoutedToTheTemplateProcessorOrThePart()
        {
            SiteClient admin = Client();
            string cid = Report(admin);
            // With a templateName, listmeasures goes to that template's processor, here returning
            // the Budget cube's one measure.
            var measures = Ajax(admin, Handler, "command", "listmeasures", "templateName", "quarterlyperformance", "dataSourceId", "30", "databaseName", "Sales DB", "cubeName", "Budget");
            Assert.Equal(("json", "[\"Budget Amount\"]"), measures);
            // The error names the processor type built from the template name: NoSuch gives
            // RenmeDor.Template.NoSuchTemplateProcessor.
            Assert.Contains("RenmeDor.Template.NoSuchTemplateProcessor", Ajax(admin, Handler, "command", "x", "templateName", "NoSuch").Content);
            // chartdata goes by the part in jsData. The table part answers an empty ErrorMessage,
            // while a part id not in the report cannot be routed.
            Assert.Equal(("ErrorMessage", ""), Ajax(admin, Handler, "command", "chartdata", "jsData", $"{{\"containerId\":\"{cid}\",\"partId\":\"col_Analyzer1\"}}"));
            Assert.Equal(("ExceptionMessage", "Unable to route request."), Ajax(admin, Handler, "command", "chartdata", "jsData", $"{{\"containerId\":\"{cid}\",\"partId\":\"nopart\"}}"));
        }

        [Fact]
        public void ChartsAreCreatedAtEachPositionAndTheirTypeChanged()
        {
            SiteClient admin = Client();
            string cid = Report(admin), args = Uri.EscapeDataString(Uri.EscapeDataString("<Size Width=\"900\" Height=\"700\"/>"));
            string url = $"/dashboard/dialogs/chart/Catalog.aspx?containerId={cid}&partId=col_Analyzer1&mode=create&args={args}", page = admin.Get(url).Body;
            Assert.Contains("<option selected=\"selected\" value=\"0\">Sheet1</option>", page);
            Assert.Contains("var dialogCaption = 'Create New Chart';", page);
            Assert.Contains("src=\"../../../scripts/general.js?v=", page);
            // Replays the create postback with the chart type, the position radio and the target
            // sheet, where "0" is Sheet1.
            string create(string position, string chart, string sheet = "0") =>
                admin.PostForm(url, Form(page, "__EVENTARGUMENT", "Select", "PostBackData", chart, "position", position, "ddlSheets", sheet)).Body;
            // One column chart is created per position, in the order bottom, top, left, right.
            foreach (string position in new[] { "rdoBottom", "rdoTop", "rdoLeft", "rdoRight" })
                Assert.Contains("req_sendRequest('renderDashboard', '" + cid + "', dashboardReloaded);", create(position, "chart_column"));
            // Beta is set inside the site and cleared in finally because every test shares that
            // setting. With Beta on, choosing sheet -1 lists and selects New Sheet.
            site.Run(() => { GlobalCache.Current.SiteConfiguration.Beta = true; });
            try { Assert.Equal("<option value=\"0\">Sheet1</option>,<option selected=\"selected\" value=\"-1\">New Sheet</option>", string.Join(",", Regex.Matches(create("rdoRight", "chart_3DColumn", "-1"), "<option.*</option>").Cast<Match>())); }
            finally { site.Run(() => { GlobalCache.Current.SiteConfiguration.Beta = false; }); }

            string html = DesignerTests.Html(DesignerTests.Rp(admin, "renderdashboard", cid));
            // After the 3D column chart is created on a new sheet, that sheet is the one rendered
            // and holds only that chart.
            Assert.Equal("AnalyticChart5", DesignerTests.Parts(html));
            Assert.Contains("<div id=\"AnalyticChart5\" class=\"part chart column clustered\"", html);
            DesignerTests.Rp(admin, "switchsheet", $"{cid}:undefined:0");
            html = DesignerTests.Html(DesignerTests.Rp(admin, "renderdashboard", cid));
            // Positions traced: top put AnalyticChart2 in a row above, left and right put
            // AnalyticChart3 and AnalyticChart4 beside Analyzer1, and bottom put AnalyticChart1 in
            // a third row, hence three rows.
            Assert.Equal("AnalyticChart2,AnalyticChart3,Analyzer1,AnalyticChart4,AnalyticChart1", DesignerTests.Parts(html));
            Assert.Equal(3, Regex.Matches(html, "class=\"row\"").Count);
            Assert.Contains("<tr><th>Bikes</th><td><div class=\"bar\" style=\"width:100%\"></div>14,600.00</td></tr>", html);

            string column = DesignerTests.ColumnOf(html, "AnalyticChart1");
            url = $"/dashboard/dialogs/chart/Catalog.aspx?containerId={cid}&partId={column}&mode=choose";
            page = admin.Get(url).Body;
            Assert.Contains("var dialogCaption = 'Choose Chart';", page);
            // Choose mode replaces the chart in that column and clears its cached XML; chartdata
            // then returns the line type with the table's categories and values.
            Assert.Contains("_alc_clearCachedXml('AnalyticChart1');", admin.PostForm(url, Form(page, "__EVENTARGUMENT", "Select", "PostBackData", "chart_line", "position", "rdoBottom")).Body);
            JObject data = JObject.Parse(Ajax(admin, Handler, "command", "chartdata", "jsData", $"{{\"containerId\":\"{cid}\",\"partId\":\"{column}\"}}").Content);
            Assert.Equal("line", (string)data["type"]);
            Assert.Equal("Bikes,Clothing,Accessories", string.Join(",", data["categories"]));
            Assert.Equal("14600,735,278", string.Join(",", data["series"][0]["values"]));
        }

        [Fact]
        public void ChartDesignerListsTheChartCatalogAndRoutesCommands()
        {
            SiteClient admin = Client();
            const string uchart = "/uchart/PivotChartUIHandler.ashx";
            Assert.Equal(("", ""), Ajax(admin, uchart, "command", "initcatalog", "info", "{\"Measure\":\"Unit Price\"}"));
            Assert.Contains("<option selected=\"selected\" value=\"Unit Price\">", admin.Get(Settings + Report(admin) + "&IsNewReport=false").Body);
            var categories = Ajax(admin, uchart, "command", "listcategories");
            Assert.Equal(("json", "Basic,Comparison"), (categories.Type, Names(categories.Content)));
            Assert.Equal("Column,Bar,Line,3D Column", Names(Ajax(admin, uchart, "command", "listtemplates").Content));
            Assert.Equal("[\"Sales Amount\",\"Order Count\",\"Unit Price\"]", Ajax(admin, uchart, "command", "listmeasures", "templateName", "QuarterlyPerformance",
                "dataSourceId", "30", "databaseName", "Sales DB", "cubeName", "Sales").Content);
            Assert.Equal(("", ""), Ajax(admin, uchart, "command", "listmeasures"));
        }

        [Fact]
        public void PeriodListsAndChartTemplatePages()
        {
            SiteClient admin = Client();
            string cid = Report(admin), page = admin.Get("/charttemplate/default.aspx").Body;
            // The first visit makes owner 1's Default folder. Its id is read to check the option,
            // and the count after a second visit shows no second folder is made.
            long id = (long)site.Scalar("SELECT MIN(FolderId)::bigint FROM ChartTemplateFolders WHERE OwnerId = 1 AND ParentId = -1 AND FolderName = 'Default'");
            Assert.Contains($"<option value=\"{id}\">Default</option>", admin.Get("/charttemplate/default.aspx").Body);
            Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM ChartTemplateFolders"));

            // Lists the ddlPeriodBase options as value=text, with * marking the selected one, then
            // | and whether the page contains rdoFromLastCompleted.
            string ranges(string query)
            {
                string html = admin.Get($"/charttemplate/default.aspx?containerId={cid}&partId=col_Analyzer1&" + query).Body;
                return string.Join(",", Regex.Matches(Regex.Match(html, "id=\"ddlPeriodBase\">(.*?)</select>", RegexOptions.Singleline).Value,
                    "<option (selected=\"selected\" )?value=\"([^\"]*)\">([^<]*)<").Cast<Match>().Select(m => (m.Groups[1].Success ? "*" : "") + m.Groups[2].Value + "=" + m.Groups[3].Value))
                    + "|" + html.Contains("rdoFromLastCompleted");
            }
            // Without a complete-description entry, Time.Calendar offers First and Last, with Last
            // selected, and no last-completed choice.
            Assert.Equal("#first=First,*#last=Last,[Time].[Calendar].&amp;[2023]=2023,[Time].[Calendar].&amp;[2024]=2024|False", ranges("dimension=Time&attribute=Time.Calendar"));
            // Listing Region.Country in completedesc.config adds Last completed, Last incomplete
            // and the rdoFromLastCompleted choice. The file stays in the site's config folder
            // afterwards.
            System.IO.File.WriteAllText(System.IO.Path.Combine(site.SitePath, "config", "completedesc.config"), "<CompleteDescriptions><CompleteDescription Dimension=\"Region\" Attribute=\"Country\"/></CompleteDescriptions>");
            Assert.Equal("#first=First,*#completed=Last completed,#incomplete=Last incomplete,[Region].[Country].&amp;[USA]=USA,[Region].[Country].&amp;[Canada]=Canada,[Region].[Country].&amp;[France]=France|True",
                ranges("dimension=Region&attribute=Region.Country"));

            const string export = "/charttemplate/TemplateExport.aspx?datasrcid=30&src=Sales%20chart";
            // Back redirects to the template browser with the src value unescaped in the Location.
            SiteResponse back = admin.PostForm(export, Form(admin.Get(export).Body, "btnBack", "Back"));
            Assert.Equal("/charttemplate/TemplateBrowser.aspx?datasrcid=30&src=Sales chart", back.Headers["Location"]);
        }

        [Fact]
        public void PreferencesAreShownSavedAndLeft()
        {
            // Client runs first so the site and data source are set up before the second account
            // signs in.
            Client();
            site.AddAccount("carol", "pw-carol");
            // The profile and its role 3 membership are inserted before that user's first request,
            // with a semicolon CSV delimiter and 99 rows per page.
            site.Execute("INSERT INTO Profiles (UserId, UserName, RowsPerPage, CurrentFormat, DefaultHomePage, ChartDefaultFont, CsvDelimeter, CsvQualifier) VALUES (77, 'carol', 99, 0, 0, 'Comic Sans', ';', '') ON CONFLICT DO NOTHING;"
                + "INSERT INTO RoleMembers VALUES (3, 77, 0) ON CONFLICT DO NOTHING");
            SiteClient carol = site.Client("carol", "pw-carol");
            const string url = "/UserPreference.aspx?frompage=/dashboard/designer.aspx";
            string page = carol.Get(url).Body;
            Assert.Contains("<option selected=\"selected\" value=\"0\">English</option>", page);
            Assert.DoesNotContain("selected=\"selected\" value=\"15\"", page);
            Assert.Contains("<option value=\"2\">Report list</option>", page);
            Assert.DoesNotContain(">Dashboard</option>", page);
            // The two alternatives accept either attribute order and either form of the checked
            // attribute.
            Assert.Matches("id=\"rdoSemicolon\" type=\"radio\" name=\"c\" value=\"rdoSemicolon\" checked=\"checked\"|type=\"radio\" name=\"c\" value=\"rdoSemicolon\" checked", page);

            // Radio groups post under their group names (a, c, d, csv), with the chosen button as
            // the value.
            SiteResponse ok = carol.PostForm(url, Form(page, "btnOk", "OK", "txtEMail", "carol@example.com", "ddlPreferedLanguage", "4", "ddlCurrentFormat", "1036", "ddlRowsPerPage", "30",
                "txtChartDefaultFont", "Georgia", "a", "rdoFontLarge", "chkMobileSwitchSheet", "on", "ddlDefaultHomePage", "2", "chkHideBanner", "on", "eoc$chkExpandAll", "on",
                "eoc$ddlLayout", "1", "eoc$ddlPaper", "letter", "c", "rdoOther", "txtDelimeter", "|", "d", "rdoSingleQuote", "chkRowHierarchy", "on", "csv", "rdoHierarchicalCSV"));
            Assert.Contains("setAttribute('text', 'OK');", ok.Body);
            Assert.Contains("window.location.href = '/dashboard/designer.aspx';", ok.Body);
            // Saved row traced: rdoFontLarge stores 2, rdoOther with txtDelimeter stores "|",
            // rdoSingleQuote stores an apostrophe, and the checked boxes store 1 or Y.
            Assert.Equal("carol@example.com,4,30,2,1036,Georgia,2,1,Y,-1,|,',N,N,Y,Y", string.Join(",", site.Query("SELECT EMailAddr, PerferedLanguage, RowsPerPage, DefaultHomePage, CurrentFormat, ChartDefaultFont, "
                + "ReportFontSize, MobileSwitchSheet, SwitchTopBanner, AutoSaveRepeat, CsvDelimeter, CsvQualifier, CsvColumnHeader, CsvColumnHierarchy, CsvRowHierarchy, CsvCellHierarchy FROM Profiles WHERE UserId = 77")[0]));
            // The options posted under eoc$ are saved in ExportOptions, which must contain EAR=1.
            Assert.Contains("EAR=1", (string)site.Scalar("SELECT ExportOptions FROM Profiles WHERE UserId = 77"));
            // The session's language follows the saved preference within the same session.
            Assert.Equal("fr-FR", ((Dictionary<string, string>)site.Invoke(typeof(Probe), "Session", carol.Cookies["ASP.NET_SessionId"]))["CurrentLanguage"]);

            page = carol.Get(url).Body;
            // The page reloads with the saved paper size selected.
            Assert.Contains("<option selected=\"selected\" value=\"letter\">Letter</option>", page);
            // Cancel answers with a redirect.
            Assert.Equal(302, carol.PostForm(url, Form(page, "btnCancel", "Cancel")).Status);
        }

        [Fact]
        public void JSTemplateReportsStayInTheirFolder()
        {
            SiteClient admin = Client();
            // The id is joined under the templates folder, so the error message names the joined
            // path ending in ../../../bin/RenmeDor.dll.
            var outside = Ajax(admin, Handler, "command", "createreport", "clientData", "{\"id\":\"../../../bin\",\"template\":\"RenmeDor\"}");
            Assert.Equal("ErrorMessage", outside.Type);
            Assert.StartsWith("Unable to find ", outside.Content);
            Assert.EndsWith("/dashboard/templates/templates/../../../bin/RenmeDor.dll.", outside.Content);
            // A template with no file gives an ErrorMessage reply that carries a
            // FileNotFoundException.
            string missing = Post(admin, Handler, "command", "createreport", "clientData", "{\"id\":\"Sales\",\"template\":\"Budget\"}");
            Assert.StartsWith("<response type=\"ErrorMessage\">", missing);
            Assert.Contains("<Type>System.IO.FileNotFoundException</Type>", missing);
        }
    }

    /// <summary>Sets state inside the hosted application (called through SiteFixture.Invoke).</summary>
    public static class TemplateProbe
    {
        /// <summary>Points the first insight of a report's insight part at a measure and an attribute.</summary>
        public static void FocusInsight(string userKey, string containerId, string measure, string attribute)
        {
            // The user session is read from HttpRuntime.Cache under the user name, '@', session id
            // key, and the designer is found by the container id parsed as a Guid.
            var container = (RenmeDor.Dashboard.StdInterface.DashboardContainer)((UserSession)System.Web.HttpRuntime.Cache[userKey]).Designers[new Guid(containerId)];
            // Single requires exactly one BusinessInsight part in the report, and only its first
            // insight is changed.
            var insight = container.ComponentsInContainer.OfType<RenmeDor.WebUI.WebParts.BusinessInsight>().Single().Insights[0];
            insight.PrimaryMeasure = measure;
            insight.PrimaryAttribute = attribute;
        }
    }
}
