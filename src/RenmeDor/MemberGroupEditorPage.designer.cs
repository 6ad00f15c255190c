using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class MemberGroupEditorPage
    {
        protected TextBox CaptionField;
        protected CheckBox VisibleBox;
        protected DropDownList ddlAggregation;
        protected CheckBoxList Members;
        protected Button btnOk;
        protected Button CancelButton;
        protected Button EvaluateButton;
    }
}
