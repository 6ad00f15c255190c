using System;
using Newtonsoft.Json.Linq;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// A chart of one measure over the children of a member, drilled out of another chart.
    /// </summary>
    [Serializable]
    public class UniversalChart : CubeBasedComponent
    {
        public string Member = string.Empty;
        public string Measure = string.Empty;

        /// <summary>
        /// Takes the drill: {dataSourceId, catalog, cube, measure, member}.
        /// </summary>
        public void OnDrill2uChart(string chartObject)
        {
            JObject drill = JObject.Parse(chartObject);
            DataSourceId = (int)drill["dataSourceId"];
            CatalogName = (string)drill["catalog"];
            CubeName = (string)drill["cube"];
            Measure = CubeHtml.MeasureName((string)drill["measure"]);
            Member = (string)drill["member"];
            Caption = Member;
        }

        public override string Render()
        {
            return Member == string.Empty ? base.Render() : CubeHtml.Bars(this, Measure, Member + ".Children");
        }
    }
}
