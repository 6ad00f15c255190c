/*
 * Runs the mobile page and its AJAX handler against a site whose `web.config` has
 * `EnableMobileAccessConfig` set. The fixture edits the config once, and every test in the class
 * shares it. `Ajax` posts the component, command and parameters form fields and returns only the
 * reply body. `List` turns each `<li>` entry into "name key action", keeping the order of the
 * reply. The browsing test goes through folders, shortcuts, search and favourites on the AJAX
 * handler. It then closes a report opened over SOAP and checks which clients get "session
 * expired".
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>The site with the app setting EnableMobileAccessConfig on: mobile lists show mobile-accessible reports only.</summary>
    public class MobileSiteFixture : SiteFixture
    {
        public MobileSiteFixture()
        {
            string config = Path.Combine(SitePath, "web.config");
            XDocument doc = XDocument.Load(config);
            // The site's `web.config` must already have an `appSettings` element; otherwise
            // `Element` returns null and the fixture constructor throws.
            doc.Root.Element("appSettings").Add(new XElement("add", new XAttribute("key", "EnableMobileAccessConfig"), new XAttribute("value", "true")));
            doc.Save(config);
        }
    }

    /// <summary>The mobile site: its page base (mobile/default.aspx) and its AJAX handler (mobile/AjaxHandler.axd).</summary>
    public class MobileAjaxTests : IClassFixture<MobileSiteFixture>
    {
        readonly MobileSiteFixture site;

        public MobileAjaxTests(MobileSiteFixture site) => this.site = site;

        static string Ajax(SiteClient client, string component, string command, string parameters) =>
            client.PostForm("/mobile/AjaxHandler.axd", new System.Collections.Generic.Dictionary<string, string> { { "component", component }, { "command", command }, { "parameters", parameters } }).Body;

        /// <summary>The entries of a hierarchy list reply: key, action and name.</summary>
        static string[] List(string reply) => Regex.Matches(reply, "data-key=\"(\\d+)\" data-action=\"(\\w+)\"[^>]*>([^<]*)</li>").Cast<Match>()
            .Select(m => m.Groups[3].Value + " " + m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();

        [Fact]
        public void MobilePagesSetTheDeviceHeadersAndTheLanguageFile()
        {
            SiteClient phone = site.Client("administrator", "RenmeDor!1");
            // An iPhone user agent is set before the request, so the page is served as it would be
            // to a phone.
            phone.UserAgent = "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) AppleWebKit/605.1.15 Mobile/15E148";
            SiteResponse page = phone.Get("/mobile/default.aspx");
            Assert.Contains("no-store", page.Headers["Cache-Control"]);
            Assert.Contains("<meta name=\"apple-mobile-web-app-capable\" content=\"yes\"/><meta name=\"format-detection\" content=\"telephone=no\"/>"
                + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no\"/><link href=\"stylesheets/mobile.css\" rel=\"stylesheet\" type=\"text/css\" />", page.Body);
            Assert.Contains("<h1>Welcome to RenmeDor Mobile</h1>", page.Body);
        }

        [Fact]
        public void MobileBrowsesFavouritesSearchesAndClosesReports()
        {
            OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            SiteClient c = site.Client("administrator", "RenmeDor!1");
            // The first AJAX call on this fresh client comes back as a "session expired" XML
            // error; later calls on the same client succeed.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?><result><error><![CDATA[session expired]]></error></result>", Ajax(c, "hierarchylist", "query", "2"));
            // Report 21 is marked not mobile-accessible and folder 11 holds nothing. Folder 12
            // holds only a shortcut to report 20, and folder shortcut 40 in folder 2 points at
            // folder 10.
            site.Execute("INSERT INTO Folders (FolderId, FolderName, ParentFolderId, OwnerId) VALUES (10, 'Sales', 2, 1), (11, 'Empty', 2, 1), (12, 'Links', 2, 1);"
                + "INSERT INTO Reports (ReportId, ReportName, Description, FolderId, OwnerId, MobileAccessible) VALUES (20, 'Bikes', '', 10, 1, 'Y'), (21, 'Desk', 'bikes on paper', 10, 1, 'N'), (22, 'Top', '', 2, 1, 'Y');"
                + "INSERT INTO Shortcuts (ShortcutId, ShortcutName, FolderId, ReportId, OwnerId) VALUES (30, 'To Bikes', 12, 20, 1);"
                + "INSERT INTO FolderShortcuts (FolderShortcutId, FolderShortcutName, ParentFolderId, FolderId, OwnerId) VALUES (40, 'Sales link', 2, 10, 1)");

            string publicFolder = Ajax(c, "hierarchylist", "query", "2");
            // Order is folders by name, then reports, then folder shortcuts. Empty folder 11 is
            // left out, and the folder shortcut uses its target's key (10) with the expand action.
            Assert.Equal(new[] { "Links 12 expand", "Sales 10 expand", "Top 22 exec", "Sales link 10 expand" }, List(publicFolder));
            // A folder and a folder shortcut to that same folder are told apart only by their
            // background colour.
            Assert.Contains("style=\"background-color:#DADADA\">Sales</li>", publicFolder);
            Assert.Contains("style=\"background-color:#B4C8DC\">Sales link</li>", publicFolder);
            string sales = Ajax(c, "hierarchylist", "query", "10");
            // Folder 10 holds Bikes and Desk, but only the mobile-accessible Bikes is listed.
            Assert.Equal(new[] { "Bikes 20 exec" }, List(sales));
            // The second `viewReport` argument is HTML-escaped as `&#39;` quotes, and its value is
            // not pinned down.
            Assert.Matches("<li class=\"leaf\" data-key=\"20\" data-action=\"exec\" onclick=\"new reportClient\\(\\).viewReport\\(20,&#39;.+&#39;\\);\">Bikes</li>", sales);
            // A report shortcut in folder 12 renders the same `viewReport(20, ...)` call as the
            // report itself.
            Assert.Contains("onclick=\"new reportClient().viewReport(20,", Ajax(c, "hierarchylist", "query", "12"));
            // A search term holding a quote and a % still returns a normal list with only report
            // 20.
            Assert.Equal(new[] { "Bikes 20 exec" }, List(Ajax(c, "hierarchylist", "search", "b'i%")));

            // An empty component selects the favourite commands; `addfavorite` answers with empty
            // `xmldata`.
            Assert.EndsWith("<result><xmldata><![CDATA[]]></xmldata></result>", Ajax(c, "", "addfavorite", "20"));
            Ajax(c, "", "addfavorite", "22");
            // `isfavorite` answers 1 or 0 in `xmldata`.
            Assert.EndsWith("<xmldata><![CDATA[1]]></xmldata></result>", Ajax(c, "", "isfavorite", "20"));
            Assert.Equal(new[] { "Bikes 20 exec", "Top 22 exec" }, List(Ajax(c, "hierarchylist", "query", "favs")));
            // The hierarchylist `remove` command deletes favourite 20 and replies with the updated
            // favourites list.
            Assert.Equal(new[] { "Top 22 exec" }, List(Ajax(c, "hierarchylist", "remove", "20")));
            Assert.EndsWith("<xmldata><![CDATA[0]]></xmldata></result>", Ajax(c, "", "isfavorite", "20"));
            Ajax(c, "", "delfavorite", "22");
            // With both favourites removed, no rows are left in the table.
            Assert.Equal(0L, site.Scalar("SELECT COUNT(*) FROM UserFavorites"));

            // A SOAP logon on the same client, expiring in 20 minutes, whose session id becomes
            // the context sent with each call.
            string context = Context(Field(Call(c, "LogonUser", Logon("administrator", "RenmeDor!1") + "<expiration>20</expiration>"), "Id"));
            int reportId = OemReportTests.SavedSalesReport((method, args) => Call(c, method, context + args), "Open on mobile", 2);
            Call(c, "OpenReport", context + $"<reportId>{reportId}</reportId>");
            string user = "administrator@" + c.Cookies["ASP.NET_SessionId"];
            Assert.Equal(reportId.ToString(), site.Invoke(typeof(Probe), "OpenReports", user));
            // `closereport` answers with an empty body, and the probe then shows no open report
            // for the user.
            Assert.Equal("", Ajax(c, "", "closereport", reportId.ToString()));
            Assert.Equal("", site.Invoke(typeof(Probe), "OpenReports", user));

            // Another client that has loaded the mobile page still gets "session expired" for both
            // remove and query.
            SiteClient other = site.Client("administrator", "RenmeDor!1");
            other.Get("/mobile/default.aspx");
            Assert.EndsWith("<result><error><![CDATA[session expired]]></error></result>", Ajax(other, "hierarchylist", "remove", "22"));
            Assert.EndsWith("<result><error><![CDATA[session expired]]></error></result>", Ajax(other, "hierarchylist", "query", "2"));
        }
    }
}
