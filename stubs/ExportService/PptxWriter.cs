// Stand-in for the export service (AnalyzerExportFramework): writes a PowerPoint presentation (.pptx,
// Office Open XML) with one slide per HTML page: its name as the title, then its text, a row a line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace AnalyzerExportFramework
{
    /// <summary>
    /// Builds the package as a map from part path to XML text, handed to OpenXmlPackage.Zip, with
    /// one blank layout and one theme behind every slide. presentation.xml names the master rId1
    /// and slide i rId(i+3), in step with its relationship list of master, theme, then slides;
    /// slide ids start at 256. Slides are 9144000 by 6858000 EMU, that is 10 by 7.5 inches. Each
    /// slide has a 24-point title of its distinct sheet and part names and a text box with one
    /// paragraph per row, cells tab-joined, sized 39600 divided by the row count in hundredths of a
    /// point, kept within 6 to 14 points: 40 rows give 990, or 9.9 points.
    /// </summary>
    internal static class PptxWriter
    {
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string Ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"" + Rel
            + "\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
        private const string Type = "application/vnd.openxmlformats-officedocument.presentationml.";
        private const string EmptyTree = "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";

        public static byte[] Write(List<ExportTask> pages)
        {
            Dictionary<string, string> parts = new Dictionary<string, string>
            {
                { "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + Override("/ppt/presentation.xml", Type + "presentation.main+xml") + Override("/ppt/slideMasters/slideMaster1.xml", Type + "slideMaster+xml")
                    + Override("/ppt/slideLayouts/slideLayout1.xml", Type + "slideLayout+xml") + Override("/ppt/theme/theme1.xml", "application/vnd.openxmlformats-officedocument.theme+xml")
                    + string.Concat(pages.Select((p, i) => Override("/ppt/slides/slide" + (i + 1) + ".xml", Type + "slide+xml"))) + "</Types>" },
                { "_rels/.rels", OpenXmlPackage.Relationships(new[] { Rel + "/officeDocument|ppt/presentation.xml" }) },
                { "ppt/presentation.xml", "<p:presentation " + Ns + "><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst><p:sldIdLst>"
                    + string.Concat(pages.Select((p, i) => "<p:sldId id=\"" + (256 + i) + "\" r:id=\"rId" + (i + 3) + "\"/>"))
                    + "</p:sldIdLst><p:sldSz cx=\"9144000\" cy=\"6858000\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>" },
                { "ppt/_rels/presentation.xml.rels", OpenXmlPackage.Relationships(new[] { Rel + "/slideMaster|slideMasters/slideMaster1.xml", Rel + "/theme|theme/theme1.xml" }
                    .Concat(pages.Select((p, i) => Rel + "/slide|slides/slide" + (i + 1) + ".xml"))) },
                { "ppt/slideMasters/slideMaster1.xml", "<p:sldMaster " + Ns + "><p:cSld><p:spTree>" + EmptyTree + "</p:spTree></p:cSld>"
                    + "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>"
                    + "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>" },
                { "ppt/slideMasters/_rels/slideMaster1.xml.rels", OpenXmlPackage.Relationships(new[] { Rel + "/slideLayout|../slideLayouts/slideLayout1.xml", Rel + "/theme|../theme/theme1.xml" }) },
                { "ppt/slideLayouts/slideLayout1.xml", "<p:sldLayout " + Ns + " type=\"blank\"><p:cSld name=\"Blank\"><p:spTree>" + EmptyTree
                    + "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>" },
                { "ppt/slideLayouts/_rels/slideLayout1.xml.rels", OpenXmlPackage.Relationships(new[] { Rel + "/slideMaster|../slideMasters/slideMaster1.xml" }) },
                { "ppt/theme/theme1.xml", Theme() }
            };
            for (int i = 0; i < pages.Count; i++)
            {
                parts["ppt/slides/slide" + (i + 1) + ".xml"] = Slide(pages[i]);
                parts["ppt/slides/_rels/slide" + (i + 1) + ".xml.rels"] = OpenXmlPackage.Relationships(new[] { Rel + "/slideLayout|../slideLayouts/slideLayout1.xml" });
            }
            return OpenXmlPackage.Zip(parts);
        }

        private static string Override(string part, string contentType)
        {
            return "<Override PartName=\"" + part + "\" ContentType=\"" + contentType + "\"/>";
        }

        private static string Slide(ExportTask page)
        {
            List<string[]> rows = HtmlText.Rows(page.html);
            int size = Math.Max(600, Math.Min(1400, 39600 / Math.Max(1, rows.Count)));
            string title = string.Join(" - ", new[] { page.sheetName, page.partName }.Where(n => !string.IsNullOrEmpty(n)).Distinct());
            return "<p:sld " + Ns + "><p:cSld><p:spTree>" + EmptyTree
                + TextBox(2, "Title", 228600, 685800, new[] { Paragraph(title, 2400) })
                + TextBox(3, "Text", 1005840, 5486400, rows.Select(r => Paragraph(string.Join("\t", r), size)))
                + "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>";
        }

        private static string TextBox(int id, string name, int y, int height, IEnumerable<string> paragraphs)
        {
            return "<p:sp><p:nvSpPr><p:cNvPr id=\"" + id + "\" name=\"" + name + "\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"457200\" y=\""
                + y + "\"/><a:ext cx=\"8229600\" cy=\"" + height + "\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr><p:txBody><a:bodyPr wrap=\"square\"/><a:lstStyle/>"
                + string.Concat(paragraphs.DefaultIfEmpty("<a:p/>")) + "</p:txBody></p:sp>";
        }

        private static string Paragraph(string text, int size)
        {
            return "<a:p><a:r><a:rPr lang=\"en-US\" sz=\"" + size + "\"/><a:t>" + SecurityElement.Escape(text) + "</a:t></a:r></a:p>";
        }

        /// <summary>
        /// The smallest theme PowerPoint takes: twelve colours, a font scheme and three styles of each kind.
        /// </summary>
        private static string Theme()
        {
            string colors = string.Concat(new[] { "dk2|1F497D", "lt2|EEECE1", "accent1|4F81BD", "accent2|C0504D", "accent3|9BBB59", "accent4|8064A2", "accent5|4BACC6", "accent6|F79646", "hlink|0000FF", "folHlink|800080" }
                .Select(c => "<a:" + c.Split('|')[0] + "><a:srgbClr val=\"" + c.Split('|')[1] + "\"/></a:" + c.Split('|')[0] + ">"));
            string fonts = "<a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
            string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
            Func<string, string> three = s => s + s + s;
            return "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Office\"><a:themeElements><a:clrScheme name=\"Office\">"
                + "<a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1>" + colors + "</a:clrScheme>"
                + "<a:fontScheme name=\"Office\"><a:majorFont>" + fonts + "</a:majorFont><a:minorFont>" + fonts + "</a:minorFont></a:fontScheme>"
                + "<a:fmtScheme name=\"Office\"><a:fillStyleLst>" + three(fill) + "</a:fillStyleLst><a:lnStyleLst>" + three("<a:ln w=\"9525\">" + fill + "</a:ln>")
                + "</a:lnStyleLst><a:effectStyleLst>" + three("<a:effectStyle><a:effectLst/></a:effectStyle>") + "</a:effectStyleLst><a:bgFillStyleLst>" + three(fill)
                + "</a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>";
        }
    }
}
