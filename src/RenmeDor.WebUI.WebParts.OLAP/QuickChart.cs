/*
 * Queries the part's cube through the inherited Query and copies the cell set into one grid of
 * nullable values and one of formatted texts, both indexed by series and then category. From that
 * grid it builds four outputs: the PNG with its image map, the XML document, the JSON document and
 * the HTML bar table. The image, map and documents are stored in the container before the markup
 * that points at them is returned. LinkScorecard replaces the layout with one row hierarchy and
 * one measure, then calls Refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Microsoft.AnalysisServices.AdomdClient;
using Newtonsoft.Json.Linq;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.WebUI.WebParts.OLAP
{
    /// <summary>
    /// A bar chart of a pivot table's cells: a category for each row, a series for each column.
    /// Rendering puts the chart into the dashboard's bag, under keys of the part: the PNG image
    /// ("I…png", with its image map), and the chart data as XML and JSON for client chart
    /// libraries ("C…xml", "C…json"), which the render handlers serve; the chart's element holds
    /// the bars as HTML until a client library draws it. Zoomed out of a scorecard, it charts one
    /// measure over the members of a hierarchy.
    /// </summary>
    [Serializable]
    public class QuickChart : Analyzer
    {
        public const int DefaultWidth = 400;
        public const int DefaultHeight = 300;

        /// <summary>
        /// Draw picks a series' colour by its index modulo the five entries, so a sixth series
        /// reuses the first colour.
        /// </summary>
        private static readonly Color[] Colors = { Color.SteelBlue, Color.DarkOrange, Color.SeaGreen, Color.IndianRed, Color.MediumPurple };

        /// <summary>
        /// The image key uses the "I" prefix, while the XML and JSON keys share "C" and differ only
        /// by extension.
        /// </summary>
        public string ImageKey
        {
            get { return "I" + ClientId + ".png"; }
        }

        public string XmlKey
        {
            get { return "C" + ClientId + ".xml"; }
        }

        public string JsonKey
        {
            get { return "C" + ClientId + ".json"; }
        }

        public override string GetOverridenOutput()
        {
            // A part without a cube renders nothing and runs no query.
            if (CubeName == string.Empty)
            {
                return string.Empty;
            }
            CellSet cs = Query();
            TupleCollection columns = cs.Axes[0].Set.Tuples;
            // With only a column axis the cell set is one-dimensional. A single category with an
            // empty name then takes the place of rows, so each series still gets one value.
            bool hasRows = cs.Axes.Count > 1;
            List<string> categories = hasRows ? cs.Axes[1].Set.Tuples.Cast<Microsoft.AnalysisServices.AdomdClient.Tuple>().Select(TupleText).ToList() : new List<string> { string.Empty };
            List<string> series = columns.Cast<Microsoft.AnalysisServices.AdomdClient.Tuple>().Select(TupleText).ToList();
            // The grids follow the cell set's order, so [s, c] matches Cells[column, row].
            double?[,] values = new double?[series.Count, categories.Count];
            string[,] formatted = new string[series.Count, categories.Count];
            for (int s = 0; s < series.Count; s++)
            {
                for (int c = 0; c < categories.Count; c++)
                {
                    Cell cell = hasRows ? cs.Cells[s, c] : cs.Cells[s];
                    // An empty cell stays null, so the XML writes an empty value and the JSON a
                    // null, while Bars and Draw treat it as 0.
                    values[s, c] = cell.Value == null || cell.Value is DBNull ? (double?)null : Convert.ToDouble(cell.Value, CultureInfo.InvariantCulture);
                    formatted[s, c] = cell.FormattedValue;
                }
            }

            // A client size of zero or less falls back to 400 by 300.
            int width = ClientWidth > 0 ? ClientWidth : DefaultWidth;
            int height = ClientHeight > 0 ? ClientHeight : DefaultHeight;
            string map;
            // The usemap name written below must equal the map name Draw builds, map_ plus
            // ClientId.
            Container.BinaryBag[ImageKey] = Draw(categories, series, values, width, height, out map);
            Container.ImageMaps[ImageKey] = map;
            Container.BinaryBag[XmlKey] = ChartXml(categories, series, values);
            Container.BinaryBag[JsonKey] = ChartJson(categories, series, values);

            // The ampersand is written already escaped because this query string goes into HTML
            // attributes.
            string query = "?containerId=" + Container.Id + "&amp;key=";
            return string.Format("<img src=\"../dashboard/RenderBinary.axd{0}{1}\" width=\"{2}\" height=\"{3}\" usemap=\"#map_{4}\" alt=\"{5}\"/>"
                + "<div class=\"chart\" data-xml=\"../dashboard/RenderChartXML.axd{0}{6}\" data-json=\"../dashboard/RenderChartJSON.axd{0}{7}\">{8}</div>",
                query, ImageKey, width, height, ClientId, HttpUtility.HtmlAttributeEncode(Caption), XmlKey, JsonKey, Bars(categories, values, formatted));
        }

        /// <summary>
        /// Charts the measure over the members of the hierarchy, on the scorecard's cube.
        /// </summary>
        public void LinkScorecard(DashboardComponent scorecard, string hierarchy, string measure)
        {
            // The cast throws InvalidCastException when the scorecard is not cube based.
            CubeBasedComponent source = (CubeBasedComponent)scorecard;
            DataSourceId = source.DataSourceId;
            CatalogName = source.CatalogName;
            CubeName = source.CubeName;
            RowHierarchies = new List<string> { hierarchy };
            ColumnHierarchies = new List<string>();
            // A bare name such as Sales becomes [Measures].[Sales], while a name starting with a
            // bracket is kept as it is.
            Measures = new List<string> { measure.StartsWith("[") ? measure : "[Measures].[" + measure + "]" };
            Refresh();
        }

        /// <summary>
        /// The bars as HTML: a line a category, each series' bar as long as its share of the largest value.
        /// </summary>
        private static string Bars(List<string> categories, double?[,] values, string[,] formatted)
        {
            // Nulls count as 0, and DefaultIfEmpty keeps Max from throwing on an empty grid.
            double max = values.Cast<double?>().Select(v => v ?? 0).DefaultIfEmpty(0).Max();
            StringBuilder html = new StringBuilder("<table class=\"bars\">");
            for (int c = 0; c < categories.Count; c++)
            {
                html.AppendFormat("<tr><th>{0}</th>", HttpUtility.HtmlEncode(categories[c]));
                for (int s = 0; s < values.GetLength(0); s++)
                {
                    // A bar's width is its share of the largest value. For example, values 50 and
                    // 200 give widths 25% and 100%. If the largest value is 0 or less, every width
                    // is 0.
                    html.AppendFormat("<td><div class=\"bar\" style=\"width:{0}%\"></div>{1}</td>", max > 0 ? (int)Math.Round(100 * (values[s, c] ?? 0) / max) : 0, HttpUtility.HtmlEncode(formatted[s, c]));
                }
                html.Append("</tr>");
            }
            return html.Append("</table>").ToString();
        }

        private static string TupleText(Microsoft.AnalysisServices.AdomdClient.Tuple tuple)
        {
            // A tuple over several hierarchies is labelled with its members' captions joined by "
            // / ", for example "Bikes / Europe".
            return string.Join(" / ", tuple.Members.Cast<Member>().Select(m => m.Caption));
        }

        private string ChartXml(List<string> categories, List<string> series, double?[,] values)
        {
            XElement chart = new XElement("chart", new XAttribute("caption", Caption),
                new XElement("categories", categories.Select(c => new XElement("category", new XAttribute("label", c)))));
            for (int s = 0; s < series.Count; s++)
            {
                // Each dataset has one set per category, in category order, so a client pairs the
                // i-th set with the i-th category. Values are written in invariant culture.
                chart.Add(new XElement("dataset", new XAttribute("seriesName", series[s]), categories.Select((c, i) =>
                    new XElement("set", new XAttribute("value", values[s, i].HasValue ? values[s, i].Value.ToString(CultureInfo.InvariantCulture) : string.Empty)))));
            }
            return chart.ToString(SaveOptions.DisableFormatting);
        }

        private string ChartJson(List<string> categories, List<string> series, double?[,] values)
        {
            JArray data = new JArray();
            for (int s = 0; s < series.Count; s++)
            {
                // Each series' data array lines up with the categories array by index.
                data.Add(new JObject { { "name", series[s] }, { "data", new JArray(categories.Select((c, i) => values[s, i])) } });
            }
            return new JObject { { "caption", Caption }, { "categories", new JArray(categories) }, { "series", data } }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The bars as a PNG of that size, with the image map that names each bar's value.
        /// </summary>
        private byte[] Draw(List<string> categories, List<string> series, double?[,] values, int width, int height, out string map)
        {
            const int margin = 10, labelHeight = 16;
            // Both bounds start at 0, so the zero line always lies inside the plot: at the bottom
            // for all-positive data and at the top for all-negative data.
            double max = 0, min = 0;
            foreach (double? v in values)
            {
                max = Math.Max(max, v ?? 0);
                min = Math.Min(min, v ?? 0);
            }
            // A flat range, such as all zeros, becomes 1 so the scaling below never divides by
            // zero.
            double range = max - min == 0 ? 1 : max - min;
            int plotHeight = Math.Max(height - 2 * margin - labelHeight, 1);
            // This is the pixel row of value 0. For example, with max 100, min -50 and plotHeight
            // 150, range is 150 and zeroY = 10 + 100 = 110.
            int zeroY = margin + (int)Math.Round(plotHeight * max / range);
            // Categories get equal slots, and a category's bars share the middle 80% of its slot,
            // leaving 10% on each side.
            float slot = (float)(width - 2 * margin) / Math.Max(categories.Count, 1);
            float bar = slot * 0.8f / Math.Max(series.Count, 1);
            StringBuilder areas = new StringBuilder();
            using (Bitmap bitmap = new Bitmap(Math.Max(width, 1), Math.Max(height, 1)))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 8f))
            {
                g.Clear(Color.White);
                for (int c = 0; c < categories.Count; c++)
                {
                    float left = margin + c * slot + slot * 0.1f;
                    for (int s = 0; s < series.Count; s++)
                    {
                        double v = values[s, c] ?? 0;
                        // A positive bar starts at its value's row, and a negative bar starts at
                        // the zero line and runs down. With the numbers above, 60 gives top 50 and
                        // height 60, ending at 110. Then -30 gives top min(110, 140) = 110 and
                        // height 30.
                        int top = Math.Min(zeroY, margin + (int)Math.Round(plotHeight * (max - v) / range));
                        // The height is at least 1 pixel, so a zero or empty value still shows a
                        // hairline and gets a map area.
                        int barHeight = Math.Max((int)Math.Round(plotHeight * Math.Abs(v) / range), 1);
                        // Making the bar one pixel narrower than its step leaves a gap between
                        // neighbouring series.
                        RectangleF r = new RectangleF(left + s * bar, top, Math.Max(bar - 1, 1), barHeight);
                        using (Brush brush = new SolidBrush(Colors[s % Colors.Length]))
                        {
                            g.FillRectangle(brush, r);
                        }
                        // The area takes the rectangle's truncated corners. Its title shows the
                        // raw value, which is empty for a null cell.
                        areas.AppendFormat("<area shape=\"rect\" coords=\"{0},{1},{2},{3}\" title=\"{4}\"/>", (int)r.Left, (int)r.Top, (int)r.Right, (int)r.Bottom,
                            HttpUtility.HtmlAttributeEncode(string.Format("{0} {1}: {2}", categories[c], series[s], values[s, c])));
                    }
                    // The category label is laid out in the strip below the plot, one slot wide.
                    g.DrawString(categories[c], font, Brushes.Black, new RectangleF(margin + c * slot, height - margin - labelHeight, slot, labelHeight));
                }
                // The zero line is drawn after the bars, so it lies on top of them.
                g.DrawLine(Pens.Gray, margin, zeroY, width - margin, zeroY);
                map = string.Format("<map name=\"map_{0}\">{1}</map>", ClientId, areas);
                using (MemoryStream png = new MemoryStream())
                {
                    bitmap.Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }
        }
    }
}
