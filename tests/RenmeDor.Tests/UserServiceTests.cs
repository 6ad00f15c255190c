/*
 * Exercises the JSON user service end to end with one administrator session. The test signs in,
 * seeds three saved reports and one extra folder, and checks the logon replies. It then opens
 * reports to build history for the dashboard, browses and searches folders, renders a sheet and a
 * single component, and finally logs off. Later assertions depend on the data and history built by
 * earlier steps, so the steps must stay in this order.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>The JSON user service OEMServices/UserService.svc (webHttp: GET with query values, POST with a JSON body).</summary>
    public class UserServiceTests : IClassFixture<SiteFixture>
    {
        const string Svc = "/OEMServices/UserService.svc/";
        readonly SiteFixture site;

        public UserServiceTests(SiteFixture site) => this.site = site;

        /// <summary>A SecurityContext reply (XML data contract): its fields by name.</summary>
        static Func<string, string> Context(SiteResponse reply) => name => XDocument.Parse(reply.Body).Root.Elements().Single(e => e.Name.LocalName == name).Value;

        /// <summary>
        /// Item names in the order the service returned them, for assertions where that order is
        /// part of the expected result.
        /// </summary>
        static string[] Names(JToken items) => items.Select(i => (string)i["Name"]).ToArray();

        /// <summary>
        /// Sorts the names so that the comparison does not depend on the order the service lists
        /// them in.
        /// </summary>
        static string[] Sorted(JToken items) => Names(items).OrderBy(n => n).ToArray();

        [Fact]
        public void JsonServiceSignsInAndShowsFoldersReportsSheetsAndParts()
        {
            string logon = Svc + "LogonUser?domainName=&userName=administrator&expiration=20&password=";
            Assert.Equal("Your edition of Analyzer has exceeded the time limit for evaluation.", Context(site.Client("administrator", "RenmeDor!1").Get(logon + "RenmeDor!1"))("Message"));
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int[] ids = new[] { "Alpha", "Beta", "Gamma" }.Select(name => OemReportTests.SavedSalesReport(call, name, 2)).ToArray();
            site.Execute("INSERT INTO Folders (FolderId, FolderName, ParentFolderId, OwnerId) VALUES (10, 'Regional', 2, 1); INSERT INTO Reports (ReportId, ReportName, Description, FolderId, OwnerId) VALUES (20, 'Delta', 'regional figures', 10, 1)");

            SiteClient json = site.Client("administrator", "RenmeDor!1");
            // The field getter is used as a selector, so both Success and Message are read from
            // the same reply.
            Assert.Equal(new[] { "false", "Logon failed." }, new[] { "Success", "Message" }.Select(Context(json.Get(logon + "wrong"))));
            var context = Context(json.Get(logon + "RenmeDor!1"));
            Assert.Equal("true", context("Success"));

            // Beta is opened three times, Gamma twice and Alpha once, and Alpha is opened last.
            // That gives six history rows.
            foreach (int i in new[] { 1, 1, 1, 2, 2, 0 })
                Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }[i], (string)JObject.Parse(json.Get(Svc + "OpenReport?sheetId=0&reportId=" + ids[i]).Body)["Name"]);
            Assert.Equal(6L, site.Scalar("SELECT COUNT(*) FROM ReportHistory WHERE UserId = 1"));
            JObject dashboard = JObject.Parse(json.Get(Svc + "GetDashboard").Body);
            Assert.Equal("administrator Good Morning", dashboard["Name"] + " " + dashboard["Greeting"]);
            // Newest first: Alpha was opened last, Gamma before it, and Beta before that.
            Assert.Equal(new[] { "Alpha", "Gamma", "Beta" }, Names(dashboard["Recent"]));
            // Ordered by open count: Beta has 3, Gamma 2 and Alpha 1.
            Assert.Equal(new[] { "Beta", "Gamma", "Alpha" }, Names(dashboard["Frequent"]));

            JObject root = JObject.Parse(json.Get(Svc + "Folders?folderId=0").Body);
            Assert.Equal("Root", (string)root["Name"]);
            Assert.Equal(new[] { "My Reports", "Public Folders" }, Sorted(root["Children"]));
            Assert.All(root["Children"], c => Assert.Empty(c["Reports"]));
            JObject publicFolder = JObject.Parse(json.Get(Svc + "Folders?folderId=2&recurse=true").Body);
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, Sorted(publicFolder["Reports"]));
            Assert.Equal(new[] { "Delta" }, Names(publicFolder["Children"].Single()["Reports"]));
            JObject found = JObject.Parse(json.Get(Svc + "Folders?folderId=2&query=TA").Body);
            // The query TA matches Beta and Delta, the names containing "ta" in any case,
            // including Delta in the subfolder.
            Assert.Equal("Search Results Beta,Delta", found["Name"] + " " + string.Join(",", Sorted(found["Reports"])));
            SiteResponse missing = json.Get(Svc + "Folders?folderId=999");
            Assert.Equal("500 Error loading folder", missing.Status + " " + JObject.Parse(missing.Body)["message"]);
            Assert.Equal("Gamma Report 2", string.Join(" ", new[] { "Name", "Icon", "FolderId" }.Select(JObject.Parse(json.Get(Svc + "Report?reportId=" + ids[2]).Body).Value<string>)));

            JObject sheet = JObject.Parse(json.Get(Svc + $"GetSheet?reportId={ids[0]}&sheetId=0&width=300&height=200").Body);
            JToken part = sheet["Components"].Single();
            Assert.Equal("Sheet1 Analyzer1 Analyzer 300", sheet["Name"] + " " + part["ClientId"] + " " + part["Type"] + " " + part["Width"]);
            Assert.StartsWith("<div id=\"Analyzer1\" class=\"part\" style=\"width:300px;height:200px\"><div class=\"caption\">Alpha</div><table class=\"pivot\">", (string)part["Html"]);
            JObject component = JObject.Parse(json.Get(Svc + $"GetComponent?reportId={ids[0]}&componentId={part["Id"]}").Body);
            Assert.Contains("<div id=\"Analyzer1\" class=\"part\"><div class=\"caption\">Alpha</div><table class=\"pivot\"><tr><th></th><th>Sales Amount</th></tr><tr><th>Bikes</th><td>14,600.00</td>", (string)component["Html"]);

            SiteResponse logoff = json.Send("POST", Svc + "LogoffUser", Encoding.UTF8.GetBytes("{\"Id\":" + context("Id") + "}"), "application/json");
            Assert.Equal("true", Context(logoff)("Success"));
            // Soap.Context is qualified because this class's own Context method hides the
            // statically imported one. The context that was just logged off is now rejected.
            Assert.Equal("Invalid security context.", Field(Call(json, "ListMobileChildren", Soap.Context(context("Id")) + "<parentId>2</parentId>").Elements().Single(), "Message"));
        }
    }
}
