using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using Xunit.Abstractions;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    public class ScratchTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site; readonly ITestOutputHelper o;
        public ScratchTests(SiteFixture site, ITestOutputHelper o) { this.site = site; this.o = o; site.TimeoutMilliseconds = 15000; }
        void P(SiteResponse r) => System.IO.File.AppendAllText("/tmp/w/progress.txt", "\n" + r.Status + " " + r.Headers["Content-Type"] + " " + r.Bytes.Length + " " + (r.Body.Length > 600 ? r.Body.Substring(0, 600) : r.Body));

        [Fact]
        public void Try()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int reportId = OemReportTests.SavedSalesReport(call, "Rendered", 2);
            site.Invoke(typeof(Probe), "AddChartSheet", reportId);
            site.Execute("INSERT INTO RoleMembers VALUES (4, 1, 0) ON CONFLICT DO NOTHING");
            var (client, context) = OemCatalogTests.SignIn(site, "administrator", "RenmeDor!1");
            string id = Regex.Match(context, "<Id>(.+)</Id>").Groups[1].Value;
            var package = Call(client, "OpenReportPackage", context + $"<reportId>{reportId}</reportId><clientUserAgent>iPhone</clientUserAgent>");
            string html = Field(Call(client, "GetReportHTML", context + $"<instanceId>{Field(package, "InstanceId")}</instanceId><sheetId>1</sheetId><clientWidth>320</clientWidth><clientHeight>480</clientHeight>"), "HTML");
            string container = Regex.Match(html, "containerId=([0-9a-f-]+)").Groups[1].Value;
            System.IO.File.AppendAllText("/tmp/w/progress.txt", "\nA");
            P(client.Get($"/dashboard/RenderChartXML.axd?containerId={container}&key=CQuickChart2.xml&context={id}"));
            System.IO.File.AppendAllText("/tmp/w/progress.txt", "\nB");
            try { P(client.Get($"/dashboard/RenderChartXML.axd?containerId={container}&key=CQuickChart2.xml&context={id}")); } catch (Exception e) { o.WriteLine(e.ToString()); }
            System.IO.File.AppendAllText("/tmp/w/progress.txt", "\nC");
            try { P(client.Get($"/dashboard/RenderChartJSON.axd?containerId={container}&key=CQuickChart2.json&context={id}")); } catch (Exception e) { o.WriteLine(e.ToString()); }
        }
    }
}
