using System;
using System.Collections.Generic;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.WebUI.WebParts.OLAP;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// A list of metrics: measures of the parts they were taken from, each with its value.
    /// </summary>
    [Serializable]
    public class MetricsViewer : CubeBasedComponent
    {
        public List<string> Metrics = new List<string>();
        public List<string> SlicerMembers = new List<string>();

        /// <summary>
        /// Takes the measure at the index of a pivot table (of its cube when the table shows them
        /// all), on its cube and with its slicer.
        /// </summary>
        public void AddInstanceFrom(DashboardComponent source, int index)
        {
            Analyzer table = (Analyzer)source;
            DataSourceId = table.DataSourceId;
            CatalogName = table.CatalogName;
            CubeName = table.CubeName;
            SlicerMembers = new List<string>(table.SlicerMembers);
            Metrics.Add(table.Measures.Count > 0 ? table.Measures[index] : CubeHtml.MeasureName(table.LoadCubeSchema().Measures[index]));
        }

        public override string Render()
        {
            return Metrics.Count == 0 ? base.Render() : CubeHtml.Values(this, "metrics", Metrics, SlicerMembers);
        }
    }
}
