/*
 * Exercises the system-log SOAP methods end to end, reading their effects from the database, the
 * saved config and the log folder of the hosted site. A licensed caller saves a log policy, and
 * the test checks the stored settings and then which later sign-ins add login rows. It then backs
 * up and truncates the log, counting rows after each step. SignIn is also used by other test
 * classes to get a client and the context string that their later calls put before their
 * arguments.
 */
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM SOAP service: the system log and its policy.</summary>
    public class OemLogTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public OemLogTests(SiteFixture site) => this.site = site;

        /// <summary>A licensed SOAP caller signed in with LogonUser, and its context parameter.</summary>
        internal static (SiteClient, string) SignIn(SiteFixture site, string user = "administrator", string password = "RenmeDor!1")
        {
            // An authenticated request comes first, so the site is loaded before Probe.SetExpired
            // writes into its GlobalCache configuration.
            site.Client("administrator", "RenmeDor!1").Get("/DynamicDefault.css.ashx");
            // Clears the expired flag; otherwise LogonUser answers with the evaluation time-limit
            // message.
            site.Invoke(typeof(Probe), "SetExpired", false);
            SiteClient client = site.Client();
            // The Id field of the LogonUser answer is wrapped by Context into the string that
            // later calls put before their own arguments.
            return (client, Context(Field(Call(client, "LogonUser", Logon(user, password) + "<expiration>20</expiration>"), "Id")));
        }

        /// <summary>
        /// Counts rows with Action 0, which the listing below reports as Login entries.
        /// </summary>
        long Logins() => (long)site.Scalar("SELECT COUNT(*) FROM Logs WHERE Action = 0");

        [Fact]
        public void PolicyIsSavedAndDecidesWhatIsLoggedThenBackupAndTruncateEmptyTheLog()
        {
            var (client, context) = SignIn(site);
            // No login row exists yet after the first sign-in.
            Assert.Equal(0L, Logins());
            string policy = "<policy><Login>true</Login><ExportReport>true</ExportReport><MaxRecords>500</MaxRecords></policy>";
            Assert.Equal("true", Field(Call(client, "ChangeSystemLogPolicy", context + policy), "Success"));
            // A fresh SiteConfig read from the config folder checks the saved file. OpenObject was
            // not sent and comes back False.
            Assert.Equal("True True False 500", site.Run(() =>
            {
                var p = new SiteConfig(Path.Combine(HttpRuntime.AppDomainAppPath, "config")).LogPolicy;
                return p.Login + " " + p.Export + " " + p.OpenObject + " " + p.MaxRecords;
            }));

            SignIn(site);
            long logged = Logins();
            XElement[] logs = Call(client, "ListSystemLogs", context).Elements().ToArray();
            // Every listed entry is a login row, so the list and the login count match exactly.
            Assert.True(logged > 0 && logs.Length == logged);
            Assert.Contains(logs, l => Field(l, "Action") + " " + Field(l, "UserName") == "Login administrator");
            // A policy with only Login false stops logging, so the next sign-in adds no row.
            Call(client, "ChangeSystemLogPolicy", context + "<policy><Login>false</Login></policy>");
            SignIn(site);
            Assert.Equal(logged, Logins());

            Assert.Equal("true", Field(Call(client, "BackupSystemLog", context), "Success"));
            Assert.Equal(0L, Logins());
            // Backup empties the table and writes exactly one Log*.log file, holding one element
            // per backed-up row.
            string backup = Directory.GetFiles(Path.Combine(site.SitePath, "log"), "Log*.log").Single();
            Assert.Equal(logged, XDocument.Load(backup).Root.Elements().Count());

            // A row with another action is added directly, so truncation is shown to remove every
            // row and not only logins.
            site.Execute("INSERT INTO Logs (LogId, ObjectId, Action, UserId) VALUES (1, 5, 2, 1)");
            Assert.Equal("true", Field(Call(client, "TruncateSystemLog", context), "Success"));
            Assert.Empty(Call(client, "ListSystemLogs", context).Elements());
        }
    }
}
