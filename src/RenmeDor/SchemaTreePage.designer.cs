using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class SchemaTreePage
    {
        protected Infragistics.WebUI.UltraWebNavigator.UltraWebTree Tree;
        protected global::UIControls.WebTree.WebTree Criteria;
        protected TextBox NodeTag;
        protected DropDownList Criterion;
        protected TextBox First;
        protected TextBox Second;
        protected Button SetButton;
        protected Button RemoveButton;
        protected Button ReleaseButton;
    }
}
