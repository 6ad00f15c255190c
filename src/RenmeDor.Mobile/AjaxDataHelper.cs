/*
 * Builds the tree-list nodes for a mobile report browser: the user's favorites, the children of a
 * catalog folder, and report search results, plus a batch delete of favorites. QueryChildren
 * routes a node key to QueryFavorites or QueryCatalogItem. QueryCatalogItem gets its raw items
 * from InternalListChildren, which drops empty folders through HasReportOrShortcut. Each runnable
 * node gets a client script that calls viewReport with a report id and an encrypted token. All
 * methods read the GlobalCache from the HTTP cache and the session from the current HttpContext,
 * so they only work inside an active web request.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Collections;
using System.Drawing;
using System.Web.SessionState;
using System.Web;

using RenmeDor.WebUtility;
using RenmeDor.OEMServices;
using AnalyzerMobile.Web.UI;
using RenmeDor.Security.StdInterface;
using RenmeDor.DataLayer;

namespace RenmeDor.Mobile
{
    public class AjaxDataHelper
    {
        /// <summary>
        /// Read once, when the class is first used, so a later change to the setting is not seen by
        /// this type. When true, it limits the reports counted or listed in HasReportOrShortcut,
        /// QueryCatalogItem and SearchReports to mobile-accessible ones.
        /// </summary>
        static bool mobileAccessOnly = AppKeyReader.GetBool("EnableMobileAccessConfig");

        #region Query Data

        /// <summary>
        /// The literal key "favs" selects the favorites list; any other key must be an integer
        /// folder id, because QueryCatalogItem parses it with Int32.Parse and throws
        /// FormatException otherwise. A null key throws here, on the Equals call.
        /// </summary>
        internal static List<HierarchyMember> QueryChildren(string key)
        {
            if (key.Equals("favs"))
            {
                return QueryFavorites();
            }
            else
            {
                return QueryCatalogItem(key);
            }
        }

        /// <summary>
        /// The cache entry is cast without a check, so if it is missing this returns null and every
        /// caller's GetConnection call fails with a NullReferenceException.
        /// </summary>
        private static GlobalCache GOC
        {
            get
            {
                return (GlobalCache)HttpContext.Current.Cache[GlobalCache.Key];
            }
        }

        public static UserSession CurrentSession
        {
            get
            {
                return UserSession.Current;
            }
        }

        public static HttpSessionState Session
        {
            get
            {
                return HttpContext.Current.Session;
            }
        }

        /// <summary>
        /// True only on a multi-company site, for a user who is not flagged as IT in the session
        /// and is not a master company manager. For example, a plain user on a multi-company site
        /// gets true, while an IT user gets false.
        /// </summary>
        private static bool IsSkipCompanyFolder
        {
            get
            {
                if (GOC.SiteConfiguration.IsMultiComp)
                {
                    // Skip Company Folder for non IT Admin
                    if (Session["IsITUser"] == null 
                        || (bool)Session["IsITUser"] == false)
                    {
                        return !UserSession.Current.Profile.IsInRole(
                            DataLayer.Role.MasterCompanyManagerId);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Reads each favorite row by position: column 1 is the report id and column 2 is the name.
        /// Every favorite becomes a runnable leaf. The reader and the connection are closed in the
        /// finally block, whether the loop finishes or throws.
        /// </summary>
        private static List<HierarchyMember> QueryFavorites()
        {
            List<HierarchyMember> members = new List<HierarchyMember>();
            OleDbConnection connection = null;
            OleDbDataReader reader = null;
            try
            {
                connection = GOC.GetConnection();
                DataLayer.UserFavorite userFavorite = new DataLayer.UserFavorite();
                userFavorite.Connection = connection;
                reader = userFavorite.ListUserFavorites(CurrentSession.Profile.Id);
                
                while (reader.Read())
                {
                    string name = ((string)reader[2]).Trim();
                    int itemId = (int)reader[1];

                    HierarchyMember member = new HierarchyMember(itemId.ToString(), name);
                    member.IsLeaf = true;
                    member.ClickAction = MemberClickAction.Exec;
                    // Append OUT = Data Privilege
                    string secureOut = CryptoService.Encrypt("OUT");
                    // With an id of 42, the script reads viewReport(42,'token'): the id goes in
                    // unquoted and the encrypted value goes in single quotes.
                    member.ClientScript = string.Format(
                        "new reportClient().viewReport({0},'{1}');", itemId,
                        secureOut);

                    members.Add(member);
                }
                return members;
            }
            finally
            {
                Utility.CloseReaderAndConnection(reader, connection);
            }
        }
        #endregion

        #region Edit Data

        /// <summary>
        /// All keys are parsed before the database is touched, so a single non-integer key throws
        /// FormatException and no favorite is deleted. Every delete is scoped to the current user's
        /// profile id as owner.
        /// </summary>
        internal static void RemoveFavorites(List<string>keys)
        {
            List<int> favorites = new List<int>();
            foreach (string key in keys)
            {
                favorites.Add(int.Parse(key));    
            }

            OleDbConnection connection = null;
            int ownerid = CurrentSession.Profile.Id;
            connection = GOC.GetConnection();
            BatchRunner batchJob = 
                new BatchRunner(BatchJobType.Delete,connection);
            batchJob.TransactionEnabled = true;

            foreach (int id in favorites)
            {
                DataLayer.UserFavorite favorite = new DataLayer.UserFavorite();
                favorite.OwnerId = ownerid;
                favorite.ReportId = id;
                batchJob.Add(favorite);
            }
            batchJob.Execute();
        }        
        #endregion

        /// <summary>
        /// Runs four counts in one union query (reports, subfolders, shortcuts and folder
        /// shortcuts) and returns true at the first row above zero. For example, a folder with no
        /// reports but two subfolders yields the rows 0 and 2, and returns true at the second row.
        /// Subfolders count even when they are empty themselves. It opens its own pooled connection
        /// on each call.
        /// </summary>
        public static bool HasReportOrShortcut(int folderId)
        {
            OleDbConnection cnn = GOC.GetConnection();
            try
            {
                string condition = string.Empty;
                // The mobile filter is placed only after the Reports count, so the shortcut and
                // subfolder counts ignore it.
                if (mobileAccessOnly)
                {
                    condition = "AND MobileAccessible = 'Y'";
                }
                if (cnn.State != ConnectionState.Open)
                    cnn.Open();

                OleDbCommand cmd = cnn.CreateCommand();
                cmd.CommandText = string.Format(@"
                        select count(*) as total from Reports where FolderId={0} {1}
                        union all
                        select count(*) as total from Folders where ParentFolderId={0}
                        union all
                        select count(*) as total from Shortcuts where FolderId={0}
                        union all
                        select count(*) as total from FolderShortcuts where ParentFolderId={0}
                    ", folderId, condition);

                OleDbDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    if (reader.GetInt32(0) > 0)
                        return true;
                }
                return false;
            }
            finally
            {
                Utility.CloseConnection(cnn);
            }
        }
        /// <summary>
        /// Returns folders first, then reports, shortcuts and folder shortcuts, all under the same
        /// parent. Any exception is caught and returned as a one-item array built from the
        /// exception, so the caller renders it as a node instead of failing.
        /// </summary>
        private static CatalogItem[] InternalListChildren(int parentId,
            bool mobileOnly)
        {
            OleDbConnection cnn = null;
            try
            {
                cnn = GOC.GetConnection();

                // Navigate to Folder when MET-Admin/Supervisor logging in
                if (parentId == Folder.PublicRootId && IsSkipCompanyFolder)
                {
                    parentId = Folder.GetCompanyFolderId(
                        CurrentSession.Profile.CompanyId, cnn);
                    if (parentId == -1)
                    {
                        throw new Exception("Cannot find Company Folder!");
                    }
                }

                ArrayList subItems = MetaHelper.ListFolders(cnn, parentId);
                // Walks backwards so that RemoveAt does not shift items that have not been checked
                // yet. Each folder costs one HasReportOrShortcut query.
                for(int i = subItems.Count-1; i >= 0; i--)
                {
                     if (!HasReportOrShortcut(((CatalogItem)subItems[i]).Id))
                     {
                         subItems.RemoveAt(i);
                     }            
                }

                subItems.AddRange(MetaHelper.ListReports(cnn, parentId,
                    false, false, mobileOnly));
                subItems.AddRange(MetaHelper.ListShortcuts(cnn, parentId,
                    false, false, mobileOnly));
                subItems.AddRange(MetaHelper.ListFolderShortcuts(cnn, parentId));

                return (CatalogItem[])subItems.ToArray(typeof(CatalogItem));
            }
            catch (Exception ex)
            {
                return new CatalogItem[1] { new CatalogItem(ex) };
            }
            finally
            {
                Utility.CloseConnection(cnn);
            }
        }

        /// <summary>
        /// Folders and folder shortcuts expand, while reports and shortcuts run. A shortcut's
        /// script uses the report id it points to, not its own id. A folder shortcut's key is
        /// replaced with its target folder id, so expanding it queries the target folder's
        /// children. Int32.Parse throws on a non-numeric key before any query runs.
        /// </summary>
        private static List<HierarchyMember> QueryCatalogItem(string key)
        {
            List<HierarchyMember> members = new List<HierarchyMember>();
            int parentId = Int32.Parse(key);

            CatalogItem[] items = InternalListChildren(parentId, mobileAccessOnly);

            foreach (CatalogItem item in items)
            {
                string name = item.Name.Trim();
                HierarchyMember member = new HierarchyMember(
                    item.Id.ToString(), name);

                member.IsLeaf = (item.ItemType == CatalogItemType.Report ||
                    item.ItemType == CatalogItemType.Shortcut);

                if (item.ItemType == CatalogItemType.Folder)
                {
                    // The background colors tell the two expandable kinds apart: gray for real
                    // folders and blue-gray for folder shortcuts.
                    member.BackgroundColor = Color.FromArgb(218, 218, 218);
                    member.ClickAction = MemberClickAction.Expand;
                }
                else if (item.ItemType == CatalogItemType.Report)
                {
                    // Append OUT = Data Privilege
                    string secureOut = CryptoService.Encrypt("OUT");
                    member.ClickAction = MemberClickAction.Exec;
                    member.ClientScript = string.Format(
                        "new reportClient().viewReport({0},'{1}');", item.Id,
                        secureOut);
                }
                else if (item.ItemType == CatalogItemType.Shortcut)
                {
                    member.ClickAction = MemberClickAction.Exec;
                    // Append OUT = Data Privilege
                    string secureOut = CryptoService.Encrypt("OUT");                        
                    member.ClientScript = string.Format(
                        "new reportClient().viewReport({0},'{1}');",
                        ((OEMServices.Shortcut)item).ReportId,
                        secureOut);
                }
                else if (item.ItemType == CatalogItemType.FolderShortcut)
                {
                    member.BackgroundColor = Color.FromArgb(180, 200, 220);
                    member.ClickAction = MemberClickAction.Expand;
                    member.Key = ((OEMServices.FolderShortcut)item).FolderId.ToString();
                }

                members.Add(member);
            }

            return members;
        }

        /// <summary>
        /// Single quotes, double quotes and percent signs are removed, and the result is wrapped in
        /// percent signs to make a pattern: sal'es% becomes %sales%. A null criteria throws here.
        /// Only items of type Report are kept, and each becomes a runnable node.
        /// </summary>
        internal static List<HierarchyMember> SearchReports(string criteria)
        {
            List<HierarchyMember> members = new List<HierarchyMember>();
            criteria = criteria.Replace("'", "").Replace("\"", "");
            OleDbConnection connection = null;
            try
            {
                connection = GOC.GetConnection();
                string pattern = "%" + criteria.Replace("%", "") + "%";

                ArrayList subItems = MetaHelper.ListReports(connection, pattern, true, true, mobileAccessOnly);
                CatalogItem[] items = (CatalogItem[])subItems.ToArray(typeof(CatalogItem));

                foreach (CatalogItem item in items)
                {
                    if (item.ItemType == CatalogItemType.Report)
                    {
                        string name = item.Name.Trim();
                        HierarchyMember member = new HierarchyMember(
                            item.Id.ToString(), name);
                        member.ClickAction = MemberClickAction.Exec;

                        // Append OUT = Data Privilege
                        string secureOut = CryptoService.Encrypt("OUT");
                        member.ClientScript = string.Format(
                            "new reportClient().viewReport({0},'{1}');",
                            item.Id, secureOut);
                        members.Add(member);
                    }
                }

                return members;
            }
            finally
            {
                Utility.CloseConnection(connection);
            }
        }
    }
}
