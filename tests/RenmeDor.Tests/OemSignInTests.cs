/*
 * Covers the LogonUser family and LogoffUser of the Analyzer2005.asmx service. Caller sets the
 * site's expired flag through Probe and then gives a fresh anonymous client. Session reads, from
 * inside the hosted app, the ASP.NET session behind that client's cookie, so tests can see what
 * sign-in stored there. Each test checks the Success field and, on failure, the exact Message
 * text.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM SOAP service Analyzer2005.asmx: sign-in and sign-out.</summary>
    public class OemSignInTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// Built-in administrator account and password used across the tests.
        /// </summary>
        const string Admin = "administrator", Password = "RenmeDor!1";
        readonly SiteFixture site;

        public OemSignInTests(SiteFixture site) => this.site = site;

        /// <summary>An anonymous SOAP caller with its own session, the licence expired or not.</summary>
        SiteClient Caller(bool licensed)
        {
            // An authenticated request loads the site before the licence flag is written into its
            // configuration.
            site.Client(Admin, Password).Get("/DynamicDefault.css.ashx");
            // licensed false sets Expired true.
            site.Invoke(typeof(Probe), "SetExpired", !licensed);
            return site.Client();
        }

        /// <summary>
        /// Found by the client's ASP.NET_SessionId cookie, with values converted to text. Probe
        /// returns an empty dictionary when no session matches.
        /// </summary>
        Dictionary<string, string> Session(SiteClient client) =>
            (Dictionary<string, string>)site.Invoke(typeof(Probe), "Session", client.Cookies["ASP.NET_SessionId"]);

        [Fact]
        public void LogonUserGivesAContextThatHoldsUntilLogoff()
        {
            SiteClient client = Caller(true);
            XElement context = Call(client, "LogonUser", Logon(Admin, Password) + "<expiration>20</expiration>");
            Assert.Equal("true", Field(context, "Success"));
            string id = Field(context, "Id");
            // A real context has a non-zero Id, and the session records user 1, the administrator.
            Assert.NotEqual("0", id);
            Assert.Equal("1", Session(client)["CurrentUserId"]);

            XElement user = Call(client, "GetCurrentUser", Context(id));
            Assert.Equal("true", Field(user, "Success"));
            Assert.Equal(Admin, Field(user, "Name"));
            Assert.Equal("1", Field(user, "Id"));

            Assert.Equal("true", Field(Call(client, "LogoffUser", Context(id)), "Success"));
            // After logoff the issued id is refused with the same message as an id that was never
            // issued.
            foreach (string refused in new[] { id, "12345" })
            {
                user = Call(client, "GetCurrentUser", Context(refused));
                Assert.Equal("false", Field(user, "Success"));
                Assert.Equal("Invalid security context.", Field(user, "Message"));
            }
            // Logoff without any context fails.
            Assert.Equal("false", Field(Call(client, "LogoffUser", ""), "Success"));
        }

        [Fact]
        public void WrongPasswordFailsLogon()
        {
            // Naming a domain does not rescue a wrong password.
            XElement context = Call(Caller(true), "LogonUser", Logon(Admin, "wrong", "CORP") + "<expiration>20</expiration>");
            Assert.Equal("false", Field(context, "Success"));
            Assert.Equal("Logon failed.", Field(context, "Message"));
        }

        [Fact]
        public void DomainAccountSignsInThroughTheDomainForm()
        {
            site.AddAccount(@"CORP\jdoe", "pw-jdoe");
            SiteClient client = Caller(true);
            // User and domain sent separately match the account stored as CORP\jdoe, and an
            // expiration of -1 is still accepted. Exactly one profile row exists for that name.
            XElement context = Call(client, "LogonUser", Logon("jdoe", "pw-jdoe", "CORP") + "<expiration>-1</expiration>");
            Assert.Equal("true", Field(context, "Success"));
            Assert.Equal(@"CORP\jdoe", Field(Call(client, "GetCurrentUser", Context(Field(context, "Id"))), "Name"));
            Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM Profiles WHERE UserName = @p0", @"CORP\jdoe"));
        }

        [Fact]
        public void LogonWithRolesOrCompanyKeepsThemInTheSession()
        {
            SiteClient client = Caller(true);
            Assert.Equal("true", Field(Call(client, "LogonUserWithRoles", Logon(Admin, Password) + "<roles>Sales,Audit</roles><expiration>5</expiration>"), "Success"));
            // The second logon keeps the roles stored by the first, so both session keys hold
            // values afterwards.
            Assert.Equal("true", Field(Call(client, "LogonUserWithCompanyId", Logon(Admin, Password) + "<companyId>7</companyId><expiration>5</expiration>"), "Success"));
            Dictionary<string, string> session = Session(client);
            Assert.Equal("Sales,Audit", session["___SSASRoles"]);
            Assert.Equal("7", session[RenmeDor.DataLayer.Image.SessionKey]);

            // A failed logon leaves the roles already in the session unchanged.
            Assert.Equal("false", Field(Call(client, "LogonUserWithRoles", Logon(Admin, "wrong") + "<roles>X</roles><expiration>5</expiration>"), "Success"));
            Assert.Equal("Sales,Audit", Session(client)["___SSASRoles"]);
        }

        [Fact]
        public void ExpiredEvaluationRefusesLogon()
        {
            // With the expired flag set, even correct credentials are refused with the evaluation
            // message.
            XElement context = Call(Caller(false), "LogonUser", Logon(Admin, Password) + "<expiration>20</expiration>");
            Assert.Equal("false", Field(context, "Success"));
            Assert.Equal("Your edition of Analyzer has exceeded the time limit for evaluation.", Field(context, "Message"));
        }
    }
}
