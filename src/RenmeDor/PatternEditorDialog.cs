using System;

namespace RenmeDor
{
    /// <summary>
    /// The dialog that saves a part's analysis as an analytical pattern
    /// (~/dashboard/dialogs/pattern/PatternEditor.aspx?containerId=…&amp;partId=…): the user's display
    /// folders and, for those the site allows, sharing.
    /// </summary>
    public class PatternEditorDialog : PatternEditorPage
    {
        protected override void OnLoad(EventArgs e)
        {
            ParseRequest();
            base.OnLoad(e);
            if (!IsPostBack)
            {
                ListFolders();
            }
        }
    }
}
