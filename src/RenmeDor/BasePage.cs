using System;
using System.Data.OleDb;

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

        /// <summary>
        /// The page that opened this one (query value frompage).
        /// </summary>
        public string FromPage
        {
            get { return Request.QueryString["frompage"]; }
        }

        /// <summary>
        /// What the page is asked to do (query value action).
        /// </summary>
        public string Action
        {
            get { return Request.QueryString["action"]; }
        }

        /// <summary>
        /// Links the site's general client script (scripts/general.js) in the page head.
        /// </summary>
        protected virtual void IncludeGeneralJS()
        {
            System.Web.UI.HtmlControls.HtmlGenericControl script = new System.Web.UI.HtmlControls.HtmlGenericControl("script");
            script.Attributes.Add("type", "text/javascript");
            script.Attributes.Add("src", ResolveUrl("~/scripts/general.js"));
            Page.Header.Controls.Add(script);
        }

        /// <summary>
        /// The cache-buster suffix of the site's script links (its version and build).
        /// </summary>
        public string ScriptToken
        {
            get { return string.Format("?v={0}.{1}", GOC.SiteConfiguration.Version, GOC.SiteConfiguration.Build); }
        }

        /// <summary>
        /// An application setting; empty when it cannot be read, null when it is missing.
        /// </summary>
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
        /// Whether the browser is Internet Explorer (any version).
        /// </summary>
        public bool IsBrowserIE
        {
            get
            {
                string agent = Request.UserAgent ?? string.Empty;
                return agent.Contains("MSIE") || agent.Contains("Trident/");
            }
        }

        public bool IsBrowserIE11
        {
            get { return (Request.UserAgent ?? string.Empty).Contains("Trident/7"); }
        }

        public UserSession CurrentSession
        {
            get { return UserSession.Current; }
        }

        /// <summary>
        /// The session's language code.
        /// </summary>
        public string CurrentLanguage
        {
            get { return Session["CurrentLanguage"] as string; }
        }

        /// <summary>
        /// Whether the site shows its new interface (the setting UseClassicInterface is not on).
        /// </summary>
        public bool NewInterface2014
        {
            get { return !AppKeyReader.GetBool("UseClassicInterface"); }
        }

        /// <summary>
        /// Writes a script that runs when the response is read.
        /// </summary>
        protected void ExecuteScript(string script)
        {
            Response.Write(string.Format("<script type=\"text/javascript\">{0}</script>", script));
        }
    }
}
