using System;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// A chart of one measure over the members of a hierarchy, zoomed out of a scorecard.
    /// </summary>
    [Serializable]
    public class QuickChart : CubeBasedComponent
    {
        public string Hierarchy = string.Empty;
        public string Measure = string.Empty;

        /// <summary>
        /// Charts the measure over the hierarchy's members on the scorecard's cube.
        /// </summary>
        public void LinkScorecard(DashboardComponent scorecard, string hierarchy, string measure)
        {
            CubeBasedComponent source = (CubeBasedComponent)scorecard;
            DataSourceId = source.DataSourceId;
            CatalogName = source.CatalogName;
            CubeName = source.CubeName;
            Hierarchy = hierarchy;
            Measure = CubeHtml.MeasureName(measure);
        }

        public override string Render()
        {
            return Hierarchy == string.Empty ? base.Render() : CubeHtml.Bars(this, Measure, Hierarchy + ".Children");
        }
    }
}
