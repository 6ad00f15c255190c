using System;
using System.Data.OleDb;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.DataLayer;

namespace RenmeDor
{
    /// <summary>
    /// The base of the pages that the services post to (export, CSV, mail, subscription delivery): each
    /// signs in with the posted account, opens the posted report, and answers a file or a text.
    /// </summary>
    public class ServicePage : BasePage
    {
        /// <summary>
        /// Signs in with the posted username ("user" or "domain\user") and password and builds the
        /// account's user session.
        /// </summary>
        protected void SignIn()
        {
            string user = Request.Form["username"] ?? string.Empty;
            string[] parts = user.Split('\\');
            ImpersonationContext account = parts.Length == 2
                ? new ImpersonationContext(parts[1], parts[0], Request.Form["password"])
                : new ImpersonationContext(user, Request.Form["password"]);
            if (!account.Impersonate() || Global.InitUserSession(Context.User, Request, Session, Cache) == null)
            {
                throw new Exception("Logon failed.");
            }
        }

        /// <summary>
        /// The dashboard of the report, open in the session, when the user owns the report or may run it.
        /// </summary>
        protected DashboardContainer OpenReport(int reportId)
        {
            OleDbConnection cn = GOC.GetConnection();
            try
            {
                Report report = new Report();
                report.Connection = cn;
                report.Id = reportId;
                report.Binder = new DeserializationBinder();
                if (!report.Load())
                {
                    throw new Exception("Report not found.");
                }
                if (report.OwnerId != CurrentSession.Profile.Id
                    && (GOC.IsDescendFrom(reportId, typeof(Report), Folder.PersonalRootId, cn)
                        || GOC.GetUserPermissions(CurrentSession.Profile, reportId, typeof(Report), cn).Execute != PermissionState.Yes))
                {
                    throw new Exception("Access denied: Incorrect permission.");
                }
                DashboardContainer container = report.Container;
                container.Report = report;
                container.Initialize();
                return container;
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        /// <summary>
        /// Closes the report and signs out: the session and its user session end with the request.
        /// </summary>
        protected void CloseReport(DashboardContainer container)
        {
            if (container != null)
            {
                container.Close();
                CurrentSession.Designers.Remove(container.Id);
                CurrentSession.Reports.Remove(((Report)container.Report).Id);
            }
            if (CurrentSession != null)
            {
                Cache.Remove(UserSession.CurrentUserKey);
            }
            Session.Abandon();
        }

        /// <summary>
        /// The answer is the file or text the page wrote; its markup adds nothing.
        /// </summary>
        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
        }

        protected void AnswerFile(byte[] bytes)
        {
            Response.ContentType = "application/octet-stream";
            Response.BinaryWrite(bytes);
        }

        protected void AnswerText(string text)
        {
            Response.ContentType = "text/plain";
            Response.Write(text);
        }
    }
}
