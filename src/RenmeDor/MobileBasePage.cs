/*
 * Provides a common parent page object for mobile web pages.
*/

using System;
using System.Web.UI;
using AnalyzerMobile.Web;
using AnalyzerMobile.Web.Globalization;
using System.Web;
using System.Web.Security;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Configuration;
using System.Web.Hosting;

/// <summary>
/// Defines a base page for mobile websites.
/// </summary>
public class MobileBasePage : System.Web.UI.Page,AnalyzerMobile.Web.IBasePage
{
    #region Properties

    public MobileBasePage()
    {
        // Runs before any subclass constructor body, so ScriptPath and StyleSheetPath overrides
        // must not depend on fields the subclass sets in its own constructor.
        _clientResource = new ClientResourceManager(this, ScriptPath, StyleSheetPath);
    }

    public virtual bool SessionEnabled
    {
        get
        {
            return true;
        }
    }
    
    // Resource paths
    public virtual string LanguagePath
    {
        get
        {
            return "languages";
        }
    }

    public virtual string ScriptPath
    {
        get
        {
            return "scripts";
        }
    }

    public virtual string StyleSheetPath
    {
        get
        {
            return "stylesheets";
        }
    }

    /// <summary>
    /// Gets the current device information.
    /// </summary>
    public DeviceInfo Device
    {
        get
        {
            if (SessionEnabled)
            {
                // One DeviceInfo per session, created on first access and reused after that.
                DeviceInfo device = (DeviceInfo)Session["Client_DeviceInfo"];
                if (device == null)
                {
                    device = new DeviceInfo();
                    Session["Client_DeviceInfo"] = device;
                }
                return device;
            }
            else
            {
                // Without a session a fresh object is built on every call, so nothing stored on it
                // persists between calls.
                return new DeviceInfo();
            }
        }
    }

    /// <summary>
    /// Gets the client resource manager.
    /// </summary>
    public ClientResourceManager ClientResource
    {
        get
        {
            return _clientResource;
        }
    }

    #endregion

    #region Attributes

    private ClientResourceManager _clientResource;

    private string _scriptPath = string.Empty;
    private string _styleSheetPath = string.Empty;

    private LanguageProcessor _serverLanguage;
    private LanguageProcessor _clientLanguage;

    private Viewport _viewport = new Viewport();

    #endregion

    #region Policies

    /// <summary>
    /// Indicates that the user has been logged out due to session expiration.
    /// </summary>
    protected bool SessionExpired
    {
        get
        {
            return Session["User_Name"] == null;
        }
    }

    /// <summary>
    /// Indicates that the session should have no expiration.
    /// </summary>
    protected virtual bool NoExpiration
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Indicates that the client requires a device specific stylesheet
    /// </summary>
    protected virtual bool ClientRequiresStylesheet
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Determines whether globalization is handled on the server
    /// </summary>
    protected virtual bool ServerSupportsGlobalization
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Determines whether globalization is handled on the client
    /// </summary>
    protected virtual bool ClientSupportsGlobalization
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Gets the name of the page with which to look up language files
    /// </summary>
    protected virtual string PageName
    {
        get
        {
            // Compiled page classes are named like "default_aspx" or "_default_aspx", so both
            // become "default".
            string name = GetType().Name;

            if (name.Contains("_aspx"))
            {
                name = name.Replace("_aspx", "");
            }
            if (name.StartsWith("_"))
            {
                name = name.Substring(1);
            }

            return name;
        }
    }

    protected virtual string UserLanguageCode
    {
        get
        {
            // Falls back to "usEnglish" when no language is stored in the session, and that
            // language's files must then exist.
            if (Session["CurrentLanguage"] != null)
                return (string)Session["CurrentLanguage"];
            else
                return "usEnglish";
        }
    }

    /// <summary>
    /// AuthenticationMode, such as Windows, Forms
    /// </summary>
    protected AuthenticationMode LoginAuthenticationMode
    {
        get
        {
            // Opens and parses the configuration file on every access, so callers that read it
            // repeatedly should keep the result.
            return ((AuthenticationSection)
                WebConfigurationManager.OpenWebConfiguration(HostingEnvironment.ApplicationVirtualPath).
                     GetSection("system.web/authentication")).Mode;
        }
    }

    /// <summary>
    /// Authenticate via Windows
    /// </summary>
    protected bool IsWindowsAuthentication
    {
        get
        {
            return LoginAuthenticationMode == AuthenticationMode.Windows;
        }
    }

    /// <summary>
    /// Whether Web services authentication is anonymous     
    /// </summary>
    protected bool IsAnonymousAuthentication
    {
        get
        {
            // Case-insensitive match, so "Anonymous" in application state also counts.
            return Application["WS_Auth"] != null && Application["WS_Auth"].ToString().ToLower() == "anonymous";
        }
    }

    /// <summary>
    /// Set other properties of the viewport, as desired
    /// </summary>
    protected virtual void UpdateViewport()
    {
    }

    #endregion

    #region Globalization

    protected virtual void InitLanguageProcessor(LanguageProcessor processor, string location)
    {
        // With the defaults, page "login", location "Server" and language "usEnglish" give
        // "languages/login.Server.usEnglish.xml".
        string filename = string.Format("{0}/{1}.{2}.{3}.xml", LanguagePath, PageName, location, UserLanguageCode);
        processor.Filename = MapPath(filename);
        processor.Load();
    }

    protected string GetSafeScriptString(string str)
    {
        // Escapes backslashes and single quotes and drops line breaks so the text fits in a
        // single-quoted script literal.
        return str.Replace(@"\", @"\\").Replace("'", @"\'").Replace("\r", "").Replace("\n", "");
    }

    public string Translate(string key)
    {
        if (_serverLanguage != null)
        {
            // If the page does not contain a definition for a term, return the original term
            string res = _serverLanguage[key];
            // An empty translation counts as missing, so the key itself is shown.
            if (!string.IsNullOrEmpty(res))
                return res;
            else                 
                return key;
          
        }
        else
            // Language processor not available
            return key;
    }

    protected void TranslatePage()
    {
        // Does nothing unless OnLoad has already built the server processor, so calling it earlier
        // has no effect.
        if (_serverLanguage != null)
            _serverLanguage.TranslatePage(this);
    }
    
    #endregion

    #region Overridden Methods

    /// <summary>
    /// On load, set the page to use a stylesheet that is
    /// specific to the current device.
    /// </summary>
    /// <param name="e">The event arguments.</param>
    protected override void OnLoad(EventArgs e)
    {
        // return if page is loaded from search-engine who has no context
        if (System.Web.HttpContext.Current.Request == null ||
            System.Web.HttpContext.Current.Request.UserAgent == null)
        {
            // Requests without a user agent skip no-cache headers, meta tags, language loading and
            // stylesheets, so Translate then returns keys unchanged.
            base.OnLoad(e);
            return;
        }

        // never cache these pages because the data is too sensitive.
        Response.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate");

        // Get the device information
        DeviceInfo device = Device;

        // Special settings for iPhone
        // http://developer.apple.com/library/safari/#documentation/appleapplications/reference/safariwebcontent/MetaTags/MetaTags.html
        if (SessionEnabled && device.Apple)
        {
            // Use native web-app
            _clientResource.RegisterMetaTag("apple-mobile-web-app-capable", "yes");

            // Prevent the default behavior of recognizing telephone numbers and turning them into links
            _clientResource.RegisterMetaTag("format-detection", "telephone=no");
        }

        // Finalize the viewport settings
        UpdateViewport();

        // Add a tag to prevent the page from scaling and add a user stylesheet and add a script
        // to switch stylesheets based on device orientation (or size)
        _clientResource.RegisterMetaTag("viewport", _viewport.ToString());

        // Globalization
        if (ServerSupportsGlobalization)
        {
            // Built on every load, so language files are read again for each request.
            _serverLanguage = new AnalyzerMobile.Web.Globalization.LanguageProcessor();
            InitLanguageProcessor(_serverLanguage, "Server");
        }

        if (ClientSupportsGlobalization)
        {
            _clientLanguage = new AnalyzerMobile.Web.Globalization.LanguageProcessor();
            InitLanguageProcessor(_clientLanguage, "Client");
            // Goes inside "PageBody" when the page has that control, otherwise at the end of the
            // page's own controls.
            var clientLang = new ClientLanguage(_clientLanguage);

            // Register the control
            System.Web.UI.Control body = FindControl("PageBody");
            if (body != null)
                body.Controls.Add(clientLang);
            else
                Page.Controls.Add(clientLang);
        }

        // Add the client stylesheet
        if (ClientRequiresStylesheet)
        {
            // Only one stylesheet is chosen: an MSIE device gets "msie" even if it also reports
            // Firefox, a Firefox device "firefox" and every other device "mobile".
            _clientResource.RegisterStyleInclude(device.MSIE ? "msie" : (device.Firefox ? "firefox" : "mobile"));
        }

        // Called last, so subclass OnLoad code after base.OnLoad and Load handlers already see the
        // language processors and registered resources.
        base.OnLoad(e);
    }

    #endregion
}
