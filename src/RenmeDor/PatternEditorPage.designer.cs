using System.Web.UI.WebControls;

public partial class PatternEditorPage
{
    protected CheckBox SharedButton;
    protected DropDownList DisplayFolders;
}
