using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.AnalysisServices.AdomdClient;
using Newtonsoft.Json;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.WebUI.WebParts.OLAP;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// A chart of the rows of its source table: one series a measure (a measure of the cube or one
    /// the table calculates). It renders bars (or marks, for a series of another type) and leaves
    /// its data, as JSON, in the dashboard's binary bag under its client id for the chart client.
    /// </summary>
    [Serializable]
    public class AnalyticChart : CubeBasedComponent
    {
        /// <summary>
        /// The chart types by number.
        /// </summary>
        public static readonly string[] TypeNames = { "column", "bar", "line", "pie", "area", "radar", "point", "bubble", "xyscatter", "xyscatterbubble",
            "pareto", "", "pyramid", "funnel", "histogram", "boxplot", "stock", "range", "waterfall" };

        /// <summary>
        /// How one measure's series is drawn.
        /// </summary>
        [Serializable]
        public class Series
        {
            public string Measure = string.Empty;
            public string ChartType = string.Empty;
            public bool SecondaryAxis;
            public bool ShowValues = true;
            public string Color = string.Empty;
        }

        public DashboardComponent Source;
        public int ChartType;
        public string UChartType = string.Empty;
        public bool Clustered;
        public bool ShowValues = true;
        public bool Stacked;
        public bool ShowLegend;
        public string LegendPosition = string.Empty;
        public List<string> Measures = new List<string>();
        public List<Series> SeriesStyles = new List<Series>();
        public List<string> Attributes = new List<string>();

        public void SetChartType(int chartType)
        {
            ChartType = chartType;
            UChartType = string.Empty;
        }

        /// <summary>
        /// The chart type by name (column, bar, line …); an unknown name gives a column chart.
        /// </summary>
        public void ChangeChartType(string name)
        {
            SetChartType(Math.Max(0, Array.IndexOf(TypeNames, name)));
        }

        /// <summary>
        /// A chart type of the chart designer's catalog (charts.json), by id.
        /// </summary>
        public void SetUChartType(string id)
        {
            UChartType = id;
        }

        /// <summary>
        /// Charts the table's rows, on its cube; a chart without measures takes the table's.
        /// </summary>
        public void SetSource(DashboardComponent source)
        {
            Source = source;
            CubeBasedComponent cube = source as CubeBasedComponent;
            if (cube != null)
            {
                DataSourceId = cube.DataSourceId;
                CatalogName = cube.CatalogName;
                CubeName = cube.CubeName;
            }
            Analyzer table = source as Analyzer;
            if (Measures.Count == 0 && table != null)
            {
                Measures.AddRange(table.Measures);
            }
        }

        public void ChangeMeasure(params string[] measures)
        {
            Measures = measures.Select(UniqueName).ToList();
        }

        public void ChangeMeasureChartType(string measure, string chartType, bool secondaryAxis, bool showValues, string color)
        {
            SeriesStyles.RemoveAll(s => s.Measure == UniqueName(measure));
            SeriesStyles.Add(new Series { Measure = UniqueName(measure), ChartType = chartType, SecondaryAxis = secondaryAxis, ShowValues = showValues, Color = color });
        }

        public void SetTypedAttribute(int index, string attribute)
        {
            Attributes.Add(index + ":" + attribute);
        }

        private static string UniqueName(string measure)
        {
            return measure.StartsWith("[") ? measure : "[Measures].[" + measure.Replace("]", "]]") + "]";
        }

        private string TypeName
        {
            get { return UChartType != string.Empty ? UChartType : TypeNames[ChartType]; }
        }

        /// <summary>
        /// The chart's data: its type, the row captions and a series of values a measure.
        /// </summary>
        private object Data(CellSet cs)
        {
            List<Microsoft.AnalysisServices.AdomdClient.Tuple> rows = cs.Axes.Count > 1 ? cs.Axes[1].Set.Tuples.ToList() : new List<Microsoft.AnalysisServices.AdomdClient.Tuple>();
            return new
            {
                type = TypeName,
                clustered = Clustered,
                stacked = Stacked,
                legend = ShowLegend ? LegendPosition : null,
                attributes = Attributes,
                categories = rows.Select(r => string.Join(" / ", r.Members.Cast<Member>().Select(m => m.Caption))),
                series = Enumerable.Range(0, cs.Axes[0].Set.Tuples.Count).Select(c =>
                {
                    Series style = SeriesStyles.Find(s => s.Measure == Measures[c]) ?? new Series { ChartType = TypeName, ShowValues = ShowValues };
                    return new
                    {
                        name = cs.Axes[0].Set.Tuples[c].Members[0].Caption,
                        type = style.ChartType,
                        color = style.Color,
                        secondaryAxis = style.SecondaryAxis,
                        values = Enumerable.Range(0, rows.Count).Select(r => cs.Cells[c, r].Value),
                        labels = style.ShowValues ? Enumerable.Range(0, rows.Count).Select(r => cs.Cells[c, r].FormattedValue) : null
                    };
                })
            };
        }

        private CellSet Query()
        {
            Analyzer table = Source as Analyzer;
            return table == null || table.CubeName == string.Empty || Measures.Count == 0 ? null : table.QueryMeasures(Measures);
        }

        /// <summary>
        /// A bar a value, as long as its share of the largest value of the chart; a series drawn as
        /// another type is a mark in its colour.
        /// </summary>
        public override string Render()
        {
            CellSet cs = Query();
            if (cs == null)
            {
                return base.Render();
            }
            string json = JsonConvert.SerializeObject(Data(cs));
            if (Container != null)
            {
                Container.BinaryBag[ClientId] = json;
            }
            int columns = cs.Axes[0].Set.Tuples.Count, rows = cs.Axes.Count > 1 ? cs.Axes[1].Set.Tuples.Count : 0;
            double max = Enumerable.Range(0, columns).SelectMany(c => Enumerable.Range(0, rows).Select(r => Math.Abs(Convert.ToDouble(cs.Cells[c, r].Value ?? 0.0)))).DefaultIfEmpty(0).Max();
            StringBuilder html = new StringBuilder().AppendFormat("<div id=\"{0}\" class=\"part chart {1}{2}\" data-key=\"{0}\"><div class=\"caption\">{3}</div><table class=\"bars\">",
                ClientId, HttpUtility.HtmlAttributeEncode(TypeName), Clustered ? " clustered" : string.Empty, HttpUtility.HtmlEncode(Caption));
            if (ShowLegend)
            {
                html.AppendFormat("<tr class=\"legend {0}\"><th></th><td>{1}</td></tr>", HttpUtility.HtmlAttributeEncode(LegendPosition),
                    string.Join(" ", Enumerable.Range(0, columns).Select(c => "<span>" + HttpUtility.HtmlEncode(cs.Axes[0].Set.Tuples[c].Members[0].Caption) + "</span>")));
            }
            for (int r = 0; r < rows; r++)
            {
                html.AppendFormat("<tr><th>{0}</th><td>", HttpUtility.HtmlEncode(string.Join(" / ", cs.Axes[1].Set.Tuples[r].Members.Cast<Member>().Select(m => m.Caption))));
                for (int c = 0; c < columns; c++)
                {
                    Series style = SeriesStyles.Find(s => s.Measure == Measures[c]);
                    double value = Convert.ToDouble(cs.Cells[c, r].Value ?? 0.0);
                    string label = style == null && !ShowValues || style != null && !style.ShowValues ? string.Empty : HttpUtility.HtmlEncode(cs.Cells[c, r].FormattedValue);
                    html.Append(style == null || style.ChartType == TypeName
                        ? string.Format("<div class=\"bar\" style=\"width:{0}%\"></div>{1}", max > 0 ? (int)Math.Round(100 * Math.Abs(value) / max) : 0, label)
                        : string.Format("<span class=\"{0}\" style=\"color:{1}\">{2}</span>", HttpUtility.HtmlAttributeEncode(style.ChartType), HttpUtility.HtmlAttributeEncode(style.Color), label));
                }
                html.Append("</td></tr>");
            }
            return html.Append("</table></div>").ToString();
        }

        /// <summary>
        /// The chart client asks for the chart's data ("chartdata"), as JSON.
        /// </summary>
        public override string HandleJSClientRequest(string command, dynamic props)
        {
            CellSet cs = command == "chartdata" ? Query() : null;
            return cs == null ? base.HandleJSClientRequest(command, (object)props) : JsonConvert.SerializeObject(Data(cs));
        }
    }
}
