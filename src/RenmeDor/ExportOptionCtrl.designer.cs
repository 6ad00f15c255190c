using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class ExportOptionCtrl
    {
        protected HtmlTableRow rowSheets;
        protected CheckBox chkCurrentSheet;
        protected HtmlTableRow rowExpandAll;
        protected CheckBox chkExpandAll;
        protected DropDownList ddlLayout;
        protected DropDownList ddlPaper;
    }
}
