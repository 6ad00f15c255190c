using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM SOAP service: folders, shortcuts, folder shortcuts and report entries.</summary>
    public class OemFolderTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public OemFolderTests(SiteFixture site) => this.site = site;

        static string Item(string tag, int id, string name, string type, int parentId, string more = "") =>
            "<" + tag + "><Id>" + id + "</Id><Name>" + name + "</Name><ItemType>" + type + "</ItemType><ParentId>" + parentId
            + "</ParentId>" + more + "</" + tag + ">";

        static void Refused(XElement result, string message)
        {
            Assert.Equal("false", Field(result, "Success"));
            Assert.Equal(message, Field(result, "Message"));
        }

        int Count(string table, string where, params object[] args) => (int)(long)site.Scalar("SELECT COUNT(*) FROM " + table + " WHERE " + where, args);

        [Fact]
        public void FoldersAreCreatedMovedEmptiedAndDeletedByTheirOwner()
        {
            site.AddAccount("bob", "pw-bob");
            var (c, context) = OemCatalogTests.SignIn(site, "administrator", "RenmeDor!1");
            XElement plans = Call(c, "CreateFolder", context + Item("folder", 0, "Plans", "Folder", 2));
            Assert.Equal("true", Field(plans, "Success"));
            int plansId = int.Parse(Field(plans, "Id"));
            Refused(Call(c, "CreateFolder", context + Item("folder", 0, "plans", "Folder", 2)), "Folder already exists under the same parent.");
            Refused(Call(c, "CreateFolder", context + Item("folder", 0, "Top", "Folder", 1)), "Not a valid parent for this new folder.");
            int q1 = int.Parse(Field(Call(c, "CreateFolder", context + Item("folder", 0, "Q1", "Folder", plansId)), "Id"));

            Refused(Call(c, "UpdateFolder", context + Item("folder", plansId, "Plans", "Folder", q1)), "A folder can not be moved into itself or its subfolders.");
            Assert.Equal("true", Field(Call(c, "UpdateFolder", context + Item("folder", q1, "Quarter 1", "Folder", 2)), "Success"));
            Assert.Equal(1, Count("Folders", "FolderId = @p0 AND FolderName = 'Quarter 1' AND ParentFolderId = 2", q1));
            int q1b = int.Parse(Field(Call(c, "CreateFolder", context + Item("folder", 0, "Quarter 1", "Folder", plansId)), "Id"));
            Refused(Call(c, "UpdateFolder", context + Item("folder", q1b, "Quarter 1", "Folder", 0)), "Folder already exists under the same parent.");

            var (bob, bobContext) = OemCatalogTests.SignIn(site, "bob", "pw-bob");
            int bobId = (int)site.Scalar("SELECT UserId FROM Profiles WHERE UserName = 'bob'");
            Refused(Call(bob, "DeleteFolder", bobContext + "<folderId>" + plansId + "</folderId>"), "Only the owner of this object can delete it.");
            Refused(Call(bob, "UpdateFolder", bobContext + Item("folder", plansId, "Mine now", "Folder", 2, "<CreatedBy>" + bobId + "</CreatedBy>")),
                "Current User has no Write permission on this object.");
            Refused(Call(c, "DeleteFolder", context + "<folderId>2</folderId>"), "System folder can not be deleted.");

            site.Execute("INSERT INTO Folders (FolderId, FolderName, ParentFolderId, OwnerId) VALUES (70, 'Old', @p0, 1), (71, 'Older', 70, 1), (72, 'Deep', @p1, 1)", plansId, q1);
            site.Execute("INSERT INTO Reports (ReportId, ReportName, FolderId, OwnerId) VALUES (73, 'R1', @p0, 1), (74, 'R2', 71, 1), (75, 'R3', 72, 1)", plansId, q1);
            site.Execute("INSERT INTO Shortcuts (ShortcutId, ShortcutName, FolderId, ReportId, OwnerId) VALUES (76, 'S1', @p0, 73, 1)", plansId);
            Assert.Equal("true", Field(Call(c, "EmptyFolder", context + "<folderId>" + plansId + "</folderId>"), "Success"));
            Assert.Equal(0, Count("Folders", "FolderId IN (70, 71, @p1) OR ParentFolderId = @p0", plansId, q1b));
            Assert.Equal(0, Count("Reports", "ReportId IN (73, 74)") + Count("Shortcuts", "ShortcutId = 76"));

            Assert.Equal("true", Field(Call(c, "DeleteFolderCascade", context + "<folderId>" + q1 + "</folderId>"), "Success"));
            Assert.Equal("true", Field(Call(c, "DeleteFolder", context + "<folderId>" + plansId + "</folderId>"), "Success"));
            Assert.Equal(0, Count("Folders", "FolderId IN (@p0, @p1, 72)", plansId, q1) + Count("Reports", "ReportId = 75"));
        }

        [Fact]
        public void ShortcutsAndReportsAreCreatedUpdatedCopiedAndDeleted()
        {
            var (c, context) = OemCatalogTests.SignIn(site, "administrator", "RenmeDor!1");
            site.Execute("INSERT INTO Folders (FolderId, FolderName, ParentFolderId, OwnerId) VALUES (60, 'Archive', 2, 1)");
            site.Execute("INSERT INTO Reports (ReportId, ReportName, FolderId, OwnerId, Definition) VALUES (50, 'Budget', 2, 1, '\\x0102')");

            XElement link = Call(c, "CreateShortcut", context + Item("shortcut", 0, "Budget link", "Shortcut", 2, "<ReportId>50</ReportId>"));
            Assert.Equal("true", Field(link, "Success"));
            string linkId = Field(link, "Id");
            Refused(Call(c, "CreateShortcut", context + Item("shortcut", 0, "Budget link", "Shortcut", 2, "<ReportId>50</ReportId>")), "Shortcut already exists under the same parent.");
            Refused(Call(c, "CreateShortcut", context + Item("shortcut", 0, "Lost", "Shortcut", 999, "<ReportId>50</ReportId>")), "Specified parent folder does not exist.");
            Assert.Equal("true", Field(Call(c, "UpdateShortcut", context + Item("shortcut", int.Parse(linkId), "Budget now", "Shortcut", 60, "<ReportId>50</ReportId>")), "Success"));
            Assert.Equal("Budget now (2)", Field(Call(c, "CopyShortcut", context + "<shortcutId>" + linkId + "</shortcutId><destFolderId>60</destFolderId><newOwnerId>-1</newOwnerId>"), "Name"));
            Assert.Equal(2, Count("Shortcuts", "FolderId = 60 AND ReportId = 50 AND OwnerId = 1 AND ShortcutName LIKE 'Budget now%'"));
            Assert.Equal("true", Field(Call(c, "DeleteShortcut", context + "<shortcutId>" + linkId + "</shortcutId>"), "Success"));
            Assert.Equal(1, Count("Shortcuts", "FolderId = 60"));

            XElement toArchive = Call(c, "CreateFolderShortcut", context + Item("folderShortcut", 0, "To archive", "FolderShortcut", 2, "<FolderId>60</FolderId>"));
            string toArchiveId = Field(toArchive, "Id");
            Assert.Equal("true", Field(Call(c, "UpdateFolderShortcut", context + Item("folderShortcut", int.Parse(toArchiveId), "Archive link", "FolderShortcut", 2, "<FolderId>60</FolderId>")), "Success"));
            XElement copy = Call(c, "CopyFolderShortcut", context + "<folderShortcutId>" + toArchiveId + "</folderShortcutId><destFolderId>60</destFolderId><newOwnerId>1</newOwnerId>");
            Assert.Equal("Archive link", Field(copy, "Name"));
            Assert.Equal("true", Field(Call(c, "DeleteFolderShortcut", context + "<folderShortcutId>" + toArchiveId + "</folderShortcutId>"), "Success"));
            Assert.Equal(1, Count("FolderShortcuts", "FolderShortcutName = 'Archive link' AND ParentFolderId = 60 AND FolderId = 60"));
            Assert.Equal(0, Count("FolderShortcuts", "ParentFolderId = 2"));

            Refused(Call(c, "UpdateReport", context + Item("report", 50, "Budget", "Report", 4)), "Not a valid parent for this report.");
            Assert.Equal("true", Field(Call(c, "UpdateReport", context + Item("report", 50, "Budget 2025", "Report", 60)), "Success"));
            XElement copied = Call(c, "CopyReport", context + "<reportId>50</reportId><destFolderId>2</destFolderId><newOwnerId>-1</newOwnerId>");
            Assert.Equal("Budget 2025", Field(copied, "Name"));
            Assert.Equal("true", Field(Call(c, "DeleteReport", context + "<reportId>50</reportId>"), "Success"));
            Assert.Equal(1, Count("Reports", "ReportName = 'Budget 2025' AND FolderId = 2 AND OwnerId = 1 AND Definition = '\\x0102'"));
            Assert.Equal(0, Count("Reports", "ReportId = 50"));
        }
    }
}
