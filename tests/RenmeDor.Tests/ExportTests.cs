using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>A site with a mail listener that serves itself over HTTP, for the jobs that post to its own pages.</summary>
    public class ExportSiteFixture : MailSiteFixture
    {
        public ExportSiteFixture() => ServeOverHttp();
    }

    /// <summary>Reports exported as files (through services.asmx, the OEM service and the exporter page) and as CSV.</summary>
    public class ExportTests : IClassFixture<ExportSiteFixture>
    {
        const string Tempuri = "http://tempuri.org/", Admin = "<username>administrator</username><password>RenmeDor!1</password>";
        readonly ExportSiteFixture site;

        public ExportTests(ExportSiteFixture site) => this.site = site;

        /// <summary>A saved report of two sheets: Sales Amount by category, then by country (sheet "Regions"); the report stores letter landscape options.</summary>
        internal static int TwoSheetReport(SiteFixture site, Func<string, string, XElement> call, string name)
        {
            int reportId = OemReportTests.SavedSalesReport(call, name, 2);
            site.Invoke(typeof(Probe), "AddSheets", reportId, new[] { "Regions|By country|[Region].[Country]" }, false, true);
            return reportId;
        }

        internal static string Entry(byte[] zip, string name)
        {
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip)))
            using (StreamReader reader = new StreamReader(archive.GetEntry(name).Open()))
                return reader.ReadToEnd();
        }

        SiteResponse Post(string page, int reportId, string format, string partId = "") => site.Client().PostForm(page, new Dictionary<string, string>
            { { "username", "administrator" }, { "password", "RenmeDor!1" }, { "reportid", reportId.ToString() }, { "language", "en-US" }, { "format", format }, { "partId", partId } });

        [Fact]
        public void ReportsExportAsFilesOfTheirTypeHoldingTheirNumbersAndAreLogged()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int reportId = TwoSheetReport(site, call, "Exported");
            string Snapshot(string method, string args) => Field(call(method, $"<reportId>{reportId}</reportId><language>English</language>" + args), "Bytes");

            string pdf = Encoding.ASCII.GetString(Convert.FromBase64String(Snapshot("ExportReportSnapshotEffective", "<format>PDF</format><effectiveUserName/>")));
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("/Count 2", pdf);
            Assert.Contains("/MediaBox [0 0 792 612]", pdf);
            Assert.Contains("(Bikes) Tj", pdf);
            Assert.Contains("(14,600.00) Tj", pdf);
            Assert.Contains("(5,318.00) Tj", pdf);
            XElement options = call("GetExportOptions", $"<reportId>{reportId}</reportId>");
            Assert.Equal("letter 1", Field(options, "PdfPaper") + " " + Field(options, "PdfLayout"));

            byte[] xlsx = Convert.FromBase64String(Snapshot("ExportReportSnapshot", Admin + "<format>Excel</format><options><ExportSheetId>1</ExportSheetId></options>"));
            Assert.Contains("<sheet name=\"By country\" sheetId=\"1\"", Entry(xlsx, "xl/workbook.xml"));
            Assert.Contains("<c r=\"A3\" t=\"inlineStr\"><is><t>USA</t></is></c><c r=\"B3\"><v>5318</v></c>", Entry(xlsx, "xl/worksheets/sheet1.xml"));
            Assert.Equal("XLS administrator Exported", string.Join(" ", site.Query("SELECT Type, OwnerName, ReportName FROM ExportLogs").Single()));
            Assert.Matches(@"^localhost:8191 \(\d+ bytes\)$", (string)site.Scalar("SELECT Server FROM ExportLogs"));

            XElement pptx = Call(site.Client("administrator", "RenmeDor!1"), "ExportReport", Admin + $"<reportId>{reportId}</reportId><language>en-US</language><format>powerpoint</format><options/>", "/services/services.asmx", Tempuri);
            byte[] slides = Convert.FromBase64String((string)pptx.Element(XName.Get("bytes", Tempuri)));
            Assert.Contains("<a:t>Bikes\t14,600.00</a:t>", Entry(slides, "ppt/slides/slide1.xml"));
            Assert.Contains("<a:t>Regions - By country</a:t>", Entry(slides, "ppt/slides/slide2.xml"));

            string part = Encoding.ASCII.GetString(Post("/services/FileExporter.aspx", reportId, "pdf", "partcol_Analyzer2").Bytes);
            Assert.Contains("/Count 1", part);
            Assert.Contains("(USA) Tj", part);
            Assert.DoesNotContain("Bikes", part);
            SiteResponse jpg = Post("/services/FileExporter.aspx", reportId, "jpg");
            Assert.Equal("application/octet-stream", jpg.Headers["Content-Type"]);
            using (var image = System.Drawing.Image.FromStream(new MemoryStream(jpg.Bytes)))
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, image.RawFormat);

            Assert.Equal("Report not found.", (string)Call(site.Client("administrator", "RenmeDor!1"), "ExportReport", Admin + "<reportId>999</reportId><language>en-US</language><format>pdf</format><options/>", "/services/services.asmx", Tempuri).Element(XName.Get("text", Tempuri)));
            Assert.Equal("Unknown export format: svg", Post("/services/FileExporter.aspx", reportId, "svg").Body);
        }
    }
}
