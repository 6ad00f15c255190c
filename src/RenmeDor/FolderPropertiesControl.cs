using RenmeDor.DataLayer;

namespace RenmeDor
{
    /// <summary>
    /// The name and description of the folder its editor form edits (FolderProperties.ascx).
    /// </summary>
    public partial class FolderPropertiesControl : EditorUserControl
    {
        public override void LoadProperties()
        {
            Folder folder = (Folder)HostForm.CurrentObject;
            FolderName.Text = folder.Name;
            Description.Text = folder.Description;
        }

        public override void SaveProperties()
        {
            Folder folder = (Folder)HostForm.CurrentObject;
            folder.Name = FolderName.Text;
            folder.Description = Description.Text;
        }
    }
}
