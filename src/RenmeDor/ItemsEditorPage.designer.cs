using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class ItemsEditorPage
    {
        protected ListBox Items;
        protected Button EditButton;
        protected Button CopyButton;
        protected Button NewButton;
    }
}
