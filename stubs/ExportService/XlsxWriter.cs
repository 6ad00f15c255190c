// Stand-in for the export service (AnalyzerExportFramework): writes an Excel workbook (.xlsx, Office
// Open XML) with one worksheet per HTML page; cells that show a number hold it as a number.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace AnalyzerExportFramework
{
    internal static class XlsxWriter
    {
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        public static byte[] Write(List<ExportTask> pages)
        {
            List<string> names = new List<string>();
            foreach (ExportTask page in pages)
            {
                names.Add(SheetName(page, names));
            }
            return OpenXmlPackage.Zip(new Dictionary<string, string>
            {
                { "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + string.Concat(pages.Select((p, i) => "<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"))
                    + "</Types>" },
                { "_rels/.rels", OpenXmlPackage.Relationships(new[] { Rel + "/officeDocument|xl/workbook.xml" }) },
                { "xl/workbook.xml", "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Rel + "\"><sheets>"
                    + string.Concat(names.Select((n, i) => "<sheet name=\"" + SecurityElement.Escape(n) + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>"))
                    + "</sheets></workbook>" },
                { "xl/_rels/workbook.xml.rels", OpenXmlPackage.Relationships(pages.Select((p, i) => Rel + "/worksheet|worksheets/sheet" + (i + 1) + ".xml")) }
            }.Concat(pages.Select((p, i) => new KeyValuePair<string, string>("xl/worksheets/sheet" + (i + 1) + ".xml", Sheet(p)))));
        }

        /// <summary>
        /// The part's (or else the sheet's) name as Excel takes it: at most 31 characters, none of
        /// []:*?/\, and unique in the workbook.
        /// </summary>
        private static string SheetName(ExportTask page, List<string> taken)
        {
            string name = new string((string.IsNullOrEmpty(page.partName) ? page.sheetName ?? "Sheet" : page.partName)
                .Where(ch => "[]:*?/\\".IndexOf(ch) < 0).ToArray()).Trim();
            name = name.Length == 0 ? "Sheet" : name.Substring(0, Math.Min(name.Length, 31));
            string unique = name;
            for (int n = 2; taken.Contains(unique, StringComparer.OrdinalIgnoreCase); n++)
            {
                unique = name.Substring(0, Math.Min(name.Length, 28)) + " " + n;
            }
            return unique;
        }

        private static string Sheet(ExportTask page)
        {
            List<string[]> rows = HtmlText.Rows(page.html);
            StringBuilder xml = new StringBuilder("<worksheet xmlns=\"" + Main + "\">");
            if (page.firstColumnAutoWidth && rows.Count > 0)
            {
                xml.AppendFormat("<cols><col min=\"1\" max=\"1\" width=\"{0}\" customWidth=\"1\"/></cols>", rows.Max(r => r.Length == 0 ? 0 : r[0].Length) + 2);
            }
            xml.Append("<sheetData>");
            for (int r = 0; r < rows.Count; r++)
            {
                xml.Append("<row r=\"" + (r + 1) + "\">");
                for (int c = 0; c < rows[r].Length; c++)
                {
                    string reference = ColumnName(c) + (r + 1);
                    double? number = HtmlText.Number(rows[r][c]);
                    if (number.HasValue)
                    {
                        xml.Append("<c r=\"" + reference + "\"><v>" + number.Value.ToString("R", CultureInfo.InvariantCulture) + "</v></c>");
                    }
                    else if (rows[r][c].Length > 0)
                    {
                        xml.Append("<c r=\"" + reference + "\" t=\"inlineStr\"><is><t>" + SecurityElement.Escape(rows[r][c]) + "</t></is></c>");
                    }
                }
                xml.Append("</row>");
            }
            return xml.Append("</sheetData></worksheet>").ToString();
        }

        private static string ColumnName(int index)
        {
            string name = string.Empty;
            for (index++; index > 0; index = (index - 1) / 26)
            {
                name = (char)('A' + (index - 1) % 26) + name;
            }
            return name;
        }
    }

    /// <summary>
    /// The zip package and relationship parts that the Office Open XML writers share.
    /// </summary>
    internal static class OpenXmlPackage
    {
        public static byte[] Zip(IEnumerable<KeyValuePair<string, string>> parts)
        {
            MemoryStream stream = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (KeyValuePair<string, string> part in parts)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                    {
                        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + part.Value);
                    }
                }
            }
            return stream.ToArray();
        }

        /// <summary>
        /// A relationships part; each item is "type|target", numbered rId1, rId2 … in order.
        /// </summary>
        public static string Relationships(IEnumerable<string> items)
        {
            return "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + string.Concat(items.Select((item, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"" + item.Split('|')[0] + "\" Target=\"" + item.Split('|')[1] + "\"/>"))
                + "</Relationships>";
        }
    }
}
