using System;
using System.Web.UI.WebControls;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The measure picker of the dialogs' measure boxes
    /// (~/dashboard/dialogs/map/popup/MeasureSelector.aspx?containerId=…&amp;partId=…): the part's
    /// cube measures by caption.
    /// </summary>
    public partial class MeasureSelectorPage : AnalyzerDialog
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            DashboardComponent part = GetComponent();
            foreach (string name in GetMeasureNames(part))
            {
                Measures.Items.Add(new ListItem(FindMeasure(part, name).Caption, name));
            }
        }
    }
}
