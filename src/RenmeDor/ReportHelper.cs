using System;
using System.Data.OleDb;
using System.Linq;
using System.Web;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.DataLayer;
using RenmeDor.OEMServices;

namespace RenmeDor
{
    /// <summary>
    /// Catalog checks and report creation for the OEM services.
    /// </summary>
    public static class ReportHelper
    {
        /// <summary>
        /// The folder an OEM caller means: 0 (no folder given) is the public root.
        /// </summary>
        public static int MapFolderId(int folderId)
        {
            return folderId == 0 ? Folder.PublicRootId : folderId;
        }

        public static bool FolderExists(OleDbConnection cn, int folderId)
        {
            Folder folder = new Folder();
            folder.Connection = cn;
            folder.Id = folderId;
            return folder.Load();
        }

        /// <summary>
        /// True when an object of that data-layer type with the name key and the owner ownerId exists.
        /// </summary>
        public static bool ObjectExists(OleDbConnection cn, Type objectType, object key, int ownerId)
        {
            DataObject obj = (DataObject)Activator.CreateInstance(objectType);
            obj.Connection = cn;
            return obj.FindAll(new[] { "Name", "OwnerId" }, key, ownerId).Count > 0;
        }

        /// <summary>
        /// True when the folder parentId holds an object of that data-layer type with the name key
        /// and the owner ownerId.
        /// </summary>
        public static bool ObjectExists(OleDbConnection cn, Type objectType, object key, int parentId, int ownerId)
        {
            DataObject obj = (DataObject)Activator.CreateInstance(objectType);
            obj.Connection = cn;
            return obj.FindAll(new[] { "Name", "ParentId", "OwnerId" }, key, parentId, ownerId).Count > 0;
        }

        /// <summary>
        /// A report item must be of the report type and may not go into the root, the data-source
        /// root or the recycle bin.
        /// </summary>
        public static void ValidateReport(CatalogItem report)
        {
            if (report.ItemType != CatalogItemType.Report)
            {
                throw new Exception("Not a valid type of CatalogItem.");
            }
            if (report.ParentId == Folder.RootId || report.ParentId == Folder.PublicDataSrcRootId || report.ParentId == Folder.RecycleBinId)
            {
                throw new Exception("Not a valid parent for this report.");
            }
        }

        /// <summary>
        /// A new report with one cube component, opened as a temp instance (and saved when asked).
        /// </summary>
        public static ReportInstance InternalCreateReport(CatalogItem report, bool save, bool allowDuplicated)
        {
            GlobalCache goc = GlobalCache.Current;
            UserSession session = UserSession.Current;
            OleDbConnection cn = null;
            try
            {
                ValidateReport(report);
                cn = goc.GetConnection();
                int parentId = MapFolderId(report.ParentId);
                if (!FolderExists(cn, parentId))
                {
                    throw new Exception("Specified folder does not exist.");
                }
                int ownerId = report.CreatedBy == 0 || report.CreatedBy == -1 ? session.Profile.Id : report.CreatedBy;
                if (!allowDuplicated && ObjectExists(cn, typeof(Report), report.Name, parentId, ownerId))
                {
                    throw new Exception("Duplicated object already exists in the specified folder.");
                }

                Report r = new Report();
                r.Connection = cn;
                r.Id = Guid.NewGuid().ToString().GetHashCode();
                r.Name = report.Name;
                r.Description = report.Description ?? string.Empty;
                r.ParentId = parentId;
                r.OwnerId = ownerId;
                r.ModifiedId = session.Profile.Id;
                r.Inherited = goc.SiteConfiguration.DefaultInherited;
                r.NewCreated = true;
                r.Binder = new DeserializationBinder();
                DashboardContainer container = new DashboardContainer();
                container.Report = r;
                container.GetDefaultComponent("Analyzer", report.Name, report.Name);
                r.Container = container;
                container.Initialize();
                if (save)
                {
                    r.Save();
                }

                TempInstance ti = new TempInstance(r);
                ti.OriginalSessionId = HttpContext.Current.Session.SessionID;
                goc.TempInstances.Add(ti.Id, ti);
                session.TempInstances.Add(ti.Id);

                ReportInstance instance = new ReportInstance(ti.Id, r.Id);
                instance.ComponentNames = container.ComponentsInContainer.Select(c => c.ClientId).ToArray();
                return instance;
            }
            catch (Exception e)
            {
                return new ReportInstance(e);
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        /// <summary>
        /// The URL of the page that shows an open temp instance.
        /// </summary>
        public static string GetInstanceUrl(ReportInstance instance, int contextId, string serverPath, bool secured)
        {
            if (GlobalCache.Current.TempInstances[instance.Id] == null)
            {
                throw new Exception("Report instance not found.");
            }
            return string.Format("{0}://{1}/dashboard/designer.aspx?action=open&instanceid={2}&context={3}",
                secured ? "https" : "http", serverPath, HttpUtility.UrlEncode(instance.Id), contextId);
        }

        /// <summary>
        /// Saves the instance's report when asked, closes its dashboard and drops the instance.
        /// </summary>
        public static ReportInstance CloseReport(ReportInstance instance, bool saveBeforeClose)
        {
            GlobalCache goc = GlobalCache.Current;
            TempInstance ti = (TempInstance)goc.TempInstances[instance.Id];
            if (ti == null)
            {
                throw new Exception("Report instance not found.");
            }
            if (saveBeforeClose)
            {
                using (OleDbConnection cn = goc.GetConnection())
                {
                    ti.Report.Connection = cn;
                    ti.Report.Save();
                }
            }
            DashboardContainer container = ti.Report.Container;
            if (container != null)
            {
                container.Close();
                UserSession.Current.Designers.Remove(container.Id);
            }
            UserSession.Current.Reports.Remove(ti.Report.Id);
            UserSession.Current.TempInstances.Remove(instance.Id);
            goc.TempInstances.Remove(instance.Id);
            instance.Success = true;
            return instance;
        }
    }
}
