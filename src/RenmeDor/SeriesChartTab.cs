using System;

namespace RenmeDor
{
    /// <summary>
    /// The General tab of the series member editor (SeriesChartGeneralTab.ascx): it registers the
    /// dropdown dialogs of its dimension, measure and KPI boxes.
    /// </summary>
    public class SeriesChartTab : SeriesChartGeneralTab
    {
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            RegisterDropdowns();
        }
    }
}
