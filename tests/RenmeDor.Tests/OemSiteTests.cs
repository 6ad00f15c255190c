/*
 * Checks site-wide OEM calls, reading their effects from the site's config file, the database or
 * GlobalCache inside the hosted app. These calls cover mail server settings, clearing and
 * refilling the profile cache, the version string, and sign-out removing the cached user session.
 * Other calls read, update and repoint an analytical pattern row. Every call uses a context from
 * OemLogTests.SignIn.
 */
using System.IO;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM SOAP service: mail server, profile cache, version, sign-out and analytical patterns.</summary>
    public class OemSiteTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public OemSiteTests(SiteFixture site) => this.site = site;

        [Fact]
        public void MailServerProfileCacheVersionAndSignOut()
        {
            var (client, context) = OemLogTests.SignIn(site);
            Assert.Equal("true", Field(Call(client, "ConfigMailServer", context + "<serverName>smtp.example</serverName><port>2525</port><userId>m</userId>"
                + "<password>pw</password><defaultSender>bi@example</defaultSender><authenticate>1</authenticate><sendUsing>2</sendUsing><useSSL>1</useSSL>"), "Success"));
            // The mail settings are written to mailconfig.config under the site's config folder.
            XElement mail = XElement.Load(Path.Combine(site.SitePath, "config", "mailconfig.config"));
            // The password is stored encrypted and is read back through the same CryptoService
            // wrapper the subscription tests use.
            Assert.Equal("smtp.example pw", mail.Attribute("ServerName").Value + " " + OemSubscriptionTests.Decrypt(mail.Attribute("Password").Value));
            // The in-memory mail config also changes, with useSSL 1 read back as True.
            Assert.Equal("2525 True", site.Run(() => GlobalCache.Current.SiteConfiguration.MailConfig["Port"] + " " + GlobalCache.Current.SiteConfiguration.MailConfig["UseSSL"]));

            Assert.Equal("true", Field(Call(client, "ClearUserProfileCache", context), "Success"));
            Assert.Equal(0, site.Run(() => GlobalCache.Current.Profiles.Count));
            Assert.Equal("true", Field(Call(client, "UpdateUserProfileCache", context), "Success"));
            // Refilling gives one cached profile per Profiles row. The Run result is cast to long
            // to match the COUNT value from Scalar.
            Assert.Equal(site.Scalar("SELECT COUNT(*) FROM Profiles"), (long)site.Run(() => GlobalCache.Current.Profiles.Count));

            Assert.Equal("5.0.0.", (string)Call(client, "GetVersion", ""));

            // The cached user session is keyed as user@sessionId, the form Probe.CachedUser reads.
            string key = "administrator@" + client.Cookies["ASP.NET_SessionId"];
            Assert.Equal("administrator", site.Invoke(typeof(Probe), "CachedUser", key));
            site.Execute("INSERT INTO RoleMembers VALUES (4, 1, 0)");
            // SignOut answers with nothing and removes the cached session under that key.
            Assert.Null(Call(client, "SignOut", context));
            Assert.Null(site.Invoke(typeof(Probe), "CachedUser", key));
        }

        [Fact]
        public void AnalyticalPatternIsReadUpdatedAndPointedAtAnotherCube()
        {
            var (client, context) = OemLogTests.SignIn(site);
            // Pattern 7 is inserted directly with the Sales cube, and GetAnalyticalPattern reports
            // its Individual flag as true.
            site.Execute("INSERT INTO AnalyticalPatterns VALUES (7, 'Margins', '', 3, 'Sales DB', 'Sales', 1, 0, 'Y', 'N', 'N', 0)");
            XElement pattern = Call(client, "GetAnalyticalPattern", context + "<patternId>7</patternId>");
            Assert.Equal("Margins Sales true", Field(pattern, "Name") + " " + Field(pattern, "CubeName") + " " + Field(pattern, "Individual"));
            // Joins the columns of the first pattern row with spaces, so one string compares them
            // all.
            string Row() => string.Join(" ", site.Query("SELECT PatternName, Description, DataSourceId, CubeName, IsPublic FROM AnalyticalPatterns")[0]);

            Assert.Equal("true", Field(Call(client, "UpdateAnalyticalPattern", context + "<pattern><Id>7</Id><Name>Trend</Name><Description>Monthly</Description>"
                + "<DataSourceId>3</DataSourceId><DatabaseName>S</DatabaseName><CubeName>Sales</CubeName><IsPublic>true</IsPublic></pattern>"), "Success"));
            // IsPublic true is stored as Y, and DatabaseName is not among the compared columns.
            Assert.Equal("Trend Monthly 3 Sales Y", Row());
            // Only the data source and cube columns change, and name, description and IsPublic
            // keep their values.
            Call(client, "ChangeAnalyticalPatternDataSourceInfo", context + "<patternId>7</patternId><dataSourceId>9</dataSourceId><asDatabaseName>B</asDatabaseName><asCubeName>Budget</asCubeName>");
            Assert.Equal("Trend Monthly 9 Budget Y", Row());

            // An unknown id yields a failure message instead of a pattern.
            Assert.Equal("Cannot find AnalyticalPattern with PatternId=8", Field(Call(client, "GetAnalyticalPattern", context + "<patternId>8</patternId>"), "Message"));
        }
    }
}
