using System.Linq;
using System.Xml.Linq;
using RenmeDor.Security.StdInterface;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM SOAP service: subscriptions, stored credentials and favourite reports.</summary>
    public class OemSubscriptionTests : IClassFixture<SiteFixture>
    {
        const string Denied = "Querying other users is allowed only for System Administrators.";
        readonly SiteFixture site;

        public OemSubscriptionTests(SiteFixture site)
        {
            this.site = site;
            site.AddAccount("bob", "pw-bob");
        }

        (SiteClient client, string context) SignIn(string user, string password)
        {
            site.Client("administrator", "RenmeDor!1").Get("/DynamicDefault.css.ashx");
            site.Invoke(typeof(Probe), "SetExpired", false);
            SiteClient client = site.Client();
            site.Execute("INSERT INTO Reports (ReportId, ReportName, FolderId, OwnerId) VALUES (101, 'Sales', 2, 1), (102, 'Budget', 2, 1) ON CONFLICT DO NOTHING");
            return (client, Context(Field(Call(client, "LogonUser", Logon(user, password) + "<expiration>20</expiration>"), "Id")));
        }

        static string Values(XElement list, string field) => string.Join(",", list.Elements().Select(e => Field(e, field)));

        public static string Decrypt(string text) => CryptoService.Decrypt(text);

        [Fact]
        public void SubscriptionsShowToTheirOwnerOrAnAdministratorAndTakeNewCredentials()
        {
            var (admin, context) = SignIn("administrator", "RenmeDor!1");
            var (bob, bobContext) = SignIn("bob", "pw-bob");
            int bobId = (int)site.Scalar("SELECT UserId FROM Profiles WHERE UserName = 'bob'");
            site.Execute("INSERT INTO Subscriptions (SubscriptionId, Description, ReportId, OwnerId) VALUES (11, 'Weekly', 101, 1), (12, 'Daily', 101, @p0)", bobId);

            Assert.Equal("11,12", string.Join(",", Call(admin, "GetSubscriptions", context).Elements().Select(e => Field(e, "Id")).OrderBy(i => i)));
            Assert.Equal("Daily,Weekly", Values(Call(admin, "GetSubscriptionsByReportId", context + "<reportId>101</reportId>"), "Description"));
            Assert.Equal("12", Values(Call(admin, "GetSubscriptionsByOwnerId", context + "<userId>" + bobId + "</userId>"), "Id"));
            Assert.Equal("12", Values(Call(bob, "GetSubscriptions", bobContext), "Id"));
            Assert.Equal(Denied, Values(Call(bob, "GetSubscriptionsByOwnerId", bobContext + "<userId>1</userId>"), "Message"));
            Assert.Equal(Denied, Field(Call(bob, "ChangeCredentialInSubscriptions", bobContext + "<subscriptionIds><int>11</int></subscriptionIds><username>x</username><password>y</password>"), "Message"));

            XElement state = Call(admin, "ChangeCredentialInSubscriptions", context + "<subscriptionIds><int>11</int><int>12</int></subscriptionIds><username>svc</username><password>s3cret</password>");
            Assert.Equal("true", Field(state, "Success"));
            foreach (object definition in site.Query("SELECT Definition FROM Subscriptions").Select(r => r[0]))
            {
                XElement def = XElement.Parse((string)definition);
                Assert.Equal("svc s3cret", def.Element("UserId").Value + " " + site.Invoke(GetType(), "Decrypt", def.Element("Password").Value));
            }

            foreach (string password in new[] { "a&b", "c<d" })
                Assert.Equal("true", Field(Call(admin, "StoreCredentialForUser", context + "<userId>1</userId><userName>svc</userName><password>" + password.Replace("&", "&amp;").Replace("<", "&lt;") + "</password>"), "Success"));
            Assert.Equal("<Credential UserName=\"svc\" Password=\"c&lt;d\"/>", site.Invoke(GetType(), "Decrypt", site.Query("SELECT Definition FROM Credentials").Single()[0]));
        }

        [Fact]
        public void FavouritesBelongToMobileUsersAndAreListedByReportName()
        {
            var (client, context) = SignIn("administrator", "RenmeDor!1");
            Assert.Equal("administrator is not a member of Mobile Users(Role)!", Values(Call(client, "ListCurrentUserFavorites", context), "Message"));
            site.Execute("INSERT INTO RoleMembers VALUES (4, 1, 0) ON CONFLICT DO NOTHING");

            Assert.Equal("true", Field(Call(client, "AddCurrentUserFavorite", context + "<reportId>101</reportId>"), "Success"));
            Assert.Equal("true", Field(Call(client, "AddUserFavorite", context + "<favorite><OwnerId>1</OwnerId><ReportId>102</ReportId></favorite>"), "Success"));
            Assert.Equal("false", Field(Call(client, "AddCurrentUserFavorite", context + "<reportId>101</reportId>"), "Success"));
            Assert.Equal("Budget,Sales", Values(Call(client, "ListCurrentUserFavorites", context), "ReportName"));

            Call(client, "DeleteCurrentUserFavorite", context + "<reportId>101</reportId>");
            Assert.Equal("102", Values(Call(client, "ListUserFavorites", context + "<ownerId>1</ownerId>"), "ReportId"));
            Call(client, "DeleteUserFavorite", context + "<favorite><OwnerId>1</OwnerId><ReportId>102</ReportId></favorite>");
            Assert.Equal("", Values(Call(client, "ListCurrentUserFavorites", context), "ReportId"));

            Call(client, "AddCurrentUserFavorite", context + "<reportId>101</reportId>");
            Call(client, "AddCurrentUserFavorite", context + "<reportId>102</reportId>");
            Assert.Equal("true", Field(Call(client, "DeleteUserFavorites", context + "<reportIds><int>101</int><int>102</int></reportIds>"), "Success"));
            Assert.Equal(0L, site.Scalar("SELECT COUNT(*) FROM UserFavorites"));
        }
    }
}
