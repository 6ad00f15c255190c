/*
 * Tests the administration methods of the OEM SOAP service end to end: data sources, object
 * permissions, users, roles and companies. Each test begins with SignIn, which logs on over SOAP
 * and returns a Caller that puts the session context before every call's parameters. The static
 * builders (El, User, Role, Member, Policy) assemble XML parameter fragments, and Ok, Id, Fields
 * and Names read the results back. Ok fails the test with the service's Message whenever Success
 * is not "true". The seat test changes the live site configuration through SetSeats, run in the
 * hosted application, and sets it back at its end.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM service Analyzer2005.asmx: data sources, object permissions, users, roles and companies.</summary>
    public class OemAdminTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// One fixture instance is shared by every test in this class, so accounts and rows created
        /// in one test remain for the others.
        /// </summary>
        readonly SiteFixture site;
        public OemAdminTests(SiteFixture site) => this.site = site;

        /// <summary>
        /// Sends one SOAP method with an XML fragment of parameters; the Caller returned by SignIn
        /// is bound to one logged-on session.
        /// </summary>
        delegate XElement Caller(string method, string parameters = "");

        /// <summary>A SOAP caller signed in through LogonUser on the licensed site; its calls pass that context.</summary>
        Caller SignIn(string user = "administrator", string password = "RenmeDor!1")
        {
            // Before the SOAP logon, the site is first requested over an authenticated HTTP
            // client, and then Probe.SetExpired(false) is run inside the hosted application.
            site.Client("administrator", "RenmeDor!1").Get("/DynamicDefault.css.ashx");
            site.Invoke(typeof(Probe), "SetExpired", false);
            // A fresh client with no credentials of its own; the session comes only from the
            // LogonUser context.
            SiteClient client = site.Client();
            // The Id from LogonUser becomes the context fragment. No success check is made here,
            // unlike OemCatalogTests.SignIn.
            string context = Context(Field(Soap.Call(client, "LogonUser", Logon(user, password) + "<expiration>9</expiration>"), "Id"));
            // Each returned lambda captures its own client and context, so callers for different
            // users keep separate sessions. The context always precedes the method's own
            // parameters.
            return (method, parameters) => Soap.Call(client, method, context + parameters);
        }

        /// <summary>
        /// Returns the same element after the check, so it can wrap a call inside Id or Fields.
        /// </summary>
        static XElement Ok(XElement result)
        {
            // On failure the service's Message becomes the assertion text.
            Assert.True(Field(result, "Success") == "true", Field(result, "Message"));
            return result;
        }

        /// <summary>
        /// Values come back in the order the names are given, so the assertions compare arrays
        /// position by position.
        /// </summary>
        static string[] Fields(XElement result, params string[] names) => names.Select(n => Field(result, n)).ToArray();
        /// <summary>
        /// The names are sorted, so the order in which the service lists items does not matter to
        /// these assertions.
        /// </summary>
        static string[] Names(XElement list) => list.Elements().Select(e => Field(e, "Name")).OrderBy(n => n).ToArray();
        static string Id(XElement result) => Field(Ok(result), "Id");
        /// <summary>
        /// Values are concatenated without XML escaping, so names passed here must not contain
        /// markup characters.
        /// </summary>
        static string El(string name, object value) => "<" + name + ">" + value + "</" + name + ">";

        static string User(string id, string name, int company) => "<user>" + El("Id", id) + El("Name", name) + El("EMailAddress", name + "@x")
            + "<PreferredLanguage>Japanese</PreferredLanguage><RowsPerPage>Thirty</RowsPerPage><NumberFormat>2</NumberFormat>" + El("CompanyId", company) + "</user>";
        /// <summary>
        /// Company defaults to 88, the company that GetRolesByCompanyId is queried for in the roles
        /// test.
        /// </summary>
        static string Role(string id, string name, int company = 88) => "<role>" + El("Id", id) + El("Name", name) + "<Description/>" + El("CompanyId", company) + "</role>";
        /// <summary>
        /// Parameters for AddRoleMember and DeleteRoleMember: a role id and one member, given by id
        /// and by type (User or Role).
        /// </summary>
        static string Member(string role, string member, string type) => El("roleId", role) + "<member>" + El("MemberId", member) + El("MemberType", type) + "</member>";
        /// <summary>
        /// Always targets object 701 with MemberType Role; the permission bits are passed in as
        /// given.
        /// </summary>
        static string Policy(string member, int bits) => "<objectPermission><ObjectId>701</ObjectId>" + El("MemberId", member) + "<MemberType>Role</MemberType>" + El("Permission", bits) + "</objectPermission>";

        [Fact]
        public void DataSourcesAreCreatedListedUpdatedAndDeleted()
        {
            Caller call = SignIn();
            // Id "0" is sent on create and the real id on update; CreatedBy is sent as 0.
            string Source(string id, string name, string type) =>
                "<dataSource>" + El("Id", id) + El("Name", name) + "<Description/><CreatedBy>0</CreatedBy>" + El("SourceType", type) + "<ServerName/><InitialCatalog/></dataSource>";
            string sales = Id(call("CreateDataSource", Source("0", "Sales", "olap"))), hr = Id(call("CreateDataSource", Source("0", "HR", "sql")));
            XElement list = call("ListDataSources");
            Assert.Equal(new[] { "HR", "Sales" }, Names(list));
            // For HR the service is expected to report ParentId 5 and CreatedBy 1, even though
            // CreatedBy was sent as 0.
            Assert.Equal(new[] { "sql", "5", "1" }, Fields(list.Elements().Single(e => Field(e, "Id") == hr), "SourceType", "ParentId", "CreatedBy"));

            Ok(call("UpdateDataSource", Source(hr, "People", "oracle")));
            // Updating id 42, which does not exist, returns Success false instead of a fault.
            Assert.Equal("false", Field(call("UpdateDataSource", Source("42", "X", "olap")), "Success"));
            Ok(call("DeleteDataSource", El("dataSourceId", sales)));
            // Single also checks that only the renamed HR source is left after Sales is deleted.
            Assert.Equal(new[] { "People", "oracle" }, Fields(call("ListDataSources").Elements().Single(), "Name", "SourceType"));
        }

        [Fact]
        public void PermissionGivenToARoleShowsInWhatItsMembersList()
        {
            Caller call = SignIn();
            // The role and ann are both in company 0; ann is then added to the role as a User
            // member.
            string role = Id(call("CreateRole", Role("0", "Analysts", 0))), ann = Id(call("CreateUser", User("0", "ann", 0)));
            Ok(call("AddRoleMember", Member(role, ann, "User")));
            // Report 701 is inserted directly with Inherited 'N'; it is the object that every
            // Policy targets.
            site.Execute("INSERT INTO Reports (ReportId, ReportName, FolderId, OwnerId, Inherited) VALUES (701, 'Budget', 2, 1, 'N')");
            // report identifies the catalog item for the lookups; remove names the object and the
            // member for RemoveObjectPermission.
            string report = "<item><Id>701</Id><ItemType>Report</ItemType></item>", remove = "<objectId>701</objectId>" + El("memberId", role);

            Ok(call("AddObjectPermission", Policy(role, 3)));
            // A second add for the same role and object is refused, so later changes go through
            // ChangeObjectPermission.
            Assert.Equal("false", Field(call("AddObjectPermission", Policy(role, 1)), "Success"));
            Assert.Equal(new[] { role, "Role", "3" }, Fields(call("GetObjectPermissions", report).Elements().Single(), "MemberId", "MemberType", "Permission"));
            Assert.Equal(new[] { "Analysts" }, Names(call("GetUserRoles", "<userName>ann</userName>")));
            // ann holds no grant of her own; bits 3 given to her role are expected to read as Read
            // and Execute Yes, Write No.
            Assert.Equal(new[] { "Yes", "Yes", "No" }, Fields(Ok(call("GetUserPermission", "<userName>ann</userName>" + report)), "Read", "Execute", "Write"));
            site.AddAccount("ann", "pw");
            // ann signs in with her own session, so the search below is filtered by her
            // permissions.
            Caller annCall = SignIn("ann", "pw");
            Assert.Equal(new[] { "Budget" }, Names(annCall("FindCatalogItemByName", "<name>Budget</name>")));

            // Setting the role's bits to 0 takes Budget out of ann's search results.
            Ok(call("ChangeObjectPermission", Policy(role, 0)));
            Assert.Empty(annCall("FindCatalogItemByName", "<name>Budget</name>").Elements());
            // Passing true sets the report row's Inherited flag from 'N' to 'Y'.
            Ok(call("InheritParentPermissions", report + "<inherited>true</inherited>"));
            Assert.Equal("Y", site.Scalar("SELECT Inherited FROM Reports"));
            Ok(call("RemoveObjectPermission", remove));
            // Removing the same policy a second time reports Success false.
            Assert.Equal("false", Field(call("RemoveObjectPermission", remove), "Success"));
            Ok(call("AddObjectPermission", Policy(role, 1)));
            // A second policy, for member 1, shows that Clear removes more than one row. The count
            // below is over the whole ObjectPolicies table.
            Ok(call("AddObjectPermission", Policy("1", 1)));
            Ok(call("ClearObjectPermissions", "<objectId>701</objectId>"));
            Assert.Equal(0L, site.Scalar("SELECT COUNT(*) FROM ObjectPolicies"));
        }

        [Fact]
        public void UsersAreCreatedFoundUpdatedAndDeleted()
        {
            Caller call = SignIn();
            string carl = Id(call("CreateUser", User("0", "carl", 77))), dora = Id(call("CreateUser", User("0", "dora", 77)));
            // Superset, because the list may hold more users than these three.
            Assert.Superset(new[] { "administrator", "carl", "dora" }.ToHashSet(), Names(call("ListUsers")).ToHashSet());
            Assert.Equal(new[] { carl, "carl@x", "Japanese", "Thirty", "2", "77" }, Fields(call("FindUserByName", "<userName>carl</userName>"),
                "Id", "EMailAddress", "PreferredLanguage", "RowsPerPage", "NumberFormat", "CompanyId"));
            // An unknown name yields a null element, not a failure record.
            Assert.Null(call("FindUserByName", "<userName>nobody</userName>"));
            Ok(call("DeleteUser", El("userId", dora)));
            Assert.Equal(new[] { "carl" }, Names(call("GetUsersByCompanyId", "<companyId>77</companyId>")));

            site.AddAccount("carl", "pw");
            Caller carlCall = SignIn("carl", "pw");
            // carl changes his own record to company 0. The change is seen both from his session
            // and through the administrator's FindUserById.
            Ok(carlCall("UpdateUser", User(carl, "carl", 0)));
            Assert.Equal("0", Field(carlCall("GetCurrentUser"), "CompanyId"));
            Assert.Equal("0", Field(call("FindUserById", El("userId", carl)), "CompanyId"));
            // GetUserInfo is refused until carl is a member of role 4, the role the message names.
            Assert.Equal("carl is not a member of Mobile Users(Role)!", Field(carlCall("GetUserInfo"), "Message"));
            Ok(call("AddRoleMember", Member("4", carl, "User")));
            // The field names differ from those in the user record (EmailAddress, Language).
            Assert.Equal(new[] { "carl@x", "2", "3" }, Fields(Ok(carlCall("GetUserInfo")), "EmailAddress", "NumberFormat", "Language"));

            // The limit is set to the current number of Profiles rows, so one more CreateUser
            // exceeds it. The message quotes that number, e.g. 5 rows gives "...authorization
            // rules: 5.".
            long seats = (long)site.Scalar("SELECT COUNT(*) FROM Profiles");
            site.Invoke(typeof(OemAdminTests), "SetSeats", 4, (int)seats);
            Assert.Equal("The number of User Profiles exceeds the number limited in authorization rules: " + seats + ".", Field(call("CreateUser", User("0", "eve", 0)), "Message"));
            // Afterwards the test sets level 0 and int.MaxValue seats, because the site is shared
            // with the other tests in this class.
            site.Invoke(typeof(OemAdminTests), "SetSeats", 0, int.MaxValue);
        }

        /// <summary>
        /// site.Invoke calls this by name and runs it inside the hosted application, so it writes
        /// the live site configuration.
        /// </summary>
        public static void SetSeats(int level, int seats)
        {
            GlobalCache.Current.SiteConfiguration.SL = level;
            GlobalCache.Current.SiteConfiguration.PWS = seats;
        }

        [Fact]
        public void RolesMembersAndCompaniesAreKeptAndBuiltInRolesStay()
        {
            Caller call = SignIn();
            // roleId is the parameter fragment reused by the member, clear and delete calls below.
            string sales = Id(call("CreateRole", Role("0", "Sales"))), roleId = El("roleId", sales);
            Assert.Superset(new[] { "IT Users", "Sales" }.ToHashSet(), Names(call("ListRoles")).ToHashSet());
            Assert.Equal(sales, Field(call("FindRoleByName", "<roleName>Sales</roleName>"), "Id"));
            Ok(call("UpdateRole", Role(sales, "Sales EU")));
            // Updating built-in role 1 reports success, yet its name stays IT Users.
            Ok(call("UpdateRole", Role("1", "Renamed")));
            Assert.Equal("IT Users", Field(call("FindRoleById", "<roleId>1</roleId>"), "Name"));
            // Only the renamed role is in company 88, the default used by Role.
            Assert.Equal(new[] { "Sales EU" }, Names(call("GetRolesByCompanyId", "<companyId>88</companyId>")));

            Ok(call("AddRoleMember", Member(sales, "1", "User")));
            // A role can be a member of another role. Members are compared as id plus type, e.g.
            // "3Role", after sorting.
            Ok(call("AddRoleMember", Member(sales, "3", "Role")));
            Assert.Equal(new[] { "1User", "3Role" }, call("GetRoleMembers", roleId).Elements().Select(m => Field(m, "MemberId") + Field(m, "MemberType")).OrderBy(m => m));
            Ok(call("DeleteRoleMember", Member(sales, "1", "User")));
            Assert.Single(call("GetRoleMembers", roleId).Elements());
            Ok(call("ClearRoleMembers", roleId));
            Assert.Empty(call("GetRoleMembers", roleId).Elements());

            // Role 1 is refused as a system role; the created role is deleted, and FindRoleById
            // then returns null.
            Assert.Equal("System roles can not be deleted.", Field(call("DeleteRole", "<roleId>1</roleId>"), "Message"));
            Ok(call("DeleteRole", roleId));
            Assert.Null(call("FindRoleById", roleId));

            string acme = Id(call("CreateCompany", "<company><Name>Acme</Name><Description>tools</Description></company>")), companyId = El("companyId", acme);
            Assert.Equal(new[] { "Acme", "Master" }, Names(call("GetCompanies")));
            Assert.Equal("tools", Field(Ok(call("GetCompany", companyId)), "Description"));
            // Creating a company also creates a folder named after it under Public Folders, with
            // parent 2 and the company's id.
            Assert.Equal(new[] { "Acme", "2", "/Public Folders/Acme", acme }, Fields(Ok(call("GetCompanyFolder", companyId)), "Name", "ParentId", "Path", "CompanyId"));
            Ok(call("DeleteCompany", companyId));
            // After deletion GetCompany returns a failure record, not null.
            Assert.Equal("false", Field(call("GetCompany", companyId), "Success"));
        }
    }
}
