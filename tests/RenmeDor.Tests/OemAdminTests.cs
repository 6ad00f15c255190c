using System.Linq;
using System.Xml.Linq;
using Xunit;
using static RenmeDor.Tests.Soap;

namespace RenmeDor.Tests
{
    /// <summary>OEM service Analyzer2005.asmx: data sources, object permissions, users, roles and companies.</summary>
    public class OemAdminTests : IClassFixture<SiteFixture>
    {
        const string Admin = "administrator", Password = "RenmeDor!1";
        readonly SiteFixture site;
        SiteClient client;
        string context;

        public OemAdminTests(SiteFixture site) => this.site = site;

        /// <summary>Signs the user in through LogonUser on the licensed site; later calls pass that context.</summary>
        void SignIn(string user = Admin, string password = Password)
        {
            site.Client(Admin, Password).Get("/DynamicDefault.css.ashx");
            site.Invoke(typeof(Probe), "SetExpired", false);
            client = site.Client();
            context = Context(Field(Soap.Call(client, "LogonUser", Logon(user, password) + "<expiration>20</expiration>"), "Id"));
        }

        XElement Call(string method, string parameters = "") => Soap.Call(client, method, context + parameters);

        /// <summary>Asserts that the call succeeded and returns its result.</summary>
        static XElement Ok(XElement result)
        {
            Assert.True(Field(result, "Success") == "true", Field(result, "Message"));
            return result;
        }

        static string[] Items(XElement result, string field) => result.Elements().Select(e => Field(e, field)).ToArray();

        string CreateDataSource(string name, string type) => Field(Call("CreateDataSource", "<dataSource><Name>" + name
            + "</Name><Description>d</Description><CreatedBy>0</CreatedBy><SourceType>" + type
            + "</SourceType><ServerName>srv</ServerName><InitialCatalog>" + name + "Db</InitialCatalog></dataSource>"), "Id");

        [Fact]
        public void DataSourcesAreCreatedListedUpdatedAndDeleted()
        {
            SignIn();
            string sales = CreateDataSource("Sales", "olap"), hr = CreateDataSource("HR", "sql");
            Assert.Equal(new object[] { "Sales", 3, 5, 1 }, site.Query("SELECT DataSrcName, SourceType, FolderId, OwnerId FROM DataSources WHERE DataSrcId = @p0", int.Parse(sales))[0]);

            XElement list = Call("ListDataSources");
            Assert.Equal(new[] { "HR", "Sales" }, Items(list, "Name").OrderBy(n => n));
            XElement hrItem = list.Elements().Single(e => Field(e, "Id") == hr);
            Assert.Equal(new[] { "sql", "srv", "HRDb", "5", "1" }, new[] { "SourceType", "ServerName", "InitialCatalog", "ParentId", "CreatedBy" }.Select(f => Field(hrItem, f)));

            XElement updated = Call("UpdateDataSource", "<dataSource><Id>" + hr + "</Id><Name>People</Name><Description>staff</Description><CreatedBy>-1</CreatedBy><SourceType>oracle</SourceType><ServerName>ora</ServerName><InitialCatalog>P</InitialCatalog></dataSource>");
            Ok(updated);
            Assert.Equal(new object[] { "People", 1, "ora", 1 }, site.Query("SELECT DataSrcName, SourceType, ServerName, OwnerId FROM DataSources WHERE DataSrcId = @p0", int.Parse(hr))[0]);
            Assert.Equal("false", Field(Call("UpdateDataSource", "<dataSource><Id>42</Id><Name>X</Name><Description /><SourceType>olap</SourceType></dataSource>"), "Success"));

            Assert.Equal("true", Field(Call("DeleteDataSource", "<dataSourceId>" + sales + "</dataSourceId>"), "Success"));
            Assert.Equal(new[] { "People" }, Items(Call("ListDataSources"), "Name"));
        }
    }
}
