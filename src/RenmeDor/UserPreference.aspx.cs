/*
 * Shows and saves the signed-in user's preferences: language, rows per page, home page, number
 * format, chart font, report font size, mobile and banner switches, export options, auto-save
 * interval and CSV export settings. On the first request Page_Load fills the drop-down lists from
 * the site configuration, persistence.config and the culture list, and LoadConfig then copies the
 * session's UserProfile into the controls. On OK, SaveConfig copies the controls back into that
 * same profile object, writes the named columns over a newly allocated connection, drops cached
 * copies of the profile and refreshes the session language values before the user returns to
 * FromPage.
 */
#region Using directives

using System;
using System.Data;
using System.Configuration;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Collections.Specialized;
using System.Globalization;

using UIControls;
using RenmeDor.DataLayer;

#endregion

namespace RenmeDor
{
    /// <summary>
    ///		Summary description for UserPreference.
    /// </summary>
    public partial class UserPreference : BasePage, System.Web.SessionState.IRequiresSessionState
    {
		/// <summary>
		/// Hides the base Profile member with a cast of Context.Profile; the cast throws
		/// InvalidCastException if the profile is of another type.
		/// </summary>
		protected new System.Web.Profile.DefaultProfile Profile
		{
			get
			{
				return (System.Web.Profile.DefaultProfile)Context.Profile;
			}
		}

		/// <summary>
		/// Casts the running application object to the generated global_asax type, so the cast
		/// fails if the application is any other type.
		/// </summary>
		protected ASP.global_asax ApplicationInstance
		{
			get
			{
                return (ASP.global_asax)Context.ApplicationInstance;
			}
		}

        /// <summary>
        /// Created by InitializeComponent during OnInit; Page_Load points it at this page and the
        /// current language before it loads the language profile.
        /// </summary>
        protected LanguageProcessor languageProcessor1;
		private System.ComponentModel.IContainer components;

        /// <summary>
        /// Backed by session state; a missing "Password" entry reads as an empty string, never
        /// null.
        /// </summary>
        private string Password
        {
            get
            {
                object pass = Session["Password"];
                if (pass !=null)
                    return (string)pass;
                else
                    return string.Empty;
            }

            set
            {
                Session["Password"] = value;
            }
        }

        /// <summary>
        /// Only the language list is cleared here, so the home page and format lists depend on this
        /// running once, on the first request.
        /// </summary>
        private void LoadPersistenceConfig()
        {
            ddlPreferedLanguage.Items.Clear();
            XmlDocument doc = new XmlDocument();
            doc.Load(Page.MapPath("config/persistence.config"));
            
            foreach (SupportedLanguage lan in GOC.SiteConfiguration.SupportedLanguages.Values)
            {
                // The item value is LangId as text, which LoadConfig matches against
                // PreferedLanguage.ToString() and SaveConfig turns back with Convert.ToInt16.
                ddlPreferedLanguage.Items.Add(new ListItem(lan.Text, lan.LangId.ToString()));
            }
           
            XmlNodeList homePages = doc.SelectNodes("//HomePages/HomePage");
            foreach(XmlNode node in homePages)
            {
                // A HomePage node without an Id attribute throws NullReferenceException here.
                string homePageId = node.Attributes["Id"].Value;
                // Home page "0" is listed only for IT users. Home page "4" also needs a power user
                // on a data-package site with RemoveDataPackageLink false; for example, a power
                // user on such a site with that key true does not see it.
                if( (!homePageId.Equals("0")) || IsITUser )
                {
                    if (homePageId.Equals("4"))
                        if ((!IsPowerUser) || 
                            (!GOC.SiteConfiguration.IsDataPackage) ||
                            AppKeyReader.GetBool("RemoveDataPackageLink"))
                            continue;
                    // Each HomePage needs a DisplayName for the current profile language;
                    // otherwise displayName is null and the next line throws.
                    XmlNode displayName = node.SelectSingleNode(string.Format("DisplayName[@LangId=\"{0}\"]", CurrentSession.Profile.PreferedLanguage));
                    // The item value is the node Id, which SaveConfig casts to UserHomePage.
                    ddlDefaultHomePage.Items.Add(new ListItem(displayName.Attributes["Text"].Value, node.Attributes["Id"].Value));
                }
            }

            CultureInfo[] cultures = SiteConfig.GetCultures();
            foreach(CultureInfo culture in cultures)
            {
                // Cultures are keyed by LCID, the number LoadConfig compares with
                // profile.CurrentFormat.
                ddlCurrentFormat.Items.Add(new ListItem(culture.DisplayName, culture.LCID.ToString()));
            }
        }

        private void LoadConfig()
        {
            UserProfile profile = CurrentSession.Profile;
            txtEMail.Text = profile.EMail;
            // The lists must be filled first; a stored value that is not among the loaded items
            // selects nothing (setting SelectedValue would throw ArgumentOutOfRangeException).
            ddlPreferedLanguage.SelectedIndex = ddlPreferedLanguage.Items.IndexOf(ddlPreferedLanguage.Items.FindByValue(profile.PreferedLanguage.ToString()));
            ddlRowsPerPage.SelectedIndex = ddlRowsPerPage.Items.IndexOf(ddlRowsPerPage.Items.FindByValue(profile.RowsPerPage.ToString()));
            ddlDefaultHomePage.SelectedIndex = ddlDefaultHomePage.Items.IndexOf(ddlDefaultHomePage.Items.FindByValue(((int)profile.DefaultHomePage).ToString()));
            ddlCurrentFormat.SelectedIndex = ddlCurrentFormat.Items.IndexOf(ddlCurrentFormat.Items.FindByValue(profile.CurrentFormat.ToString()));
            
            txtChartDefaultFont.SelectedIndex = txtChartDefaultFont.Items.IndexOf(txtChartDefaultFont.Items.FindByValue(profile.ChartDefaultFont));
            // A stored size matching none of the three cases leaves every font radio unchecked,
            // and SaveConfig then keeps the stored size as it is.
            switch( profile.ReportFontSize )
            {
                case (int)ReportFont.FontSize.Default:
                    rdoFontDefault.Checked = true;
                    break;
                case (int)ReportFont.FontSize.Medium:
                    rdoFontMedium.Checked = true;
                    break;
                case (int)ReportFont.FontSize.Large:
                    rdoFontLarge.Checked = true;
                    break;
            }

            // Stored as an int: 1 checks the box and any other value leaves it clear.
            chkMobileSwitchSheet.Checked = (profile.MobileSwitchSheet == 1);
            
            chkHideBanner.Checked = profile.SwitchTopBanner;

            // An empty string falls back to defaults from ExportDescConfig.Current; otherwise the
            // string is read as a query string, the form toURL produces in SaveConfig, so
            // "a=1&b=2" yields keys a and b.
            if( profile.ExportOptions.Length == 0 )
            {
                ExportDescConfig config = ExportDescConfig.Current;
                eoc.Options = new ExportOptions(config);
            }
            else
            {
                NameValueCollection opts = HttpUtility.ParseQueryString(profile.ExportOptions);
                eoc.Options = new ExportOptions(opts);
            }

            // The auto-save list is shown only when the site-wide AutoSaveRepeat is above zero.
            if (GOC.SiteConfiguration.RuntimeBehaviors.AutoSaveRepeat > 0 )
            {
                lbAutoSaveRepeat.Visible = true;
                ddlAutoSaveRepeat.Visible = true;
                ddlAutoSaveRepeat.SelectedIndex = ddlAutoSaveRepeat.Items.IndexOf(ddlAutoSaveRepeat.Items.FindByValue(profile.AutoSaveRepeat.ToString()));
            }
            else
            {
                lbAutoSaveRepeat.Visible = false;
                ddlAutoSaveRepeat.Visible = false;
            }

            // Only tab, semicolon, comma and space have their own radio; any other value, an empty
            // one included, selects Other and is shown as typed.
            switch( profile.CsvDelimeter )
            {
                case "\t":
                    rdoTab.Checked = true;
                    break;
                case ";":
                    rdoSemicolon.Checked = true;
                    break;
                case ",":
                    rdoComma.Checked = true;
                    break;
                case " ":
                    rdoSpace.Checked = true;
                    break;
                default:
                    rdoOther.Checked = true;
                    txtDelimeter.Text = profile.CsvDelimeter;
                    break;
            }

            // Any value other than a single or double quote, the empty string included, selects
            // None.
            switch( profile.CsvQualifier )
            {
                case "'":
                    rdoSingleQuote.Checked = true;
                    break;
                case "\"":
                    rdoDoubleQuote.Checked = true;
                    break;
                default :
                    rdoNone.Checked = true;
                    break;
            }

            chkColumnHeader.Checked = profile.CsvColumnHeader;
            chkColumnHierarchy.Checked = profile.CsvColumnHierarchy;
            chkRowHierarchy.Checked = profile.CsvRowHierarchy;
            // The two radios are set as opposites, so exactly one reflects CsvCellHierarchy.
            rdoHierarchicalCSV.Checked = profile.CsvCellHierarchy;
            rdoFlatCSV.Checked = !profile.CsvCellHierarchy;
        }
        
        private void SaveConfig()
        {
            UserProfile profile = CurrentSession.Profile;
            profile.EMail = txtEMail.Text;
            // Convert.ToInt16 needs a numeric selection; an empty SelectedValue throws
            // FormatException.
            profile.PreferedLanguage = Convert.ToInt16(ddlPreferedLanguage.SelectedValue);
            profile.RowsPerPage = Convert.ToInt16(ddlRowsPerPage.SelectedValue);
            profile.DefaultHomePage = (UserHomePage)Convert.ToInt16(ddlDefaultHomePage.SelectedValue);
            profile.CurrentFormat = Convert.ToInt16(ddlCurrentFormat.SelectedValue);
            
            profile.ChartDefaultFont = txtChartDefaultFont.SelectedValue;
            // If no size radio is checked, none of these branches runs and ReportFontSize keeps
            // its previous value.
            if( rdoFontDefault.Checked )
            {
                profile.ReportFontSize = (int)ReportFont.FontSize.Default;
            }
            else if( rdoFontMedium.Checked )
            {
                profile.ReportFontSize = (int)ReportFont.FontSize.Medium;
            }
            else if( rdoFontLarge.Checked )
            {
                profile.ReportFontSize = (int)ReportFont.FontSize.Large;
            }

            profile.MobileSwitchSheet = chkMobileSwitchSheet.Checked? 1: 0;

            // This is parsed whether or not the auto-save list is visible.
            profile.AutoSaveRepeat = int.Parse(ddlAutoSaveRepeat.SelectedValue);

            profile.SwitchTopBanner = chkHideBanner.Checked;

            profile.ExportOptions = eoc.Options.toURL();

            //Save Setting FOR Data Export:
            if (rdoTab.Checked)
            {
                profile.CsvDelimeter = "\t";
            }
            else if (rdoSemicolon.Checked )
            {
                profile.CsvDelimeter = ";";
            }
            else if (rdoComma.Checked )
            {
                profile.CsvDelimeter = ",";
            }
            else if (rdoSpace.Checked )
            {
                profile.CsvDelimeter = " ";
            }
            else
            {
                // Other with empty text falls back to a comma: Other checked and "" typed stores
                // ",".
                profile.CsvDelimeter = ( string.IsNullOrEmpty(txtDelimeter.Text) )? (","):
                    (txtDelimeter.Text);
            }

            // When neither None nor single quote is checked, the double quote is stored, so having
            // no qualifier radio checked gives "\"".
            if (rdoNone.Checked)
            {
                profile.CsvQualifier = string.Empty;
            }
            else if (rdoSingleQuote.Checked )
            {
                profile.CsvQualifier = "'";
            }
            else
            {
                profile.CsvQualifier = "\"";
            }

            profile.CsvColumnHeader = chkColumnHeader.Checked;
            profile.CsvColumnHierarchy = chkColumnHierarchy.Checked;
            profile.CsvRowHierarchy = chkRowHierarchy.Checked;
            profile.CsvCellHierarchy = rdoHierarchicalCSV.Checked;

            try
            {
                profile.Connection = AllocConnection();
                // Only the fields named here are passed to UpdatePartial; a field assigned above
                // must also be listed to be part of that call.
                String[] columns = new String[] { "EMail", "PreferedLanguage", "RowsPerPage",
                                                  "DefaultHomePage", "SwitchTopBanner", "ChartDefaultFont",
                                                  "ReportFontSize", "MobileSwitchSheet", "CurrentFormat",
                                                  "ExportOptions", "AutoSaveRepeat",
                                                  "CsvDelimeter", "CsvQualifier", 
                                                  "CsvColumnHeader", "CsvColumnHierarchy", 
                                                  "CsvRowHierarchy", "CsvCellHierarchy",
                                                };
                profile.UpdatePartial(columns);
                // The cache key is user name, database and data source joined and lower-cased, so
                // "User1", "Sales" and "SRV1" give "user1salessrv1".
                string k = profile.UserName + profile.Connection.Database + profile.Connection.DataSource;
                k = k.ToLower();

                Hashtable pc = (Hashtable)Cache["___AZ_ProfileCache"];
                // The profile cache may be absent from Cache, hence the null check before removal.
                if (pc != null)
                    pc.Remove(k);
                // Looks up the newly saved language; its Code and LocaleId feed the three session
                // values below.
                SupportedLanguage lang = (SupportedLanguage)GOC.SiteConfiguration.SupportedLanguages[profile.PreferedLanguage];

                Session["CurrentLanguage"] = lang.Code;
                Session["__CurrentLocaleId"] = lang.LocaleId;
                Session["CurrentLangId"] = profile.PreferedLanguage;

                // The entry for this Id leaves GOC.Profiles before GOC.GetUserProfile is called
                // with the same Id, so that call comes after the old entry is gone.
                GOC.Profiles.Remove(profile.Id);
                GOC.GetUserProfile(profile.Id);

                // The locale is assigned only when it differs from the session's current one.
                if (CurrentSession.CurrentLocaleId != lang.LocaleId)
                    CurrentSession.CurrentLocaleId = lang.LocaleId;
            }
            finally
            {
                // Runs even when UpdatePartial or the lookups throw, and closes the connection
                // only when it exists and is open.
                if ((profile.Connection != null) && (profile.Connection.State != System.Data.ConnectionState.Closed))
                    profile.Connection.Close();
            }
        }

		/// <summary>
		/// The export options control is set up on every request, while stored values load only on
		/// the first, so a postback keeps the user's edits instead of reloading them.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
            eoc.PageType = "UserPreference";
            txtEMail.MaxLength = 256;
            eoc.ShowSheetSelection = false;
            eoc.ShowExpandAll = true;

            // Fonts must be listed before LoadConfig, which selects the stored font by value.
            EnumSystemFonts();
            if (!IsPostBack)
            {
                LoadPersistenceConfig();
                LoadConfig();
            }
                      
            languageProcessor1.RuntimePage = Page;
            languageProcessor1.CurrentLanguage = CurrentLanguage;
			languageProcessor1.LoadLanguageProfile();
		}
        
        /// <summary>
        /// The first entry is blank with an empty value, matching a profile with no chart font.
        /// AvailableFonts is split on commas without trimming, so "Arial,Verdana" gives blank,
        /// Arial, Verdana, but "Arial, Verdana" gives " Verdana". Items are added only when the
        /// list is empty.
        /// </summary>
        public void EnumSystemFonts()
        {
            if (txtChartDefaultFont.Items.Count == 0)
            {
                txtChartDefaultFont.Items.Clear();
                this.txtChartDefaultFont.Items.Add(new ListItem(string.Empty, string.Empty));
                string[] fonts = RenmeDor.Dashboard.StdInterface.FusionAttributeDefinitions.Current.AvailableFonts.Split(',');
                foreach (string s in fonts)
                {
                    this.txtChartDefaultFont.Items.Add(new ListItem(s, s));
                }
            }
        }		

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent runs before base.OnInit, so languageProcessor1 exists by the time
		/// Page_Load uses it.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
        private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.languageProcessor1 = new global::UIControls.LanguageProcessor(this.components);
            // 
            // languageProcessor1
            // 
            this.languageProcessor1.CurrentLanguage = "tradChinese";
            this.languageProcessor1.RuntimePage = null;
            this.languageProcessor1.RuntimeUserControl = null;
            this.languageProcessor1.UserControlName = null;
        }
		#endregion

        /// <summary>
        /// On OK, saves the settings and sends the user back to FromPage, by script when the
        /// language changed and by Response.Redirect otherwise.
        /// </summary>
        protected void btnOk_Click(object sender, System.EventArgs e)
        {
            // Compared before SaveConfig, because SaveConfig overwrites PreferedLanguage with the
            // selected value.
            bool languageChanged = CurrentSession.Profile.PreferedLanguage != Convert.ToInt16 (ddlPreferedLanguage.SelectedValue);
            SaveConfig();
            
            
            if (languageChanged)
            {
                // change confirmation message show on code behind due to language selection has just changed
                LanguageProcessor lp = new LanguageProcessor () { UserControlName = "Notification", CurrentLanguage = this.CurrentLanguage };
                lp.BindResource ();
                // The OK and Cancel captions come from the Notification resources in the page's
                // current language.
                string ok = lp.GetResource ("_ok");
                string cancel = lp.GetResource ("_cancel");

                // The script climbs frameElement links to the outermost window that still hosts a
                // frame, sets the text of its dlgOk and dlgCancel elements and then navigates to
                // FromPage. Each value is JavaScript-encoded, since it sits inside single-quoted
                // literals. The script needs the page to run inside a frame, as win.frameElement
                // is read first.
                Response.Write("<script>var iget=function(win){var doc = win.frameElement.ownerDocument;var parent = ('defaultView' in doc? doc.defaultView: doc.parentWindow);if (parent.frameElement){return iget(parent);}return parent;};iget(window).document.getElementById('dlgOk').setAttribute('text', '" + HttpUtility.JavaScriptStringEncode(ok) + "');iget(window).document.getElementById('dlgCancel').setAttribute('text', '" + HttpUtility.JavaScriptStringEncode(cancel) + "');window.location.href = '" + HttpUtility.JavaScriptStringEncode(FromPage) + "';</script>"); 
            }
            else
            {
                Response.Redirect(this.FromPage);
            }
        }

        /// <summary>
        /// Leaves without calling SaveConfig, so edits on the form are discarded.
        /// </summary>
        protected void btnCancel_Click(object sender, System.EventArgs e)
        {
           Response.Redirect(this.FromPage);
        }
    }
}
