using RenmeDor.Dashboard.StdInterface;
using RenmeDor.WebUI.WebParts;

namespace RenmeDor.Template.Dashboard
{
    /// <summary>
    /// A report's chart (an AnalyticChart part) as a template sets it up.
    /// </summary>
    public class PivotChart
    {
        /// <summary>
        /// The chart types (AnalyticChart's type numbers).
        /// </summary>
        public enum ChartTypes
        {
            Column = 0,
            Bar = 1
        }

        public PivotChart(DashboardComponent instance)
        {
            Instance = instance;
        }

        public DashboardComponent Instance { get; private set; }

        private AnalyticChart Chart
        {
            get { return (AnalyticChart)Instance; }
        }

        public bool ShowLegend
        {
            get { return Chart.ShowLegend; }
            set { Chart.ShowLegend = value; }
        }

        public string LegendPosition
        {
            get { return Chart.LegendPosition; }
            set { Chart.LegendPosition = value; }
        }

        /// <summary>
        /// The measures (by name) the chart shows.
        /// </summary>
        public void ChangeMeasure(params string[] measures)
        {
            Chart.ChangeMeasure(measures);
        }

        /// <summary>
        /// Draws one measure's series as another chart type, on the secondary axis and with its
        /// values when asked, in a colour.
        /// </summary>
        public void ChangeMeasureChartType(string measure, string chartType, bool secondaryAxis, bool showValues, string color)
        {
            Chart.ChangeMeasureChartType(measure, chartType, secondaryAxis, showValues, color);
        }

        /// <summary>
        /// Sets an attribute ("name=value") of the chart (index 0) or of a series (index n).
        /// </summary>
        public void SetTypedAttribute(int index, string attribute)
        {
            Chart.SetTypedAttribute(index, attribute);
        }
    }
}
