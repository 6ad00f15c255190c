using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.AnalysisServices.AdomdClient;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// Queries a part's cube and writes the answer as plain HTML: bars (a chart) or a value list.
    /// </summary>
    internal static class CubeHtml
    {
        /// <summary>
        /// One bar a member of the set, as long as its share of the largest value of the measure.
        /// </summary>
        public static string Bars(CubeBasedComponent part, string measure, string set)
        {
            CellSet cs = Query(part, string.Format("SELECT {{{0}}} ON COLUMNS, {1} ON ROWS FROM [{2}]", measure, set, part.CubeName));
            List<double> values = Enumerable.Range(0, cs.Axes[1].Set.Tuples.Count).Select(i => Convert.ToDouble(cs.Cells[0, i].Value ?? 0.0)).ToList();
            double max = values.Count == 0 ? 0 : values.Max();
            StringBuilder html = Begin(part, "chart").Append("<table class=\"bars\">");
            for (int i = 0; i < values.Count; i++)
            {
                html.AppendFormat("<tr><th>{0}</th><td><div class=\"bar\" style=\"width:{1}%\"></div>{2}</td></tr>", Caption(cs.Axes[1].Set.Tuples[i]),
                    max > 0 ? (int)Math.Round(100 * values[i] / max) : 0, HttpUtility.HtmlEncode(cs.Cells[0, i].FormattedValue));
            }
            return html.Append("</table></div>").ToString();
        }

        /// <summary>
        /// The measures' values for the slicer members, one line a measure.
        /// </summary>
        public static string Values(CubeBasedComponent part, string cssClass, IEnumerable<string> measures, IEnumerable<string> slicer)
        {
            string mdx = string.Format("SELECT {{{0}}} ON COLUMNS FROM [{1}]", string.Join(", ", measures), part.CubeName);
            if (slicer.Any())
            {
                mdx += " WHERE (" + string.Join(", ", slicer) + ")";
            }
            CellSet cs = Query(part, mdx);
            StringBuilder html = Begin(part, cssClass).Append("<table class=\"values\">");
            for (int i = 0; i < cs.Axes[0].Set.Tuples.Count; i++)
            {
                html.AppendFormat("<tr><th>{0}</th><td>{1}</td></tr>", Caption(cs.Axes[0].Set.Tuples[i]), HttpUtility.HtmlEncode(cs.Cells[i].FormattedValue));
            }
            return html.Append("</table></div>").ToString();
        }

        /// <summary>
        /// A measure given by name or by unique name, as its unique name.
        /// </summary>
        public static string MeasureName(string measure)
        {
            return measure.StartsWith("[") ? measure : "[Measures].[" + measure + "]";
        }

        private static StringBuilder Begin(DashboardComponent part, string cssClass)
        {
            return new StringBuilder().AppendFormat("<div id=\"{0}\" class=\"part {1}\"><div class=\"caption\">{2}</div>", part.ClientId, cssClass, HttpUtility.HtmlEncode(part.Caption));
        }

        private static CellSet Query(CubeBasedComponent part, string mdx)
        {
            using (SharedConnection sc = new SharedConnection(part.DataSourceId, part.CatalogName))
            {
                return sc.ExecuteCellSet(mdx);
            }
        }

        private static string Caption(Microsoft.AnalysisServices.AdomdClient.Tuple tuple)
        {
            return HttpUtility.HtmlEncode(string.Join(" / ", tuple.Members.Cast<Member>().Select(m => m.Caption)));
        }
    }
}
