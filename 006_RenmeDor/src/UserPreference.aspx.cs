using System;
using System.Data;
using System.Collections;
using System.Configuration;
using System.Web;
using System.Security.Cryptography;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RenmeDor;
using RenmeDor.Common;
using RenmeDor.Common.Dashboard;

namespace RenmeDor
{
    partial class UserPreference : System.Web.UI.Page
    {
        /// <summary>
        /// Item_Name keys used to find rows in the user configuration tables returned by the stored
        /// procedures.
        /// </summary>
        public const string Name_RowsPerPage = "RowsPerPageAdvanceListView";
        public const string Name_ChartDefaultFont = "ChartDefaultFont";
        public const string Name_DefaultFont = "DefaultFont";
        public const string Name_DefaultFontSize = "DefaultFontSize";
        public const string Name_ReportFontSize = "ReportFontSize";
        public const string Name_MobileSwitchSheet = "MobileSwitchSheet";

        /// <summary>
        /// Keys for the default input and import paths used by the check settings.
        /// </summary>
        public const string DefaultCheckSettingInputPath = "DefaultCheckSettingInputPath";
        public const string DefaultCheckSettingImportPath = "DefaultCheckSettingImportPath";

        private void Page_Load(object sender, System.EventArgs e)
        {
            // This tells the export-option control which page hosts it. It is set on every
            // request, before the first-load branch.
            eoc.PageType = "UserPreference";

            // This key is reset to "FirstPage" on every request, postbacks included, before the
            // first-load branch runs.
            Session["eoc.PagingState"] = "FirstPage";

            if (!this.IsPostBack)
            {
                try
                {
                    DataTable dtDefaultLang;
                    string SQL = " select p2.Account_Code  as Code ,p2.Name as Name , isnull(p2.Language_Tag,'') as LangTag , isnull(eMail,'') as Office ";
                    SQL = SQL + "\n from ManagementCenter.dbo.Account as p1, ManagementCenter.dbo.Customer as p2  ";
                    SQL = SQL + "\n where p1.Customer_ID = p2.Entity_ID ";
                    SQL = SQL + "\n   and p1.Account_ID in (select Account_ID from ManagementCenter.dbo.Account_Role where Role_Name=N'DashBoard')";
                    SQL = SQL + "\n   and p1.Disabled=0 ";
                    SQL = SQL + "\n ORDER BY p2.Account_Code ";

                    dtDefaultLang = DbAccess.Query(SQL, ConnectionManager.Provider, ConnectionManager.ConnectionString).Tables[0];

                    // The home-page list holds one entry per enabled account with the DashBoard
                    // role, ordered by code. Its value is the trimmed code.
                    ddlDefaultHomePage.Items.Clear();
                    // Add list of users, display is "name(code)", value is code.
                    foreach (DataRow row in dtDefaultLang.AsEnumerable())
                    {
                        ListItem item = new ListItem(string.Format("{0}({1})", row["Name"].ToString(), row["Code"]), row["Code"].ToString().Trim());
                        ddlDefaultHomePage.Items.Add(item);
                    }

                    DataTable dtAccount;
                    string SQL2 = " select report_auto_save_repeat  from ManagementCenter..account where code=@Code ";

                    dtAccount = DbAccess.Query(SQL2, ConnectionManager.Provider, ConnectionManager.ConnectionString
                                                , DbAccess.CreateParameter("@Code", Context.User.Identity.Name)
                                                ).Tables[0];
                    int shareReportSource = 0;
                    if (dtAccount.Rows.Count > 0)
                    {
                        // A missing row or a value that is not an integer leaves this at 0, so the
                        // "0" entry is selected. Any other number outside the list leaves the
                        // markup's default selection.
                        int.TryParse(dtAccount.Rows[0]["report_auto_save_repeat"].ToString(), out shareReportSource);
                    }

                    // Each index matches the ListItem order in the page markup: -1, 0, 1, 3, 5,
                    // 10, 20, 30. Reordering or inserting items there shifts every mapping below,
                    // so both places must change together.
                    if (shareReportSource == -1)
                    {
                        ddlAutoSaveRepeat.Items[0].Selected = true;
                    }
                    else if (shareReportSource == 0)
                    {
                        ddlAutoSaveRepeat.Items[1].Selected = true;
                    }
                    else if (shareReportSource == 1)
                    {
                        ddlAutoSaveRepeat.Items[2].Selected = true;
                    }
                    else if (shareReportSource == 3)
                    {
                        ddlAutoSaveRepeat.Items[3].Selected = true;
                    }
                    else if (shareReportSource == 5)
                    {
                        ddlAutoSaveRepeat.Items[4].Selected = true;
                    }
                    else if (shareReportSource == 10)
                    {
                        ddlAutoSaveRepeat.Items[5].Selected = true;
                    }
                    else if (shareReportSource == 20)
                    {
                        ddlAutoSaveRepeat.Items[6].Selected = true;
                    }
                    else if (shareReportSource == 30)
                    {
                        ddlAutoSaveRepeat.Items[7].Selected = true;
                    }

                    Label5.Text = Resources.__default.__default_Language.Label_PreferedLanguage;

                    txtEMail.MaxLength = 256;
                    // The e-mail comes from the dashboard-account query above, matched on the
                    // trimmed account code against the signed-in name, case-sensitively. If no row
                    // matches, the box stays empty.
                    foreach (DataRow userRow in dtDefaultLang.Rows)
                    {
                        if (userRow["Code"].ToString().Trim() == Context.User.Identity.Name)
                            txtEMail.Text = userRow["Office"].ToString().Trim();
                    }

                    ddlCurrentFormat.Items.Clear();

                    ListItem defNumberFormat = new ListItem("Default", "0");
                    defNumberFormat.Selected = true;
                    ddlCurrentFormat.Items.Add(defNumberFormat);

                    // The culture name read here picks the extra number-format entry added by the
                    // switch below.
                    Hashtable htEnvTable = ManyLang.GetEnvTable();
                    // The culture name must be present in the environment table. A missing key
                    // throws, which the outer catch shows in lblLogo.
                    string val = htEnvTable[ManyLang.LANGUAGE_CULTURE_NAME].ToString().Trim();
                    switch (val)
                    {
                        case "zh-TW": ddlCurrentFormat.Items.Add(new ListItem("英文表示", "3")); break;
                        case "ja-JP": ddlCurrentFormat.Items.Add(new ListItem("日文", "4")); break;
                        case "fr-FR": ddlCurrentFormat.Items.Add(new ListItem("法文", "5")); break;
                        case "de-DE": ddlCurrentFormat.Items.Add(new ListItem("德文", "6")); break;
                    }


                    // These items are added whatever the culture, so a culture matched by the
                    // switch lists its format twice, e.g. value "3" twice for zh-TW.
                    // ClearSelection then leaves "4" as the only selected entry, replacing the
                    // "Default" selection made above.
                    ddlCurrentFormat.Items.Add(new ListItem("英文表示", "3"));
                    defNumberFormat = new ListItem("日文", "4");
                    defNumberFormat.Selected = true;
                    ddlCurrentFormat.ClearSelection();
                    ddlCurrentFormat.Items.Add(defNumberFormat);
                    ddlCurrentFormat.Items.Add(new ListItem("法文", "5"));
                    ddlCurrentFormat.Items.Add(new ListItem("德文", "6"));


                    #region --> Check Setting
                    // Add for Field Delimeter for Check Setting
                    txtDelimeter.Text = Resources.__default.__default_Export.ExportOptionCtrl_FieldDelimiter_Comma;
                    rdoComma.Checked = true;

                    // Add for Field Name
                    rdoNone.Checked = true;

                    chkColumnHeader.Checked = true;
                    chkRowHierarchy.Checked = true;

                    // The cached export settings use item_id 26 for the delimiter, 27 for the text
                    // qualifier, 28 for column hierarchy and 29 for row hierarchy. The same ids
                    // are deleted in the catch below.
                    if (Session["dtDefaultCheckSettingExport"] != null)
                    {
                        try
                        {
                            DataTable dtDefaultCheckSettingExport = (DataTable)Session["dtDefaultCheckSettingExport"];

                            // Delimiter
                            DataRow[] rows5 = dtDefaultCheckSettingExport.Select("item_id=26");

                            if (rows5.Length > 0)
                            {
                                string item_text = rows5[0]["item_text"].ToString();

                                // The comparisons use localized resource strings, so stored text
                                // must match the current resource values exactly. Unrecognized
                                // text selects "Other" and is shown as-is in the text box.
                                if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_FieldDelimiter_Comma)
                                    rdoComma.Checked = true;
                                else if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_FieldDelimiter_Tab)
                                    rdoTab.Checked = true;
                                else if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_FieldDelimiter_Space)
                                    rdoSpace.Checked = true;
                                else if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_FieldDelimiter_SearchColon)
                                    rdoSemicolon.Checked = true;
                                else
                                    rdoOther.Checked = true;

                                txtDelimeter.Text = item_text;
                            }

                            // Text Qualifier
                            DataRow[] rows6 = dtDefaultCheckSettingExport.Select("item_id=27");

                            if (rows6.Length > 0)
                            {
                                string item_text = rows6[0]["item_text"].ToString();

                                // Any text other than None or single quote is treated as double
                                // quote.
                                if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_None)
                                    rdoNone.Checked = true;
                                else if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_SinglePointer)
                                    rdoSingleQuote.Checked = true;
                                else
                                    rdoDoubleQuote.Checked = true;
                            }

                            // Include Hierarchy
                            DataRow[] rows7 = dtDefaultCheckSettingExport.Select("item_id=28");

                            // bool.Parse accepts only "True" or "False", ignoring case and
                            // surrounding spaces. Anything else throws and reaches the catch
                            // below, which deletes the stored settings.
                            if (rows7.Length > 0)
                                chkColumnHierarchy.Checked = bool.Parse(rows7[0]["item_text"].ToString());


                            // Row Hierarchy
                            DataRow[] rows8 = dtDefaultCheckSettingExport.Select("item_id=29");

                            if (rows8.Length > 0)
                                chkRowHierarchy.Checked = bool.Parse(rows8[0]["item_text"].ToString());
                        }
                        catch
                        {
                            // 當個人設定檢核設定發生錯誤時,清掉個人設定檢核設定
                            Session["dtDefaultCheckSettingExport"] = null;
                            // On any error reading the cached check settings, the cached table is
                            // dropped and the user's stored rows for items 26 to 29 are deleted.
                            // The next load then falls back to comma, no qualifier, header and row
                            // hierarchy. The exception is then rethrown, and the outer catch shows
                            // it in lblLogo.
                            if (Context.User.Identity.Name != null && Context.User.Identity.Name != "")
                            {
                                DbAccess.RunSql(
                                    "Delete from ManagementCenter.dbo.User_Settings where User_ID=@User_ID and item_id in (26,27,28,29)",
                                    ConnectionManager.Provider, ConnectionManager.ConnectionString,
                                    DbAccess.CreateParameter("@User_ID", Context.User.Identity.Name)
                                    );
                            }
                            // The rethrow skips the rest of the first-load setup, including the
                            // font and mobile settings below.
                            throw new System.Data.RowNotInTableException();
                        }
                    }
                    #endregion

                    // The markup already gives these buttons group "a". Setting it again keeps the
                    // three font sizes mutually exclusive.
                    rdoFontLarge.GroupName = "a";
                    rdoFontDefault.GroupName = "a";
                    rdoFontMedium.GroupName = "a";


                    DataSet ds = new DataSet();
                    using (RenmeDor.DataAccess acc = new DataAccess())
                    {
                        acc.CreateCommand();
                        // The user id parameter is declared as a 20-character varchar.
                        acc.AddParameter("@User_ID", SqlDbType.VarChar, 20, Context.User.Identity.Name);

                        ds = acc.ExecuteDataSet(System.Data.CommandType.StoredProcedure, "jobscheduler_GetUserConfigInfo");
                    }

                    // Only the first returned table is read. It holds Item_Name and setting_Value
                    // pairs keyed by the Name_ constants.
                    if (ds.Tables.Count > 0)
                    {
                        //Advanced OLAP Viewer
                        // Use to Store the Font of Chart
                        if (ds.Tables[0] != null)
                        {
                            DataRow[] rows = ds.Tables[0].Select(string.Format("Item_Name='{0}'", Name_ChartDefaultFont));
                            if (rows.Length > 0)
                            {
                                string Chart_Default_Font = rows[0]["setting_Value"].ToString();

                                // Once a chart-font row exists, the session key is always set, to
                                // "" when the stored font is empty.
                                if (Chart_Default_Font != "")
                                {
                                    Session["ChartDefaultFont"] = Chart_Default_Font;
                                }
                                else
                                {
                                    Session["ChartDefaultFont"] = "";
                                }
                            }

                            // Store the Report Font Size
                            DataRow[] rows1 = ds.Tables[0].Select(string.Format("Item_Name='{0}'", Name_ReportFontSize));
                            if (rows1.Length > 0)
                            {
                                // The raw stored value goes to the session even when it matches
                                // none of the three sizes. In that case only the radio button
                                // falls back to the default size.
                                Session["ReportFontSize"] = rows1[0]["setting_Value"].ToString();
                                if (rows1[0]["setting_Value"].ToString() == Resources.__default.__default_Menu.Menu_ButtonFontSize)
                                    rdoFontMedium.Checked = true;
                                else if (rows1[0]["setting_Value"].ToString() == Resources.__default.__default_Menu.Menu_ButtonFontSizeDefault)
                                    rdoFontDefault.Checked = true;
                                else if (rows1[0]["setting_Value"].ToString() == Resources.__default.__default_Menu.Menu_ButtonFontSizeBig)
                                    rdoFontLarge.Checked = true;
                                else
                                    rdoFontDefault.Checked = true;
                            }

                            DataRow[] rows2 = ds.Tables[0].Select(string.Format("Item_Name='{0}'", Name_MobileSwitchSheet));
                            if (rows2.Length > 0)
                            {
                                // The stored value is comma separated, and only its second field
                                // is read. For example, "x,Y" checks the box and "x,N" clears it.
                                // A value with no comma throws IndexOutOfRangeException, which the
                                // outer catch reports in lblLogo.
                                chkMobileSwitchSheet.Checked = rows2[0]["setting_Value"].ToString().Split(',')[1] == "Y";
                            }
                        }
                    }

                    HideOrShow();
                }
                catch (Exception ex)
                {
                    // Any failure during first load replaces the first tab's title with the error
                    // message. Controls set before the failure keep their values.
                    lblLogo.Text = ex.Message.ToString();
                }
            }

        }

        protected void btnOk_Click(object sender, System.EventArgs e)
        {
            #region 先檢查 Field Delimiter 和 Text Qualifier 是否有重複的值

            // These checks reject a delimiter text equal to the single or double quote text,
            // because the delimiter and the text qualifier could then not be told apart. The
            // method returns without saving anything and without any message to the user.
            if (rdoTab.Checked && txtDelimeter.Text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_SinglePointer)
            {
                return;
            }

            if (rdoTab.Checked && txtDelimeter.Text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_DoublePointer)
            {
                return;
            }

            if (rdoSemicolon.Checked && txtDelimeter.Text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_SinglePointer)
            {
                return;
            }

            if (rdoSemicolon.Checked && txtDelimeter.Text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_DoublePointer)
            {
                return;
            }

            if (rdoComma.Checked && txtDelimeter.Text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_SinglePointer)
            {
                return;
            }

            if (rdoComma.Checked && txtDelimeter.Text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_DoublePointer)
            {
                return;
            }

            if (rdoSpace.Checked && txtDelimeter.Text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_SinglePointer)
            {
                return;
            }

            if (rdoSpace.Checked && txtDelimeter.Text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_DoublePointer)
            {
                return;
            }

            // With "Other" an empty delimiter is also rejected. The text box is limited to one
            // character by MaxLength in the markup.
            if (rdoOther.Checked)
            {
                if (txtDelimeter.Text == "")
                {
                    return;
                }

                if (txtDelimeter.Text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_SinglePointer)
                {
                    return;
                }

                if (txtDelimeter.Text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_DoublePointer)
                {
                    return;
                }
            }

            #endregion

            #region --> EMail

            // E-mail and the auto-save prompt are saved in separate service calls. If the second
            // call fails, the new e-mail is already stored.
            using (ApplicationService service = new ApplicationService())
                try
                {
                    service.SetPreferedMail(Context.User.Identity.Name, txtEMail.Text.ToString().Trim());
                }
                catch (ApplicationException ex)
                {
                    ShowMessageText(ex.Message);
                    return;
                }


            using (ApplicationService service = new ApplicationService())
                try
                {
                    // The stored value is the ListItem value, one of "-1", "0", "1", "3", "5",
                    // "10", "20" or "30".
                    service.SetAutoSaveRepeat(Context.User.Identity.Name, ddlAutoSaveRepeat.SelectedValue.ToString().Trim());
                }
                catch (ApplicationException ex)
                {
                    ShowMessageText(ex.Message);
                    return;
                }

            // The page reloads through default2018.aspx with the selected language tag, so the
            // whole UI comes back in that language. The script block only runs if both saves above
            // succeeded.
            RegisterClientScriptBlock("refresh",
            @"<script language='JavaScript'>
                          location.href = 'default2018.aspx?changeLang=" + this.ddlPreferedLanguage.SelectedItem.Value + "';"
                        + @" </script>"); 

            return;
            #endregion
        }

        /// <summary>
        /// This discards the user's edits and rebuilds the form from the stored preference
        /// procedure and from session values. It also relabels the controls with localized text.
        /// </summary>
        protected void btnCancel_Click(object sender, System.EventArgs e)
        {
            try
            {
                DataSet ds = new DataSet();
                using (RenmeDor.DataAccess acc = new DataAccess())
                {
                    acc.CreateCommand();
                    acc.AddParameter("@User_ID", SqlDbType.VarChar, 20, Context.User.Identity.Name);
                    ds = acc.ExecuteDataSet(System.Data.CommandType.StoredProcedure, "Dashboard_getPreference");
                }

                ddlPreferedLanguage.Items.Clear();

                DataTable dt = new DataTable();
                dt.Columns.Add("Language_Description", typeof(string));
                dt.Columns.Add("Language_Tag", typeof(string));
              
                DataRow rowTaiwan = dt.NewRow();
                rowTaiwan["Language_Description"] = "中文(繁體)-台灣";
                rowTaiwan["Language_Tag"] = ManyLang.CN_TAIWAN_CODE;
                dt.Rows.Add(rowTaiwan);
                
                DataRow rowJapan = dt.NewRow();
                rowJapan["Language_Description"] = "日本語/日文";
                rowJapan["Language_Tag"] = ManyLang.JP_JAPAN_CODE;
                dt.Rows.Add(rowJapan);
                
                DataRow rowFrance = dt.NewRow();
                rowFrance["Language_Description"] = "Français/法文";
                rowFrance["Language_Tag"] = ManyLang.FR_FRANCE_CODE;
                dt.Rows.Add(rowFrance);
                
                DataRow rowEnglish = dt.NewRow();
                rowEnglish["Language_Description"] = "English/英文";
                rowEnglish["Language_Tag"] = ManyLang.EN_US_CODE;
                dt.Rows.Add(rowEnglish);
                
                DataRow rowGerman = dt.NewRow();
                rowGerman["Language_Description"] = "Deutsch/德文";
                rowGerman["Language_Tag"] = ManyLang.DE_DE_CODE;
                dt.Rows.Add(rowGerman);
                
                DataRow rowChina = dt.NewRow();
                rowChina["Language_Description"] = "中文(簡体)-中国/簡體を中文";
                rowChina["Language_Tag"] = ManyLang.ZH_CN_CODE;
                dt.Rows.Add(rowChina);
                
                DataRow rowKR = dt.NewRow();
                rowKR["Language_Description"] = "韓語";
                rowKR["Language_Tag"] = ManyLang.KO_KR_CODE;
                dt.Rows.Add(rowKR);

                // Default語言描述
                DataRow rowDefault = dt.NewRow();
                // The "Default" tag is selected only when the session's CurrentCulture is
                // literally "Default".
                rowDefault["Language_Description"] = "日本語(Default:日文)";
                rowDefault["Language_Tag"] = "Default";
                dt.Rows.Add(rowDefault);

                DataView dv = new DataView(dt);

                foreach (DataRowView row in dv)
                {
                    ListItem item = new ListItem(row["Language_Description"].ToString(), row["Language_Tag"].ToString());
                    ddlPreferedLanguage.Items.Add(item);

                    // Session["Accounts"] must hold a Hashtable. If it is absent, the indexer
                    // throws NullReferenceException, which the catch at the end shows in lblLogo.
                    if (row["Language_Tag"].ToString() == Convert.ToString((Session["Accounts"] as Hashtable)["CurrentCulture"]))
                        item.Selected = true;
                    else
                        item.Selected = false;
                }

                txtEMail.MaxLength = 256;
                txtEMail.Text = Convert.ToString((Session["Accounts"] as Hashtable)["EMail"]);


                ///////// Current Format /////////
                PopDropDownListNumberFormat("ddlCurrentFormat", "ddlCurrentFormatText", Convert.ToString((Session["Accounts"] as Hashtable)["NumberFormat"]));

                #region -- Check Setting
                // Add for Field Delimeter for Check Setting
                txtDelimeter.Text = Resources.__default.__default_Export.ExportOptionCtrl_FieldDelimiter_Comma;
                rdoComma.Checked = true;

                // Add for Field Name
                rdoNone.Checked = true;

                chkColumnHeader.Checked = true;
                chkRowHierarchy.Checked = true;

                // This block mirrors the first-load logic, but without a catch. A bad cached value
                // here ends the whole method through the outer catch, and the stored settings are
                // not deleted.
                if (Session["dtDefaultCheckSettingExport"] != null)
                {
                    DataTable dtDefaultCheckSettingExport = (DataTable)Session["dtDefaultCheckSettingExport"];

                    // Delimiter
                    DataRow[] rows5 = dtDefaultCheckSettingExport.Select("item_id=26");

                    if (rows5.Length > 0)
                    {
                        string item_text = rows5[0]["item_text"].ToString();

                        if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_FieldDelimiter_Comma)
                            rdoComma.Checked = true;
                        else if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_FieldDelimiter_Tab)
                            rdoTab.Checked = true;
                        else if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_FieldDelimiter_Space)
                            rdoSpace.Checked = true;
                        else if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_FieldDelimiter_SearchColon)
                            rdoSemicolon.Checked = true;
                        else
                            rdoOther.Checked = true;

                        txtDelimeter.Text = item_text;
                    }

                    // Text Qualifier
                    DataRow[] rows6 = dtDefaultCheckSettingExport.Select("item_id=27");

                    if (rows6.Length > 0)
                    {
                        string item_text = rows6[0]["item_text"].ToString();

                        if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_None)
                            rdoNone.Checked = true;
                        else if (item_text == Resources.__default.__default_Export.ExportOptionCtrl_Qaulifier_SinglePointer)
                            rdoSingleQuote.Checked = true;
                        else
                            rdoDoubleQuote.Checked = true;
                    }

                    // Include Hierarchy
                    DataRow[] rows7 = dtDefaultCheckSettingExport.Select("item_id=28");

                    if (rows7.Length > 0)
                        chkColumnHierarchy.Checked = bool.Parse(rows7[0]["item_text"].ToString());


                    // Row Hierarchy
                    DataRow[] rows8 = dtDefaultCheckSettingExport.Select("item_id=29");

                    if (rows8.Length > 0)
                        chkRowHierarchy.Checked = bool.Parse(rows8[0]["item_text"].ToString());
                }
                #endregion

                rdoFontLarge.GroupName = "a";

                //Advanced OLAP Viewer
                // Use to Store the Font of Chart
                if (ds.Tables[0] != null)
                {
                    DataRow[] rows = ds.Tables[0].Select(string.Format("Item_Name='{0}'", Name_ChartDefaultFont));
                    if (rows.Length > 0)
                    {
                        string Chart_Default_Font = rows[0]["setting_Value"].ToString();

                        // A non-empty stored font fills the list from ChartDefaultRes resource
                        // names. An empty one uses the literal font list further down.
                        if (Chart_Default_Font != "")
                        {
                            Session["ChartDefaultFont"] = Chart_Default_Font;
                            txtChartDefaultFont.Items.Clear();
                            DataTable TablesFonts = new DataTable();
                            TablesFonts.Columns.Add("FontDescription");
                            TablesFonts.Columns.Add("FontName");

                            DataRow rowYahei = TablesFonts.NewRow();
                            rowYahei["FontDescription"] = ChartDefaultRes.ChartDefaultYahei;
                            rowYahei["FontName"] = ChartDefaultRes.ChartDefaultYahei;
                            TablesFonts.Rows.Add(rowYahei);

                            DataRow rowST = TablesFonts.NewRow();
                            rowST["FontDescription"] = ChartDefaultRes.ChartDefaultST;
                            rowST["FontName"] = ChartDefaultRes.ChartDefaultST;
                            TablesFonts.Rows.Add(rowST);

                            DataRow rowMingliUS = TablesFonts.NewRow();
                            rowMingliUS["FontDescription"] = ChartDefaultRes.ChartDefaultMingliUS;
                            rowMingliUS["FontName"] = ChartDefaultRes.ChartDefaultMingliUS;
                            TablesFonts.Rows.Add(rowMingliUS);

                            DataRow rowMSMincho = TablesFonts.NewRow();
                            rowMSMincho["FontDescription"] = ChartDefaultRes.ChartDefaultMSMincho;
                            rowMSMincho["FontName"] = ChartDefaultRes.ChartDefaultMSMincho;
                            TablesFonts.Rows.Add(rowMSMincho);

                            DataRow rowMingliHK = TablesFonts.NewRow();
                            rowMingliHK["FontDescription"] = ChartDefaultRes.ChartDefaultMingliHK;
                            rowMingliHK["FontName"] = ChartDefaultRes.ChartDefaultMingliHK;
                            TablesFonts.Rows.Add(rowMingliHK);

                            DataRow rowLucida = TablesFonts.NewRow();
                            rowLucida["FontDescription"] = ChartDefaultRes.ChartDefaultLucida;
                            rowLucida["FontName"] = ChartDefaultRes.ChartDefaultLucida;
                            TablesFonts.Rows.Add(rowLucida);

                            DataRow rowVerdana = TablesFonts.NewRow();
                            rowVerdana["FontDescription"] = ChartDefaultRes.ChartDefaultVertana;
                            rowVerdana["FontName"] = ChartDefaultRes.ChartDefaultVertana;
                            TablesFonts.Rows.Add(rowVerdana);

                            DataRow rowArial = TablesFonts.NewRow();
                            rowArial["FontDescription"] = ChartDefaultRes.ChartDefaultArial;
                            rowArial["FontName"] = ChartDefaultRes.ChartDefaultArial;
                            TablesFonts.Rows.Add(rowArial);

                            DataRow rowGeorgia = TablesFonts.NewRow();
                            rowGeorgia["FontDescription"] = ChartDefaultRes.ChartDefaultGeorgia;
                            rowGeorgia["FontName"] = ChartDefaultRes.ChartDefaultGeorgia;
                            TablesFonts.Rows.Add(rowGeorgia);

                            DataRow rowCourier = TablesFonts.NewRow();
                            rowCourier["FontDescription"] = ChartDefaultRes.ChartDefaultCourier;
                            rowCourier["FontName"] = ChartDefaultRes.ChartDefaultCourier;
                            TablesFonts.Rows.Add(rowCourier);

                            //翻譯
                            DataTable _TableLang = ManyLang.LoadResources();
                            _TableLang.TableName = "DashBoard_SubMenu";

                            string Sql = string.Format("Page='{0}'", "userpreference.aspx");
                            // Single quotes in the user name are doubled so the name can sit
                            // inside the DataTable filter literal. CopyToDataTable throws
                            // InvalidOperationException when no resource row matches the page, and
                            // the outer catch reports it.
                            DataRow[] FoundRows = _TableLang.Select(Sql).CopyToDataTable().Select(string.Format("Code='{0}'", Context.User.Identity.Name.Replace("'", "''")));

                            string DefaultSheetName = string.Empty;
                            // The font to preselect is read from the "Office" column of the
                            // matching resource row, not from the stored chart font.
                            if (FoundRows.Length > 0)
                                DefaultSheetName = FoundRows[0]["Office"].ToString().Trim();

                            DataView dvFonts = new DataView(TablesFonts);

                            foreach (DataRowView row in dvFonts)
                            {
                                ListItem item = new ListItem(row["FontDescription"].ToString(), row["FontName"].ToString());
                                txtChartDefaultFont.Items.Add(item);

                                // The match is exact and case-sensitive. If no item matches, none
                                // is marked and the browser shows the first font.
                                if (DefaultSheetName.Equals(item.Value))
                                    item.Selected = true;
                                else
                                    item.Selected = false;
                            }
                            
                        }
                        else
                        {
                            // Some values in this list are comma-separated font families, e.g. "ＭＳ
                            // 明朝, PMingLiU". Such a value is used as a single item value.
                            Session["ChartDefaultFont"] = "";

                            txtChartDefaultFont.Items.Clear();
                            DataTable TablesFonts = new DataTable();
                            TablesFonts.Columns.Add("FontDescription");
                            TablesFonts.Columns.Add("FontName");

                            DataRow rowJhengHei = TablesFonts.NewRow();
                            rowJhengHei["FontDescription"] = "微軟正黑體 / Microsoft JhengHei";
                            rowJhengHei["FontName"] = "Microsoft JhengHei";
                            TablesFonts.Rows.Add(rowJhengHei);

                            DataRow rowMingLiU = TablesFonts.NewRow();
                            rowMingLiU["FontDescription"] = "細明體 / MingLiU";
                            rowMingLiU["FontName"] = "MingLiU";
                            TablesFonts.Rows.Add(rowMingLiU);

                            DataRow rowPMingLiU = TablesFonts.NewRow();
                            rowPMingLiU["FontDescription"] = "新細明體,PMingLiU";
                            rowPMingLiU["FontName"] = "新細明體,PMingLiU";
                            TablesFonts.Rows.Add(rowPMingLiU);

                            DataRow rowMSMincho = TablesFonts.NewRow();
                            rowMSMincho["FontDescription"] = "MS Mincho / MS 明朝";
                            rowMSMincho["FontName"] = "MS Mincho";
                            TablesFonts.Rows.Add(rowMSMincho);

                            DataRow rowMSPMincho = TablesFonts.NewRow();
                            rowMSPMincho["FontDescription"] = "MS PMincho / MS P明朝";
                            rowMSPMincho["FontName"] = "MS PMincho";
                            TablesFonts.Rows.Add(rowMSPMincho);

                            DataRow rowShinMinchoRegular = TablesFonts.NewRow();
                            rowShinMinchoRegular["FontDescription"] = "新明朝「標準(英数)」";
                            rowShinMinchoRegular["FontName"] = "新明朝「標準(英数)」";
                            TablesFonts.Rows.Add(rowShinMinchoRegular);

                            DataRow rowShinMinchoBold = TablesFonts.NewRow();
                            rowShinMinchoBold["FontDescription"] = "新明朝「太字(英数)」";
                            rowShinMinchoBold["FontName"] = "新明朝「太字(英数)」";
                            TablesFonts.Rows.Add(rowShinMinchoBold);

                            DataRow rowMSMinchoPMingLiU = TablesFonts.NewRow();
                            rowMSMinchoPMingLiU["FontDescription"] = "PＭＳ 明朝 / PMingLiU";
                            rowMSMinchoPMingLiU["FontName"] = "ＭＳ 明朝, PMingLiU";
                            TablesFonts.Rows.Add(rowMSMinchoPMingLiU);

                            DataTable _TableLang = ManyLang.LoadResources();
                            _TableLang.TableName = "DashBoard_SubMenu";

                            string Sql = string.Format("Page='{0}'", "userpreference.aspx");
                            DataRow[] FoundRows = _TableLang.Select(Sql).CopyToDataTable().Select(string.Format("Code='{0}'", Context.User.Identity.Name.Replace("'", "''")));

                            string DefaultSheetName = string.Empty;
                            if (FoundRows.Length > 0)
                                DefaultSheetName = FoundRows[0]["Office"].ToString().Trim();

                            DataView dvFonts = new DataView(TablesFonts);

                            foreach (DataRowView row in dvFonts)
                            {
                                ListItem item = new ListItem(row["FontDescription"].ToString(), row["FontName"].ToString());
                                txtChartDefaultFont.Items.Add(item);

                                if (DefaultSheetName.Equals(item.Value))
                                    item.Selected = true;
                                else
                                    item.Selected = false;
                            }
                        }
                    }
                }

                // Store the Report Font Size
                if (ds.Tables[0] != null)
                {
                    DataRow[] rows1 = ds.Tables[0].Select(string.Format("Item_Name='{0}'", Name_ReportFontSize));
                    if (rows1.Length > 0)
                    {
                        Session["ReportFontSize"] = rows1[0]["setting_Value"].ToString();
                        if (rows1[0]["setting_Value"].ToString() == Resources.__default.__default_Menu.Menu_ButtonFontSize)
                            rdoFontMedium.Checked = true;
                        else if (rows1[0]["setting_Value"].ToString() == Resources.__default.__default_Menu.Menu_ButtonFontSizeDefault)
                            rdoFontDefault.Checked = true;
                        else if (rows1[0]["setting_Value"].ToString() == Resources.__default.__default_Menu.Menu_ButtonFontSizeBig)
                            rdoFontLarge.Checked = true;
                        else
                            rdoFontDefault.Checked = true;
                    }
                }

                if (ds.Tables[0] != null)
                {
                    DataRow[] rows2 = ds.Tables[0].Select(string.Format("Item_Name='{0}'", Name_MobileSwitchSheet));
                    if (rows2.Length > 0)
                    {
                        chkMobileSwitchSheet.Checked = rows2[0]["setting_Value"].ToString().Split(',')[1] == "Y";
                    }
                }

                //manyLang
                Label7.Text = Resources.__default.__default_Users.Emp_Email;
                Label5.Text = Resources.__default.__default_Language.Label_PreferedLanguage;
                Label9.Text = Resources.__default.__default_Users.Emp_DefuaultFormat;
                Label3.Text = "預設的畫面";
                Label8.Text = Resources.__default.__default_Menu.UserPreference_RecordsPerPage;

                Label1.Text = Resources.__default.__default_Menu.Menu_PageHead;

                //3.Advanced-OLAP-Viewer
                lbChartDefaultFont.Text = Resources.__default.__default_Menu.ChartDefaultFont;
                lbReportFontSize.Text = Resources.__default.__default_Menu.ReportFontSize;

                // This overwrites the localized text assigned on the previous line, so the label
                // always shows the fixed text.
                lbReportFontSize.Text = "顯示樣式";

                chkMobileSwitchSheet.Text = Resources.__default.__default_Menu.Menu_ScrollSwitchSheet;
                
                lbAutoSaveRepeat.Text = Resources.__default.__default_Menu.Menu_AutoSaveTimesRemind;
            }
            catch (Exception ex)
            {
                lblLogo.Text = ex.Message.ToString();
            }
        }

        /// <summary>
        /// 顯示警告訊息
        /// </summary>
        /// <param name="Message"></param>
        private void ShowMessageText(string Message)
        {
            // JavaScriptStringEncode escapes quotes and line breaks, so the message cannot end the
            // alert string literal. The script is written straight into the response ahead of the
            // page markup.
            Response.Write("<script language=javascript>alert('" + HttpUtility.JavaScriptStringEncode(Message) + "');</script>" + Environment.NewLine);
        }

        private void HideOrShow()
        {
            
        }

        /// <summary>
        /// Reset the Current Format
        /// </summary>
        /// <param name="_ddlCurrentFormat"></param>
        /// <param name="_ddlCurrentFormatText"></param>
        /// <param name="Selected_Value">下拉選單預設值</param>
        private void PopDropDownListNumberFormat(string _ddlCurrentFormat, string _ddlCurrentFormatText, string Selected_Value = null)
        {
            // Controls are found by ID anywhere under the page, so the IDs passed in must be
            // unique in the control tree.
            DropDownList ddlCurrentFormat = FindControlRecursive(this, _ddlCurrentFormat) as DropDownList;
            DropDownList ddlCurrentFormatText = FindControlRecursive(this, _ddlCurrentFormatText) as DropDownList;

            // Without the target list there is nothing to fill, so the method returns before
            // touching the session.
            if (ddlCurrentFormat == null)
                return;

            ddlCurrentFormat.Items.Clear(); // reset items

            // 有就取Session
            if (Session["tblNumberFormat"] == null)
                ddlCurrentFormat.Items.Clear();
            else
            {
                // The session table is copied so the view built over it never alters the cached
                // table.
                DataTable tblNumberFormat = ((DataTable)Session["tblNumberFormat"]).Copy();
                DataView dv = new DataView(tblNumberFormat);

                foreach (DataRowView row in dv)
                {
                    ListItem item = new ListItem(row["NumberFormatText"].ToString(), row["NumberFormatCode"].ToString());
                    ddlCurrentFormat.Items.Add(item);

                    // An item is selected when its display text equals the text of the companion
                    // list.
                    if (row["NumberFormatText"].ToString() == ddlCurrentFormatText.Text)
                    {
                        item.Selected = true;
                    }
                    else if (row["NumberFormatText"].ToString() == ddlCurrentFormatText.Text && ddlCurrentFormatText.Text == Resources.__default.__default_Menu.Menu_formatType_Default)
                    {
                        item.Selected = true;
                    }
                    else
                        item.Selected = false;
                }
            }
        }
    }

}
