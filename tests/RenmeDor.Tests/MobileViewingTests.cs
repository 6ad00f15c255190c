/*
 * Exercises OEM mobile viewing over two SOAP services and the dashboard handlers that serve a
 * rendered report's chart data. `MobileReport` builds the shared setup: an OEM sign-in saves a
 * Sales report in folder 2, a probe adds chart sheet 1, and the administrator joins role 4. A
 * fresh catalog sign-in then supplies the client and context that every returned call is prefixed
 * with. `Html`, `Data` and `PngWidth` build `GetReportHTML` arguments, pick a `BinaryData` value
 * by key and read a PNG's width. The tests drive open, render, zoom, swap and close through
 * `ConsumeClientRequest`, open and close through the mobile web service, and check that the render
 * handlers hand out chart entries and skin images.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM mobile viewing (Analyzer2005.asmx, AnalyzerMobileWS.asmx) and the render handlers that serve a rendered report's charts.</summary>
    public class MobileViewingTests : IClassFixture<SiteFixture>
    {
        const string MobileWS = "/OEMServices/AnalyzerMobileWS.asmx", MobileNs = "http://analyzer.example/analyzermobile/";
        readonly SiteFixture site;

        public MobileViewingTests(SiteFixture site) => this.site = site;

        static XElement Ok(XElement result)
        {
            // Fails with the reply's `Message` as the assertion text, so a failed call shows the
            // server's reason.
            Assert.True("true" == Field(result, "Success"), Field(result, "Message"));
            return result;
        }

        /// <summary>The administrator signed in (a Mobile User) with a saved Sales report that has a chart sheet (id 1).</summary>
        (SiteClient client, string context, Func<string, string, XElement> call, int reportId) MobileReport(string name)
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int reportId = OemReportTests.SavedSalesReport(call, name, 2);
            // The probe adds the chart sheet, so the report has sheets 0 and 1.
            site.Invoke(typeof(Probe), "AddChartSheet", reportId);
            // All three tests share one fixture and each calls this method, so the conflict clause
            // keeps the repeat insert from failing.
            site.Execute("INSERT INTO RoleMembers VALUES (4, 1, 0) ON CONFLICT DO NOTHING");
            // Signs in again to get the client and context used by every returned call.
            var (client, context) = OemCatalogTests.SignIn(site, "administrator", "RenmeDor!1");
            return (client, context, (method, args) => Call(client, method, context + args), reportId);
        }

        /// <summary>
        /// Defaults to a 320 by 480 client area, and that size comes back in the part's style.
        /// </summary>
        static string Html(XElement r, string sheet, int width = 320, int height = 480) => $"<instanceId>{Field(r, "InstanceId")}</instanceId><sheetId>{sheet}</sheetId><clientWidth>{width}</clientWidth><clientHeight>{height}</clientHeight>";

        /// <summary>
        /// Finds the `Key` element under `BinaryData` that equals the key and returns its one
        /// following sibling; `Single` throws if the key is missing or repeated.
        /// </summary>
        static string Data(XElement package, string key) => package.Descendants().Single(e => e.Name.LocalName == "Key" && e.Value == key && e.Parent.Name.LocalName == "BinaryData").ElementsAfterSelf().Single().Value;

        /// <summary>
        /// Skips the 8-byte PNG signature and the 4-byte length and 4-byte type of the IHDR chunk,
        /// then reads the 4-byte big-endian width; for example bytes 00 00 01 2C give 300.
        /// </summary>
        static int PngWidth(string base64) => Convert.FromBase64String(base64).Skip(16).Take(4).Aggregate(0, (w, b) => w * 256 + b);

        [Fact]
        public void MobileUsersOpenRenderAndDriveReports()
        {
            var (client, _, mobile, reportId) = MobileReport("Sales on the go");
            // This second report stays not mobile-accessible, so the listing and search below
            // return only the first one.
            OemReportTests.SavedSalesReport(mobile, "Desk only", 2);
            site.AddAccount("mary", "pw-mary");
            // A user outside role 4 is refused with a message naming the role.
            Assert.Equal("mary is not a member of Mobile Users(Role)!", Field(OemReportTests.OemSignIn(site, "mary", "pw-mary")("OpenReportPackage", $"<reportId>{reportId}</reportId><clientUserAgent>iPhone</clientUserAgent>"), "Message"));
            // `@p0` is bound to `reportId`; the favourite row for user 1 is what makes
            // `IsFavorite` true below.
            site.Execute("UPDATE Reports SET MobileAccessible = 'Y' WHERE ReportId = @p0; INSERT INTO UserFavorites VALUES (1, @p0)", reportId);
            // Turns on logging of opened objects, so the open below writes the `Logs` row counted
            // at the end of this block.
            Ok(mobile("ChangeSystemLogPolicy", "<policy><OpenObject>true</OpenObject></policy>"));

            XElement package = Ok(mobile("OpenReportPackage", $"<reportId>{reportId}</reportId><clientUserAgent>iPhone</clientUserAgent>"));
            Assert.Equal(new[] { "Sales on the go", "true", "0" }, new[] { "ReportName", "IsFavorite", "ActiveSheetId" }.Select(f => Field(package, f)));
            Assert.Equal("0 Sheet1,1 Chart", string.Join(",", package.Descendants().Where(e => e.Name.LocalName == "ReportSheet").Select(s => Field(s, "Id") + " " + Field(s, "Name"))));
            Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM Logs WHERE Action = 1 AND ObjectId = @p0 AND UserName = 'administrator'", reportId));

            // Sheet 0 at the default 320 by 480 comes back as a pivot table in a part of exactly
            // that size.
            string table = Field(Ok(mobile("GetReportHTML", Html(package, "0"))), "HTML");
            Assert.Contains("<div id=\"Analyzer1\" class=\"part\" style=\"width:320px;height:480px\"><div class=\"caption\">Sales on the go</div><table class=\"pivot\">", table);
            Assert.Contains("<th>Bikes</th><td>14,600.00</td>", table);
            // The chart sheet rendered at 300 by 200 yields a PNG 300 pixels wide, plus chart XML,
            // JSON and an image map.
            XElement chart = Ok(mobile("GetReportHTML", Html(package, "1", 300, 200)));
            Assert.Contains("<img src=\"../dashboard/RenderBinary.axd?containerId=", Field(chart, "HTML"));
            Assert.Equal(300, PngWidth(Data(chart, "IQuickChart2.png")));
            Assert.Contains("<category label=\"Bikes\" /><category label=\"Clothing\" /><category label=\"Accessories\" /></categories><dataset seriesName=\"Sales Amount\"><set value=\"14600\" /><set value=\"735\" />", Data(chart, "CQuickChart2.xml"));
            Assert.Contains("\"series\":[{\"name\":\"Sales Amount\",\"data\":[14600.0,735.0,278.0]}]", Data(chart, "CQuickChart2.json"));
            Assert.Contains("<map name=\"map_QuickChart2\"><area shape=\"rect\" coords=", chart.Descendants().Single(e => e.Name.LocalName == "ImageMap").Value);
            Assert.Contains("title=\"Bikes Sales Amount: 14600\"/>", chart.Descendants().Single(e => e.Name.LocalName == "ImageMap").Value);

            string inst = Field(package, "InstanceId");
            // Every command sends "instance:arguments" for the instance opened above.
            Func<string, string, XElement> request = (command, args) => mobile("ConsumeClientRequest", $"<command>{command}</command><parameters>{inst}:{args}</parameters>");
            // The zoom arguments end in 2, and the 300-pixel chart comes back 600 wide.
            Assert.Equal(600, PngWidth(Data(Ok(request("zoom", "col_QuickChart2:true:0:2")), "IQuickChart2.png")));
            // Redraw without the last flag returns the whole part at the zoomed 600 by 400 size.
            Assert.StartsWith("<div id=\"QuickChart2\" class=\"part\" style=\"width:600px;height:400px\"><div class=\"caption\">Sales chart</div><img ", Field(Ok(request("redraw", "col_QuickChart2:false")), "HTML"));
            Ok(request("directzoom", "col_QuickChart2:true:1:0.5"));
            Assert.StartsWith("<img src=\"../dashboard/RenderBinary.axd?containerId=", Field(chart = Ok(request("redraw", "col_QuickChart2:true")), "HTML"));
            // After directzoom with 0.5, the width is 150 and the height stays 200.
            Assert.Contains("width=\"150\" height=\"200\"", Field(chart, "HTML"));
            Assert.Equal(150, PngWidth(Data(chart, "IQuickChart2.png")));
            // Swap moves Bikes / Sales Amount and the other members into the column headers.
            Assert.Contains("<tr><th>Bikes / Sales Amount</th><th>Clothing / Sales Amount</th>", Field(Ok(request("swap", "col_Analyzer1:true")), "HTML"));
            Assert.Contains("<tr><th>Bikes / Sales Amount</th>", Field(Ok(request("sort", "col_Analyzer1:true")), "HTML"));

            // The column name `PerferedLanguage` stands as in the table; these four values come
            // back as the four `GetUserInfo` fields.
            site.Execute("UPDATE Profiles SET EMailAddr = 'admin@example.com', PerferedLanguage = 2, CurrentFormat = 1, SendMessage = 'Y' WHERE UserId = 1");
            XElement info = Ok(mobile("GetUserInfo", ""));
            Assert.Equal(new[] { "admin@example.com", "2", "1", "true" }, new[] { "EmailAddress", "Language", "NumberFormat", "CanSendMessage" }.Select(f => Field(info, f)));
            Assert.Equal(new[] { "Sales on the go" }, OemCatalogTests.Names(mobile("ListMobileChildren", "<parentId>2</parentId>")));
            Assert.Equal(new[] { "Sales on the go" }, OemCatalogTests.Names(mobile("SearchReports", "<name>%o%</name>")));

            // A second instance is opened and then closed through a separate OEM sign-in, which
            // leaves the first instance open.
            string other = Field(Ok(mobile("OpenReportPackage", $"<reportId>{reportId}</reportId><clientUserAgent>iPhone</clientUserAgent>")), "InstanceId");
            Ok(OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1")("CloseReport", $"<instance><Id>{other}</Id></instance><saveBeforeClose>false</saveBeforeClose>"));
            // Signing out drops the first instance's render state and the cached user for this
            // session.
            mobile("SignOut", "");
            Assert.Null(site.Invoke(typeof(Probe), "RenderInstance", inst));
            Assert.Null(site.Invoke(typeof(Probe), "CachedUser", "administrator@" + client.Cookies["ASP.NET_SessionId"]));
        }

        [Fact]
        public void MobileServiceOpensWithItsLinkAndClosesTheInstance()
        {
            var (client, context, _, reportId) = MobileReport("Mobile WS");
            // Calls the mobile web service with its own path and namespace, not the default
            // service.
            XElement item = Ok(Call(client, "OpenReportMobile", context + $"<reportId>{reportId}</reportId><clientUserAgent>Android</clientUserAgent>", MobileWS, MobileNs));
            Assert.Equal(reportId.ToString(), Field(item, "ReportId"));
            // The token at the end of the URL changes per call, so only the prefix is compared.
            Assert.StartsWith($"http://localhost//dashboard/designer.aspx?action=open&reportid={reportId}&folderid=0&tabindex=0&token=", Field(item, "ReportUrl"));
            Assert.Equal("Sheet1,Chart", string.Join(",", OemCatalogTests.Names(item.Elements().Single(e => e.Name.LocalName == "Sheets"))));
            string inst = Field(item, "InstanceId");
            Assert.NotNull(site.Invoke(typeof(Probe), "RenderInstance", inst));
            Ok(Call(client, "CloseReportMobile", context + $"<item><InstanceId>{inst}</InstanceId><ReportId>{reportId}</ReportId></item><saveBeforeClose>false</saveBeforeClose>", MobileWS, MobileNs));
            Assert.Null(site.Invoke(typeof(Probe), "RenderInstance", inst));
            // Closing the same instance again fails with a not-found message rather than
            // succeeding.
            XElement again = Call(client, "CloseReportMobile", context + $"<item><InstanceId>{inst}</InstanceId><ReportId>{reportId}</ReportId></item><saveBeforeClose>false</saveBeforeClose>", MobileWS, MobileNs);
            Assert.Equal("false|Report instance not found.", Field(again, "Success") + "|" + Field(again, "Message"));
            // A close request with no item fails.
            Assert.Equal("false", Field(Call(client, "CloseReportMobile", context + "<saveBeforeClose>false</saveBeforeClose>", MobileWS, MobileNs), "Success"));
        }

        [Fact]
        public void RenderHandlersServeTheBagOnceUnlessKept()
        {
            var (client, context, mobile, reportId) = MobileReport("Rendered");
            // The session id inside the context goes into each handler URL's `context` parameter.
            string id = Regex.Match(context, "<Id>(.+)</Id>").Groups[1].Value;
            XElement package = Ok(mobile("OpenReportPackage", $"<reportId>{reportId}</reportId><clientUserAgent>iPhone</clientUserAgent>"));
            string html = Field(Ok(mobile("GetReportHTML", Html(package, "1"))), "HTML");
            // The chart's container id is taken from the image URL in the rendered HTML.
            string container = Regex.Match(html, "containerId=([0-9a-f-]+)").Groups[1].Value;
            Func<string, string, SiteResponse> get = (handler, key) => client.Get($"/dashboard/{handler}.axd?containerId={container}&key={key}&context={id}");

            SiteResponse xml = get("RenderChartXML", "CQuickChart2.xml"), json = get("RenderChartJSON", "CQuickChart2.json"), png = get("RenderBinary", "IQuickChart2.png");
            // Only the media type is compared; any charset after ';' is dropped.
            Assert.Equal(new[] { "text/xml", "application/json", "image/png" }, new[] { xml, json, png }.Select(r => r.Headers["Content-Type"].Split(';')[0]));
            Assert.StartsWith("<chart caption=\"Sales chart\"><categories><category label=\"Bikes\" />", xml.Body);
            Assert.StartsWith("{\"caption\":\"Sales chart\",\"categories\":[\"Bikes\",\"Clothing\",\"Accessories\"]", json.Body);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Bytes.Take(4));
            // Asking again for the same three entries gives empty bodies, so each was served only
            // once.
            Assert.All(new[] { get("RenderChartXML", "CQuickChart2.xml"), get("RenderChartJSON", "CQuickChart2.json"), get("RenderBinary", "IQuickChart2.png") }, r => Assert.Empty(r.Bytes));

            string inst = Field(package, "InstanceId");
            // Puts two entries straight into the instance's bag, the second with the last argument
            // true.
            site.Invoke(typeof(Probe), "PutInBag", inst, "Xkept.xml", "<chart/>", false);
            site.Invoke(typeof(Probe), "PutInBag", inst, "Ikept.xml", "<chart caption=\"kept\"/>", true);
            // Each of the two keys is read twice, and every read returns chart XML.
            Assert.All(new[] { "Xkept.xml", "Xkept.xml", "Ikept.xml", "Ikept.xml" }, key => Assert.StartsWith("<chart", get("RenderChartXML", key).Body));

            Func<string, byte[]> skin = query => client.Get("/dashboard/RenderInterface.axd?" + query).Bytes;
            // Both image types return a GIF for the blank image.
            Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(skin("imgtype=0&colorset=blue&filename=blank").Take(6).ToArray()));
            Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(skin("imgtype=1&filename=blank").Take(6).ToArray()));
            // A file name with parent-directory segments gets a one-byte reply, as does an unknown
            // colour set.
            Assert.Single(skin("imgtype=1&filename=../../../config/accounts"));
            Assert.Single(skin("imgtype=0&colorset=red&filename=blank"));

            // An unknown container id gives an empty body, while the real container returns a body
            // that contains `DrawCellGraph`.
            Assert.Empty(client.Get($"/dashboard/RenderCalendarGraph.ashx?containerId={Guid.NewGuid()}&partId=col_QuickChart2&cell=1&width=20&height=10&context={id}").Bytes);
            Assert.Contains("DrawCellGraph", client.Get($"/dashboard/RenderCalendarGraph.ashx?containerId={container}&partId=col_QuickChart2&cell=1&width=20&height=10&context={id}").ToString());
        }
    }
}
