/*
 * Serves the mobile page's AJAX calls over HTTP. ParseRequest reads the component, command and
 * parameters fields and lowercases the first two. An empty component handles closing a report and
 * adding, deleting or checking a favorite. The hierarchylist component plugs the AjaxDataHelper
 * callbacks into HierarchyList and returns its HTML. Each branch stores its reply in _response,
 * which is rendered once at the end. Any exception is rendered as an exception reply, and a
 * session-expired message also signs the user out.
 */
using System;
using System.Web;
using System.Web.SessionState;

using Infragistics.WebUI.UltraWebListbar;

using AnalyzerMobile.Web.UI;
using RenmeDor.OEMServices;
using RenmeDor.WebUtility;
using RenmeDor.DataLayer;
using RenmeDor.Security.StdInterface;
using RenmeDor.Common;
using System.Data.OleDb;

namespace RenmeDor.Mobile
{
    public class AjaxHandler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Left null by closereport and by unknown components or commands, in which case nothing is
        /// written to the response.
        /// </summary>
        AjaxResponse _response;

        private struct ClientRequest
        {

            #region Fields

            public string Component;
            public string Command;
            public string Parameters;

            #endregion

            #region Constructors

            /// <summary>
            /// A null or empty component or command becomes an empty string, so a missing component
            /// falls into the empty-string case. Lowercasing makes the matching case-insensitive.
            /// Parameters are kept as sent and may be null.
            /// </summary>
            public ClientRequest(string component, string command,
                                 string parameters)
            {
                Component = !string.IsNullOrEmpty(component) ? component.ToLower() : string.Empty;
                Command = !string.IsNullOrEmpty(command) ? command.ToLower() : string.Empty;
                Parameters = parameters;
            }

            #endregion

        }
        private ClientRequest ParseRequest(HttpContext context)
        {
            return new ClientRequest(context.Request["component"],
                                     context.Request["command"],
                                     context.Request["parameters"]);
        }

        #region IHttpHandler Members

        /// <summary>
        /// False makes ASP.NET create a new handler for each request, so the _response field is
        /// never carried over from an earlier request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Returns null when either the cache or the entry is missing. Callers call GetConnection
        /// on the result directly, so a null here surfaces as an exception that ProcessRequest
        /// renders.
        /// </summary>
        protected GlobalCache GOC
        {
            get
            {
                if (HttpContext.Current.Cache == null)
                {
                    return null;
                }

                object obj = HttpContext.Current.Cache[GlobalCache.Key];
                if (obj != null)
                {
                    return (GlobalCache)obj;
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Success is set only after Insert returns, so a failed insert throws to the caller
        /// instead of reporting false. The connection is closed either way.
        /// </summary>
        private OEMServices.UserFavorite InternalAddUserFavorite(OEMServices.UserFavorite favorite)
        {
            OleDbConnection connection = null;
            try
            {
                connection = GOC.GetConnection();
                DataLayer.UserFavorite da = new DataLayer.UserFavorite();
                da.OwnerId = favorite.OwnerId;
                da.ReportId = favorite.ReportId;
                da.Connection = connection;
                da.Insert();

                favorite.Success = true;
                return favorite;
            }
            finally
            {
                Utility.CloseConnection(connection);
            }
        }
        /// <summary>
        /// Mirrors InternalAddUserFavorite but deletes the owner/report row.
        /// </summary>
        private OEMServices.UserFavorite InternalDeleteUserFavorite(OEMServices.UserFavorite favorite)
        {
            OleDbConnection connection = null;
            try
            {
                connection = GOC.GetConnection();
                DataLayer.UserFavorite da = new DataLayer.UserFavorite();
                da.OwnerId = favorite.OwnerId;
                da.ReportId = favorite.ReportId;
                da.Connection = connection;
                da.Delete();

                favorite.Success = true;
                return favorite;
            }
            finally
            {
                Utility.CloseConnection(connection);
            }
        }

        /// <summary>
        /// A non-numeric parameter returns false without touching the database. Otherwise it checks
        /// whether the current user has a favorite for that report id.
        /// </summary>
        private bool IsFavorite(string parameters)
        {
            int reportId = 0;
            if (Int32.TryParse(parameters, out reportId))
            {
                OleDbConnection connection = GOC.GetConnection();

                try
                {
                    DataLayer.UserFavorite ufavorite 
                        = new DataLayer.UserFavorite();
                    ufavorite.OwnerId = UserSession.Current.Profile.Id;
                    ufavorite.ReportId = reportId;
                    ufavorite.Connection = connection;

                    return ufavorite.IsExists();
                }
                finally
                {
                    Utility.CloseConnection(connection);
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// An unparsable report id does nothing and reports no error. The owner is always the
        /// current session's user, not a value sent by the client.
        /// </summary>
        public void SetFavorite(string parameters, bool isFavorite)
        {
            int reportId = 0;
            if (Int32.TryParse(parameters, out reportId))
            {
                OEMServices.UserFavorite favorite = new OEMServices.UserFavorite();
                favorite.OwnerId = UserSession.Current.Profile.Id;
                favorite.ReportId = reportId;

                if (isFavorite)
                {
                    InternalAddUserFavorite(favorite);
                }
                else
                {
                    InternalDeleteUserFavorite(favorite);
                }
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            ClientRequest request = ParseRequest(context);

            try
            {
                switch (request.Component)
                {
                    #region close report
                    case "":
                        switch (request.Command)
                        {
                            // An invalid instance id is ignored. No response is set, so the reply
                            // body is empty.
                            case "closereport":
                                int reportInstanceId = 0;
                                if (Int32.TryParse(request.Parameters, out reportInstanceId))
                                {
                                    Utility.CloseReport(UserSession.Current, reportInstanceId);
                                }
                                break;
                            case "addfavorite":
                                SetFavorite(request.Parameters, true);
                                _response = new AjaxResponse(ContentType.XML, "");
                                break;
                            case "delfavorite":
                                SetFavorite(request.Parameters, false);
                                _response = new AjaxResponse(ContentType.XML, "");
                                break;
                            #endregion
                            case "isfavorite":
                                // The reply is "1" for a favorite and "0" otherwise, including
                                // when the parameter is not a number.
                                this._response = new AjaxResponse(ContentType.XML, this.IsFavorite(request.Parameters) ? "1" : "0");
                                break;
                        }
                        break;
                    case "hierarchylist":
                        // When the list has expired, the SessionExpired reply is sent and no data
                        // callbacks are run.
                        if (HierarchyList.IsExpired)
                        {
                            _response = AjaxResponse.SessionExpired;
                        }
                        else
                        {
                            // The callbacks are assigned on every request, before ProcessRequest,
                            // so HierarchyList can call back into AjaxDataHelper for queries,
                            // searches and edits while it handles the command.
                            HierarchyList.QueryHandler = new HierarchyQueryCallback
                                (AjaxDataHelper.QueryChildren);
                            
                            HierarchyList.SearchHandler = new HierarchyQueryCallback
                                (AjaxDataHelper.SearchReports);

                            HierarchyList.EditHandler = new HierarchyEditCallback
                                (AjaxDataHelper.RemoveFavorites);

                            HierarchyList.ProcessRequest(request.Command,
                                                     request.Parameters);
                            _response = new AjaxResponse(ContentType.HTML,
                                                     HierarchyList.GetResult());
                        }
                        break;
                }

                if (_response != null)
                {
                    _response.Render(context.Response);
                }
            }
            catch (Exception ex)
            {
                // The exact message text decides this case. On a match, forms authentication is
                // signed out and the session abandoned, and the message is still rendered as an
                // exception reply.
                if (ex.Message.Equals("session expired"))
                {
                    System.Web.Security.FormsAuthentication.SignOut();
                    context.Session.Abandon();
                }
                AjaxResponse response = new AjaxResponse(
                            ContentType.Exception, ex.Message);
                response.Render(context.Response);
            }
        }

        #endregion
    }
}
