/*
 * Exposes a WCF web endpoint that signs users on and off and serves JSON views of folders,
 * reports, report sheets and dashboard components. Logon tries up to three credential forms and
 * caches an impersonation under the id carried by a SecurityContext. Browse and search requests
 * open one OleDb connection, walk the folder tree and pass each folder, report and shortcut
 * through CanRead before serializing it. Report requests go through InternalOpenReport, which
 * checks ownership and permissions, initializes the dashboard container and registers a temporary
 * instance in GOC.TempInstances. JSON replies leave through the CreateResponse overloads, which
 * also set the HTTP status for errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using Message = System.ServiceModel.Channels.Message;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Web.Caching;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.DataLayer;
using RenmeDor.Dashboard.StdInterface;
using UdConnector = RenmeDor.UniversalData.Adapter.Connector;
using UdQuery = RenmeDor.UniversalData.Query;
using RenmeDor.UniversalData;
using System.Data.OleDb;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// HttpContext.Current and the ASP.NET session are used below, and these are only available
    /// when the host runs the service in ASP.NET compatibility mode.
    /// </summary>
    [ServiceContract]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class UserService : BaseService
    {
        /// <summary>
        /// Serializes any token into a JSON text message. The status code is whatever the current
        /// operation context already holds, so it is 200 unless one of the overloads below has set
        /// another.
        /// </summary>
        private Message CreateResponse(JToken data)
        {
            return WebOperationContext.Current.CreateTextResponse(JsonConvert.SerializeObject(data), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Reports an exception as a 500 reply that carries its type name, message and stack trace.
        /// </summary>
        private Message CreateResponse(Exception e)
        {
            JObject json = new JObject();
            json.Add("ErrorType", e.GetType().ToString());
            json.Add("ErrorMessage", e.Message);
            json.Add("StackTrace", e.StackTrace);
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
            return this.CreateResponse(json);
        }

        /// <summary>
        /// Builds the { success: false, message } reply that is used for load failures (500) and
        /// permission refusals (401).
        /// </summary>
        private Message CreateResponse(string errorMsg, HttpStatusCode code)
        {
            JObject json = new JObject();
            json.Add("success", false);
            json.Add("message", errorMsg);
            WebOperationContext.Current.OutgoingResponse.StatusCode = code;
            return this.CreateResponse(json);
        }

        /// <summary>
        /// The owner passes at once. Otherwise the stored permissions decide: Execute = Yes, Write
        /// = Yes, or Write2 = Yes when extended permissions are on, is each enough. The Report
        /// endpoint uses this instead of CanRead, so a user who has only Read gets a 401 there.
        /// </summary>
        private bool CanExecute(SecurityObject obj, Type objectType, OleDbConnection cn)
        {
            UserProfile user = UserSession.Current.Profile;
            if (obj.OwnerId == user.Id)
                return true;

            if (objectType == typeof(Folder))
            {
                bool isDifferentComp = GOC.SiteConfiguration.IsMultiComp && user.CompanyId != Company.MasterId;
                if (isDifferentComp || ((Folder)obj).CompanyId == user.CompanyId)
                    return false;
            }

            Permission pv = GOC.GetUserPermissions(user, obj.ObjectId, objectType, cn);
            return pv.Execute == PermissionState.Yes || pv.Write == PermissionState.Yes ||
                (GOC.SiteConfiguration.IsExtendPermission && pv.Write2 == PermissionState.Yes);
        }

        /// <summary>
        /// The owner always passes. Otherwise the stored permissions decide: Read = Yes passes, and
        /// Write = Yes passes only when the site is configured for full control.
        /// </summary>
        private bool CanRead(SecurityObject obj, Type objectType, OleDbConnection cn)
        {
            UserProfile user = UserSession.Current.Profile;
            if (obj.OwnerId == user.Id)
                return true;

            if (objectType == typeof(Folder))
            {
                bool isDifferentComp = GOC.SiteConfiguration.IsMultiComp && user.CompanyId != Company.MasterId;
                // Example: multi-company is on and the user is in company 3, which is not the
                // master company. A folder of company 5 is refused here without looking at
                // permissions, while a folder of company 3 falls through to the permission check.
                if (isDifferentComp && ((Folder)obj).CompanyId != user.CompanyId)
                    return false;
            }

            Permission pv = GOC.GetUserPermissions(user, obj.ObjectId, objectType, cn);
            return pv.Read == PermissionState.Yes || (pv.Write == PermissionState.Yes && GOC.SiteConfiguration.IsConfigFullControl);
        }

        /// <summary>
        /// The null check comes first because Validate receives the context next. Session
        /// pre-checks and the license check run only after the context has been validated.
        /// </summary>
        private void Authentication(SecurityContext context)
        {
            if (context == null)
                throw new Exception("Invalid or no security context provided.");

            SecurityContext.Validate(context);
            this.PreCheck();
            this.CheckLicense();
        }

        /// <summary>
        /// Returns a SecurityContext in every case. On success it holds a new cached id, and on any
        /// failure the exception is wrapped into the returned context instead of being thrown.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET")]
        public SecurityContext LogonUser(string domainName, string userName, string password, int expiration)
        {
            // An exception from PreCheck is discarded here and logon goes on. The CheckLicense
            // call below is inside the main try, so its failure ends in the returned error
            // context.
            try
            {
                PreCheck();
            }
            catch
            {
            }

            try
            {
                CheckLicense();
                ImpersonationContext impersonation = new ImpersonationContext(userName, password);
                bool validated = impersonation.Impersonate();
                if (!validated)
                {
                    impersonation = new ImpersonationContext(userName, domainName, password);
                    validated = impersonation.Impersonate();
                }

                if (!validated)
                {
                    impersonation = new ImpersonationContext(domainName + "\\" + userName, password);
                    validated = impersonation.Impersonate();
                }

                if (validated)
                {
                    // The id is the 32-bit hash of a fresh GUID's string form. It is the key under
                    // which the impersonation is cached.
                    int contextId = Guid.NewGuid().ToString().GetHashCode();
                    SecurityContext context = new SecurityContext(contextId);
                    // An expiration of -1 passes Cache.NoSlidingExpiration. Any other value is
                    // converted from minutes, so for example 20 becomes a 00:20:00 span.
                    SecurityContext.CacheContext(contextId, impersonation, expiration == -1 ? System.Web.Caching.Cache.NoSlidingExpiration : TimeSpan.FromMinutes(expiration));
                    // Builds the user session from the current HTTP user, request, session and
                    // cache, so later calls on this session find a profile.
                    Global.InitUserSession(HttpContext.Current.User, HttpContext.Current.Request, HttpContext.Current.Session, HttpContext.Current.Cache);
                    // The domain is recorded as it was given, even when a form without a domain
                    // succeeded.
                    impersonation.Domain = domainName;
                    return context;
                }
                else
                {
                    throw new Exception("Logon failed.");
                }
            }
            catch (Exception e)
            {
                return new SecurityContext(e);
            }
        }

        /// <summary>
        /// A missing context yields a context built with false. As in LogonUser, errors are
        /// reported through the returned context rather than thrown.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        public SecurityContext LogoffUser(SecurityContext context)
        {
            try
            {
                PreCheck();
            }
            catch
            {
            }

            try
            {
                CheckLicense();
                if (context != null)
                {
                    // Undo runs before Success is set. If Undo throws, Success stays unset and the
                    // exception is attached to the same context in the catch block below.
                    context.Undo();
                    context.Success = true;
                }
                else
                {
                    context = new SecurityContext(false);
                }

                return context;
            }
            catch (Exception e)
            {
                if (context == null)
                {
                    return new SecurityContext(e);
                }

                context.InformException(e);
                return context;
            }
        }

        /// <summary>
        /// Without a session or profile, the reply is an empty JSON object with the normal status,
        /// not an error.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        public Message GetDashboard()
        {
            JObject json = new JObject();
            UserSession us = UserSession.Current;
            if (us != null && us.Profile != null)
            {
                UserProfile profile = us.Profile;
                json.Add("Name", profile.UserName);
                json.Add("Greeting", "Good Morning");
                JArray recents = new JArray();
                JArray frequents = new JArray();
                // One connection serves both history queries and is closed when the using block
                // ends.
                using (OleDbConnection cn = GOC.GetConnection())
                {
                    ReportHistory rh = new ReportHistory();
                    rh.Connection = cn;
                    foreach (Report report in rh.GetRecents(profile.Id))
                    {
                        recents.Add(report.ToJson());
                    }

                    foreach (Report report in rh.GetFrequents(profile.Id))
                    {
                        frequents.Add(report.ToJson());
                    }
                }

                json.Add("Recent", recents);
                json.Add("Frequent", frequents);
            }
            return this.CreateResponse(json);
        }

        /// <summary>
        /// Searches the subtree under startingFolder for folders, reports, shortcuts and folder
        /// shortcuts whose lowercased name or description contains searchQuery, so callers must
        /// already have lowercased it. Every readable subfolder is searched recursively whatever
        /// recurse says; recurse only sets how deep the contents of a matching folder are loaded.
        /// Results from all depths are flattened into the four arrays of one synthetic folder
        /// object with Id 0.
        /// </summary>
        private JObject InternalObjectSearch(int startingFolder, string searchQuery, bool recurse, OleDbConnection cn)
        {
            Folder f = GOC.GetFolder(startingFolder);
            JObject js = new JObject();
            js.Add("Id", 0);
            js.Add("Name", "Search Results");
            js.Add("Description", "Root Folder: " + f.Name);
            js.Add("Icon", "Folder");

            JArray children = new JArray();
            JArray reports = new JArray();
            JArray shortcuts = new JArray();
            JArray fshortcuts = new JArray();
            JObject fres = f.ToJson() as JObject;
            // The child, report and shortcut ids are read from the folder's own JSON, so each
            // array element is converted to int here.
            foreach (int childId in fres["Children"])
            {
                Folder child = GOC.GetFolder(childId);
                // An unreadable folder is skipped together with its whole subtree, even if items
                // deeper down would be readable.
                if (CanRead(child, typeof(Folder), cn))
                {
                    if (child.Name.ToLower().Contains(searchQuery) || child.Description.ToLower().Contains(searchQuery))
                    {
                        children.Add(InternalLoadFolder(child, cn, recurse ? 1 : -1));
                    }

                    // The nested call builds its own result object. Only its four arrays are
                    // merged into this one, and its wrapper fields are dropped.
                    JObject subsearch = InternalObjectSearch(childId, searchQuery, recurse, cn);
                    foreach (JToken subChildJson in subsearch["Children"])
                    {
                        children.Add(subChildJson);
                    }
                    foreach (JToken subReportJson in subsearch["Reports"])
                    {
                        reports.Add(subReportJson);
                    }
                    foreach (JToken subshortcutJson in subsearch["Shortcuts"])
                    {
                        shortcuts.Add(subshortcutJson);
                    }
                    foreach (JToken subfshortcutJson in subsearch["FolderShortcuts"])
                    {
                        fshortcuts.Add(subfshortcutJson);
                    }
                }

            }

            foreach (int reportId in fres["Reports"])
            {
                Report r = new Report();
                r.Id = reportId;
                r.Connection = cn;
                // A report that fails to load is skipped silently rather than failing the search,
                // and the shortcut loops below do the same.
                if (r.Load())
                {
                    if (CanRead(r, typeof(Report), cn))
                    {
                        if (r.Name.ToLower().Contains(searchQuery) || r.Description.ToLower().Contains(searchQuery))
                        {
                            reports.Add(r.ToJson());
                        }
                    }
                }
            }

            foreach (int shortcutId in fres["Shortcuts"])
            {
                DataLayer.Shortcut shortcut = new DataLayer.Shortcut();
                shortcut.Id = shortcutId;
                shortcut.Connection = cn;
                if (shortcut.Load())
                {
                    if (CanRead(shortcut, typeof(DataLayer.Shortcut), cn))
                    {
                        if (shortcut.Name.ToLower().Contains(searchQuery) || shortcut.Description.ToLower().Contains(searchQuery))
                        {
                            shortcuts.Add(shortcut.ToJson());
                        }
                    }
                }
            }

            foreach (int fshortcutId in fres["FolderShortcuts"])
            {
                DataLayer.FolderShortcut fshortcut = new DataLayer.FolderShortcut();
                fshortcut.Id = fshortcutId;
                fshortcut.Connection = cn;
                if (fshortcut.Load())
                {
                    if (CanRead(fshortcut, typeof(DataLayer.FolderShortcut), cn))
                    {
                        if (fshortcut.Name.ToLower().Contains(searchQuery) || fshortcut.Description.ToLower().Contains(searchQuery))
                        {
                            fshortcuts.Add(fshortcut.ToJson());
                        }
                    }
                }
            }

            js.Add("Children", children);
            js.Add("Reports", reports);
            js.Add("Shortcuts", shortcuts);
            js.Add("FolderShortcuts", fshortcuts);

            return js;
        }

        /// <summary>
        /// Loads the folder and serializes it together with its readable subfolders, reports,
        /// shortcuts and folder shortcuts. The recurse counter goes up by one per level, and
        /// contents are listed only while it is non-zero. Starting at -1 gives the folder's
        /// contents plus its subfolders with empty arrays (-1, then 0). Starting at 1 goes 1, 2, 3
        /// and so on and never reaches 0, so the whole readable tree is loaded.
        /// </summary>
        private JObject InternalLoadFolder(Folder parent, OleDbConnection cn, int recurse)
        {
            parent.Connection = cn;
            if (!parent.Load())
            {
                // A load failure throws here, so when called from Folders it becomes a 500 reply
                // that carries the exception details.
                throw new Exception("Error loading folder");
            }

            JObject json = parent.ToJson() as JObject;
            JArray children = new JArray();
            if (recurse != 0)
            {
                foreach (Folder f in this.InternalLoadFolderChildren(parent, cn))
                {
                    children.Add(InternalLoadFolder(f, cn, recurse + 1));
                }
            }

            // The four content keys are always written, holding empty arrays once recursion has
            // stopped, so every folder object has the same shape.
            json["Children"] = children;

            JArray reports = new JArray();
            if (recurse != 0)
            {
                foreach (Report r in this.InternalLoadFolderReports(parent, cn))
                {
                    reports.Add(r.ToJson());
                }
            }

            json["Reports"] = reports;

            JArray shortcuts = new JArray();
            if (recurse != 0)
            {
                foreach (DataLayer.Shortcut s in this.InternalLoadFolderShortcuts(parent, cn))
                {
                    shortcuts.Add(s.ToJson());
                }
            }

            json["Shortcuts"] = shortcuts;

            JArray fshortcuts = new JArray();
            if (recurse != 0)
            {
                foreach (DataLayer.FolderShortcut s in this.InternalLoadFolderFolderShortcuts(parent, cn))
                {
                    fshortcuts.Add(s.ToJson());
                }
            }

            json["FolderShortcuts"] = fshortcuts;

            return json;
        }

        /// <summary>
        /// Returns the readable subfolders, leaving out the recycle bin and the public data source
        /// root. Each one gets the shared connection, which its own Load in InternalLoadFolder then
        /// uses.
        /// </summary>
        private List<Folder> InternalLoadFolderChildren(Folder parent, OleDbConnection cn)
        {
            List<Folder> list = new List<Folder>();

            foreach (Folder f in parent.GetChildren("folder"))
            {
                if (f.Id != Folder.RecycleBinId && f.Id != Folder.PublicDataSrcRootId && this.CanRead(f, typeof(Folder), cn))
                {
                    f.Connection = cn;
                    list.Add(f);
                }
            }

            return list;
        }

        /// <summary>
        /// Keeps only the reports that pass CanRead and attaches the caller's connection to each.
        /// The two shortcut helpers below follow the same pattern.
        /// </summary>
        private List<Report> InternalLoadFolderReports(Folder parent, OleDbConnection cn)
        {
            List<Report> list = new List<Report>();

            foreach (Report r in parent.GetChildren("report"))
            {
                if (this.CanRead(r, typeof(Report), cn))
                {
                    r.Connection = cn;
                    list.Add(r);
                }
            }

            return list;
        }

        private List<DataLayer.Shortcut> InternalLoadFolderShortcuts(Folder parent, OleDbConnection cn)
        {
            List<DataLayer.Shortcut> list = new List<DataLayer.Shortcut>();

            foreach(DataLayer.Shortcut sh in parent.GetChildren("shortcut"))
            {
                if (this.CanRead(sh, typeof(DataLayer.Shortcut), cn))
                {
                    sh.Connection = cn;
                    list.Add(sh);
                }
            }

            return list;
        }

        private List<DataLayer.FolderShortcut> InternalLoadFolderFolderShortcuts(Folder parent, OleDbConnection cn)
        {
            List<DataLayer.FolderShortcut> list = new List<DataLayer.FolderShortcut>();

            // The kind string passed to GetChildren selects the child type, and the foreach casts
            // each element to FolderShortcut.
            foreach(DataLayer.FolderShortcut sh in parent.GetChildren("foldershortcut"))
            {
                if (this.CanRead(sh, typeof(DataLayer.FolderShortcut), cn))
                {
                    sh.Connection = cn;
                    list.Add(sh);
                }
            }

            return list;
        }

        /// <summary>
        /// A folder id of 0 means the root folder. With a query the subtree is searched; without
        /// one the folder is loaded one level deep, or fully when recurse is true.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        public Message Folders(int folderId, bool recurse = false, string query = "")
        {
            if (folderId == 0)
            {
                folderId = Folder.RootId;
            }

            using(OleDbConnection cn = GOC.GetConnection())
            {
                Folder parent = GOC.GetFolder(folderId);
                parent.Connection = cn;
                // A load failure gives a 500 and a failed read check gives a 401, both as {
                // success: false, message } replies.
                if (!parent.Load())
                {
                    return this.CreateResponse("Error loading folder", HttpStatusCode.InternalServerError);
                }

                if (this.CanRead(parent, typeof(Folder), cn))
                {

                    // Only the search or load runs inside the try, and exceptions there become 500
                    // replies that carry the exception details.
                    try
                    {
                        if (!string.IsNullOrEmpty(query))
                        {
                            // The query is lowercased here because InternalObjectSearch lowercases
                            // only the names and descriptions it compares against it.
                            return this.CreateResponse(InternalObjectSearch(folderId, query.ToLower(), recurse, cn));
                        }
                        else
                        {
                            return this.CreateResponse(InternalLoadFolder(parent, cn, recurse ? 1 : -1));
                        }
                    }
                    catch (Exception e)
                    {
                        return this.CreateResponse(e);
                    }
                }
                else
                {
                    return this.CreateResponse("Insufficient permission to open folder", HttpStatusCode.Unauthorized);
                }
            }
        }

        /// <summary>
        /// Returns a report's JSON after an execute check rather than a read check. The id arrives
        /// as a string and is parsed before any database work.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        public Message Report(string reportId)
        {
            int rptId = int.Parse(reportId);
            using (OleDbConnection cn = GOC.GetConnection())
            {
                Report r = new Report();
                r.Id = rptId;
                r.Connection = cn;
                if (!r.Load())
                {
                    return CreateResponse("Error in loading report", HttpStatusCode.InternalServerError);
                }

                if (CanExecute(r, typeof(Report), cn))
                {
                    return this.CreateResponse(r.ToJson());
                }
                else
                {
                    return this.CreateResponse("No permission to open Report", HttpStatusCode.Unauthorized);
                }
            }
        }

        /// <summary>
        /// Opens the report with history logging on. Among the calls in this class, this is the
        /// only one that writes a ReportHistory entry.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public Message OpenReport(int reportId, int sheetId)
        {
            try
            {
                Report r = this.InternalOpenReport(reportId, null, true);

                return this.CreateResponse(r.ToJson());
            }
            catch (Exception e)
            {
                return this.CreateResponse(e);
            }
        }

        /// <summary>
        /// The two-argument form opens the report without logging, and GetComponent and GetSheet
        /// use it.
        /// </summary>
        private Report InternalOpenReport(int reportId, string[] reportFilter)
        {
            return this.InternalOpenReport(reportId, reportFilter, false);
        }

        /// <summary>
        /// Loads, authorizes and initializes a report and registers a TempInstance for it, closing
        /// its own connection in finally whether it returns or throws. A non-owner is refused if
        /// the report lies under the personal root, and otherwise needs Execute = Yes. Unlike in
        /// CanExecute, Write is not enough here.
        /// </summary>
        private Report InternalOpenReport(int reportId, string[] reportFilter, bool log)
        {
            OleDbConnection cn = null;
            try
            {
                cn = GOC.GetConnection();
                Report r = new Report();
                r.Connection = cn;
                r.Id = reportId;
                // The binder is set before Load so that loading the stored report uses it.
                r.Binder = new RenmeDor.DeserializationBinder();
                if (!r.Load())
                {
                    throw new Exception("Report not found.");
                }

                if (r.OwnerId != CurrentSession.Profile.Id)
                {
                    if (GOC.IsDescendFrom(reportId, typeof(Report), Folder.PersonalRootId, cn))
                    {
                        throw new Exception("Access denied: Incorrect permission.");
                    }

                    if (GOC.GetUserPermissions(CurrentSession.Profile, reportId, typeof(Report), cn).Execute != PermissionState.Yes)
                    {
                        throw new Exception("Access denied: Incorrect permission.");
                    }
                }

                DashboardContainer dc = r.Container;
                dc.Report = r;
                // The filter is applied to the container only when it has entries and the
                // container holds a cube-based component. The TempInstance below still stores the
                // filter as it was given.
                if (reportFilter != null && reportFilter.Length > 0 && MetaHelper.ContainsCubeBasedComponent(dc))
                {
                    dc.ReportFilter = reportFilter;
                }

                // The container gets its report before Initialize runs, and the consistency checks
                // run on the initialized state.
                dc.Initialize();
                r.CheckConsistencies();
                if (log)
                {
                    ReportHistory rh = new ReportHistory();
                    rh.Connection = cn;
                    rh.Log(r.Id, CurrentSession.Profile.Id);
                }

                // The instance is stored in the shared GOC.TempInstances under its own id and
                // tagged with the id of the session that created it.
                TempInstance ti = new TempInstance(r);
                ti.ReportFilter = reportFilter;
                ti.IsFavorite = this.IsFavorite(cn, reportId);
                GOC.TempInstances.Add(ti.Id, ti);
                ti.OriginalSessionId = this.Session.SessionID;
                // These session values are copied into the instance parameters only when present,
                // so a missing key is absent from the parameters rather than stored as null.
                string[] sessKeys = new string[]
                {
                    "___SSASRoles",
                    "___SSASTimeout",
                    "___SSASConnectTimeout",
                    "___SSASCustomData"
                };

                foreach (string k in sessKeys)
                {
                    if (this.Session[k] != null)
                    {
                        ti.Parameters.Add(k, this.Session[k]);
                    }
                }

                r.UpdateLastAccessDate();
                return r;
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        /// <summary>
        /// Any error while checking the favorite is treated as not a favorite, so it never stops a
        /// report from opening.
        /// </summary>
        private bool IsFavorite(OleDbConnection cn, int reportId)
        {
            try
            {
                DataLayer.UserFavorite fav = new DataLayer.UserFavorite();
                fav.OwnerId = CurrentSession.Profile.Id;
                fav.ReportId = reportId;
                fav.Connection = cn;
                return fav.IsExists();
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Width and height default to 0 and are set on the found component before it is
        /// serialized. Any exception, including one from opening the report, becomes a 500 reply.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public Message GetComponent(int reportId, Guid componentId, int width = 0, int height = 0)
        {
            try
            {
                Report r = this.InternalOpenReport(reportId, null);
                DashboardContainer dc = r.Container;
                dc.Initialize();

                DashboardComponent dcom = dc.FindComponent(componentId);
                dcom.JsonComponentWidth = width;
                dcom.JsonComponentHeight = height;

                return this.CreateResponse(dcom.ToJson());
            }
            catch (Exception e)
            {
                return this.CreateResponse(e);
            }
        }

        /// <summary>
        /// Finds the sheet by id, applies the same width and height to every component on it, then
        /// serializes the sheet with the flag set to true.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        public Message GetSheet(int reportId, int sheetId, int width = 0, int height = 0)
        {
            try
            {
                Report r = this.InternalOpenReport(reportId, null);
                DashboardContainer dc = r.Container;
                dc.Initialize();

                Sheet sh = dc.FindSheetById(sheetId);
                foreach (DashboardComponent dcom in dc.GetComponentsInSheet(sh))
                {
                    dcom.JsonComponentWidth = width;
                    dcom.JsonComponentHeight = height;
                }
                return this.CreateResponse(sh.ToJson(true));
            }
            catch (Exception e)
            {
                return this.CreateResponse(e);
            }
        }
    }
}
