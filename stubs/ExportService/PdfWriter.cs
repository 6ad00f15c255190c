// Stand-in for the export service (AnalyzerExportFramework): writes a PDF 1.4 file with one page per
// HTML page, holding the page's text laid out in columns (Helvetica, WinAnsi).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AnalyzerExportFramework
{
    /// <summary>
    /// Objects are numbered 1 catalog, 2 page tree, 3 font, then 4+2i and 5+2i for page i and its
    /// content, and the xref lists each one's byte offset in the Latin-1 output, where text beyond
    /// code 255 becomes "?". Text width is guessed at 0.55 em a character, and the size drops from
    /// 10 points to fit the widest line and every 1.4-em row within margins of 0.5 inch unless set:
    /// a 100-character line on A4 portrait gives (595-72)/55, about 9.5 points.
    /// </summary>
    internal static class PdfWriter
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        public static byte[] Write(List<ExportTask> pages)
        {
            List<string> objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            for (int i = 0; i < pages.Count; i++)
            {
                float[] size = PaperSize(pages[i]);
                string content = Content(pages[i], size[0], size[1]);
                objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>", size[0], size[1], 5 + 2 * i));
                objects.Add("<< /Length " + Latin1.GetByteCount(content) + " >>\nstream\n" + content + "\nendstream");
            }

            MemoryStream pdf = new MemoryStream();
            List<long> offsets = new List<long>();
            Append(pdf, "%PDF-1.4\n");
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                Append(pdf, (i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            long xref = pdf.Length;
            StringBuilder tail = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long offset in offsets)
            {
                tail.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            tail.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            Append(pdf, tail.ToString());
            return pdf.ToArray();
        }

        private static void Append(MemoryStream stream, string text)
        {
            byte[] bytes = Latin1.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The paper in points: A4 unless letter or legal; landscape for layout 1, or for layout -1 when
        /// the page is wider than high.
        /// </summary>
        private static float[] PaperSize(ExportTask page)
        {
            float width = 595, height = 842;
            switch ((page.pdfPaper ?? string.Empty).ToLowerInvariant())
            {
                case "letter":
                    width = 612;
                    height = 792;
                    break;
                case "legal":
                    width = 612;
                    height = 1008;
                    break;
            }
            bool landscape = page.pdfLayout == 1 || (page.pdfLayout == -1 && page.clientWidth > page.clientHeight);
            return landscape ? new[] { height, width } : new[] { width, height };
        }

        /// <summary>
        /// The page's rows, one text line each with its cells in columns, at a font size that fits the
        /// whole page inside the margins.
        /// </summary>
        private static string Content(ExportTask page, float width, float height)
        {
            List<string[]> rows = HtmlText.Rows(page.html);
            int columns = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
            float[] widths = new float[columns];
            foreach (string[] row in rows.Where(r => r.Length > 1))
            {
                for (int c = 0; c < row.Length; c++)
                {
                    widths[c] = Math.Max(widths[c], (row[c].Length + 2) * 0.55f);
                }
            }
            float left = Margin(page.pdfMarginLeft), top = Margin(page.pdfMarginTop);
            float fontSize = 10;
            float lineWidth = Math.Max(widths.Sum(), rows.Where(r => r.Length == 1).Select(r => r[0].Length * 0.55f).DefaultIfEmpty(0).Max());
            if (lineWidth * fontSize > width - 2 * left)
            {
                fontSize = (width - 2 * left) / lineWidth;
            }
            if (rows.Count * fontSize * 1.4f > height - 2 * top)
            {
                fontSize = (height - 2 * top) / (rows.Count * 1.4f);
            }
            StringBuilder content = new StringBuilder();
            float y = height - top - fontSize;
            foreach (string[] row in rows)
            {
                float x = left;
                for (int c = 0; c < row.Length; c++)
                {
                    content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0:0.##} Tf {1:0.##} {2:0.##} Td ({3}) Tj ET\n", fontSize, x, y, Escape(row[c]));
                    x += (row.Length > 1 ? widths[c] : 0) * fontSize;
                }
                y -= fontSize * 1.4f;
            }
            return content.ToString();
        }

        private static float Margin(float inches)
        {
            return (inches > 0 ? inches : 0.5f) * 72;
        }

        private static string Escape(string text)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in text)
            {
                escaped.Append(ch == '(' || ch == ')' || ch == '\\' ? "\\" + ch : ch > 255 ? "?" : ch.ToString());
            }
            return escaped.ToString();
        }
    }
}
