using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class FolderPropertiesControl
    {
        protected TextBox FolderName;
        protected TextBox Description;
    }
}
