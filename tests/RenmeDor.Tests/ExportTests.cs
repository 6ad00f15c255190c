/*
 * Exports saved reports through the OEM service, services.asmx and the exporter page, then checks
 * the bytes that come back. The checks cover PDF text operators and page boxes, workbook and slide
 * XML inside zip packages, CSV text, mailed attachments and log rows. Reports come from the OEM
 * sign-in and SavedSalesReport and get extra sheets from Probe.AddSheets; Entry and Attachment
 * unpack zip entries and base64 mail parts. Mail tests start ReceiveAsync on the fixture's SMTP
 * listener before the call that sends, then wait up to 20 seconds. All tests share one site and
 * database, so export log rows and the log policy carry over between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>A site with a mail listener that serves itself over HTTP, for the jobs that post to its own pages.</summary>
    public class ExportSiteFixture : MailSiteFixture
    {
        /// <summary>
        /// ServeOverHttp runs in the constructor, so the site is reachable before any test posts.
        /// </summary>
        public ExportSiteFixture() => ServeOverHttp();
    }

    /// <summary>Reports exported as files (through services.asmx, the OEM service and the exporter page) and as CSV.</summary>
    public class ExportTests : IClassFixture<ExportSiteFixture>
    {
        /// <summary>
        /// Admin is the credential fragment that services.asmx methods take inside their SOAP
        /// bodies; Tempuri is the namespace their result elements are read in.
        /// </summary>
        const string Tempuri = "http://tempuri.org/", Admin = "<username>administrator</username><password>RenmeDor!1</password>";
        readonly ExportSiteFixture site;

        public ExportTests(ExportSiteFixture site) => this.site = site;

        /// <summary>A saved report of two sheets: Sales Amount by category, then by country (sheet "Regions"); the report stores letter landscape options.</summary>
        internal static int TwoSheetReport(SiteFixture site, Func<string, string, XElement> call, string name)
        {
            int reportId = OemReportTests.SavedSalesReport(call, name, 2);
            // Adds one sheet from a "name|title|level" string: sheet Regions, titled By country,
            // on [Region].[Country]. The flags are false, true here, while the CSV and multi-view
            // tests pass true, false.
            site.Invoke(typeof(Probe), "AddSheets", reportId, new[] { "Regions|By country|[Region].[Country]" }, false, true);
            return reportId;
        }

        internal static string Entry(byte[] zip, string name)
        {
            // GetEntry returns null for an absent name, so Open then throws and the test fails
            // rather than comparing an empty string.
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip)))
            using (StreamReader reader = new StreamReader(archive.GetEntry(name).Open()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// A fresh client per post; the exporter page reads the credentials from the form along
        /// with report, language, format and partId, which is empty for the whole report.
        /// </summary>
        SiteResponse Post(string page, int reportId, string format, string partId = "") => site.Client().PostForm(page, new Dictionary<string, string>
            { { "username", "administrator" }, { "password", "RenmeDor!1" }, { "reportid", reportId.ToString() }, { "language", "en-US" }, { "format", format }, { "partId", partId } });

        [Fact]
        public void ReportsExportAsFilesOfTheirTypeHoldingTheirNumbersAndAreLogged()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int reportId = TwoSheetReport(site, call, "Exported");
            // Snapshot calls an OEM export method for this report in English and returns the
            // base64 Bytes field of its result.
            string Snapshot(string method, string args) => Field(call(method, $"<reportId>{reportId}</reportId><language>English</language>" + args), "Bytes");

            string pdf = Encoding.ASCII.GetString(Convert.FromBase64String(Snapshot("ExportReportSnapshotEffective", "<format>PDF</format><effectiveUserName/>")));
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("/Count 2", pdf);
            // Letter paper is 612 by 792 points, so a MediaBox 792 wide and 612 high is letter in
            // landscape.
            Assert.Contains("/MediaBox [0 0 792 612]", pdf);
            Assert.Contains("(Bikes) Tj", pdf);
            Assert.Contains("(14,600.00) Tj", pdf);
            Assert.Contains("(5,318.00) Tj", pdf);
            XElement options = call("GetExportOptions", $"<reportId>{reportId}</reportId>");
            Assert.Equal("letter 1", Field(options, "PdfPaper") + " " + Field(options, "PdfLayout"));

            // ExportSheetId 1 exports only the By country sheet, which the workbook numbers as
            // sheet 1.
            byte[] xlsx = Convert.FromBase64String(Snapshot("ExportReportSnapshot", Admin + "<format>Excel</format><options><ExportSheetId>1</ExportSheetId></options>"));
            Assert.Contains("<sheet name=\"By country\" sheetId=\"1\"", Entry(xlsx, "xl/workbook.xml"));
            // Text cells are written as inline strings and numbers as raw values: USA with 5318 in
            // row 3.
            Assert.Contains("<c r=\"A3\" t=\"inlineStr\"><is><t>USA</t></is></c><c r=\"B3\"><v>5318</v></c>", Entry(xlsx, "xl/worksheets/sheet1.xml"));
            // Single requires exactly one log row at this point, so the PDF snapshot above added
            // none and the Excel export is logged as XLS.
            Assert.Equal("XLS administrator Exported", string.Join(" ", site.Query("SELECT Type, OwnerName, ReportName FROM ExportLogs").Single()));
            // The Server column holds the host and port followed by the export's size in bytes.
            Assert.Matches(@"^localhost:8191 \(\d+ bytes\)$", (string)site.Scalar("SELECT Server FROM ExportLogs"));

            XElement pptx = Call(site.Client("administrator", "RenmeDor!1"), "ExportReport", Admin + $"<reportId>{reportId}</reportId><language>en-US</language><format>powerpoint</format><options/>", "/services/services.asmx", Tempuri);
            // services.asmx answers in the Tempuri namespace, so the bytes element is looked up
            // with it.
            byte[] slides = Convert.FromBase64String((string)pptx.Element(XName.Get("bytes", Tempuri)));
            Assert.Contains("<a:t>Bikes\t14,600.00</a:t>", Entry(slides, "ppt/slides/slide1.xml"));
            // Each sheet gets its own slide; the second slide's title joins sheet name and title.
            Assert.Contains("<a:t>Regions - By country</a:t>", Entry(slides, "ppt/slides/slide2.xml"));

            // partcol_Analyzer2 is the table on the Regions sheet, so exporting it alone gives one
            // page of countries and no categories.
            string part = Encoding.ASCII.GetString(Post("/services/FileExporter.aspx", reportId, "pdf", "partcol_Analyzer2").Bytes);
            Assert.Contains("/Count 1", part);
            Assert.Contains("(USA) Tj", part);
            Assert.DoesNotContain("Bikes", part);
            SiteResponse jpg = Post("/services/FileExporter.aspx", reportId, "jpg");
            // The image is sent as a generic octet stream, so its bytes are decoded to confirm
            // JPEG.
            Assert.Equal("application/octet-stream", jpg.Headers["Content-Type"]);
            using (var image = System.Drawing.Image.FromStream(new MemoryStream(jpg.Bytes)))
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, image.RawFormat);

            // A missing report is answered with a text element rather than the file bytes.
            Assert.Equal("Report not found.", (string)Call(site.Client("administrator", "RenmeDor!1"), "ExportReport", Admin + "<reportId>999</reportId><language>en-US</language><format>pdf</format><options/>", "/services/services.asmx", Tempuri).Element(XName.Get("text", Tempuri)));
            // An unknown format is answered with plain text naming it.
            Assert.Equal("Unknown export format: svg", Post("/services/FileExporter.aspx", reportId, "svg").Body);
        }

        [Fact]
        public void GridPartsAloneListAndExportAsCsvWithTheDelimiterQualifierAndHeaderGiven()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int reportId = OemReportTests.SavedSalesReport(call, "Csv", 2);
            site.Invoke(typeof(Probe), "AddSheets", reportId, new[] { "Regions|By country|[Region].[Country]" }, true, false);
            // The component list holds one grid part per sheet, with its PartId and name.
            XElement[] parts = call("ListReportComponentsCsv", $"<reportId>{reportId}</reportId>").Elements().ToArray();
            Assert.Equal("partcol_Analyzer1 Csv|partcol_Analyzer2 By country", string.Join("|", parts.Select(p => Field(p, "PartId") + " " + Field(p, "Name"))));

            // Csv takes Bytes from an OEM result or the bytes element of a services.asmx result,
            // whichever is present, and decodes it as UTF-8.
            string Csv(XElement result) => Encoding.UTF8.GetString(Convert.FromBase64String(Field(result, "Bytes") ?? (string)result.Element(XName.Get("bytes", Tempuri))));
            // ';' separates fields and ' wraps the text values, while numbers stay bare; Delimeter
            // is spelled as the service expects.
            string options = "<options><IncludeColumnHeader>true</IncludeColumnHeader><IncludeRowHierarchy>true</IncludeRowHierarchy><Delimeter>;</Delimeter><Qualifier>'</Qualifier></options>";
            // IncludeColumnHeader adds the line of level and measure names; every line ends in
            // CRLF.
            Assert.Equal("'[Region].[Country]';'Sales Amount'\r\n'USA';5318\r\n'Canada';5080\r\n'France';5215\r\n",
                Csv(call("ExportReportCSV", $"<reportId>{reportId}</reportId><partId>partcol_Analyzer2</partId><language>English</language>" + options)));
            XElement plain = Call(site.Client("administrator", "RenmeDor!1"), "ExportCSV", Admin + $"<reportId>{reportId}</reportId><partId>partcol_Analyzer1</partId><language>en-US</language><options/>", "/services/services.asmx", Tempuri);
            // With empty options there is no header line, text is wrapped in double quotes and
            // commas separate the fields.
            Assert.Equal("\"Bikes\",14600\r\n\"Clothing\",735\r\n\"Accessories\",278\r\n", Csv(plain));
            // An empty Qualifier leaves text values unwrapped.
            Assert.Equal("USA,5318\r\nCanada,5080\r\nFrance,5215\r\n", Csv(call("ExportReportCSV", $"<reportId>{reportId}</reportId><partId>partcol_Analyzer2</partId><language>English</language>"
                + "<options><IncludeRowHierarchy>true</IncludeRowHierarchy><Delimeter>,</Delimeter><Qualifier></Qualifier></options>")));
            // An unknown part id fails with a message naming it.
            Assert.Equal("Part not found: part9", Field(call("ExportReportCSV", $"<reportId>{reportId}</reportId><partId>part9</partId><language>English</language><options/>"), "Message"));
        }

        [Fact]
        public void DomainAccountsExportAsOftenAsTheyAsk()
        {
            OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            site.AddAccount("ACME\\dora", "pw-dora");
            SiteClient client = site.Client();
            // LogonUser takes the user name and domain separately and returns a session Id, which
            // Context wraps for every later call.
            string context = Context(Field(Call(client, "LogonUser", Logon("dora", "pw-dora", "ACME") + "<expiration>20</expiration>"), "Id"));
            // The report is saved through the domain session, so that account owns it.
            int reportId = OemReportTests.SavedSalesReport((method, args) => Call(client, method, context + args), "Dora's", 2);
            string report = context + $"<reportId>{reportId}</reportId><language>English</language>";
            // Each export method runs twice in the same session, and both runs must succeed.
            foreach (string export in new[] { "ExportReportSnapshotEffective", "ExportReportSnapshotEffective", "ExportReportCSV", "ExportReportCSV" })
            {
                XElement result = Call(client, export, report + (export == "ExportReportCSV" ? "<partId>partcol_Analyzer1</partId>" : "<format>PDF</format><effectiveUserName/>"));
                // On failure the assertion message shows the method and the service's Message.
                Assert.True("true" == Field(result, "Success"), export + ": " + Field(result, "Message"));
            }
        }

        /// <summary>The attachment of that file name in a mail as the SMTP listener received it.</summary>
        internal static string Attachment(string mail, string name) =>
            Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match(mail, "filename=\"?" + Regex.Escape(name) + "\"?\n\n([A-Za-z0-9+/=\n]+)").Groups[1].Value));

        [Fact]
        public void ReportsAreMailedToTheRecipientsAttachedAsTheFormatAsks()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int reportId = TwoSheetReport(site, call, "Mailed");
            // Send posts one of the services.asmx mail methods with the shared recipients,
            // subject, body, sender and file name; extra appends that method's own options, and
            // the string result is returned.
            string Send(string method, string recipients, int sheet, string extra = "") => (string)Call(site.Client("administrator", "RenmeDor!1"), method, Admin
                + $"<reportId>{reportId}</reportId><language>en-US</language><recipients>{recipients}</recipients><subject>Sales</subject><body>See attached</body>"
                + $"<fromDisplay>Analyzer</fromDisplay><fromEmail>bi@acme.example</fromEmail><sheetIndex>{sheet}</sheetIndex><attachFileName>Sales</attachFileName>" + extra, "/services/services.asmx", Tempuri);

            // The receive starts before the send, so the listener is waiting when the mail
            // arrives.
            Task<string> mail = site.ReceiveAsync();
            // Recipients are separated by ';' and each gets its own RCPT TO; sheetIndex 1 attaches
            // only the By country sheet, as an MHT file.
            Assert.Equal("OK", Send("SendMail", "ann@acme.example;bob@acme.example", 1));
            Assert.True(mail.Wait(20000));
            Assert.Contains("RCPT TO:<ann@acme.example>\nRCPT TO:<bob@acme.example>", mail.Result);
            Assert.Contains("See attached", mail.Result);
            string mht = Attachment(mail.Result, "Sales.mht");
            Assert.Contains("<th>USA</th><td>5,318.00</td>", mht);
            Assert.DoesNotContain("Bikes", mht);

            mail = site.ReceiveAsync();
            // sheetIndex -1 sends the whole report, with parts inline in the body and a PDF
            // attachment.
            Assert.Equal("OK", Send("SendMail3Options", "ann@acme.example", -1, "<isAttachReport>true</isAttachReport><isPartsInLine>true</isPartsInLine><attachmentType>PDF</attachmentType>"));
            Assert.True(mail.Wait(20000));
            Assert.Contains("<th>Bikes</th><td>14,600.00</td>", mail.Result);
            Assert.Contains("(Bikes) Tj", Attachment(mail.Result, "Sales.pdf"));

            mail = site.ReceiveAsync();
            // These options attach both a PDF and an xlsx. The PDF is portrait letter with a
            // 1-inch margin, so the first text starts 72 points from the left.
            Assert.Equal("OK", Send("SendMailAdvance", "ann@acme.example", -1, "<format>3</format><LeadingSpace>false</LeadingSpace><IncludeFilter>true</IncludeFilter><IsExportExcel2007>true</IsExportExcel2007>"
                + "<IsExportPPT2007>true</IsExportPPT2007><ImageDPI>96</ImageDPI><IsCurrentPage>false</IsCurrentPage><IsHierarchical>true</IsHierarchical><IsDashboard>false</IsDashboard>"
                + "<PdfPaper>letter</PdfPaper><PdfLayout>0</PdfLayout><PdfMarginTop>1</PdfMarginTop><PdfMarginLeft>1</PdfMarginLeft><PdfMarginBottom>1</PdfMarginBottom><PdfMarginRight>1</PdfMarginRight>"));
            Assert.True(mail.Wait(20000));
            string pdf = Attachment(mail.Result, "Sales.pdf");
            Assert.Contains("/MediaBox [0 0 612 792]", pdf);
            Assert.Contains("72 682 Td (Bikes) Tj", pdf);
            Assert.Contains("filename=Sales.xlsx", mail.Result);

            // One malformed address fails the whole call, and the address-format error message is
            // returned.
            Assert.Equal("The specified string is not in the form required for an e-mail address.", Send("SendMail", "ann@acme.example;not an address", -1));
        }

        /// <summary>A subscription's definition: its account, recipients (one with a filter) and delivery.</summary>
        internal static string Definition(string password, string delivery) =>
            "<SubscriptionDef><UserId>administrator</UserId><Password>" + OemSubscriptionTests.Encrypt(password) + "</Password><Subject>Weekly sales</Subject>"
            + "<EMailRecipients><string>ann@acme.example</string><string>carl@acme.example</string></EMailRecipients><Filters><SubscriptionFilter>"
            + "<Filter>[Region].[Country].&amp;[USA]</Filter><Email>carl@acme.example</Email></SubscriptionFilter></Filters>" + delivery + "</SubscriptionDef>";

        [Fact]
        public void TriggeredSubscriptionsMailTheirReportPerRecipientFilterAndLogEachRun()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int reportId = TwoSheetReport(site, call, "Subscribed");
            string delivery = "<AttachmentFormat>PDF</AttachmentFormat><IsAttachReport>true</IsAttachReport><IsPartsInLine>true</IsPartsInLine><loadPaper>true</loadPaper>";
            // Subscription 22 has the same definition but a wrong password, so its run fails at
            // logon.
            site.Execute("INSERT INTO Subscriptions (SubscriptionId, Description, ReportId, OwnerId, Definition) VALUES (21, 'Weekly', @p0, 1, @p1), (22, 'Broken', @p0, 1, @p2)",
                reportId, Definition("RenmeDor!1", delivery), Definition("wrong", delivery));

            // filtered starts its receive only after the first mail arrives, so the two mails are
            // taken in order.
            Task<string> mail = site.ReceiveAsync(), filtered = mail.ContinueWith(_ => site.ReceiveAsync()).Unwrap();
            XElement run = call("TriggerSubscription", "<subscriptionId>21</subscriptionId>");
            Assert.True("true" == Field(run, "Success"), Field(run, "Message"));
            Assert.True(mail.Wait(20000));
            // The unfiltered recipient gets a mail of its own; the recipient with a filter gets a
            // separate one below.
            Assert.Contains("RCPT TO:<ann@acme.example>\nDATA", mail.Result);
            Assert.Contains("Subject: Weekly sales", mail.Result);
            Assert.Contains("<th>Bikes</th><td>14,600.00</td>", mail.Result);
            string pdf = Attachment(mail.Result, "Report.pdf");
            Assert.Contains("/MediaBox [0 0 842 595]", pdf);
            Assert.Contains("(14,600.00) Tj", pdf);
            Assert.Contains("(5,080.00) Tj", pdf);
            Assert.True(filtered.Wait(20000));
            Assert.Contains("RCPT TO:<carl@acme.example>\nDATA", filtered.Result);
            // The filtered PDF keeps only the USA row, 5,318, without the Canada value or the
            // Bikes total.
            pdf = Attachment(filtered.Result, "Report.pdf");
            Assert.Contains("(5,318.00) Tj", pdf);
            Assert.DoesNotContain("(5,080.00) Tj", pdf);
            Assert.DoesNotContain("(14,600.00) Tj", pdf);

            Assert.Equal("Logon failed.", Field(call("TriggerSubscription", "<subscriptionId>22</subscriptionId>"), "Message"));
            // Each run is logged in JobLogs with its description, report, owner and message.
            Assert.Equal("21 Weekly Subscribed administrator Succeeded|22 Broken Subscribed administrator Logon failed.",
                string.Join("|", site.Query("SELECT SubscriptionId, Description, ReportName, OwnerName, Message FROM JobLogs ORDER BY SubscriptionId").Select(r => string.Join(" ", r))));
            // Only subscriptions run within the last minute are read, so older rows in the shared
            // database are left out.
            Assert.Equal("Succeeded|Logon failed.", string.Join("|", site.Query("SELECT LastStatus FROM Subscriptions WHERE LastRun > LOCALTIMESTAMP - interval '1 minute' ORDER BY SubscriptionId").Select(r => r[0])));
        }

        [Fact]
        public void MultiViewPartsExportEachSheetTheyShowAndTheExportLogIsBackedUpAndTruncatedPastItsMaximum()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int reportId = OemReportTests.SavedSalesReport(call, "Dashboard", 2);
            // Adds two sheets, by country and by year; the report then holds the multi-view part
            // partcol_MultiView4 exported below.
            site.Invoke(typeof(Probe), "AddSheets", reportId, new[] { "Countries|By country|[Region].[Country]", "Years|By year|[Time].[Calendar]" }, true, false);
            // MaxRecords 1 with BackupBeforeTruncate keeps one export log row and first writes the
            // rows it removes to a backup file.
            Assert.Equal("true", Field(call("ChangeSystemLogPolicy", "<policy><MaxRecords>1</MaxRecords><BackupBeforeTruncate>true</BackupBeforeTruncate></policy>"), "Success"));
            SiteResponse Export(string format, string dashboard) => site.Client().PostForm("/services/FileExporter.aspx", new Dictionary<string, string>
                { { "username", "administrator" }, { "password", "RenmeDor!1" }, { "reportid", reportId.ToString() }, { "format", format }, { "IsD", dashboard } });

            // Splits the PDF at each page object; Skip(1) drops the text before the first page.
            string[] pages = Regex.Split(Encoding.ASCII.GetString(Export("pdf", "1").Bytes), @"\d+ 0 obj\n<< /Type /Page ").Skip(1).ToArray();
            Assert.Equal(2, pages.Length);
            // With IsD set, each page holds the categories together with one view, either
            // countries or years.
            Assert.True(pages[0].Contains("(Bikes) Tj") && pages[0].Contains("(USA) Tj") && !pages[0].Contains("(2024) Tj"));
            Assert.True(pages[1].Contains("(Bikes) Tj") && pages[1].Contains("(2024) Tj") && !pages[1].Contains("(USA) Tj"));
            // IsD 0 gives three pages instead of two.
            Assert.Contains("/Count 3", Encoding.ASCII.GetString(Export("pdf", "0").Bytes));
            string workbook = Entry(Export("excel", "0").Bytes, "xl/workbook.xml");
            // A repeated report name gets a counter: Dashboard, then Dashboard 2.
            Assert.Equal(new[] { "Dashboard", "By country", "Dashboard 2", "By year" }, Regex.Matches(workbook, "name=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value));

            // After the three exports only one log row is left, typed XLS.
            Assert.Equal("XLS", string.Join(",", site.Query("SELECT Type FROM ExportLogs").Select(r => r[0])));
            string backup = Directory.GetFiles(Path.Combine(site.SitePath, "log"), "Export*.log").Single();
            // The single backup file holds two ExportLogs elements.
            Assert.Equal(2, XDocument.Load(backup).Root.Elements("ExportLogs").Count());

            string views = Encoding.ASCII.GetString(Post("/services/FileExporter.aspx", reportId, "pdf", "partcol_MultiView4").Bytes);
            // Exporting the multi-view part alone gives one page per view.
            Assert.True(views.Contains("/Count 2") && views.Contains("(USA) Tj") && views.Contains("(2024) Tj"), views);
            // Sets MaxRecords to 0 before the test ends, since the log policy belongs to the
            // shared site.
            call("ChangeSystemLogPolicy", "<policy><MaxRecords>0</MaxRecords></policy>");
        }
    }
}
