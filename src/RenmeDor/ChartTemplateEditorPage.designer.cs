using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class ChartTemplateEditorPage
    {
        protected DropDownList ddlFolders;
        protected CheckBox chkShared;
        protected DropDownList ddlPeriodBase;
        protected DropDownList ddlFrom;
        protected DropDownList ddlTo;
        protected RadioButton rdoFromFirst;
        protected RadioButton rdoFromLast;
        protected RadioButton rdoFromLastCompleted;
        protected RadioButton rdoFromLastIncomplete;
        protected RadioButton rdoToFirst;
        protected RadioButton rdoToLast;
        protected RadioButton rdoToLastCompleted;
        protected RadioButton rdoToLastIncomplete;
    }
}
