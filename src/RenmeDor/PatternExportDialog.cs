using System;

namespace RenmeDor
{
    /// <summary>
    /// The export of a data source's analytical patterns
    /// (~/dashboard/dialogs/pattern/PatternExport.aspx?datasrcid=…&amp;src=…); Close goes back to the
    /// pattern browser.
    /// </summary>
    public class PatternExportDialog : PatternExportPage
    {
        protected void CloseClick(object sender, EventArgs e)
        {
            Close();
        }
    }
}
