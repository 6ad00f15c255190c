/*
 * Integration tests of what the first requests to a running site set up: the schema, the signed-in
 * user's session values, licence checks and their error flags, the Basic challenge, the error page
 * and the generated stylesheet. Each test signs in through a SiteClient and requests the
 * stylesheet handler. It then checks the database through the fixture's SQL helpers and the
 * session through Probe calls run inside the site. Tests that change licence state restore it in
 * finally, because every test of a class shares one fixture and so one site. A second fixture
 * rewrites web.config so that tests run against an unconfigured site with the classic look.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace RenmeDor.Tests
{
    public class StartTests : IClassFixture<SiteFixture>
    {
        const string Admin = "administrator", Password = "RenmeDor!1";
        readonly SiteFixture site;

        public StartTests(SiteFixture site) => this.site = site;

        /// <summary>
        /// Looks up the session by the client's ASP.NET_SessionId cookie. The dictionary holds
        /// string forms, so the asserts compare strings such as "True".
        /// </summary>
        Dictionary<string, string> Session(SiteClient client) =>
            (Dictionary<string, string>)site.Invoke(typeof(Probe), "Session", client.Cookies["ASP.NET_SessionId"]);

        [Fact]
        public void FirstRequestCreatesTheSchemaAndTheUserSession()
        {
            SiteClient client = site.Client(Admin, Password);
            Assert.Equal(200, client.Get("/DynamicDefault.css.ashx").Status);

            // The highest schema version must equal the code's version, and the five folders with
            // ids 1 to 5 must exist; COUNT(*) comes back as a 64-bit value, hence 5L.
            Assert.Equal(GlobalCache.SchemaVersion, Convert.ToInt32(site.Scalar("SELECT MAX(Version) FROM SchemaInfo")));
            Assert.Equal(5L, site.Scalar("SELECT COUNT(*) FROM Folders WHERE FolderId BETWEEN 1 AND 5"));
            Dictionary<string, string> session = Session(client);
            Assert.Equal("en-US", session["CurrentLanguage"]);
            Assert.Equal("1033", session["__CurrentLocaleId"]);
            Assert.Equal("0", session["CurrentLangId"]);
            Assert.Equal("1", session["CurrentUserId"]);
            Assert.Equal("True", session["IsITUser"]);
            Assert.Equal("True", session["___LE___"]);   // no licence key: an expired evaluation
            // The user is cached under the key made of user name, '@' and session id;
            // TemplateProbe.FocusInsight reads the same key form.
            Assert.Equal(Admin, site.Invoke(typeof(Probe), "CachedUser", Admin + "@" + client.Cookies["ASP.NET_SessionId"]));

            // The identity is taken before and after a second request; the two must match, so the
            // global cache is kept and not built again for that request.
            object started = site.Invoke(typeof(Probe), "GlobalCacheIdentity");
            Assert.Equal(200, client.Get("/DynamicDefault.css.ashx").Status);
            Assert.Equal(started, site.Invoke(typeof(Probe), "GlobalCacheIdentity"));
        }

        [Fact]
        public void UnknownUserGetsANewEndUserProfile()
        {
            site.AddAccount("jdoe", "pw-jdoe");
            SiteClient client = site.Client("jdoe", "pw-jdoe");
            Assert.Equal(200, client.Get("/DynamicDefault.css.ashx").Status);

            // After the first request there must be exactly one profile row for the user, joined
            // to a role membership of member type 0.
            List<object[]> rows = site.Query("SELECT p.UserId, m.RoleId FROM Profiles p JOIN RoleMembers m ON m.MemberId = p.UserId AND m.MemberType = 0 WHERE p.UserName = 'jdoe'");
            Assert.Single(rows);
            Assert.Equal(3, rows[0][1]);   // Role.EndUserId
            Assert.Equal(rows[0][0].ToString(), Session(client)["CurrentUserId"]);
            Assert.Equal("False", Session(client)["IsITUser"]);
        }

        [Fact]
        public void LicensedSiteClearsTheLicenceError()
        {
            site.Client(Admin, Password).Get("/DynamicDefault.css.ashx");
            // Licence state lives in the shared site, so finally sets it back to expired even when
            // an assert fails; later tests of the class expect the flag.
            site.Invoke(typeof(Probe), "SetExpired", false);
            try
            {
                SiteClient client = site.Client(Admin, Password);
                client.Get("/DynamicDefault.css.ashx");
                Assert.False(Session(client).ContainsKey("___LE___"));
            }
            finally
            {
                site.Invoke(typeof(Probe), "SetExpired", true);
            }
        }

        [Fact]
        public void PowerUserLicenceCountsITUsersAgainstItsBaseNumber()
        {
            // The first request makes sure the site is started before the licence state is
            // changed.
            site.Client(Admin, Password).Get("/DynamicDefault.css.ashx");
            site.Invoke(typeof(Probe), "SetExpired", false);
            try
            {
                // With 0 as the second argument the new session gets the flag and an int array
                // under ___LE___INFO, compared by its string form, which for an array is its type
                // name. With 1 the flag is absent.
                site.Invoke(typeof(Probe), "SetITUserLicence", 4, 0);
                SiteClient over = site.Client(Admin, Password);
                over.Get("/DynamicDefault.css.ashx");
                Assert.Equal("True", Session(over)["___LE___"]);
                Assert.Equal("System.Int32[]", Session(over)["___LE___INFO"]);

                site.Invoke(typeof(Probe), "SetITUserLicence", 4, 1);
                SiteClient within = site.Client(Admin, Password);
                within.Get("/DynamicDefault.css.ashx");
                Assert.False(Session(within).ContainsKey("___LE___"));
            }
            finally
            {
                site.Invoke(typeof(Probe), "SetITUserLicence", 0, int.MaxValue);
                site.Invoke(typeof(Probe), "SetExpired", true);
            }
        }

        [Fact]
        public void ConcurrentLicenceRefusesSeatsAllottedBeyondItsTotal()
        {
            site.Client(Admin, Password).Get("/DynamicDefault.css.ashx");
            // Company 40 allots 8 concurrent seats. With 5 as the second licence argument the 8
            // seats exceed it and the flag is set; with 8 they do not.
            site.Execute("INSERT INTO Companies (CompanyId, CompanyName, ConcurrentUserLimit) VALUES (40, 'Acme', 8)");
            site.Invoke(typeof(Probe), "SetExpired", false);
            try
            {
                site.Invoke(typeof(Probe), "SetConcurrentLicence", 11, 5);
                SiteClient over = site.Client(Admin, Password);
                over.Get("/DynamicDefault.css.ashx");
                Assert.Equal("True", Session(over)["___LE___"]);

                site.Invoke(typeof(Probe), "SetConcurrentLicence", 11, 8);
                SiteClient within = site.Client(Admin, Password);
                within.Get("/DynamicDefault.css.ashx");
                Assert.False(Session(within).ContainsKey("___LE___"));
            }
            finally
            {
                site.Invoke(typeof(Probe), "SetConcurrentLicence", 0, int.MaxValue);
                site.Invoke(typeof(Probe), "SetExpired", true);
                // The company row is deleted after the licence is restored, so the next tests
                // start from the same rows.
                site.Execute("DELETE FROM Companies WHERE CompanyId = 40");
            }
        }

        [Fact]
        public void FullLicenceStartRegistersThisServerInTheLicenceRowsOnce()
        {
            site.Client(Admin, Password).Get("/DynamicDefault.css.ashx");
            // A row for another server is added first. Both calls must return it plus this
            // machine's name, so the second call adds no duplicate row for this server.
            site.Execute("INSERT INTO Licenses VALUES ('peer', '80', '/')");
            Assert.Equal("peer," + Environment.MachineName, (string)site.Invoke(typeof(Probe), "CheckLicenceRows"));
            Assert.Equal("peer," + Environment.MachineName, (string)site.Invoke(typeof(Probe), "CheckLicenceRows"));
            site.Execute("DELETE FROM Licenses");
        }

        [Fact]
        public void WrongPasswordIsChallenged()
        {
            SiteResponse response = site.Client(Admin, "wrong").Get("/DynamicDefault.css.ashx");
            // A failed sign-in gets a 401 with a Basic challenge.
            Assert.Equal(401, response.Status);
            Assert.StartsWith("Basic", response.Headers["WWW-Authenticate"]);
        }

        [Fact]
        public void UnhandledErrorShowsTheErrorPage()
        {
            SiteClient client = site.Client(Admin, Password);
            client.Get("/DynamicDefault.css.ashx");
            // An unknown page redirects to the error page. That page then shows the message with
            // its apostrophes HTML-encoded as &#39;.
            SiteResponse response = client.Get("/missing.aspx");
            Assert.Equal(302, response.Status);
            Assert.StartsWith("/SystemError.aspx?error=", response.Headers["Location"]);
            Assert.Contains("The file &#39;/missing.aspx&#39; does not exist.", client.Get("/SystemError.aspx").Body);
        }

        [Fact]
        public void StylesheetIsModernAndGreyForDialogs()
        {
            SiteClient client = site.Client(Admin, Password);
            SiteResponse plain = client.Get("/DynamicDefault.css.ashx");
            Assert.StartsWith("text/css", plain.Headers["Content-Type"]);
            // With the modern look, the stylesheet starts by importing 2018.css and uses white
            // backgrounds.
            Assert.StartsWith("@import url('./2018.css');", plain.Body.TrimStart());
            Assert.Contains("background-color: White;", plain.Body);
            Assert.Contains(".ClientToolBar{background-color: White;}", plain.Body);
            Assert.DoesNotContain("color: #666666;", plain.Body);

            // A Referer under /dialogs/ turns on the grey text colour that the plain request
            // lacks.
            SiteResponse dialog = client.Get("/DynamicDefault.css.ashx", new Dictionary<string, string> { ["Referer"] = "http://localhost/dialogs/chart/Catalog.aspx" });
            Assert.Contains("color: #666666;", dialog.Body);
        }
    }

    public class UnconfiguredSiteFixture : SiteFixture
    {
        /// <summary>
        /// The base fixture is built with false before the look setting is changed. Replace leaves
        /// web.config unchanged if that exact setting text is absent.
        /// </summary>
        public UnconfiguredSiteFixture() : base(false)
        {
            string config = System.IO.Path.Combine(SitePath, "web.config");
            System.IO.File.WriteAllText(config, System.IO.File.ReadAllText(config).Replace("key=\"UseClassicInterface\" value=\"false\"", "key=\"UseClassicInterface\" value=\"true\""));
        }
    }

    /// <summary>A site without a connection string, and with the classic look.</summary>
    public class UnconfiguredSiteTests : IClassFixture<UnconfiguredSiteFixture>
    {
        readonly UnconfiguredSiteFixture site;

        public UnconfiguredSiteTests(UnconfiguredSiteFixture site) => this.site = site;

        [Fact]
        public void SessionHasNoUserAndNoSchemaIsMade()
        {
            SiteClient client = site.Client("administrator", "RenmeDor!1");
            Assert.Equal(200, client.Get("/DynamicDefault.css.ashx").Status);
            // With no configured user, the session's CurrentUserId is -1.
            var session = (Dictionary<string, string>)site.Invoke(typeof(Probe), "Session", client.Cookies["ASP.NET_SessionId"]);
            Assert.Equal("-1", session["CurrentUserId"]);
            // to_regclass yields NULL when no such table exists, so a null scalar shows that no
            // schema was made.
            Assert.Null(site.Scalar("SELECT to_regclass('schemainfo')::text"));
        }

        [Fact]
        public void ClassicStylesheetColours()
        {
            string css = site.Client("administrator", "RenmeDor!1").Get("/DynamicDefault.css.ashx", new Dictionary<string, string> { ["Referer"] = "http://localhost/dialogs/x.aspx" }).Body;
            Assert.Contains("background-color: #eef3ff;", css);
            // The classic look gives coloured backgrounds and, even with a dialog Referer, no grey
            // text.
            Assert.Contains(".ClientToolBar{background-color: #ebebeb;}", css);
            Assert.DoesNotContain("color: #666666;", css);
        }
    }
}
