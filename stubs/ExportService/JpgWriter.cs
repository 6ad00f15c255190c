// Stand-in for the export service (AnalyzerExportFramework): draws the HTML pages' text with
// System.Drawing, one page under the other with its cells in columns, and saves it as a JPEG image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace AnalyzerExportFramework
{
    /// <summary>
    /// Measures every page on a 1x1 bitmap to size one image, then draws each page's bold title,
    /// its rows with multi-cell rows in columns as wide as their widest cell, and a grey rule; the
    /// image is capped at 8000 pixels a side, at the first positive imageDpi or 96.
    /// </summary>
    internal static class JpgWriter
    {
        private const int Padding = 12;

        public static byte[] Write(List<ExportTask> pages)
        {
            using (Font font = new Font(FontFamily.GenericSansSerif, 10))
            using (Font bold = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold))
            using (Bitmap measure = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(measure))
            {
                List<Tuple<string, List<string[]>, float[]>> layouts = new List<Tuple<string, List<string[]>, float[]>>();
                float width = 200, height = Padding;
                float line = font.GetHeight(g) + 4;
                foreach (ExportTask page in pages)
                {
                    List<string[]> rows = HtmlText.Rows(page.html);
                    float[] widths = new float[rows.Count == 0 ? 0 : rows.Max(r => r.Length)];
                    foreach (string[] row in rows)
                    {
                        for (int c = 0; c < row.Length; c++)
                        {
                            float w = g.MeasureString(row[c], font).Width + Padding;
                            if (row.Length > 1)
                            {
                                widths[c] = Math.Max(widths[c], w);
                            }
                            width = Math.Max(width, w + 2 * Padding);
                        }
                    }
                    width = Math.Max(width, widths.Sum() + 2 * Padding);
                    height += line * (rows.Count + 1) + Padding;
                    layouts.Add(Tuple.Create(string.Join(" - ", new[] { page.sheetName, page.partName }.Where(n => !string.IsNullOrEmpty(n)).Distinct()), rows, widths));
                }

                using (Bitmap image = new Bitmap((int)Math.Min(width, 8000), (int)Math.Min(height, 8000)))
                using (Graphics draw = Graphics.FromImage(image))
                using (MemoryStream jpg = new MemoryStream())
                {
                    int dpi = pages.Select(p => p.imageDpi).FirstOrDefault(d => d > 0);
                    image.SetResolution(dpi > 0 ? dpi : 96, dpi > 0 ? dpi : 96);
                    draw.Clear(Color.White);
                    float y = Padding;
                    foreach (Tuple<string, List<string[]>, float[]> layout in layouts)
                    {
                        draw.DrawString(layout.Item1, bold, Brushes.Black, Padding, y);
                        y += line;
                        foreach (string[] row in layout.Item2)
                        {
                            float x = Padding;
                            for (int c = 0; c < row.Length; c++)
                            {
                                draw.DrawString(row[c], font, Brushes.Black, x, y);
                                x += layout.Item3[c];
                            }
                            y += line;
                        }
                        y += Padding;
                        draw.DrawLine(Pens.Gray, 0, y - Padding / 2, image.Width, y - Padding / 2);
                    }
                    image.Save(jpg, ImageFormat.Jpeg);
                    return jpg.ToArray();
                }
            }
        }
    }
}
