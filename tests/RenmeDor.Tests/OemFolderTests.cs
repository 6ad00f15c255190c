/*
 * Tests the OEM folder methods: creating, moving, emptying and deleting folders, and creating,
 * updating, copying and deleting shortcuts, folder shortcuts and reports. It also checks the
 * messages returned when a call is refused. SignIn wraps OemCatalogTests.SignIn into a caller that
 * prefixes the session context. Item builds the record for any item kind from its tag, and Ok
 * asserts success and returns the new Id as an int. Rows are seeded with direct SQL and checked
 * through Count.
 */
using System;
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

        /// <summary>
        /// ItemType is the tag with its first letter upper-cased, e.g. folderShortcut gives
        /// FolderShortcut. more is placed after ParentId for kind-specific fields.
        /// </summary>
        static string Item(string tag, object id, string name, object parentId, string more = "") =>
            $"<{tag}><Id>{id}</Id><Name>{name}</Name><ItemType>{char.ToUpper(tag[0]) + tag.Substring(1)}</ItemType><ParentId>{parentId}</ParentId>{more}</{tag}>";

        /// <summary>
        /// Id is parsed only after success is asserted, so a refused call fails here, not in
        /// int.Parse.
        /// </summary>
        static int Ok(XElement result)
        {
            Assert.Equal("true", Field(result, "Success"));
            return int.Parse(Field(result, "Id"));
        }

        static void Refused(XElement result, string message) => Assert.Equal(message, Field(result, "Message"));

        /// <summary>
        /// Parameter names follow the kind, e.g. shortcutId, then the destination folder and the
        /// new owner.
        /// </summary>
        static string Copy(string kind, int id, int dest, int owner) =>
            $"<{kind}Id>{id}</{kind}Id><destFolderId>{dest}</destFolderId><newOwnerId>{owner}</newOwnerId>";

        long Count(string sql, params object[] args) => (long)site.Scalar("SELECT COUNT(*) FROM " + sql, args);

        Func<string, string, XElement> SignIn(string user, string password)
        {
            var (client, context) = OemCatalogTests.SignIn(site, user, password);
            return (method, args) => Call(client, method, context + args);
        }

        [Fact]
        public void FoldersAreCreatedMovedEmptiedAndDeletedByTheirOwner()
        {
            site.AddAccount("bob", "pw-bob");
            var call = SignIn("administrator", "RenmeDor!1");
            int plans = Ok(call("CreateFolder", Item("folder", 0, "Plans", 2)));
            // Folder names under the same parent clash regardless of case.
            Refused(call("CreateFolder", Item("folder", 0, "plans", 2)), "Folder already exists under the same parent.");
            int q1 = Ok(call("CreateFolder", Item("folder", 0, "Q1", plans)));
            int q1b = Ok(call("CreateFolder", Item("folder", 0, "Quarter 1", plans)));
            // Moving Plans under its own child Q1 is refused.
            Refused(call("UpdateFolder", Item("folder", plans, "Plans", q1)), "A folder can not be moved into itself or its subfolders.");
            // Renaming and moving at once; the new name does not clash with Quarter 1 under Plans,
            // since Q1 moves to folder 2.
            Ok(call("UpdateFolder", Item("folder", q1, "Quarter 1", 2)));
            Assert.Equal(1, Count("Folders WHERE FolderId = @p0 AND FolderName = 'Quarter 1' AND ParentFolderId = 2", q1));
            Refused(call("DeleteFolder", "<folderId>2</folderId>"), "System folder can not be deleted.");

            var bob = SignIn("bob", "pw-bob");
            // bob is not the owner of Plans, so the delete is refused.
            Refused(bob("DeleteFolder", "<folderId>" + plans + "</folderId>"), "Only the owner of this object can delete it.");
            string bobId = site.Scalar("SELECT UserId FROM Profiles WHERE UserName = 'bob'").ToString();
            // Even naming himself in CreatedBy, bob has no Write permission on Plans.
            Refused(bob("UpdateFolder", Item("folder", plans, "Bob's", 2, "<CreatedBy>" + bobId + "</CreatedBy>")),
                "Current User has no Write permission on this object.");

            // Folders 70 and 71 nest under Plans, and report 74 sits in 71. Folder 72 and its
            // report 75 sit under q1, which now lives in folder 2.
            site.Execute("INSERT INTO Folders (FolderId, FolderName, ParentFolderId, OwnerId) VALUES (70, 'Old', @p0, 1), (71, 'Older', 70, 1), (72, 'Deep', @p1, 1)", plans, q1);
            site.Execute("INSERT INTO Reports (ReportId, ReportName, FolderId, OwnerId) VALUES (73, 'R1', @p0, 1), (74, 'R2', 71, 1), (75, 'R3', 72, 1)", plans);
            site.Execute("INSERT INTO Shortcuts (ShortcutId, ShortcutName, FolderId, ReportId, OwnerId) VALUES (76, 'S1', @p0, 73, 1)", plans);
            // Empties Plans, including the nested 70 and 71 and q1b, but keeps Plans itself for
            // the DeleteFolder below.
            Ok(call("EmptyFolder", "<folderId>" + plans + "</folderId>"));
            Assert.Equal(0, Count("Folders WHERE FolderId IN (70, 71, @p0) OR ParentFolderId = @p1", q1b, plans));
            // Deleting q1 with the cascade also removes folder 72 and its report 75.
            Ok(call("DeleteFolderCascade", "<folderId>" + q1 + "</folderId>"));
            Ok(call("DeleteFolder", "<folderId>" + plans + "</folderId>"));
            // The sum is 0 only if every folder, report and shortcut seeded above is gone.
            Assert.Equal(0, Count("Folders WHERE FolderId IN (@p0, @p1, 72)", plans, q1) + Count("Reports WHERE ReportId IN (73, 74, 75)") + Count("Shortcuts WHERE ShortcutId = 76"));
        }

        [Fact]
        public void ShortcutsAndReportsAreCreatedUpdatedCopiedAndDeleted()
        {
            var call = SignIn("administrator", "RenmeDor!1");
            string r50 = "<ReportId>50</ReportId>";
            site.Execute("INSERT INTO Folders (FolderId, FolderName, ParentFolderId, OwnerId) VALUES (60, 'Archive', 2, 1)");
            // Report 50 gets a definition, which the final check compares on the copy.
            site.Execute("INSERT INTO Reports (ReportId, ReportName, FolderId, OwnerId, Definition) VALUES (50, 'Budget', 2, 1, '\\x0102')");

            int link = Ok(call("CreateShortcut", Item("shortcut", 0, "Link", 2, r50)));
            Refused(call("CreateShortcut", Item("shortcut", 0, "Link", 2, r50)), "Shortcut already exists under the same parent.");
            Refused(call("CreateShortcut", Item("shortcut", 0, "Lost", 999, r50)), "Specified parent folder does not exist.");
            // Moves the shortcut into Archive and renames it Budget.
            Ok(call("UpdateShortcut", Item("shortcut", link, "Budget", 60, r50)));
            // A shortcut named Budget already sits in folder 60, so the copy is named "Budget
            // (2)".
            Assert.Equal("Budget (2)", Field(call("CopyShortcut", Copy("shortcut", link, 60, -1)), "Name"));
            Ok(call("DeleteShortcut", $"<shortcutId>{link}</shortcutId>"));
            // The sum is 1 only if the copy exists with owner 1, even though -1 was sent, and the
            // original is gone.
            Assert.Equal(1, Count("Shortcuts WHERE FolderId = 60 AND ReportId = 50 AND OwnerId = 1 AND ShortcutName = 'Budget (2)'") + Count("Shortcuts WHERE ShortcutId = @p0", link));

            int fs = Ok(call("CreateFolderShortcut", Item("folderShortcut", 0, "To archive", 2, "<FolderId>60</FolderId>")));
            Ok(call("UpdateFolderShortcut", Item("folderShortcut", fs, "Archive", 2, "<FolderId>60</FolderId>")));
            // Copied into folder 60 under its own name Archive, the same name as in the final
            // count.
            Assert.Equal("Archive", Field(call("CopyFolderShortcut", Copy("folderShortcut", fs, 60, 1)), "Name"));
            Ok(call("DeleteFolderShortcut", $"<folderShortcutId>{fs}</folderShortcutId>"));
            // The sum is 1 only if the copy is in 60 and nothing is left under folder 2.
            Assert.Equal(1, Count("FolderShortcuts WHERE FolderShortcutName = 'Archive' AND ParentFolderId = 60 AND FolderId = 60") + Count("FolderShortcuts WHERE ParentFolderId = 2"));

            // Folder 4 is refused as a parent for a report.
            Refused(call("UpdateReport", Item("report", 50, "Budget", 4)), "Not a valid parent for this report.");
            Ok(call("UpdateReport", Item("report", 50, "Budget 2025", 60)));
            // The copy back into folder 2 keeps the name "Budget 2025" unchanged.
            Assert.Equal("Budget 2025", Field(call("CopyReport", Copy("report", 50, 2, -1)), "Name"));
            Ok(call("DeleteReport", "<reportId>50</reportId>"));
            // The sum is 1 only if the copy keeps owner 1 and the definition while report 50 is
            // gone.
            Assert.Equal(1, Count("Reports WHERE ReportName = 'Budget 2025' AND FolderId = 2 AND OwnerId = 1 AND Definition = '\\x0102'") + Count("Reports WHERE ReportId = 50"));
        }
    }
}
