// Stand-in for the export service (AnalyzerExportFramework): reads the text of an HTML page as rows
// of cells, which the PDF, Excel, PowerPoint and JPG writers lay out.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace AnalyzerExportFramework
{
    internal static class HtmlText
    {
        private const RegexOptions Options = RegexOptions.Singleline | RegexOptions.IgnoreCase;
        private static readonly Regex Hidden = new Regex(@"<(style|script)\b[^>]*>.*?</\1\s*>", Options);
        private static readonly Regex TableRow = new Regex(@"<tr\b[^>]*>(.*?)</tr\s*>", Options);
        private static readonly Regex Cell = new Regex(@"<t([hd])\b[^>]*>(.*?)</t\1\s*>", Options);
        private static readonly Regex Block = new Regex(@"<(br|/?div|/?p|/?table|/?h\d|/?li)\b[^>]*>", Options);
        private static readonly Regex Tag = new Regex(@"<[^>]*>", Options);

        /// <summary>
        /// The page's table rows as their cells' text, and each other line of text as a row of one cell,
        /// in the order they stand.
        /// </summary>
        public static List<string[]> Rows(string html)
        {
            List<string[]> rows = new List<string[]>();
            html = Hidden.Replace(html ?? string.Empty, string.Empty);
            int at = 0;
            foreach (Match row in TableRow.Matches(html))
            {
                AddLines(rows, html.Substring(at, row.Index - at));
                rows.Add(Cell.Matches(row.Groups[1].Value).Cast<Match>().Select(c => Text(c.Groups[2].Value)).ToArray());
                at = row.Index + row.Length;
            }
            AddLines(rows, html.Substring(at));
            return rows;
        }

        private static void AddLines(List<string[]> rows, string html)
        {
            foreach (string line in Block.Replace(html, "\n").Split('\n'))
            {
                string text = Text(line);
                if (text.Length > 0)
                {
                    rows.Add(new[] { text });
                }
            }
        }

        private static string Text(string html)
        {
            return Regex.Replace(HttpUtility.HtmlDecode(Tag.Replace(html, " ")), @"\s+", " ").Trim();
        }

        /// <summary>
        /// The number a cell shows ("14,600.00", "-3.5"), or null when it shows none.
        /// </summary>
        public static double? Number(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
        }
    }
}
