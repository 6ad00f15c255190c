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

        (SiteClient client, string context) SignIn()
        {
            site.Client("administrator", "RenmeDor!1").Get("/DynamicDefault.css.ashx");
            site.Invoke(typeof(Probe), "SetExpired", false);
            SiteClient client = site.Client();
            return (client, Context(Field(Call(client, "LogonUser", Logon("administrator", "RenmeDor!1") + "<expiration>20</expiration>"), "Id")));
        }

        [Fact]
        public void MailServerProfileCacheVersionAndSignOut()
        {
            var (client, context) = SignIn();
            XElement state = Call(client, "ConfigMailServer", context + "<serverName>smtp.example</serverName><port>2525</port><userId>mailer</userId><password>pw</password>"
                + "<defaultSender>bi@example</defaultSender><authenticate>1</authenticate><sendUsing>2</sendUsing><useSSL>1</useSSL>");
            Assert.Equal("true", Field(state, "Success"));
            XElement mail = XElement.Load(Path.Combine(site.SitePath, "config", "mailconfig.config"));
            Assert.Equal("smtp.example 2525 bi@example 1", (string)mail.Attribute("ServerName") + " " + mail.Attribute("Port").Value + " " + mail.Attribute("DefaultSender").Value + " " + mail.Attribute("UseSSL").Value);
            Assert.Equal("pw", site.Invoke(typeof(OemSubscriptionTests), "Decrypt", mail.Attribute("Password").Value));
            Assert.Equal("smtp.example 2525 True", site.Run(() => { var m = GlobalCache.Current.SiteConfiguration.MailConfig; return m["ServerName"] + " " + m["Port"] + " " + m["UseSSL"]; }));

            Assert.Equal("true", Field(Call(client, "ClearUserProfileCache", context), "Success"));
            Assert.Equal(0, site.Run(() => GlobalCache.Current.Profiles.Count));
            Assert.Equal("true", Field(Call(client, "UpdateUserProfileCache", context), "Success"));
            Assert.Equal(site.Scalar("SELECT COUNT(*) FROM Profiles"), (long)site.Run(() => GlobalCache.Current.Profiles.Count));

            Assert.Equal("5.0.0.", (string)Call(client, "GetVersion", ""));

            string key = "administrator@" + client.Cookies["ASP.NET_SessionId"];
            Assert.Equal("administrator", site.Invoke(typeof(Probe), "CachedUser", key));
            site.Execute("INSERT INTO RoleMembers VALUES (4, 1, 0) ON CONFLICT DO NOTHING");
            Assert.Null(Call(client, "SignOut", context));
            Assert.Null(site.Invoke(typeof(Probe), "CachedUser", key));
        }

        [Fact]
        public void AnalyticalPatternIsReadUpdatedAndPointedAtAnotherCube()
        {
            var (client, context) = SignIn();
            site.Execute("INSERT INTO AnalyticalPatterns VALUES (7, 'Margins', '', 3, 'Sales DB', 'Sales', 1, 0, 'Y', 'N', 'N', 0)");
            XElement pattern = Call(client, "GetAnalyticalPattern", context + "<patternId>7</patternId>");
            Assert.Equal("Margins 3 Sales true", Field(pattern, "Name") + " " + Field(pattern, "DataSourceId") + " " + Field(pattern, "CubeName") + " " + Field(pattern, "Individual"));

            pattern = Call(client, "UpdateAnalyticalPattern", context + "<pattern><Id>7</Id><Name>Margin trend</Name><Description>By month</Description><DataSourceId>3</DataSourceId><DatabaseName>Sales DB</DatabaseName>"
                + "<CubeName>Sales</CubeName><CreatedBy>1</CreatedBy><IsPublic>true</IsPublic></pattern>");
            Assert.Equal("true", Field(pattern, "Success"));
            Assert.Equal("Margin trend By month N Y", string.Join(" ", site.Query("SELECT PatternName, Description, Individual, IsPublic FROM AnalyticalPatterns")[0]));

            Assert.Equal("true", Field(Call(client, "ChangeAnalyticalPatternDataSourceInfo", context + "<patternId>7</patternId><dataSourceId>9</dataSourceId><asDatabaseName>Budget DB</asDatabaseName><asCubeName>Budget</asCubeName>"), "Success"));
            Assert.Equal("9 Budget DB Budget Margin trend", string.Join(" ", site.Query("SELECT DataSourceId, DatabaseName, CubeName, PatternName FROM AnalyticalPatterns")[0]));

            Assert.Equal("Cannot find AnalyticalPattern with PatternId=8", Field(Call(client, "GetAnalyticalPattern", context + "<patternId>8</patternId>"), "Message"));
        }
    }
}
