/*
 * Drives the dashboard dialogs and admin pages end to end through a signed-in SiteClient. Each
 * test loads a page, posts its form back and checks one of four things: the redirect, the script
 * the reply emits, the rendered dashboard or the database rows. Report builds the shared starting
 * point: a cube data source, a new design, and product categories appended as rows of the table
 * col_Analyzer1. List, Value and Follow read the returned HTML and redirects. DialogProbe reaches
 * through SiteFixture.Invoke into the hosted application's session cache and site configuration,
 * to read or change state that no page shows.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.WebUI.WebParts.OLAP;
using Xunit;
using static RenmeDor.Tests.DesignerTests;
using static RenmeDor.Tests.Soap;
using static RenmeDor.Tests.WebForm;

namespace RenmeDor.Tests
{
    /// <summary>The dashboard dialogs on a report open in the designer, and the pattern, permission, company and editor pages.</summary>
    public class DialogTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// One instance is shared by every test in the class, so rows they insert and site settings
        /// they change persist into later tests.
        /// </summary>
        readonly SiteFixture site;

        public DialogTests(SiteFixture site) => this.site = site;

        /// <summary>A signed-in administrator with a new report open in the designer: a table of the Sales cube by product category.</summary>
        (SiteClient Client, string Cid) Report()
        {
            // Signs in as the administrator; the same account owns the data source, folders and
            // reports the tests insert as user 1.
            SiteClient client = site.Client("administrator", "RenmeDor!1");
            // Requested before the designer is opened; the second account signed in by the pattern
            // test makes the same request first.
            client.Get("/DynamicDefault.css.ashx");
            // ON CONFLICT DO NOTHING lets every test call Report against the shared database: data
            // source 30 is inserted once and then reused.
            site.Execute("INSERT INTO DataSources (DataSrcId, DataSrcName, SourceType, ServerName, InitialCatalog, FolderId, OwnerId) VALUES (30, 'Sales cubes', 3, 'localhost', 'Sales DB', 5, 1) ON CONFLICT DO NOTHING");
            // Designer creates a new dashboard in folder 3 and returns its container id. Every
            // later dialog URL passes that id as containerId, and DialogProbe turns it into a Guid
            // key.
            string cid = Designer(client, "action=create&folderid=3").Cid;
            // The colon-separated drop string names the container, the part col_Analyzer1, data
            // source 30, the catalog, the cube and the level whose members become rows. The chart
            // and group tests reuse the same layout.
            Rp(client, "appendrow", $"component:{cid}:col_Analyzer1:_:30:Sales DB:Sales:hierarchy:Product:[Product].[Category]");
            return (client, cid);
        }

        /// <summary>
        /// The HTML of the renderdashboard request is how tests see what a dialog changed on the
        /// part.
        /// </summary>
        static string Render(SiteClient client, string cid) => Rp(client, "renderdashboard", cid);

        /// <summary>The texts of the options, checked boxes' labels or rows of a control (by its id).</summary>
        static string List(string html, string id) =>
            string.Join(",", Regex.Matches(Regex.Match(html, $"id=\"{id}\"[^>]*>(.*?)</(select|table)>", RegexOptions.Singleline).Groups[1].Value,
                "<option[^>]*>([^<]*)</option>|checked=\"checked\"[^>]*/><label[^>]*>([^<]*)<").Cast<Match>().Select(m => HttpUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value)));

        /// <summary>
        /// Fields parses the page's form fields into a dictionary; a name the page lacks yields
        /// null instead of throwing.
        /// </summary>
        static string Value(string html, string name) => Fields(html).TryGetValue(name, out string v) ? v : null;

        /// <summary>Follows a redirect of a page under folder.</summary>
        static SiteResponse Follow(SiteClient client, string folder, SiteResponse redirect)
        {
            // Only a 302 is followed; any other status fails here, before a wrong page is loaded.
            Assert.Equal(302, redirect.Status);
            string location = redirect.Headers["Location"];
            // A Location starting with / is site-absolute; anything else is resolved under folder.
            // For example, ItemsEditor.aspx?x=1 under /dashboard/dialogs/customgroup/ becomes
            // /dashboard/dialogs/customgroup/ItemsEditor.aspx?x=1.
            return client.Get(location.StartsWith("/") ? location : folder + location);
        }

        [Fact]
        public void DialogFindsItsPartMasksOkSavesStateAndActsOnThePart()
        {
            var (client, cid) = Report();
            // The dialog finds the table through the designer session: containerId picks the open
            // design and partId picks the column Report filled.
            string path = $"/dashboard/dialogs/analyzer/Measures.aspx?containerId={cid}&partId=col_Analyzer1";
            string html = client.Get(path).Body;
            // The reply is a fragment beginning with its style block rather than a full HTML
            // document.
            Assert.StartsWith("<style>", html);
            // The OK button's click shows the busy mask for this container and part; &#39; is the
            // HTML-encoded quote around each argument.
            Assert.Contains($"onclick=\"try{{_gen_showBusyMask(&#39;?v=5.0.0&#39;, &#39;{cid}&#39;, &#39;col_Analyzer1&#39;, true);}}catch(e){{}};\"", html);
            Assert.Contains("var __isNewInterface2014 = 1;", html);
            Assert.Equal("Sales Amount,Order Count,Unit Price", List(html, "MeasureBox"));

            // Posting null for MeasureBox$1 unchecks the second box, Order Count, so Sales Amount
            // and Unit Price stay selected.
            string reply = Post(client, path, html, "btnOk", ("MeasureBox$1", null)).Body;
            // The reply carries scripts rather than a page: one redraws the part and one closes
            // the dialog, each deferred with setTimeout 0.
            Assert.Contains($"setTimeout(\"req_sendRequest('redraw', '{cid}:col_Analyzer1', _dsb_partReloaded);\", 0)", reply);
            Assert.Contains("setTimeout(\"_dsb_closeDialog();\", 0)", reply);
            Assert.Contains("<th></th><th>Sales Amount</th><th>Unit Price</th></tr>", Render(client, cid));
            // The session is found in the cache under the user name and session cookie joined by
            // @. The table's log shows the appendrow from Report followed by the _measures step of
            // this dialog.
            Assert.Equal("appendrow,_measures", site.Invoke(typeof(DialogProbe), "Steps", "administrator@" + client.Cookies["ASP.NET_SessionId"], cid));
            // The measure selector popup reads the same part, so it lists only the two measures
            // kept.
            Assert.Equal("Sales Amount,Unit Price", List(client.Get($"/dashboard/dialogs/map/popup/MeasureSelector.aspx?containerId={cid}&partId=col_Analyzer1").Body, "Measures"));

            // The drop zone's table is edited instead of the part.
            string zone = client.Get(path + "&dropzone=true").Body;
            Assert.Equal("Sales Amount,Order Count,Unit Price", List(zone, "MeasureBox"));
            // Unchecking the first and third boxes leaves only Order Count in the drop zone's
            // table, while the part keeps the two measures set above.
            Post(client, path + "&dropzone=true", zone, "btnOk", ("MeasureBox$0", null), ("MeasureBox$2", null));
            Assert.Equal("Order Count", List(client.Get(path + "&dropzone=true").Body, "MeasureBox"));
            Assert.Contains("<th>Sales Amount</th><th>Unit Price</th>", Render(client, cid));

            // The state saved when the form came back is what a fallback request restores.
            Post(client, path, client.Get(path).Body, "btnOk", ("MeasureBox$0", null));
            Assert.Contains("<th></th><th>Unit Price</th></tr>", Render(client, cid));
            // The fallback restores the state saved when the form came back, so Sales Amount
            // returns to the header.
            Rp(client, "fallback", $"x:{cid}:col_Analyzer1");
            Assert.Contains("<th>Sales Amount</th><th>Unit Price</th>", Render(client, cid));

            // A random containerId matches no open design, so the dialog redirects to the error
            // page with its message URL-encoded in the query string.
            SiteResponse closed = client.Get($"/dashboard/dialogs/analyzer/Measures.aspx?containerId={Guid.NewGuid()}&partId=col_Analyzer1");
            Assert.Equal("/dashboard/dialogs/common/ErrPage.aspx?errmsg=The+part+is+not+open.", closed.Headers["Location"]);
        }

        [Fact]
        public void GroupsOfMembersAreEvaluatedCreatedEditedAndCopies()
        {
            var (client, cid) = Report();
            const string folder = "/dashboard/dialogs/customgroup/";
            // owner names the attribute whose member groups are edited; the group editor and the
            // items list share this query.
            string query = $"?containerId={cid}&partId=col_Analyzer1&owner=[Product].[Category]", editor = folder + "MemberGroupEditor.aspx" + query;
            string html = client.Get(editor).Body;
            // A new group is offered the name Group 1; once that exists the editor below offers
            // Group 2.
            Assert.Equal("Group 1", Value(html, "NameField"));
            Assert.Equal("Product.Category", Value(html, "Attributes"));
            Assert.Equal("Sum,Average,Min,Max,Count", List(html, "ddlAggregation"));
            Assert.Contains("<label for=\"Members_0\">Bikes</label>", html);

            // Checking Members$0 and Members$1, Bikes and Clothing, then pressing Evaluate lists
            // and counts the chosen members without saving the group.
            string evaluated = Post(client, editor, html, "EvaluateButton", Check(html, "Members$0"), Check(html, "Members$1")).Body;
            Assert.Contains("<span id=\"CountLabel\">2 Members Selected</span>", evaluated);
            Assert.Equal("Bikes,Clothing", List(evaluated, "MemberList"));
            // OK is posted from the evaluated page, so the selection it carries is the one saved.
            Assert.Contains("_dsb_closeDialog();", Post(client, editor, evaluated, "btnOk").Body);
            // With Sum the row adds its members: 14,600 in Sales Amount for Bikes plus 735 for
            // Clothing gives 15,335.
            Assert.Contains("<tr class=\"group\"><th>Group 1</th><td>15,335</td><td>26</td><td>1,260.83</td></tr>", Render(client, cid));

            // A new group: its own members and those of Group 1; no member, or a name in use, is refused.
            html = client.Get(editor).Body;
            Assert.Equal("Group 2", Value(html, "NameField"));
            // Existing groups are listed first, so Members_0 is now Group 1 and each category
            // moves down one box.
            Assert.Contains("<label for=\"Members_0\">Group 1</label>", html);
            // Group 1 plus one category yields 3 Members Selected, so the nested group is counted
            // as its two members.
            Assert.Contains("3 Members Selected", Post(client, editor, html, "EvaluateButton", Check(html, "Members$0"), Check(html, "Members$3")).Body);
            // OK posted from the unevaluated page sends no checked box, so the save is refused
            // with the group name in brackets.
            Assert.Contains(">[Group 2] holds no member</span>", Post(client, editor, html, "btnOk").Body);
            // The name check ignores case: group 1 clashes with Group 1.
            Assert.Contains(">[group 1] already exists in current attribute</span>", Post(client, editor, html, "btnOk", ("NameField", "group 1"), Check(html, "Members$3")).Body);

            // Editing Group 1: the last visible group stays visible; renamed, with another aggregation.
            html = client.Get(editor + "&itemId=1").Body;
            Assert.Equal("Bikes,Clothing", List(html, "Members"));
            // Clearing VisibleBox on the only group would leave no visible item, so OK is refused
            // and the group is unchanged.
            Assert.Contains(">Must contain at least one visible item</span>", Post(client, editor + "&itemId=1", html, "btnOk", ("VisibleBox", null)).Body);
            // With the Max aggregation the row shows each measure's largest member. For example,
            // Sales Amount becomes Bikes' 14,600 instead of the sum 15,335.
            Post(client, editor + "&itemId=1", html, "btnOk", ("NameField", "Big sellers"), ("ddlAggregation", "Max"));
            Assert.Contains("<tr class=\"group\"><th>Big sellers</th><td>14,600</td><td>14</td><td>1,208.33</td></tr>", Render(client, cid));

            // A copy made in the items editor is dropped when its editor is cancelled.
            string items = folder + "ItemsEditor.aspx" + query;
            html = client.Get(items).Body;
            // CopyButton on item 1 makes the copy and redirects to its editor with a relative
            // Location, which Follow resolves under folder.
            SiteResponse copy = Follow(client, folder, Post(client, items, html, "CopyButton", ("Items", "1")));
            Assert.Equal("Copy of Big sellers", Value(copy.Body, "NameField"));
            // The copy is already in the list before its editor is saved.
            Assert.Equal("Big sellers,Copy of Big sellers", List(client.Get(items).Body, "Items"));
            // from=items and copy=1 mark the editor as opened on a copy, and itemId=2 is that
            // copy. Cancel removes it and redirects back to the items list.
            SiteResponse back = Follow(client, folder, WebForm.Post(client, folder + "MemberGroupEditor.aspx" + query + "&from=items&copy=1&itemId=2", copy.Body, "CancelButton"));
            Assert.Equal("Big sellers", List(back.Body, "Items"));

            // From a member of the table, and from an attribute dropped from the schema tree (the table then shows it).
            Assert.Equal("Product.Category", Value(client.Get(folder + $"MemberGroupEditor.aspx?containerId={cid}&partId=col_Analyzer1&refId=" + Uri.EscapeDataString("[Product].[Category].&[Bikes]")).Body, "Attributes"));
            // cmd=appendcolumn with a drop string opens the editor on an attribute not yet in the
            // table; saving the group also appends the attribute as columns.
            string dropped = folder + $"MemberGroupEditor.aspx?containerId={cid}&partId=col_Analyzer1&cmd=appendcolumn&param=" + Uri.EscapeDataString($"component:{cid}:col_Analyzer1:_:30:Sales DB:Sales:hierarchy:Region:[Region].[Country]");
            html = client.Get(dropped).Body;
            Assert.Equal("Region.Country", Value(html, "Attributes"));
            Assert.Contains("_dsb_closeDialog();", Post(client, dropped, html, "btnOk", Check(html, "Members$0"), Check(html, "Members$2")).Body);
            Assert.Contains("<tr><th></th><th>USA</th><th>Canada</th><th>France</th></tr>", Render(client, cid));
            // Groups belong to their attribute, so the first group on Region.Country is again
            // named Group 1.
            Assert.Equal("Group 1", List(client.Get(folder + $"ItemsEditor.aspx?containerId={cid}&partId=col_Analyzer1&owner=[Region].[Country]").Body, "Items"));

            // A group holding another group lists it once, by the caption its entry keeps.
            html = client.Get(editor).Body;
            // After the copy was dropped only Big sellers exists, so Members$0 is that group and
            // Members$1 is Bikes; the new group becomes item 2.
            Post(client, editor, html, "btnOk", Check(html, "Members$0"), Check(html, "Members$1"));
            // Recaptions only the group-type entries held inside groups, leaving the groups' own
            // names as they are.
            site.Invoke(typeof(DialogProbe), "CaptionGroupEntries", "administrator@" + client.Cookies["ASP.NET_SessionId"], cid, "Top sellers");
            html = client.Get(editor + "&itemId=2").Body;
            Assert.Equal("Top sellers,Bikes", List(html, "Members"));
            // The nested group appears once, under its entry's caption, and not again as a
            // checkbox labelled with its own name.
            Assert.DoesNotContain(">Big sellers</label>", html);
        }

        [Fact]
        public void PatternDialogListsFoldersAndSharesAsAllowedExportGoesBack()
        {
            var (client, cid) = Report();
            string path = $"/dashboard/dialogs/pattern/PatternEditor.aspx?containerId={cid}&partId=col_Analyzer1";
            string html = client.Get(path).Body;
            // At first only the Default display folder exists; the query shows it is owned by user
            // 1, at top level (ParentId -1), in company 0.
            Assert.Equal("Default", List(html, "DisplayFolders"));
            // Under the settings in force here, the shared button is rendered disabled for the
            // administrator.
            Assert.Contains("disabled=\"disabled\"", Regex.Match(html, "<input id=\"SharedButton\"[^>]*>").Value);
            Assert.Equal(new object[] { "Default", -1, 0 }, site.Query("SELECT FolderName, ParentId, CompanyId FROM DisplayFolders WHERE OwnerId = 1").Single());
            // Adds a second top-level folder for owner 1 in company 0; the dialog then lists both.
            site.Execute("INSERT INTO DisplayFolders VALUES (71, 'Archive', -1, 1, 0)");
            // Makes user 1 the report administrator with multi-company off, which enables sharing
            // for that account.
            site.Invoke(typeof(DialogProbe), "SetSite", 1, false);
            html = client.Get(path).Body;
            Assert.Equal("Archive,Default", List(html, "DisplayFolders"));
            Assert.DoesNotContain("disabled", Regex.Match(html, "<input id=\"SharedButton\"[^>]*>").Value);

            site.AddAccount("mia", "pw-mia");
            SiteClient mia = site.Client("mia", "pw-mia");
            mia.Get("/DynamicDefault.css.ashx");
            // Puts the new account into role 5. It is not the report administrator, so sharing
            // stays disabled for it until multi-company mode is turned on.
            site.Execute("INSERT INTO RoleMembers SELECT 5, UserId, 0 FROM Profiles WHERE UserName = 'mia'");
            Assert.Contains("disabled=\"disabled\"", Regex.Match(mia.Get(path).Body, "<input id=\"SharedButton\"[^>]*>").Value);
            site.Invoke(typeof(DialogProbe), "SetSite", -1, true);
            Assert.DoesNotContain("disabled", Regex.Match(mia.Get(path).Body, "<input id=\"SharedButton\"[^>]*>").Value);
            // Leaves ReportAdmin at -1 and multi-company off, because these settings are site-wide
            // and the fixture is shared.
            site.Invoke(typeof(DialogProbe), "SetSite", -1, false);

            string export = "/dashboard/dialogs/pattern/PatternExport.aspx?datasrcid=30&src=designer";
            // Closing the export dialog redirects to the pattern browser with the same datasrcid
            // and src.
            Assert.Equal("/dashboard/dialogs/pattern/PatternBrowser.aspx?datasrcid=30&src=designer", Post(client, export, client.Get(export).Body, "CloseButton").Headers["Location"]);
        }

        [Fact]
        public void SeriesMembersAreLoadedIntoTheGeneralTabAndSavedBack()
        {
            var (client, cid) = Report();
            // Adds a SeriesChart part after the table; its size XML is URL-escaped so its quotes
            // and brackets pass inside the colon-separated argument.
            Rp(client, "addpart", $"{cid}:aftercolumn:col_Analyzer1:SeriesChart:" + Uri.EscapeDataString("<Size Width=\"900\" Height=\"700\"/>"));
            // The new column's id is generated, so it is read from the render as the column div
            // wrapping SeriesChart1.
            string part = Regex.Match(Render(client, cid), "<div id=\"(\\w+)\" class=\"column\"[^>]*><div id=\"SeriesChart1\"").Groups[1].Value;
            string drop = $"component:{cid}:{part}:_:30:Sales DB:Sales:";
            // Appending a dimension and then a measure to the chart's column makes one series
            // member, Sales Amount by product category.
            Rp(client, "appendrow", drop + "dimension:Product:Product.Category");
            Rp(client, "appendrow", drop + "measure:Measures:Sales Amount");
            Assert.Contains("<div class=\"member large\">Sales Amount: Sales Amount by [Product].[Category]<div id=\"SeriesChart1\" class=\"part chart\">", Render(client, cid));

            string path = $"/dashboard/dialogs/seriesChart/SeriesMember.aspx?containerId={cid}&partId={part}";
            // index=0 opens the first series member for editing.
            string html = client.Get(path + "&index=0").Body;
            // Radio groups post the id of the chosen button, so the loaded member reads
            // rdoMeasure, rdoValue and rdoLarge.
            Assert.Equal(new[] { "Sales Amount", "[Product].[Category]", "Sales Amount", "rdoMeasure", "rdoValue", "rdoLarge" },
                new[] { "txtDisplayName", "txtDimension", "txtMeasure", "ValueType", "KPIType", "Size" }.Select(n => Value(html, "General$" + n)));
            // The page is HTML-decoded first so the registered popup URL can be matched with plain
            // ampersands.
            Assert.Contains($"_dlg_register('General_txtMeasure', 'btnMeasure', '../map/popup/MeasureSelector.aspx?containerId={cid}&partId={part}&param=', 0);", HttpUtility.HtmlDecode(html));
            Assert.Equal("Sales Amount,Order Count,Unit Price", List(html, "CubeObjects_MeasureList"));
            Assert.Equal("[Time].[Calendar],[Product].[Category],[Region].[Country]", List(html, "CubeObjects_DimensionList"));

            // Turns the member into a KPI goal on Margin, by country, drawn small; the render
            // shows it as Margin Goal.
            Post(client, path + "&index=0", html, "btnOk", ("General$txtDisplayName", "Margin goal"), ("General$txtDimension", "[Region].[Country]"),
                ("General$ValueType", "rdoKPI"), ("General$txtKPI", "Margin"), ("General$KPIType", "rdoGoal"), ("General$Size", "rdoSmall"));
            // Without index the dialog opens a new member, prefilled with the dimension just
            // saved; its OK adds a second series member.
            html = client.Get(path).Body;
            Assert.Equal("[Region].[Country]", Value(html, "General$txtDimension"));
            Assert.Contains("setTimeout(\"_dsb_closeDialog();\", 0)", Post(client, path, html, "btnOk", ("General$txtDisplayName", "Doubled"),
                ("General$txtDimension", "[Time].[Calendar]"), ("General$ValueType", "rdoMDX"), ("General$txtMDX", "[Measures].[Sales Amount] * 2"), ("General$Size", "rdoMedium")).Body);
            string chart = Render(client, cid);
            // Each member renders with its size class, its display name, the measure, KPI goal or
            // MDX text, and its dimension.
            Assert.Contains("<div class=\"member small\">Margin goal: Margin Goal by [Region].[Country]</div><div class=\"member medium\">Doubled: [Measures].[Sales Amount] * 2 by [Time].[Calendar]</div>", chart);
        }

        [Fact]
        public void SeriesMemberWithoutADimensionLoads()
        {
            var (client, cid) = Report();
            Rp(client, "addpart", $"{cid}:aftercolumn:col_Analyzer1:SeriesChart:" + Uri.EscapeDataString("<Size Width=\"900\" Height=\"700\"/>"));
            string part = Regex.Match(Render(client, cid), "<div id=\"(\\w+)\" class=\"column\"[^>]*><div id=\"SeriesChart1\"").Groups[1].Value;
            // Only a measure is appended, so the member has no dimension and that field loads as
            // an empty string rather than null.
            Rp(client, "appendrow", $"component:{cid}:{part}:_:30:Sales DB:Sales:measure:Measures:Order Count");
            string html = client.Get($"/dashboard/dialogs/seriesChart/SeriesMember.aspx?containerId={cid}&partId={part}&index=0").Body;
            Assert.Equal(new[] { "Order Count", "" }, new[] { "txtMeasure", "txtDimension" }.Select(n => Value(html, "General$" + n)));
        }

        [Fact]
        public void PermissionsLoadIntoTheGridAndSaveInOneBatch()
        {
            // OemSignIn returns a SOAP caller for the same account; it reads the saved permissions
            // back through the service at the end.
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            SiteClient client = site.Client("administrator", "RenmeDor!1");
            // Report 801 gets three policy rows, for member 1 of type 0, role 21 and role 3; each
            // row holds the object id, object type, member id, member type and permission.
            site.Execute("INSERT INTO Companies (CompanyId, CompanyName) VALUES (7, 'Contoso') ON CONFLICT DO NOTHING; INSERT INTO Roles (RoleId, RoleName, CompanyId) VALUES (21, 'Buyers', 7); "
                + "INSERT INTO Reports (ReportId, ReportName, FolderId, OwnerId, Inherited) VALUES (801, 'Budget', 2, 1, 'N'); INSERT INTO ObjectPolicies VALUES (801, 'Report', 1, 0, 3), (801, 'Report', 21, 2, 1), (801, 'Report', 3, 2, 7)");
            // The grid is loaded with multi-company mode on, and the mode is switched off again
            // before any post.
            site.Invoke(typeof(DialogProbe), "SetSite", -1, true);
            string path = "/admins/PermissionPage.aspx?objectId=801";
            string html = client.Get(path).Body;
            site.Invoke(typeof(DialogProbe), "SetSite", -1, false);
            // rows turns each grid row into name, type and the first letters of its checked boxes.
            // For example, boxes named execute and delete checked give "ed".
            string rows(string page) => string.Join("|", Regex.Matches(page, "<tr><td>([^<]*)</td><td>(\\w+)</td>(.*?)</tr>").Cast<Match>()
                .Select(m => HttpUtility.HtmlDecode(m.Groups[1].Value) + " " + m.Groups[2].Value + " " + Regex.Matches(m.Groups[3].Value, "\\$(\\w+)\" checked").Cast<Match>().Aggregate("", (a, c) => a + c.Groups[1].Value[0])));
            Assert.Equal("administrator User re|Master\\End Users Role ree|Contoso\\Buyers Role r", rows(html));

            // AddButton appends a member to the grid without saving it; it starts with one box
            // checked.
            html = Post(client, path, html, "AddButton", ("MemberId", "900"), ("MemberName", "DOMAIN\\sales"), ("MemberType", "Group")).Body;
            Assert.Equal("administrator User re|Master\\End Users Role ree|Contoso\\Buyers Role r|DOMAIN\\sales Group r", rows(html));
            // One Save writes every row at once: execute is cleared on the first row, write is set
            // on the third and delete on the fourth.
            Post(client, path, html, "SaveButton", ("Permissions$0$execute", null), ("Permissions$2$write", "on"), ("Permissions$3$delete", "on"));
            Assert.Equal("1 0 1|3 2 7|21 2 9|900 1 33", string.Join("|", site.Query("SELECT MemberId, MemberType, Permission FROM ObjectPolicies WHERE ObjectId = 801 ORDER BY MemberId").Select(r => string.Join(" ", r))));
            // The added member is also stored in SecurityMembers under its id and name.
            Assert.Equal("1 administrator|900 DOMAIN\\sales", string.Join("|", site.Query("SELECT MemberId, MemberName FROM SecurityMembers ORDER BY MemberId").Select(r => string.Join(" ", r))));
            // The service returns member types by name; entries are sorted by numeric member id
            // before joining.
            Assert.Equal("1:User:1,3:Role:7,21:Role:9,900:Group:33", string.Join(",", call("GetObjectPermissions", "<item><Id>801</Id><ItemType>Report</ItemType></item>").Elements()
                .Select(p => Field(p, "MemberId") + ":" + Field(p, "MemberType") + ":" + Field(p, "Permission")).OrderBy(x => int.Parse(x.Split(':')[0]))));
        }

        [Fact]
        public void CompanyPagesCarryTheCompanyThere()
        {
            SiteClient client = site.Client("administrator", "RenmeDor!1");
            const string path = "/admins/Companies.aspx";
            // Every company but 0 is removed first, so the list starts empty whatever earlier
            // tests inserted.
            site.Execute("DELETE FROM Companies WHERE CompanyId <> 0");
            Assert.Equal("", List(client.Get(path).Body, "Companies"));
            // The ampersand in the second name is carried through the list, the redirect URL and
            // the page as encoded text.
            site.Execute("INSERT INTO Companies (CompanyId, CompanyName) VALUES (7, 'Contoso'), (8, 'Fabrikam & Co') ON CONFLICT DO NOTHING");
            string html = client.Get(path).Body;
            Assert.Equal("Contoso,Fabrikam & Co", List(html, "Companies"));

            SiteResponse opened = Post(client, path, html, "OpenButton", ("Companies", "8"));
            // Opening a company redirects to the same page with its id, its URL-encoded name (& as
            // %26, spaces as +) and fromMaster=1.
            Assert.Equal("/admins/Companies.aspx?frompage=Companies.aspx&CompanyId=8&CompanyName=Fabrikam+%26+Co&fromMaster=1", opened.Headers["Location"]);
            html = Follow(client, "/admins/", opened).Body;
            Assert.Contains("<span id=\"Current\">Fabrikam &amp; Co</span>", html);
            // Back from a company opened out of the master list returns to the bare list.
            Assert.Equal("/admins/Companies.aspx", Post(client, opened.Headers["Location"], html, "BackButton").Headers["Location"]);

            string contoso = path + "?frompage=Users.aspx&CompanyId=7&CompanyName=Contoso";
            html = client.Get(contoso).Body;
            // Next from a page reached from Users.aspx goes to the company's own page, without
            // fromMaster.
            Assert.Equal("/admins/Companies.aspx?frompage=Companies.aspx&CompanyId=7&CompanyName=Contoso", Post(client, contoso, html, "NextButton").Headers["Location"]);
            // Back returns to the page named by frompage, carrying the company id and name.
            Assert.Equal("/admins/Users.aspx?CompanyId=7&CompanyName=Contoso", Post(client, contoso, html, "BackButton").Headers["Location"]);
        }

        [Fact]
        public void EditorFormLoadsAndSavesTheFolder()
        {
            SiteClient client = site.Client("administrator", "RenmeDor!1");
            site.Execute("INSERT INTO Folders (FolderId, FolderName, Description, ParentFolderId, OwnerId) VALUES (820, 'Q1', 'old', 2, 1)");
            string path = "/catalog/FolderEditor.aspx?action=Edit&id=820";
            string html = client.Get(path).Body;
            // The editor's fields are named with the Properties$ prefix.
            Assert.Equal(new[] { "Q1", "old" }, new[] { "FolderName", "Description" }.Select(n => Value(html, "Properties$" + n)));
            Post(client, path, html, "SaveButton", ("Properties$FolderName", "Q1 2024"), ("Properties$Description", "plans"));
            // Saving an edit changes the name and description but keeps the parent folder.
            Assert.Equal(new object[] { "Q1 2024", "plans", 2 }, site.Query("SELECT FolderName, Description, ParentFolderId FROM Folders WHERE FolderId = 820").Single());

            path = "/catalog/FolderEditor.aspx?action=new&parentid=820";
            html = client.Get(path).Body;
            Assert.Equal("", Value(html, "Properties$FolderName"));
            Post(client, path, html, "SaveButton", ("Properties$FolderName", "Q2"));
            // A folder created with action=new goes under parentid and is owned by user 1, the
            // signed-in account.
            Assert.Equal(new object[] { "Q2", 1 }, site.Query("SELECT FolderName, OwnerId FROM Folders WHERE ParentFolderId = 820").Single());
        }
    }

    /// <summary>Reads and sets dialog state inside the hosted application (called through SiteFixture.Invoke).</summary>
    public static class DialogProbe
    {
        /// <summary>The steps the table of a dashboard open in the user session logged.</summary>
        public static string Steps(string userKey, string cid)
        {
            // The session is read from HttpRuntime.Cache under userKey, and the design is looked
            // up in its Designers by the container id parsed as a Guid.
            var container = (DashboardContainer)((UserSession)System.Web.HttpRuntime.Cache[userKey]).Designers[new Guid(cid)];
            return string.Join(",", ((Analyzer)container.FindColumnById("col_Analyzer1").InnerComponent).Steps);
        }

        /// <summary>Gives the group entries of the groups on the table's product categories this caption.</summary>
        public static void CaptionGroupEntries(string userKey, string cid, string caption)
        {
            var container = (DashboardContainer)((UserSession)System.Web.HttpRuntime.Cache[userKey]).Designers[new Guid(cid)];
            // Only the first level of the Product.Category dimension is searched for member
            // groups.
            var level = (RenmeDor.Adapter.StdInterface.IMdxLevel)((CubeBasedComponent)container.FindColumnById("col_Analyzer1").InnerComponent).FindDimension("Product.Category").Levels[0];
            foreach (RenmeDor.Adapter.StdInterface.MemberGroupItem g in level.GroupItems)
                g.Members.ForEach(m => m.Caption = m.MemberType == RenmeDor.Adapter.StdInterface.SpecializedMemberType.Group ? caption : m.Caption);
        }

        /// <summary>
        /// Changes site-wide configuration seen by every request of the hosted application; the
        /// tests that call it end with ReportAdmin -1 and multi-company off.
        /// </summary>
        public static void SetSite(int reportAdmin, bool multiCompany)
        {
            GlobalCache.Current.SiteConfiguration.ReportAdmin = reportAdmin;
            GlobalCache.Current.SiteConfiguration.IsMultiComp = multiCompany;
        }
    }
}
