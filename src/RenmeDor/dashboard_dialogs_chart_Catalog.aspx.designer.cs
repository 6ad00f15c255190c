using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

/// <summary>
/// The controls of ~/dashboard/dialogs/chart/Catalog.aspx.
/// </summary>
public partial class dashboard_dialogs_chart_Catalog
{
    protected HtmlHead head;
    protected HtmlForm form1;
    protected HtmlInputText txtSearch;
    protected HtmlTableRow rowOptions;
    protected Label Label2;
    protected Label Label3;
    protected RadioButton rdoBottom;
    protected RadioButton rdoTop;
    protected RadioButton rdoLeft;
    protected RadioButton rdoRight;
    protected DropDownList ddlSheets;
    protected Button btnNext;
    protected Button btnCancel;
    protected UIControls.LanguageProcessor2 Language;
    protected Label lblCaptionCreate;
    protected Label lblCaptionChoose;
    protected Label lblSearch;
    protected Label lblNewSheet;
    protected Label lblAllCharts;
    protected HiddenField PostBackData;
}
