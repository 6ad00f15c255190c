using System;
using System.Data.OleDb;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;

namespace RenmeDor
{
    /// <summary>
    /// The base of the application's pages.
    /// </summary>
    public class BasePage : System.Web.UI.Page
    {
        public GlobalCache GOC
        {
            get { return GlobalCache.Current; }
        }

        /// <summary>
        /// A new, closed repository connection.
        /// </summary>
        public OleDbConnection AllocConnection()
        {
            return GOC.GetConnection();
        }

        /// <summary>
        /// A new positive id for a catalog row.
        /// </summary>
        public static int AllocUniqueId()
        {
            return Guid.NewGuid().GetHashCode() & int.MaxValue;
        }

        public UserSession CurrentSession
        {
            get { return UserSession.Current; }
        }

        /// <summary>
        /// The code of the session's language (en-US …).
        /// </summary>
        public string CurrentLanguage
        {
            get { return (string)Session["CurrentLanguage"]; }
        }

        /// <summary>
        /// True when the request has no signed-in user session (anonymous, or its session is gone).
        /// </summary>
        protected bool SessionExpired
        {
            get { return string.IsNullOrEmpty(UserSession.CurrentUserName) || CurrentSession == null; }
        }

        public bool IsPowerUser
        {
            get { return CurrentSession.Profile.IsPowerUser; }
        }

        /// <summary>
        /// The site's report administrator.
        /// </summary>
        public bool IsReportAdmin
        {
            get { return CurrentSession.Profile.Id == GOC.SiteConfiguration.ReportAdmin; }
        }

        /// <summary>
        /// IT users have full control over the catalog.
        /// </summary>
        public bool IsFullControl
        {
            get { return CurrentSession.Profile.IsITUser; }
        }

        /// <summary>
        /// The site lets those who may write a data source configure it as with full control.
        /// </summary>
        public bool IsConfigFullControl
        {
            get { return GOC.SiteConfiguration.IsConfigFullControl; }
        }

        public bool IsBrowserIE
        {
            get { return Request.Browser.Browser == "IE" || Request.Browser.Browser == "InternetExplorer" || IsBrowserIE11; }
        }

        public bool IsBrowserIE11
        {
            get { return (Request.UserAgent ?? string.Empty).Contains("Trident/7.0"); }
        }

        /// <summary>
        /// The suffix that makes browsers fetch the site's scripts again after an update.
        /// </summary>
        public string ScriptToken
        {
            get { return "?v=" + GOC.SiteConfiguration.Version + "." + GOC.SiteConfiguration.Build; }
        }

        protected string GetAppSetting(string key)
        {
            try
            {
                return System.Configuration.ConfigurationManager.AppSettings[key];
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Links the site's general script.
        /// </summary>
        protected virtual void IncludeGeneralJS()
        {
            ClientScript.RegisterClientScriptInclude("general", ResolveUrl("~/scripts/general.js") + ScriptToken);
        }

        /// <summary>
        /// The localized texts of a resource set in the session's language.
        /// </summary>
        protected global::UIControls.LanguageProcessor2 CreateResourceBinder(string userControlName)
        {
            global::UIControls.LanguageProcessor2 lp = new global::UIControls.LanguageProcessor2();
            lp.UserControlName = userControlName;
            lp.CurrentLanguage = CurrentLanguage;
            lp.BindResource();
            return lp;
        }

        /// <summary>
        /// Starts a UTF-8 document without a byte-order mark and opens the root element;
        /// FinishXmlTextWriter closes it.
        /// </summary>
        protected void AllocXmlTextWriter(out XmlTextWriter xw, out MemoryStream ms, string rootElementName)
        {
            ms = new MemoryStream();
            xw = new XmlTextWriter(ms, new UTF8Encoding(false));
            xw.Formatting = Formatting.None;
            xw.WriteStartDocument(false);
            xw.WriteStartElement(rootElementName);
        }

        protected string FinishXmlTextWriter(XmlTextWriter xw, MemoryStream ms)
        {
            try
            {
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Flush();
                xw.Close();
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            finally
            {
                ms.Close();
            }
        }

        /// <summary>
        /// An OEM caller's security context (the "context" query value, else the one the session
        /// keeps) is validated and the request runs as its account, whose user session is built
        /// when it has none (so the dashboards it opened stay open); a failure ends the response
        /// with the message.
        /// </summary>
        protected void DoImpersonate()
        {
            int secCon = -1;
            string scParam = Request.QueryString["context"];
            if (!string.IsNullOrEmpty(scParam))
            {
                secCon = int.Parse(scParam);
            }
            else if (Session["___CurrentSecurityContext"] != null)
            {
                secCon = (int)Session["___CurrentSecurityContext"];
            }
            if (secCon == -1)
            {
                return;
            }
            try
            {
                RenmeDor.OEMServices.SecurityContext.Validate(secCon);
                if (GOC.SiteConfiguration.SL != 11 && CurrentSession == null)
                {
                    Global.InitUserSession(Context.User, Request, Session, Cache);
                }
                Session["___CurrentSecurityContext"] = secCon;
            }
            catch (Exception ex)
            {
                Response.Write(ex.Message);
                Response.End();
            }
        }

        /// <summary>
        /// Runs a script in the window that opened the page's frame (a dialog's dashboard), after
        /// setting the document's domain to the site's Domain setting.
        /// </summary>
        protected void ExecuteScript(string script)
        {
            Response.Write(string.Format("<script language='JavaScript'>try {{ document.domain = '{0}'; }} catch(e) {{}}</script>", GetAppSetting("Domain")));
            Response.Write(string.Format(IsBrowserIE && !IsBrowserIE11
                ? "<script>window.frameElement.ownerDocument.parentWindow.execScript(\"{0}\", 'javascript');</script>"
                : "<script>window.frameElement.ownerDocument.defaultView.setTimeout(\"{0}\", 0);</script>", script));
        }

        /// <summary>
        /// Whether the site shows its 2014 interface (the setting UseClassicInterface is not on).
        /// </summary>
        public bool NewInterface2014
        {
            get { return !AppKeyReader.GetBool("UseClassicInterface"); }
        }

        /// <summary>
        /// The query value of that key as a boolean; the default when it is missing or not one.
        /// </summary>
        protected bool ParseBool(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(Request.QueryString[key], out value) ? value : defaultValue;
        }

        /// <summary>
        /// The signed-in user's company; the master company on a site with one company.
        /// </summary>
        public int GetCompanyId()
        {
            return GOC.SiteConfiguration.IsMultiComp ? CurrentSession.Profile.CompanyId : RenmeDor.DataLayer.Company.MasterId;
        }

        /// <summary>
        /// A manager of the site's companies.
        /// </summary>
        public bool IsCompanyAdmin
        {
            get { return CurrentSession.Profile.IsInRole(RenmeDor.DataLayer.Role.MasterCompanyManagerId); }
        }

        /// <summary>
        /// An IT user.
        /// </summary>
        public bool IsITUser
        {
            get { return CurrentSession.Profile.IsITUser; }
        }

        /// <summary>
        /// The page to go back to (the query value frompage).
        /// </summary>
        public string FromPage
        {
            get { return Request.QueryString["frompage"]; }
        }

        /// <summary>
        /// The file name of the requested page, as other pages name it in frompage.
        /// </summary>
        public string PageName
        {
            get { return Path.GetFileName(Request.Path); }
        }

        /// <summary>
        /// What the page is asked to do (query value action).
        /// </summary>
        public string Action
        {
            get { return Request.QueryString["action"]; }
        }

        /// <summary>
        /// The features of the site's next version are on (Beta in system.config).
        /// </summary>
        public bool Beta
        {
            get { return GOC.SiteConfiguration.Beta; }
        }

        /// <summary>
        /// Labels the page's controls in the session's language: the resource set named by the
        /// language processor, else the one named after the page's path (dashboard.dialogs.chart.Catalog …).
        /// </summary>
        protected void LoadLanguage(global::UIControls.LanguageProcessor2 language)
        {
            language.RuntimePage = this;
            language.CurrentLanguage = CurrentLanguage;
            if (string.IsNullOrEmpty(language.UserControlName))
            {
                language.UserControlName = AppRelativeVirtualPath.Substring(2).Replace(".aspx", string.Empty).Replace('/', '.');
            }
            language.LoadLanguageProfile();
        }
    }
}
