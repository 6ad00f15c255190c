/*
 * Lists the part's cube measures as check boxes on first load, checked where the part already
 * shows one, and on OK turns the checked names into measure unique names for the table. The
 * property change, restructure, chart refresh and log step run as one cancellable task; the redraw
 * and dialog close follow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using RenmeDor.Adapter.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The measures of an Analyzer part (~/dashboard/dialogs/analyzer/Measures.aspx?containerId=…
    /// &amp;partId=…[&amp;dropzone=true]): the cube's measures, those the table shows checked; OK
    /// makes the table show the checked ones.
    /// </summary>
    public partial class MeasuresDialog : AnalyzerDialogV2
    {
        protected override void OnLoad(EventArgs e)
        {
            ParseRequest();
            if (Component == null)
            {
                RedirectToErrPage("The part is not open.");
            }
            base.OnLoad(e);
            if (!IsPostBack)
            {
                DimensionLabel.Text = FindDimension("Measures").Caption;
                foreach (string name in ((CubeSchema)Component.Invoke("LoadCubeSchema")).Measures)
                {
                    MeasureBox.Items.Add(new ListItem(name) { Selected = FindMeasure(name) != null });
                }
            }
        }

        protected void OkClick(object sender, EventArgs e)
        {
            // List item values are plain names, so "Sales" becomes "[Measures].[Sales]"; nothing
            // checked gives an empty list.
            List<string> measures = MeasureBox.Items.Cast<ListItem>().Where(i => i.Selected).Select(i => "[Measures].[" + i.Value + "]").ToList();
            DispatchCancellableTask(() =>
            {
                SetProperty("Measures", measures);
                Restructure(true);
                RefreshCharts();
                LogStep("_measures");
            });
            RedrawComponent();
            CloseDialog();
        }
    }
}
