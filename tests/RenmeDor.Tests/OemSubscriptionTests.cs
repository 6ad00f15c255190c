/*
 * Tests subscription listing, credential changes and favourites through the OEM service, as an
 * administrator and as the ordinary user bob. The constructor runs before each test, adding bob,
 * loading the site and inserting reports 101 and 102, with ON CONFLICT keeping repeats from
 * failing. Values flattens one field of every listed element into a comma list, so whole results
 * compare as one string. Encrypt and Decrypt wrap CryptoService and are also used by OemSiteTests.
 */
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
        /// <summary>
        /// The listing methods return this refusal as an element in the list, so Values can read
        /// its Message field like any other field.
        /// </summary>
        const string Denied = "Querying other users is allowed only for System Administrators.";
        readonly SiteFixture site;

        public OemSubscriptionTests(SiteFixture site)
        {
            this.site = site;
            site.AddAccount("bob", "pw-bob");
            site.Client("administrator", "RenmeDor!1").Get("/DynamicDefault.css.ashx");
            site.Execute("INSERT INTO Reports (ReportId, ReportName, FolderId, OwnerId) VALUES (101, 'Sales', 2, 1), (102, 'Budget', 2, 1) ON CONFLICT DO NOTHING");
        }

        /// <summary>
        /// For example, two elements with Description Daily and Weekly give "Daily,Weekly", and an
        /// empty list gives "".
        /// </summary>
        static string Values(XElement list, string field) => string.Join(",", list.Elements().Select(e => Field(e, field)));

        internal static string Decrypt(string text) => CryptoService.Decrypt(text);

        internal static string Encrypt(string text) => CryptoService.Encrypt(text);

        [Fact]
        public void SubscriptionsShowToTheirOwnerOrAnAdministratorAndTakeNewCredentials()
        {
            var (admin, context) = OemLogTests.SignIn(site);
            var (bob, bobContext) = OemLogTests.SignIn(site, "bob", "pw-bob");
            int bobId = (int)site.Scalar("SELECT UserId FROM Profiles WHERE UserName = 'bob'");
            // Subscription 11 belongs to the administrator (user 1), and subscription 12 to bob.
            site.Execute("INSERT INTO Subscriptions (SubscriptionId, Description, ReportId, OwnerId) VALUES (11, 'Weekly', 101, 1), (12, 'Daily', 101, @p0)", bobId);

            Assert.Equal(2, Call(admin, "GetSubscriptions", context).Elements().Count());
            Assert.Equal("Daily,Weekly", Values(Call(admin, "GetSubscriptionsByReportId", context + "<reportId>101</reportId>"), "Description"));
            Assert.Equal("12", Values(Call(admin, "GetSubscriptionsByOwnerId", context + "<userId>" + bobId + "</userId>"), "Id"));
            // bob's own listing holds only his subscription, while asking by another owner's id or
            // changing credentials is refused.
            Assert.Equal("12", Values(Call(bob, "GetSubscriptions", bobContext), "Id"));
            Assert.Equal(Denied, Values(Call(bob, "GetSubscriptionsByOwnerId", bobContext + "<userId>1</userId>"), "Message"));
            string change = "<subscriptionIds><int>11</int><int>12</int></subscriptionIds><username>svc</username><password>s3cret</password>";
            Assert.Equal(Denied, Field(Call(bob, "ChangeCredentialInSubscriptions", bobContext + change), "Message"));

            // The administrator's change rewrites the Definition of both subscriptions with the
            // new user id and an encrypted password.
            Assert.Equal("true", Field(Call(admin, "ChangeCredentialInSubscriptions", context + change), "Success"));
            foreach (object[] row in site.Query("SELECT Definition FROM Subscriptions"))
            {
                XElement def = XElement.Parse((string)row[0]);
                Assert.Equal("svc s3cret", def.Element("UserId").Value + " " + Decrypt(def.Element("Password").Value));
            }

            // Two stores for the same user leave one Credentials row holding the last password.
            // Escaped in the request, it arrives as c<d and is escaped again in the decrypted XML.
            foreach (string password in new[] { "a", "c&lt;d" })
                Call(admin, "StoreCredentialForUser", context + "<userId>1</userId><userName>svc</userName><password>" + password + "</password>");
            Assert.Equal("<Credential UserName=\"svc\" Password=\"c&lt;d\"/>", Decrypt((string)site.Query("SELECT Definition FROM Credentials").Single()[0]));
        }

        [Fact]
        public void FavouritesBelongToMobileUsersAndAreListedByReportName()
        {
            var (client, context) = OemLogTests.SignIn(site);
            string Favorite(string method, int report) => Field(Call(client, method, context + "<reportId>" + report + "</reportId>"), "Success");
            string Mine() => Values(Call(client, "ListCurrentUserFavorites", context), "ReportName");
            // Before the RoleMembers row for user 1 is added, listing favourites answers with the
            // membership message.
            Assert.Equal("administrator is not a member of Mobile Users(Role)!", Values(Call(client, "ListCurrentUserFavorites", context), "Message"));
            site.Execute("INSERT INTO RoleMembers VALUES (4, 1, 0)");

            Assert.Equal("true", Favorite("AddCurrentUserFavorite", 101));
            Assert.Equal("true", Field(Call(client, "AddUserFavorite", context + "<favorite><OwnerId>1</OwnerId><ReportId>102</ReportId></favorite>"), "Success"));
            // Adding a favourite that is already there fails.
            Assert.Equal("false", Favorite("AddCurrentUserFavorite", 101));
            // Favourites are listed by report name, so Budget comes before Sales.
            Assert.Equal("Budget,Sales", Mine());
            Favorite("DeleteCurrentUserFavorite", 101);
            Assert.Equal("102", Values(Call(client, "ListUserFavorites", context + "<ownerId>1</ownerId>"), "ReportId"));
            Favorite("AddCurrentUserFavorite", 101);
            // Deleting several ids at once leaves the list empty.
            Assert.Equal("true", Field(Call(client, "DeleteUserFavorites", context + "<reportIds><int>101</int><int>102</int></reportIds>"), "Success"));
            Assert.Equal("", Mine());
        }
    }
}
