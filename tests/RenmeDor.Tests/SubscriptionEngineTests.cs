/*
 * Checks that the subscription engines, switched on through app settings, run due subscriptions
 * with no request to drive them. The fixture adds both settings to web.config. The test inserts
 * five subscriptions on a saved report and then waits for two mails and two job log rows.
 * Definition builds each subscription's XML with the administrator's encrypted password and a
 * given interval.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RenmeDor.Tests
{
    /// <summary>A site started with the subscription engines on (app settings SubscriptionServer and PollingServer).</summary>
    public class EngineSiteFixture : ExportSiteFixture
    {
        public EngineSiteFixture()
        {
            string config = Path.Combine(SitePath, "web.config");
            // Both settings are put right after the opening appSettings tag.
            File.WriteAllText(config, File.ReadAllText(config).Replace("<appSettings>",
                "<appSettings><add key=\"SubscriptionServer\" value=\"true\" /><add key=\"PollingServer\" value=\"true\" />"));
        }
    }

    public class SubscriptionEngineTests : IClassFixture<EngineSiteFixture>
    {
        readonly EngineSiteFixture site;

        public SubscriptionEngineTests(EngineSiteFixture site) => this.site = site;

        static string Definition(string subject, int interval) => "<SubscriptionDef><UserId>administrator</UserId><Password>" + OemSubscriptionTests.Encrypt("RenmeDor!1")
            + "</Password><Subject>" + subject + "</Subject><EMailRecipients><string>ann@acme.example</string></EMailRecipients><IsPartsInLine>true</IsPartsInLine><Interval>" + interval + "</Interval></SubscriptionDef>";

        [Fact]
        public void DueScheduledSubscriptionsAndDataDrivenOnesOfAChangedReportRunByThemselves()
        {
            var call = OemReportTests.OemSignIn(site, "administrator", "RenmeDor!1");
            int reportId = OemReportTests.SavedSalesReport(call, "Scheduled", 2);
            // The second receive starts only once the first mail has arrived, so the two tasks
            // take two separate mails.
            Task<string> first = site.ReceiveAsync(), second = first.ContinueWith(_ => site.ReceiveAsync()).Unwrap();
            // Five subscriptions are inserted. 31 (type 0, interval 60, never run) and 32 (type 1,
            // never run) are expected to run. 33 ran just now, 34 has interval 0, and 35 was last
            // seen now, so none of these three should send.
            site.Execute("INSERT INTO Subscriptions (SubscriptionId, Description, SubscriptionType, ReportId, OwnerId, Definition, LastRun) VALUES "
                + "(31, 'Hourly', 0, @p0, 1, @p1, '1900-01-01'), (32, 'On change', 1, @p0, 1, @p2, '1900-01-01'), (33, 'Ran', 0, @p0, 1, @p3, LOCALTIMESTAMP), "
                + "(34, 'Manual', 0, @p0, 1, @p4, '1900-01-01'), (35, 'Seen', 1, @p0, 1, @p2, LOCALTIMESTAMP)",
                reportId, Definition("Hourly", 60), Definition("On change", 0), Definition("Ran", 60), Definition("Manual", 0));

            // Waits up to 150 seconds for both mails. The subjects are sorted before comparing
            // because the mails can arrive in either order.
            Assert.True(second.Wait(150000));
            Assert.Equal(new[] { "Subject: Hourly", "Subject: On change" }, new[] { first.Result, second.Result }
                .Select(m => m.Split('\n').First(l => l.StartsWith("Subject:"))).OrderBy(s => s));
            Assert.Contains("<th>Bikes</th><td>14,600.00</td>", first.Result);
            // Polls up to 50 times at 200 ms, about 10 seconds, until both job log rows exist.
            for (int i = 0; i < 50 && site.Query("SELECT * FROM JobLogs").Count < 2; i++)
                Thread.Sleep(200);
            Assert.Equal("31 Succeeded|32 Succeeded", string.Join("|", site.Query("SELECT SubscriptionId, Message FROM JobLogs ORDER BY 1").Select(r => r[0] + " " + r[1])));
        }
    }
}
