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
        const string Handler = "/dashboard/templates/TemplateHandler.ashx", Cubes = "[{\"SrcId\":\"30\",\"Database\":\"Sales DB\",\"Cube\":\"Sales\"},{\"SrcId\":\"30\",\"Database\":\"Sales DB\",\"Cube\":\"Budget\"}]";
        readonly SiteFixture site;

        public TemplateTests(SiteFixture site) => this.site = site;

        SiteClient Client()
        {
            SiteClient client = site.Client("administrator", "RenmeDor!1");
            client.Get("/DynamicDefault.css.ashx");
            site.Execute("INSERT INTO DataSources (DataSrcId, DataSrcName, SourceType, ServerName, InitialCatalog, FolderId, OwnerId) VALUES "
                + "(30, 'Sales cubes', 3, 'localhost', 'Sales DB', 5, 1) ON CONFLICT DO NOTHING");
            return client;
        }

        /// <summary>A new report in the designer whose table shows the Sales cube's categories; its container id.</summary>
        static string Report(SiteClient client)
        {
            string cid = DesignerTests.Designer(client, "action=create&folderid=3").Cid;
            DesignerTests.Rp(client, "appendrow", $"component:{cid}:col_Analyzer1:_:30:Sales DB:Sales:hierarchy:Product:[Product].[Category]");
            return cid;
        }

        /// <summary>An AJAX post of a requestdata object; the answer's type and content.</summary>
        static (string Type, string Content) Ajax(SiteClient client, string path, params string[] properties)
        {
            string xml = "<request>" + string.Concat(Enumerable.Range(0, properties.Length / 2).Select(i =>
                $"<{properties[2 * i]}>{SecurityElement.Escape(properties[2 * i + 1])}</{properties[2 * i]}>")) + "</request>";
            string body = client.PostForm(path, new Dictionary<string, string> { { "requestdata", xml } }).Body;
            if (body.Length == 0)
                return ("", "");
            XElement reply = XElement.Parse(body);
            return ((string)reply.Attribute("type"), reply.Element("json")?.Value ?? reply.Element("ServerException")?.Element("Message")?.Value ?? reply.Value);
        }

        static string Names(string json) => string.Join(",", JArray.Parse(json).Select(t => (string)t["Name"]));

        [Fact]
        public void CatalogListsCategoriesTemplatesAndTheCubesSent()
        {
            SiteClient admin = Client();
            Assert.Equal(("", ""), Ajax(admin, Handler, "command", "initcatalog", "cubes", Cubes, "info", "{\"Measure\":\"Order Count\"}"));
            string page = admin.Get("/dashboard/templates/forms/Catalog.aspx?IsNewReport=true").Body;
            Assert.Contains("<option value=\"30,Sales DB,Sales\">Sales</option>", page);
            Assert.Contains("<option value=\"30,Sales DB,Budget\">Budget</option>", page);
            Assert.Contains("value=\"Search...\"", page);

            var categories = Ajax(admin, Handler, "command", "listcategories");
            Assert.Equal("ErrorMessage", categories.Type);
            Assert.Equal("Performance,Trends", Names(categories.Content));
            Assert.Equal("Sales,Targets", Names(JArray.Parse(categories.Content)[0]["SubCategories"].ToString()));
            Assert.Equal("Quarterly Performance", Names(Ajax(admin, Handler, "command", "listtemplates").Content));
            Assert.Equal("", Names(Ajax(admin, Handler, "command", "listtemplates", "isInsight", "true").Content));

            Ajax(admin, Handler, "command", "initcatalog");
            Assert.Contains("Catalog.aspx Object reference not set", Uri.UnescapeDataString(admin.Get("/dashboard/templates/forms/Catalog.aspx?IsNewReport=true").Headers["Location"].Replace('+', ' ')));
        }

        /// <summary>The hidden fields of a page's form with the fields given.</summary>
        static Dictionary<string, string> Form(string html, params string[] fields)
        {
            var form = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => System.Web.HttpUtility.HtmlDecode(m.Groups[2].Value));
            for (int i = 0; i < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            return form;
        }

        const string Settings = "/dashboard/templates/templates/QuarterlyPerformance/Settings.aspx?dataSourceId=30&databaseName=Sales%20DB&cubeName=Sales&containerId=";

        [Fact]
        public void QuarterlyPerformanceBuildsTheReportFromTheCube()
        {
            SiteClient admin = Client();
            string cid = DesignerTests.Designer(admin, "action=create&folderid=3").Cid, page = admin.Get(Settings + cid + "&IsNewReport=true").Body;
            Assert.Contains("<option value=\"Order Count\">Order Count</option>", page);
            Assert.Contains("<option value=\"Time.Calendar\">Calendar</option>", page);
            Assert.Matches("<option value=\"Product.Category\">Category</option>\\s*<option value=\"Region.Country\">Country</option>", page);
            Assert.Contains("var dialogCaption = 'Quarterly Performance Report';", page);

            string reply = admin.PostForm(Settings + cid + "&IsNewReport=true", Form(page, "__EVENTARGUMENT", "Create", "ddlMeasure", "Sales Amount", "ddlTarget", "1.1",
                "ddlAttribute", "Product.Category", "ddlTime", "Time.Calendar")).Body;
            Assert.Contains("req_sendRequest('renderDashboard', __containerId, dashboardReloaded);", reply);
            Assert.Contains("client.closeDialog();", reply);
            string html = DesignerTests.Html(DesignerTests.Rp(admin, "renderdashboard", cid));
            Assert.Equal("Analyzer2,AnalyticChart1,AnalyticChart2,AnalyticChart3", DesignerTests.Parts(html));
            DesignerTests.Rp(admin, "postselection", $"{cid}:_:{DesignerTests.ColumnOf(html, "Analyzer2")}:" + Uri.EscapeDataString("[Time].[Calendar].&[Q2 2024]"));
            html = DesignerTests.Html(DesignerTests.Rp(admin, "renderdashboard", cid));
            Assert.Contains("class=\"sheet current\" style=\"background:#ffffff\">Quarterly Performance</li></ul>", html);
            Assert.Contains("<option value=\"[Time].[Calendar].&amp;[2024-06-18]\">2024-06-18</option>", html);
            Assert.Contains("<th>Bikes</th><td>7,100.00</td><td>5,000.00</td><td>1,952.50</td><td>256.08%</td><td>86.81%</td><td>3,600.00</td><td>138.89%</td><td>2,500.00</td><td>200.00%</td>"
                + "<td>2024-04-01</td><td>2024-06-18</td><td>2024-06-30</td><td>91</td><td>79</td>", html);
            Assert.Contains("<th>Accessories</th><td>150.00</td><td>48.00</td><td>41.25</td><td>116.36%</td><td>86.81%</td><td>60.00</td><td style=\"color:#ff0000\">80.00%</td><td>80.00</td><td style=\"color:#ff0000\">60.00%</td>", html);
            Assert.Contains("<tr><th>Clothing</th><td><div class=\"bar\" style=\"width:100%\"></div>400.00%<span class=\"line\" style=\"color:green\">86.81%</span></td></tr>", html);
        }
    }

    /// <summary>Sets state inside the hosted application (called through SiteFixture.Invoke).</summary>
    public static class TemplateProbe
    {
        /// <summary>Points the first insight of a report's insight part at a measure and an attribute.</summary>
        public static void FocusInsight(string userKey, string containerId, string measure, string attribute)
        {
            var container = (RenmeDor.Dashboard.StdInterface.DashboardContainer)((UserSession)System.Web.HttpRuntime.Cache[userKey]).Designers[new Guid(containerId)];
            var insight = container.ComponentsInContainer.OfType<RenmeDor.WebUI.WebParts.BusinessInsight>().Single().Insights[0];
            insight.PrimaryMeasure = measure;
            insight.PrimaryAttribute = attribute;
        }
    }
}
