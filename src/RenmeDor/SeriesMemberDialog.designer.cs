using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class SeriesMemberDialog
    {
        protected Infragistics.WebUI.UltraWebTab.UltraWebTab Tabs;
        protected SeriesChartTab General;
        protected CubeObjectsTab CubeObjects;
        protected Button btnOk;
    }
}
