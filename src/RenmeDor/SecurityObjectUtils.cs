/*
 * Holds static helpers for repository objects. CopyFolder copies a folder tree under a new parent
 * for a new owner, copying each child only when the owner owns it or has the needed permission.
 * SaveReportCDSInfos fills in missing component data source records for reports and then
 * bookmarks, up to a count. ModifyComponentDataSource repoints the data sources of every component
 * in a dashboard container.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using RenmeDor.Security.StdInterface;
using RenmeDor.Common;
using RenmeDor.DataLayer;
using System.Data.OleDb;
using RenmeDor.Dashboard.StdInterface;
using AnalyzerExportInterface;
using System.Security.Principal;

namespace RenmeDor {
    public class SecurityObjectUtils {
        public SecurityObjectUtils() {
        }

        //If newParentId is -1, new folder is copied to root folder.
        //If isClonePermission is false, new folder has default permission which its type is none, its state is own to new owner.
        public static void CopyFolder(Folder folder, int newParentId, UserProfile newOwner,
                    bool isClonePermission, DeserializationBinder binder, bool checkDuplicate,
                    RenmeDor.GlobalCache goc, bool isPowerUser) {

            // Children are read while the folder still has its source id; the object is reused as
            // the copy afterwards, so the caller's folder instance ends up holding the new id,
            // parent and owner.
            folder.Load();

            ArrayList folders = folder.GetChildren("folder");
            ArrayList reports = folder.GetChildren("report");
            ArrayList dataSources = folder.GetChildren("datasource");
            ArrayList shortcuts = folder.GetChildren("shortcut");
            ArrayList folderShortcuts = folder.GetChildren("foldershortcut");

            // allocate new id for the folder
            int newFolderId;
            Guid g = Guid.NewGuid();
            // The new id is the hash of the new GUID's text, not a database sequence.
            newFolderId = g.ToString().GetHashCode();

            // Runs before Id is overwritten, while the folder still carries its source id and the
            // new id is passed in.
            if (isClonePermission) folder.ClonePermissions(newFolderId);

            folder.Id = newFolderId;
            folder.ParentId = newParentId;            
            folder.OwnerId = newOwner.Id;
            if (checkDuplicate) folder.PreventDuplicateName();
            // update the companyid of new folder
            Folder parent = new Folder();
            parent.Connection = folder.Connection;
            parent.Id = newParentId;
            parent.Load();
            folder.CompanyId = parent.CompanyId;

            // The new folder row is written before its children, so they can point to newFolderId.
            folder.Insert();

            //Copy sub-folders
            bool canCopy;
            Permission p;
            foreach (Folder aFolder in folders) {
                // An owned item is copied without a permission check; otherwise the rule differs
                // by type, as noted per loop.
                canCopy = (aFolder.OwnerId == newOwner.Id);
                
                if (!canCopy) {
                    p = goc.GetUserPermissions(newOwner, aFolder.Id, typeof(Folder), folder.Connection);
                    canCopy = (p.Read == PermissionState.Yes);//All folders need Read instead of other permission
                }
                //Folders is owned by anyone, so recursive call
                if (canCopy) {
                    aFolder.Connection = folder.Connection;
                    // Duplicate-name checks run only on the top folder; sub-folders go into a
                    // folder just created.
                    CopyFolder(aFolder, newFolderId, newOwner, isClonePermission, binder, false, goc, isPowerUser);
                }
            }

            //Copy reports
            foreach (Report r in reports) {
                canCopy = (r.OwnerId == newOwner.Id);
                if (!canCopy) {
                    p = goc.GetUserPermissions(newOwner, r.Id, typeof(Report), folder.Connection);                    
                    // PowerUser should be allow to copy the Public report
                    canCopy = ((p.Execute == PermissionState.Yes && isPowerUser == true) || p.Write == PermissionState.Yes);//Reports need Execute|Write
                }
                if (canCopy) {
                    r.Binder = binder;
                    r.Connection = folder.Connection;
                    r.CopyTo(newFolderId, newOwner.Id, isClonePermission);
                }
            }

            //Copy datasources
            foreach (DataSource ds in dataSources) {
                canCopy = (ds.OwnerId == newOwner.Id);
                if (!canCopy) {
                    p = goc.GetUserPermissions(newOwner, ds.Id, typeof(DataSource), folder.Connection);
                    canCopy = (p.Write == PermissionState.Yes);//DataSources need Write
                }
                if (canCopy) {
                    ds.Connection = folder.Connection;
                    ds.CopyTo(newFolderId, newOwner.Id, isClonePermission);
                }
            }

            //Copy shortcuts
            foreach (Shortcut c in shortcuts) {
                canCopy = (c.OwnerId == newOwner.Id);
                if (!canCopy) {
                    p = goc.GetUserPermissions(newOwner, c.Id, typeof(Shortcut), folder.Connection);
                    canCopy = (p.Execute == PermissionState.Yes);//Shortcuts need Execute
                }
                if (canCopy) {
                    c.Connection = folder.Connection;
                    c.CopyTo(newFolderId, newOwner.Id, isClonePermission);
                }
            }

            //Copy folder shortcuts
            foreach (FolderShortcut fc in folderShortcuts) {
                canCopy = (fc.OwnerId == newOwner.Id);
                if (!canCopy) {
                    p = goc.GetUserPermissions(newOwner, fc.Id, typeof(FolderShortcut), folder.Connection);
                    canCopy = (p.Execute == PermissionState.Yes);//Shortcuts need Execute
                }
                if (canCopy) {
                    fc.Connection = folder.Connection;
                    fc.CopyTo(newFolderId, newOwner.Id, isClonePermission);
                }
            }
        }

        /// <summary>
        /// Processes every pending report and bookmark, since int.MaxValue is the limit.
        /// </summary>
        public static void SaveReportCDSInfos(OleDbConnection cn) {
            int dummy1;
            int dummy2;
            SaveReportCDSInfos(cn, int.MaxValue, out dummy1, out dummy2);
        }

        /// <summary>
        /// Handles at most count items, reports first and bookmarks after, and reports done and
        /// remain. With 3 reports, 2 bookmarks and count 4, all 3 reports and 1 bookmark are done
        /// and remain is 1. A count of 0 or less processes nothing.
        /// </summary>
        public static void SaveReportCDSInfos(OleDbConnection cn, int count, out int done, out int remain) {
            done = 0;
            List<int> notSavedIdList = ReportCDSInfo.FindReportsNotSavedCDS(cn);
            List<int[]> notSavedBookmarkIdList = ReportCDSInfo.FindBookmarksNotSavedCDS(cn);

            if (done < count)
                foreach (int x in notSavedIdList) {
                    Report r = new Report();
                    r.Id = x;
                    r.Connection = cn;
                    r.Binder = new DeserializationBinder();

                    // A report that fails to load or throws still gets an empty record, so it
                    // stops appearing in the not-saved list.
                    try
                    {
                        if (r.Load())
                            r.SaveCompDataSrcs();
                        else
                            r.SaveEmptyCompDataSrc();
                    }
                    catch
                    {
                        r.SaveEmptyCompDataSrc();
                    }

                    // Pre-increment counts this report before the limit is checked.
                    if (++done >= count)
                        break;
                }

            if (done < count)
                foreach (int[] x in notSavedBookmarkIdList) {
                    Bookmark b = new Bookmark();
                    // Each entry holds the report id at 0 and the bookmark id at 1.
                    b.ReportId = x[0];
                    b.BookmarkId = x[1];
                    b.Connection = cn;
                    b.Binder = new DeserializationBinder();

                    try
                    {
                        if (b.Load())
                            b.SaveCompDataSrcs();
                        else
                            b.SaveEmptyCompDataSrc();
                    }
                    catch
                    {
                        b.SaveEmptyCompDataSrc();
                    }

                    if (++done >= count)
                        break;
                }

            // Counts the pending items of both lists minus the ones handled in this call.
            remain = notSavedIdList.Count + notSavedBookmarkIdList.Count - done;
        }

        #region Component Data Source
        public static void ModifyComponentDataSource(DashboardContainer container,
            int oldDataSrcId, int newDataSrcId,
            string oldDatabase, string newDatabase,
            string oldCube, string newCube) {
            // Wraps the separate values into old and new ComponentDataSource objects.
            ModifyComponentDataSource(container, new ComponentDataSource(oldDataSrcId, oldDatabase, oldCube),
                new ComponentDataSource(newDataSrcId, newDatabase, newCube));
        }

        public static void ModifyComponentDataSource(DashboardContainer container,
          ComponentDataSource oldCds, ComponentDataSource newCds) {
            int oldDataSrcId = oldCds.DataSourceId;
            string oldDatabase = oldCds.CatalogName;
            string oldCube = oldCds.DataObjectName;

            foreach (DashboardComponent comp in container.ComponentsInContainer) {
                // && binds tighter than ||, so sources are swapped directly when the old one is
                // empty or has id, database and cube all set; otherwise each component source is
                // matched one by one.
                if (oldCds.IsEmpty || oldDataSrcId != -1 && oldDatabase != "" && oldCube != "")
                    comp.SetSources(oldCds, newCds);
                else {
                    ArrayList compCdss = comp.GetSources();
                    if (compCdss == null || compCdss.Count == 0)
                        continue;

                    ArrayList toModify = new ArrayList();

                    // With an old source of id 7, database "" and cube "Sales", every source of id
                    // 7 with cube Sales matches, whatever its database.
                    foreach (ComponentDataSource compCds in compCdss) {
                        // An empty database or cube matches any database or cube.
                        if (oldDataSrcId == compCds.DataSourceId)
                            if (oldDatabase == "" || oldDatabase == compCds.CatalogName)
                                if (oldCube == "" || oldCube == compCds.DataObjectName)
                                    toModify.Add(new ComponentDataSource(compCds.DataSourceId, compCds.CatalogName, compCds.DataObjectName));
                    }

                    // Matches are gathered into their own list and applied after the scan over
                    // compCdss ends.
                    foreach (ComponentDataSource cds in toModify)
                        comp.SetSources(cds, newCds);
                }

                try {
                    // Only components whose runtime type is named Scorecard are resynced; any
                    // exception from the call is ignored so the other components still get
                    // updated.
                    if (comp.GetType().Name.Equals("Scorecard")) {
                        comp.Invoke("SyncAllElement", null);
                    }
                } catch {
                }
            }
        }
        #endregion
    }
}
