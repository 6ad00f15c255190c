using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class DesignerPage
    {
        protected DropDownList DataSources;
        protected DropDownList Databases;
        protected DropDownList Cubes;
        protected DropDownList Perspectives;
        protected Label ErrorMessage;
        protected HiddenField ContainerId;
        protected HiddenField OpenReportId;
        protected Literal Dashboard;
    }
}
