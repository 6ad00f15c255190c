using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class ObjectPermissionPage
    {
        protected RenmeDor.WebUI.PermissionConfig Permissions;
        protected TextBox MemberId;
        protected TextBox MemberName;
        protected DropDownList MemberType;
        protected Button AddButton;
        protected Button SaveButton;
    }
}
