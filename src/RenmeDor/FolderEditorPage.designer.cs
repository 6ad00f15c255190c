using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class FolderEditorPage
    {
        protected FolderPropertiesControl Properties;
        protected Button SaveButton;
    }
}
