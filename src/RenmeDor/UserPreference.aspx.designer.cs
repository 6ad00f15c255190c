namespace RenmeDor {
    /// <summary>
    /// Partial Class UserPreference
    /// </summary>
    public partial class UserPreference {
        
        /// <summary>
        /// lblLogo 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblLogo;
        
        /// <summary>
        /// Label2 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label2;
        
        /// <summary>
        /// Label4 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label4;
        
        /// <summary>
        /// Label7 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label7;
        
        /// <summary>
        /// txtEMail 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox txtEMail;
        
        /// <summary>
        /// Label5 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label5;
        
        /// <summary>
        /// ddlPreferedLanguage 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.DropDownList ddlPreferedLanguage;
        
        /// <summary>
        /// Label9 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label9;
        
        /// <summary>
        /// ddlCurrentFormat 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.DropDownList ddlCurrentFormat;
        
        /// <summary>
        /// Label8 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label8;
        
        /// <summary>
        /// ddlRowsPerPage 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.DropDownList ddlRowsPerPage;
        
        /// <summary>
        /// lbChartDefaultFont 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lbChartDefaultFont;
        
        /// <summary>
        /// txtChartDefaultFont 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.DropDownList txtChartDefaultFont;
        
        /// <summary>
        /// lbReportFontSize 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lbReportFontSize;
        
        /// <summary>
        /// rdoFontDefault 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoFontDefault;
        
        /// <summary>
        /// rdoFontMedium 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoFontMedium;
        
        /// <summary>
        /// rdoFontLarge 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoFontLarge;
        
        /// <summary>
        /// lbMobileSwitchSheet 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lbMobileSwitchSheet;
        
        /// <summary>
        /// chkMobileSwitchSheet 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.CheckBox chkMobileSwitchSheet;
        
        /// <summary>
        /// Label3 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label3;
        
        /// <summary>
        /// ddlDefaultHomePage 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.DropDownList ddlDefaultHomePage;
        
        /// <summary>
        /// Label1 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label1;
        
        /// <summary>
        /// chkHideBanner 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.CheckBox chkHideBanner;
        
        /// <summary>
        /// lbAutoSaveRepeat 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lbAutoSaveRepeat;
        
        /// <summary>
        /// ddlAutoSaveRepeat 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.DropDownList ddlAutoSaveRepeat;
        
        /// <summary>
        /// eoc 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::ASP.dashboard_dialogs_report_exportoptionctrl_ascx eoc;
        
        /// <summary>
        /// Label6 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label6;
        
        /// <summary>
        /// rdoTab 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoTab;
        
        /// <summary>
        /// rdoSemicolon 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoSemicolon;
        
        /// <summary>
        /// rdoComma 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoComma;
        
        /// <summary>
        /// rdoSpace 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoSpace;
        
        /// <summary>
        /// rdoOther 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoOther;
        
        /// <summary>
        /// txtDelimeter 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox txtDelimeter;
        
        /// <summary>
        /// rowDelimeter 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlTableRow rowDelimeter;
        
        /// <summary>
        /// Label10 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label10;
        
        /// <summary>
        /// rdoNone 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoNone;
        
        /// <summary>
        /// rdoSingleQuote 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoSingleQuote;
        
        /// <summary>
        /// rdoDoubleQuote 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoDoubleQuote;
        
        /// <summary>
        /// rowQualifier 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlTableRow rowQualifier;
        
        /// <summary>
        /// chkColumnHeader 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.CheckBox chkColumnHeader;
        
        /// <summary>
        /// rowHeader 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlTableRow rowHeader;
        
        /// <summary>
        /// chkColumnHierarchy 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.CheckBox chkColumnHierarchy;
        
        /// <summary>
        /// chkRowHierarchy 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.CheckBox chkRowHierarchy;
        
        /// <summary>
        /// rowHierarchy 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlTableRow rowHierarchy;
        
        /// <summary>
        /// Label11 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label Label11;
        
        /// <summary>
        /// rdoHierarchicalCSV 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoHierarchicalCSV;
        
        /// <summary>
        /// rdoFlatCSV 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.RadioButton rdoFlatCSV;
        
        /// <summary>
        /// rCellStyle 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlTableRow rCellStyle;
        
        /// <summary>
        /// btnOk 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnOk;
        
        /// <summary>
        /// btnCancel 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnCancel;
        
        /// <summary>
        /// Form1 控制項
        /// </summary>
        /// <remarks>
        /// 自動產生的欄位。
        /// 若要修改，請將欄位宣告從 Designer 檔案移至程式碼背後檔案。
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;
    }
}
