/*
 * Tests that the OEM catalog methods show a signed-in user only the items that user owns or is
 * granted, in the expected order. The per-user queries refuse other users' ids unless the caller
 * is a system administrator. SignIn and Names are reused by the other test classes. SignIn logs on
 * over SOAP, asserts success, and returns the client with the context fragment that must open each
 * call's parameters. The single test seeds folders, reports, a shortcut, data sources, grants and
 * a role membership with direct SQL, then checks list, search and lookup results by name.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM SOAP service: catalog browsing, only what the caller owns or is granted.</summary>
    public class OemCatalogTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public OemCatalogTests(SiteFixture site) => this.site = site;

        /// <summary>Signs in over SOAP with the licence set; returns the caller and its context parameter.</summary>
        internal static (SiteClient, string) SignIn(SiteFixture site, string user, string password)
        {
            // The same preparation as OemAdminTests.SignIn: an authenticated request, then
            // clearing the expired flag in the hosted application.
            site.Client("administrator", "RenmeDor!1").Get("/DynamicDefault.css.ashx");
            site.Invoke(typeof(Probe), "SetExpired", false);
            SiteClient client = site.Client();
            XElement context = Call(client, "LogonUser", Logon(user, password) + "<expiration>20</expiration>");
            Assert.Equal("true", Field(context, "Success"));
            // Returns the context fragment, not the raw id; callers prefix it to each call's
            // parameters.
            return (client, Context(Field(context, "Id")));
        }

        /// <summary>
        /// Unlike OemAdminTests.Names this keeps the service's order, so callers can assert the
        /// sorting.
        /// </summary>
        internal static string[] Names(XElement items) => items.Elements().Select(e => Field(e, "Name")).ToArray();

        [Fact]
        public void CallerSeesOwnedAndGrantedItemsSortedByName()
        {
            site.AddAccount("ann", "pw-ann");
            var (admin, adminContext) = SignIn(site, "administrator", "RenmeDor!1");
            var (ann, context) = SignIn(site, "ann", "pw-ann");
            // ann's profile id is read back so it can serve as owner and member in the seeded
            // rows.
            int annId = (int)site.Scalar("SELECT UserId FROM Profiles WHERE UserName = 'ann'");
            // Under Public: Sales (ann may read and run), Hidden, and ann's Drafts; ann may read the data-source root.
            site.Execute("INSERT INTO Folders (FolderId, FolderName, ParentFolderId, OwnerId, Inherited) VALUES (10, 'Sales', 2, 1, 'N'), (11, 'Hidden', 2, 1, 'N'), (12, 'Drafts', 2, @p0, 'Y')", annId);
            // No column list is given, so the values follow the table's own column order.
            site.Execute("INSERT INTO ObjectPolicies VALUES (10, 'Folder', @p0, 0, 3), (5, 'Folder', @p0, 0, 1)", annId);
            // Only reports 21 and 22 are mobile-accessible and mention Mobile. Report 22 sits in
            // Hidden, and report 23 is ann's own, in folder 3.
            site.Execute("INSERT INTO Reports (ReportId, ReportName, Description, FolderId, OwnerId, MobileAccessible) VALUES "
                + "(20, 'Zeta', '', 10, 1, 'N'), (21, 'alpha', 'Mobile figures', 10, 1, 'Y'), (22, 'Secret', 'Mobile', 11, 1, 'Y'), (23, 'Mine', '', 3, @p0, 'N')", annId);
            site.Execute("INSERT INTO Shortcuts (ShortcutId, ShortcutName, FolderId, ReportId, OwnerId) VALUES (30, 'To alpha', 10, 21, @p0)", annId);
            // Cube inherits folder 5's grant to ann; Other does not inherit it and is owned by
            // user 7.
            site.Execute("INSERT INTO DataSources (DataSrcId, DataSrcName, FolderId, OwnerId, Inherited) VALUES (40, 'Cube', 5, 1, 'Y'), (41, 'Other', 5, 7, 'N')");
            site.Execute("INSERT INTO RoleMembers VALUES (4, @p0, 0)", annId);
            Func<string, string, XElement> call = (method, args) => Call(ann, method, context + args);
            Func<string, string, string[]> list = (method, args) => Names(call(method, args));
            // item is left open at ascendantId, so each IsDescendFrom call appends the ancestor id
            // and the closing tag.
            string user = "<userId>" + annId + "</userId>", item = "<item><Id>20</Id><ItemType>Report</ItemType></item><ascendantId>";

            // Hidden is left out; Drafts is shown because ann owns it, and Sales through her
            // grant.
            Assert.Equal(new[] { "Drafts", "Sales" }, list("ListChildren", "<parentId>2</parentId>"));
            // Reports come before shortcuts. alpha sorts before Zeta, so the name order ignores
            // case.
            Assert.Equal(new[] { "alpha", "Zeta", "To alpha" }, list("ListChildren", "<parentId>10</parentId>"));
            Assert.Equal(new[] { "Mine" }, list("ListChildren", "<parentId>3</parentId>"));
            // Zeta is not mobile-accessible, so only alpha and the shortcut to it remain.
            Assert.Equal(new[] { "alpha", "To alpha" }, list("ListMobileChildren", "<parentId>10</parentId>"));
            // The term matches "Mobile figures" in the description regardless of case; Secret is
            // skipped because it sits in Hidden.
            Assert.Equal(new[] { "alpha" }, list("SearchReports", "<name>mobile</name>"));
            Assert.Equal("Zeta", Field(call("FindCatalogItemById", "<id>20</id>"), "Name"));
            Assert.Equal("Cube", Field(call("FindCatalogItemById", "<id>40</id>"), "Name"));
            Assert.Null(call("FindCatalogItemById", "<id>22</id>"));
            // %A acts as a case-insensitive pattern for names ending in a, matching alpha, Zeta
            // and To alpha.
            Assert.Equal(new[] { "alpha", "Zeta", "To alpha" }, list("FindCatalogItemByName", "<name>%A</name>"));
            Assert.Equal(new[] { "Sales" }, list("FindCatalogItemByName", "<name>sales</name>"));
            // Report 20 is in folder 10, which is under 2, so it descends from 2 but not from 3.
            Assert.Equal("true", call("IsDescendFrom", item + "2</ascendantId>").Value);
            Assert.Equal("false", call("IsDescendFrom", item + "3</ascendantId>").Value);
            Assert.Equal(new[] { "alpha", "Mine", "Zeta" }, list("ListAccessibleReportsForUser", user));
            Assert.Equal(new[] { "To alpha" }, list("ListAccessibleShortcutsForUser", user));
            // Asking about another user gives one element carrying the refusal message, not a
            // fault.
            Assert.Equal("Querying other users is allowed only for System Administrators.", Field(call("ListAccessibleReportsForUser", "<userId>1</userId>").Elements().Single(), "Message"));
            Assert.Equal(new[] { "alpha", "Mine", "Zeta" }, Names(Call(admin, "ListAccessibleReportsForUser", adminContext + user)));
            // With Read required, only Cube qualifies: Other neither inherits the folder 5 grant
            // nor is owned by ann.
            Assert.Equal(new[] { "Cube" }, list("ListCatalogItemsForUserByPermission", "<itemType>DataSource</itemType>" + user
                + "<permission><Read>Yes</Read></permission><includeMyReports>true</includeMyReports><includeRecycleBin>false</includeRecycleBin>"));

            // Items owned by ann of every kind: the folder Drafts, the report Mine and the
            // shortcut.
            Assert.Equal(new[] { "Drafts", "Mine", "To alpha" }, Names(Call(admin, "GetObjectsByOwnerId", adminContext + user)));
            Assert.Equal("This web method is only for System Administrators.", Field(call("GetObjectsByOwnerId", user).Elements().Single(), "Message"));
        }
    }
}
