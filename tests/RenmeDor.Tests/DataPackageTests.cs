/*
 * Drives the hosted site's data-package handler end to end, as its pages would, and checks the
 * staged data in the site's PostgreSQL database. DpClient wraps one signed-in session and sends
 * each command as XML in the form field requestdata. Its helpers walk the wizard: connectadapter,
 * then the upload step or the server and credential steps, then the choice of tables or SQL, then
 * polling getimports until the import ends. SourceDb makes a throwaway PostgreSQL database, which
 * the site connects to as a SQL Server source, and drops it on disposal. Each package's data lands
 * in a schema named administrator_ plus its lower-cased name, and the tests query that schema
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Xunit;

namespace RenmeDor.Tests
{
    /// <summary>A signed-in caller of the data-package handler ~/datapackage2/DataPackageAjax.aspx.</summary>
    internal sealed class DpClient
    {
        public const string Path = "/datapackage2/DataPackageAjax.aspx";
        public readonly SiteFixture Site;
        public readonly SiteClient Client;

        /// <summary>Signs in; packages are processed on data source 30, the OLAP stand-in (its file beside the site's bin).</summary>
        public DpClient(SiteFixture site)
        {
            Site = site;
            Client = site.Client("administrator", "RenmeDor!1");
            Client.Get("/DynamicDefault.css.ashx");
            // ON CONFLICT, and copying cubes.xml only when it is absent, let several DpClients be
            // made on one site. datapackage.config is rewritten each time to point analysis at
            // data source 30.
            site.Execute("INSERT INTO DataSources (DataSrcId, DataSrcName, SourceType, ServerName, FolderId, OwnerId) VALUES (30, 'OLAP', 3, 'localhost', 5, 1) ON CONFLICT DO NOTHING");
            File.WriteAllText(System.IO.Path.Combine(site.SitePath, "config", "datapackage.config"),
                "<DataPackageConfig><AnalysisAdmin><DataSourceId>30</DataSourceId></AnalysisAdmin></DataPackageConfig>");
            // Cube definitions are kept in a copy beside the site, so a test that deletes a cube
            // changes the copy and never the file in bin.
            string cubes = System.IO.Path.Combine(site.SitePath, "cubes.xml");
            if (!File.Exists(cubes))
                File.Copy(System.IO.Path.Combine(site.SitePath, "bin", "cubes.xml"), cubes);
            site.Invoke(typeof(Probe), "UseCubeFile", cubes);
        }

        /// <summary>
        /// The session cookie's value, which also names this session's files in the site's
        /// temporary folder.
        /// </summary>
        public string SessionId => Client.Cookies["ASP.NET_SessionId"];

        /// <summary>Posts the command with these properties (name, value; an array value is a string[] or an XElement[]).</summary>
        public string Raw(string command, params object[] properties) => Post(Path, command, properties);

        /// <summary>Posts the command to that handler.</summary>
        public string Post(string path, string command, params object[] properties)
        {
            XElement request = new XElement("request", new XElement("command", command));
            // Properties are name, value pairs. A string[] value becomes <item> children; any
            // other value (text, a number, an XElement[]) is added as content. For example,
            // Raw("rename", "datapkgid", 5, "name", "X") gives
            // <request><command>rename</command><datapkgid>5</datapkgid><name>X</name></request>.
            // An odd count makes properties[i + 1] throw.
            for (int i = 0; i < properties.Length; i += 2)
            {
                object v = properties[i + 1];
                request.Add(new XElement((string)properties[i], v is string[] items ? items.Select(s => new XElement("item", s)) : v));
            }
            SiteResponse response = Client.PostForm(path, new Dictionary<string, string> { { "requestdata", request.ToString() } });
            // A redirect fails the test here, with its Location in the message.
            Assert.True(200 == response.Status, response.Status + " " + response.Headers["Location"] + response.Body);
            return response.Body;
        }

        public XElement Call(string command, params object[] properties)
        {
            string body = Raw(command, properties);
            XElement reply = XElement.Parse(body);
            // A ServerException reply fails the test and shows the whole body; Error is the helper
            // for expected failures.
            Assert.False(reply.Name == "ServerException", body);
            return reply;
        }

        /// <summary>
        /// Reads the Message element without checking the reply's name; gives null when there is
        /// none.
        /// </summary>
        public string Error(string command, params object[] properties) => XElement.Parse(Raw(command, properties)).Element("Message")?.Value;

        /// <summary>The URL of a Redirect reply; its interobjid when asked.</summary>
        public string Redirect(string command, params object[] properties) => Call(command, properties).Element("Url").Value;

        /// <summary>
        /// Parses the query string from the first ?. A URL without ? makes Substring receive -1 and
        /// throw.
        /// </summary>
        public static string InterObjId(string url) => HttpUtility.ParseQueryString(url.Substring(url.IndexOf('?'))).Get("interobjid");

        /// <summary>Polls getimports until the import is over; its last state.</summary>
        public XElement Imported(string key, string id)
        {
            // Asks up to 300 times, 100 ms apart (about 30 s), and returns the first state whose
            // status is neither of the two compared. key and id form a property pair, such as
            // interobjid and its value.
            for (int i = 0; i < 300; i++)
            {
                XElement state = Call("getimports", key, id);
                if (state.Element("Status").Value != "Importing" && state.Element("Status").Value != "Inititializing")
                    return state;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The import did not end.");
        }

        /// <summary>
        /// Twelve rows. A row whose i is divisible by 3 is South, otherwise North; an even i is
        /// Bikes. Amount is i × 10.5 and Units is i, so the totals are 819 and 78. North gets 504
        /// and 48 (rows 1, 2, 4, 5, 7, 8, 10, 11), South 315 and 30, and North Bikes 252 (rows 2,
        /// 4, 8, 10). Months run from 01 to 03, four rows each; days run from 11 to 22.
        /// </summary>
        public static readonly string Csv = "Region,Product,Amount,Units,OrderDate\n" + string.Join("\n", Enumerable.Range(1, 12).Select(i =>
            $"{(i % 3 == 0 ? "South" : "North")},{(i % 2 == 0 ? "Bikes" : "Helmets")},{i * 10.5m},{i},2024-{(i - 1) / 4 + 1:00}-{i + 10}"));

        /// <summary>A package made from the CSV through the wizard; its id.</summary>
        public int CsvPackage(string file = "Sales.csv", string csv = null)
        {
            // Adapter 1 is the Text File adapter, as listadapters shows.
            string interobjid = InterObjId(Redirect("connectadapter", "adapterid", "1"));
            // The upload step reads the file this session left at temporary/<session id>.csv, so
            // writing the file there takes the place of an upload.
            File.WriteAllText(System.IO.Path.Combine(Site.SitePath, "temporary", SessionId + ".csv"), csv ?? Csv);
            Assert.Equal($"TableSelector.aspx?interobjid={interobjid}&datapkgid=&merge=0", Redirect("processupload", "interobjid", interobjid, "filename", file));
            // The table takes the file's name, lower-cased and without its extension: Orders
            // 2024.csv gives orders 2024.
            string table = System.IO.Path.GetFileNameWithoutExtension(file).ToLower();
            Assert.Equal($"LoadSetting.aspx?interobjid={interobjid}", Redirect("confirmtables", "interobjid", interobjid,
                "entities", new[] { new XElement("item", new XElement("database"), new XElement("name", table), new XElement("fullname", table)) }));
            // primary names the chosen table as URL-encoded XML.
            Assert.Equal($"DataLoader.aspx?interobjid={interobjid}&current=0", Redirect("updateloadsettings", "interobjid", interobjid,
                "primary", HttpUtility.UrlEncode($"<table name=\"{table}\" database=\"\"/>"), "import1", "true"));
            // The import keeps running after the redirect. Imported waits for it, and the package
            // id comes from the final state.
            XElement state = Imported("interobjid", interobjid);
            Assert.Equal("Finished", state.Element("Status").Value);
            return int.Parse(state.Element("PackageId").Value);
        }
    }

    /// <summary>A PostgreSQL database of customers and their orders, reached as a SQL Server source; dropped when disposed.</summary>
    internal sealed class SourceDb : IDisposable
    {
        /// <summary>
        /// The connection text, with the database name still to be appended; the sign-in is the one
        /// the credential test expects.
        /// </summary>
        const string Server = "Host=127.0.0.1;Username=renmedor;Password=renmedor;Database=";
        /// <summary>
        /// A random 12-hex-digit suffix keeps each SourceDb's database apart from the others made
        /// on the same server.
        /// </summary>
        public readonly string Name = "renmedor_src_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public SourceDb()
        {
            Db.Execute(Server + "postgres;Pooling=false", "CREATE DATABASE " + Name);
            // Order amounts by customer region: North 20.50 + 12 + 30 = 62.50, South 7.25, all
            // four orders 69.75. The three orders above 10 also sum to 62.50.
            Db.Execute(Server + Name, "CREATE TABLE customers (id int PRIMARY KEY, name text, region text); "
                + "CREATE TABLE orders (id int PRIMARY KEY, customer int, amount numeric(10,2), ordered date); "
                + "INSERT INTO customers VALUES (1, 'Ann', 'North'), (2, 'Bob', 'South'), (3, 'Cy', 'North'); "
                + "INSERT INTO orders VALUES (1, 1, 20.50, '2024-01-03'), (2, 2, 7.25, '2024-01-09'), (3, 3, 12, '2024-02-01'), (4, 1, 30, '2024-02-11')");
        }

        /// <summary>The wizard up to the table selector on this database (its credentials checked); the interobjid.</summary>
        public string Connect(DpClient dp, string datapkgid = "")
        {
            // Adapter 2 is SQL Server. datapkgid, when given, makes the wizard add to that package
            // instead of making a new one.
            string interobjid = DpClient.InterObjId(dp.Redirect("connectadapter", "adapterid", "2", "datapkgid", datapkgid));
            dp.Redirect("updateserver", "interobjid", interobjid, "server", "127.0.0.1", "timeout", "5", "properties", "", "datapkgid", datapkgid);
            dp.Redirect("updatecredential", "interobjid", interobjid, "authentication", "true", "username", "renmedor", "password", "renmedor", "datapkgid", datapkgid);
            return interobjid;
        }

        public void Dispose()
        {
            // Clears every Npgsql pool first, so that no idle pooled connection of this process
            // keeps the database open. WITH (FORCE) ends any other sessions still connected.
            Npgsql.NpgsqlConnection.ClearAllPools();
            Db.Execute(Server + "postgres;Pooling=false", "DROP DATABASE IF EXISTS " + Name + " WITH (FORCE)");
        }
    }

    /// <summary>Data packages: the new-package wizard, the package list, deployment and processing through the served handler.</summary>
    public class DataPackageTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public DataPackageTests(SiteFixture site) => this.site = site;

        [Fact]
        public void NewPackageFromCsvStagesTheFileRowsAndTakesItsColumns()
        {
            DpClient dp = new DpClient(site);
            // Without a category, listadapters returns nothing; an empty category lists both
            // adapters, and FILE lists only adapter 1.
            Assert.Empty(dp.Call("listadapters").Elements());
            Assert.Equal(new[] { "Text File", "SQL Server" }, dp.Call("listadapters", "category", "").Elements().Select(r => r.Element("Name").Value));
            Assert.Equal("1", dp.Call("listadapters", "category", "FILE").Elements().Single().Element("Id").Value);
            Assert.StartsWith("UploadFile.aspx?interobjid=", dp.Redirect("connectadapter", "adapterid", "1"));

            int id = dp.CsvPackage("Orders 2024.csv");
            object[] row = site.Query("SELECT PackageName, Version, OwnerId, StorageType FROM DataPackages WHERE PackageId = @p0", id).Single();
            // row[0] is compared with itself, so only version 2, owner 1 and storage type 0 are
            // checked.
            Assert.Equal(new object[] { row[0], 2, 1, 0 }, row);
            string schema = ("administrator_" + row[0]).ToLower();
            // The schema name is lower-cased, and the table orders 2024 keeps its space, so both
            // names are quoted; the 12 rows sum to 819.
            Assert.Equal(new object[] { 12L, 819m }, site.Query($"SELECT COUNT(*), SUM(amount) FROM \"{schema}\".\"orders 2024\"").Single());
            // Numeric columns become measures; the text columns and the date become attributes.
            Assert.Equal("Region:Attribute Product:Attribute Amount:Measure Units:Measure OrderDate:Attribute",
                string.Join(" ", dp.Call("listattributes", "datapkgid", id).Elements().Select(a => a.Element("Alias").Value + ":" + a.Element("Type").Value)));
        }

        [Fact]
        public void NewPackageFromDatabaseChecksTheSignInAndStagesAQuery()
        {
            DpClient dp = new DpClient(site);
            using (SourceDb src = new SourceDb())
            {
                string id = DpClient.InterObjId(dp.Redirect("connectadapter", "adapterid", "2"));
                Assert.Equal($"Credential.aspx?interobjid={id}&datapkgid=", dp.Redirect("updateserver", "interobjid", id, "server", "127.0.0.1", "timeout", "5", "properties", ""));
                // A wrong password gives SQL Server's wording of a login failure.
                Assert.Equal("Login failed for user 'renmedor'.", dp.Error("updatecredential", "interobjid", id, "authentication", "true", "username", "renmedor", "password", "wrong"));
                Assert.Equal($"TableSelector.aspx?interobjid={id}&datapkgid=&merge=0",
                    dp.Redirect("updatecredential", "interobjid", id, "authentication", "true", "username", "renmedor", "password", "renmedor"));
                // Tables are named in the [schema].[table] form, which previewtable then takes.
                Assert.Equal("[public].[customers] [public].[orders]",
                    string.Join(" ", dp.Call("loadtables", "interobjid", id, "database", src.Name).Elements().Select(t => t.Element("QualifiedName").Value)));
                XElement preview = dp.Call("previewtable", "interobjid", id, "database", src.Name, "table", "[public].[orders]");
                Assert.Equal("id customer amount ordered", string.Join(" ", preview.Element("schema").Elements().Select(c => (string)c.Attribute("name"))));
                Assert.Equal(4, preview.Element("data").Elements().Count());
                const string sql = "SELECT c.region, o.amount FROM orders o JOIN customers c ON c.id = o.customer";
                // amount is numeric(10,2), so the preview shows two decimals. The rows are
                // expected in insertion order, because the SQL has no ORDER BY.
                Assert.Equal("North:20.50 South:7.25 North:12.00 North:30.00", string.Join(" ", dp.Call("previewsql", "interobjid", id, "database", src.Name, "sql", sql)
                    .Element("data").Elements().Select(r => string.Join(":", r.Elements().Select(c => c.Value)))));
                // A statement that is not a query is refused with the same error in both preview
                // and confirm.
                Assert.Equal("InvalidExpression", dp.Error("previewsql", "interobjid", id, "database", src.Name, "sql", "DELETE FROM orders"));
                Assert.Equal("InvalidExpression", dp.Error("confirmsql", "interobjid", id, "database", src.Name, "sql", "DELETE FROM orders"));

                // Confirming the query imports it into a table named query. North sums 20.50 + 12
                // + 30 = 62.5 and comes first under ORDER BY 1.
                Assert.Equal($"DataLoader.aspx?interobjid={id}&current=0", dp.Redirect("confirmsql", "interobjid", id, "database", src.Name, "sql", sql));
                XElement state = dp.Imported("interobjid", id);
                Assert.Equal("4", state.Element("RowsImported").Value);
                string name = (string)site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", int.Parse(state.Element("PackageId").Value));
                Assert.Equal(new object[] { "North", 62.5m }, site.Query($"SELECT region, SUM(amount) FROM \"administrator_{name.ToLower()}\".query GROUP BY region ORDER BY 1").First());
            }
        }

        [Fact]
        public void SourcesAddToAnOpenPackageByImportAndAppend()
        {
            DpClient dp = new DpClient(site);
            int id = dp.CsvPackage();
            string schema = "administrator_" + ((string)site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", id)).ToLower();
            // The designer shows the package's fact view with the CSV's five columns.
            Assert.Contains("FactView: Region, Product, Amount, Units, OrderDate", dp.Client.Get($"/datapackage2/designer/Designer.aspx?datapkgid={id}").Body);
            using (SourceDb src = new SourceDb())
            {
                string inter = src.Connect(dp, id.ToString());
                XElement[] tables = new[] { "customers", "orders" }.Select(t => new XElement("item", new XElement("database", src.Name), new XElement("name", t), new XElement("fullname", "[public].[" + t + "]"))).ToArray();
                // Adding to an existing package redirects to ../DataLoader.aspx with current=1,
                // unlike the new-package path.
                Assert.Equal($"../DataLoader.aspx?interobjid={inter}&current=1", dp.Redirect("confirmtables", "interobjid", inter, "datapkgid", id, "entities", tables));
                Assert.Equal("2", dp.Imported("interobjid", inter).Element("TablesImported").Value);
                // All 3 customers and 4 orders are staged beside the CSV table.
                Assert.Equal(new object[] { 3L, 4L }, site.Query($"SELECT (SELECT COUNT(*) FROM {schema}.customers), (SELECT COUNT(*) FROM {schema}.orders)").Single());
                Assert.Contains("customers: id, name, region", dp.Client.Get($"/datapackage2/designer/Designer.aspx?datapkgid={id}&entity=1").Body);

                inter = DpClient.InterObjId(dp.Redirect("connectadapter", "adapterid", "2", "datapkgid", id));
                site.Invoke(typeof(Probe), "AppendTo", dp.SessionId, inter, id.ToString(), 1);
                Assert.Equal($"../DataLoader.aspx?interobjid={inter}&current=1", dp.Redirect("confirmsql", "interobjid", inter, "database", src.Name, "sql", "SELECT * FROM orders WHERE amount > 10"));
                dp.Imported("interobjid", inter);
                // Only the three orders above 10 are appended, into a table named query1: 20.50 +
                // 12 + 30 = 62.5.
                Assert.Equal(62.5m, site.Scalar($"SELECT SUM(amount) FROM {schema}.query1"));
                Assert.Contains("query1: id, customer, amount, ordered", dp.Client.Get($"/datapackage2/designer/Designer.aspx?datapkgid={id}&entity=3").Body.ToLower());
            }
        }

        /// <summary>The page's form fields (hidden state and the given values) posted back with the button.</summary>
        static SiteResponse PostBack(SiteClient client, string url, string html, string button, params string[] fields)
        {
            // Finds only hidden inputs written with type, name, id and value in that order, and
            // HTML-decodes their values.
            var form = System.Text.RegularExpressions.Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"")
                .Cast<System.Text.RegularExpressions.Match>().ToDictionary(m => m.Groups[1].Value, m => HttpUtility.HtmlDecode(m.Groups[2].Value));
            // Posting the button's name with any value makes the page see it clicked. The extra
            // fields are name, value pairs that override or add entries.
            form[button] = "x";
            for (int i = 0; i < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            return client.PostForm(url, form);
        }

        [Fact]
        public void PageBasesLoadPackagesAndCheckNames()
        {
            DpClient dp = new DpClient(site);
            int a = dp.CsvPackage(), b = dp.CsvPackage();
            string nameA = (string)site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", a), nameB = (string)site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", b);
            // packageid takes several ids joined by ;.
            Assert.Contains($"Batch: {nameA}, {nameB}", dp.Client.Get($"/datapackage2/designer/Packages.aspx?packageid={a};{b}").Body);
            dp.Client.Get($"/datapackage2/designer/Designer.aspx?datapkgid={a}");
            Assert.Contains($"One: {nameA}", dp.Client.Get($"/datapackage2/designer/Packages.aspx?packageid={a}").Body);

            string url = $"/datapackage/Package.aspx?packageid={a}&frompage=list&action=edit", html = dp.Client.Get(url).Body;
            Assert.Contains($"{nameA} exists=True processing=False", html);
            // btnCheck checks the typed name; for Sales [2024], the page shows False and the name
            // without brackets.
            Assert.Contains("False Sales 2024", PostBack(dp.Client, url, html, "btnCheck", "txtName", "Sales [2024]").Body);
            Assert.Contains($"{nameA} True {nameA}", PostBack(dp.Client, url, html, "Objects$btnFind", "Objects$txtKey", "cube").Body);
            // Keys that differ only in case give different results: cube finds a's name, while
            // Cube finds none.
            Assert.Contains("none", PostBack(dp.Client, url, html, "Objects$btnFind", "Objects$txtKey", "Cube").Body);
            SiteResponse next = PostBack(dp.Client, url, html, "btnNext");
            // btnNext redirects with the same query values, with packageid moved to the end.
            Assert.Equal($"/datapackage/Next.aspx?frompage=list&action=edit&packageid={a}", next.Headers["Location"]);
        }

        string Name(int id) => (string)site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", id);

        [Fact]
        public void PackageListSortsFiltersRenamesAndDuplicates()
        {
            DpClient dp = new DpClient(site);
            int a = dp.CsvPackage(), b = dp.CsvPackage();
            // The 90-character description is later shown cut to 80 characters, followed by ....
            dp.Raw("rename", "datapkgid", a, "name", "Zeta sales", "desc", new string('q', 90));
            XElement mine = dp.Call("listpackages", "sortby", "Name", "ascending", "true").Elements("Package").First(p => p.Element("Id").Value == a.ToString());
            Assert.Equal("Zeta sales|administrator|file.svg", string.Join("|", new[] { "Name", "OwnerName", "Icon" }.Select(f => mine.Element(f).Value)));
            // Adapter 1, the Text File adapter, is recorded as the package's primary adapter.
            Assert.Equal(1, site.Scalar("SELECT PrimaryAdapter FROM DataPackages WHERE PackageId = @p0", a));

            // grid lists the datapkgid of each row that querypackages returns for a sort column, a
            // direction and an owner filter.
            Func<string, bool, string, List<string>> grid = (by, asc, owner) => dp.Call("querypackages", "sortby", by, "ascending", asc ? "1" : "0", "owner", owner)
                .Element("data").Elements("row").Select(r => (string)r.Attribute("datapkgid")).ToList();
            // For every sort column, the ascending list with owner 1, reversed, must equal the
            // descending list with no owner filter. So both filters select the same rows, and each
            // direction is the reverse of the other.
            foreach (string by in new[] { "Name", "Owner", "LastProcessed", "LastModified", "Source" })
            {
                List<string> up = grid(by, true, "1"), down = grid(by, false, "");
                up.Reverse();
                Assert.Equal(up, down);
            }
            List<string> byName = grid("Name", true, "1");
            // After the rename, a is Zeta sales, which sorts after b.
            Assert.True(byName.IndexOf(b.ToString()) < byName.IndexOf(a.ToString()));
            Assert.Empty(grid("Name", true, "999"));
            XElement table = dp.Call("querypackages", "sortby", "LastModified", "ascending", "false");
            Assert.Equal("PackageId Name Description Owner Last Processed Last Modified Source Modified By", string.Join(" ", table.Element("schema").Elements().Select(c => (string)c.Attribute("name"))));
            // The newest row is b, with an empty description and -- in the fifth cell.
            Assert.Equal($"{b}|{Name(b)}||administrator|--", string.Join("|", table.Element("data").Elements("row").First().Elements().Take(5).Select(c => c.Value)));
            // Cells 0 and 5, the id and the last-modified time, are skipped; the description shows
            // as 80 q's followed by ....
            Assert.Equal("Zeta sales|" + new string('q', 80) + "...|administrator|--|Text File|--", string.Join("|", table.Element("data").Elements("row")
                .First(r => (string)r.Attribute("datapkgid") == a.ToString()).Elements().Where((c, i) => i != 0 && i != 5).Select(c => c.Value)));

            // Duplicating a twice answers with an empty body and makes two copies, the second
            // suffixed (1).
            Assert.Equal("", dp.Raw("duplicate", "items", $"{a};{a}"));
            Assert.Equal(new object[] { "Zeta sales - Copy", "Zeta sales - Copy (1)" }, site.Query("SELECT PackageName FROM DataPackages WHERE PackageName LIKE 'Zeta sales - %' ORDER BY 1").Select(r => r[0]));
            // The schema of Zeta sales - Copy (1) is administrator_zeta_sales_-_copy__1_: lower
            // case, with each space and parenthesis replaced by _. Its sales table holds the CSV's
            // total of 819.
            Assert.Equal(819m, site.Scalar("SELECT SUM(amount) FROM \"administrator_zeta_sales_-_copy__1_\".sales"));
            // Deleting with pkg true and cube false removes the package row and its schema.
            dp.Raw("delete", "datapkgid", site.Scalar("SELECT PackageId FROM DataPackages WHERE PackageName = 'Zeta sales - Copy'").ToString(), "pkg", "true", "cube", "false");
            Assert.Equal(new object[] { 0L, 0L }, site.Query("SELECT (SELECT COUNT(*) FROM DataPackages WHERE PackageName = 'Zeta sales - Copy'), "
                + "(SELECT COUNT(*) FROM pg_namespace WHERE nspname = 'administrator_zeta_sales_-_copy')").Single());
        }

        [Fact]
        public void ProcessedCubeAnswersMdxAndDeletesAsAsked()
        {
            var p = new DesignedPackage(site, processed: true);
            DpClient dp = p.Dp;
            int id = p.Id;
            string name = Name(id), schema = "administrator_" + name.ToLower();
            // The totals match the CSV: all rows 819 and 78 units, North 504 and 48, South 315 and
            // 30. North Bikes alone is 252.
            Assert.Equal("All=819,78; North=504,48; South=315,30", site.Invoke(typeof(Probe), "Mdx", name,
                $"SELECT {{[Measures].[Amount], [Measures].[Units]}} ON 0, [Region].[Region].MEMBERS ON 1 FROM [{name}]"));
            Assert.Equal("Bikes=252", site.Invoke(typeof(Probe), "Mdx", name, $"SELECT [Measures].[Amount] ON 0, {{[Product].[Product].&[Bikes]}} ON 1 FROM [{name}] WHERE [Region].[Region].&[North]"));
            Assert.StartsWith("Processed the cube", (string)site.Scalar("SELECT Message FROM ProcessLog WHERE PackageId = @p0", id));
            // 31 December 9999 marks a package with no processed cube, as the delete below shows.
            Assert.NotEqual(new DateTime(9999, 12, 31), site.Scalar("SELECT LastProcessedDate FROM DataPackages WHERE PackageId = @p0", id));

            // cube true with pkg false removes only the cube. The cube leaves cubes.xml and the
            // date goes back to 9999-12-31, while the 12 staged rows stay.
            Assert.Equal("", dp.Raw("delete", "datapkgid", id.ToString(), "cube", "true", "pkg", "false"));
            Assert.DoesNotContain($"Name=\"{name}\"", File.ReadAllText(System.IO.Path.Combine(site.SitePath, "cubes.xml")));
            Assert.Equal(new DateTime(9999, 12, 31), site.Scalar("SELECT LastProcessedDate FROM DataPackages WHERE PackageId = @p0", id));
            Assert.Equal(12L, site.Scalar($"SELECT COUNT(*) FROM \"{schema}\".sales"));

            // With both true, the package row, its process log and its schema are all removed.
            dp.Raw("delete", "datapkgid", id.ToString(), "cube", "true", "pkg", "true");
            Assert.Equal(new object[] { 0L, 0L, 0L }, site.Query("SELECT (SELECT COUNT(*) FROM DataPackages WHERE PackageId = @p0), (SELECT COUNT(*) FROM ProcessLog WHERE PackageId = @p0), "
                + "(SELECT COUNT(*) FROM pg_namespace WHERE nspname = @p1)", id, schema).Single());
        }

        [Fact]
        public void PackagesExportAndImportIntoAFreshSiteWithItsServerRenamed()
        {
            DpClient dp = new DpClient(site);
            using (SourceDb src = new SourceDb())
            using (SiteFixture fresh = new SiteFixture())
            {
                string inter = src.Connect(dp);
                dp.Redirect("confirmsql", "interobjid", inter, "database", src.Name, "sql", "SELECT * FROM orders");
                int id = int.Parse(dp.Imported("interobjid", inter).Element("PackageId").Value);
                // The export keeps running after the redirect, and getpkgexports is polled up to
                // 100 times, 100 ms apart.
                Assert.Equal("deployment/ExportRunner.aspx", dp.Redirect("exportpackages", "indices", new[] { id.ToString() }, "decrypted", "true"));
                XElement export = dp.Call("getpkgexports");
                for (int i = 0; i < 100 && export.Element("Status").Value != "Finished"; i++, Thread.Sleep(100))
                    export = dp.Call("getpkgexports");
                Assert.Equal(Name(id), export.Element("Packages").Value);

                DpClient other = new DpClient(fresh);
                // The fresh site's session has no .dpkg file yet, so the list is empty.
                Assert.Equal("", other.Raw("listimppkgs"));
                // The export is the file temporary/<session>.dpkg. Copying it under the fresh
                // session's id makes it that session's file to import.
                File.Copy(System.IO.Path.Combine(site.SitePath, "temporary", dp.SessionId + ".dpkg"), System.IO.Path.Combine(fresh.SitePath, "temporary", other.SessionId + ".dpkg"));
                // Exists is false because the fresh site has no package of that name.
                Assert.Equal(Name(id) + " false", string.Join(" ", other.Call("listimppkgs").Elements().Select(p => p.Element("Name").Value + " " + p.Element("Exists").Value)));
                Assert.Equal("deployment/FindReplace.aspx", other.Redirect("findreplace", "owner", "0", "decrypted", "true", "ignoredup", "false", "ids", new[] { "0" }));
                other.Raw("updatemappings", "mappings", new[] { new XElement("item", new XElement("find", "127.0.0.1"), new XElement("replace", "localhost")) });
                Func<bool, string> import = ignore =>
                {
                    // Imports item 0, waits for the job to finish, requires that there is no
                    // ErrorMessage, and returns the item's status. ignoredup decides whether an
                    // existing package of the same name is skipped or replaced.
                    Assert.Equal("deployment/ImportPackages.aspx", other.Redirect("importpackages", "owner", "0", "decrypted", "true", "ignoredup", ignore ? "true" : "false", "ids", new[] { "0" }));
                    XElement state = other.Call("getpkgimports");
                    for (int i = 0; i < 100 && state.Element("Status").Value != "Finished"; i++, Thread.Sleep(100))
                        state = other.Call("getpkgimports");
                    Assert.Null(state.Element("ErrorMessage"));
                    return state.Element("Items").Elements().Single().Element("Status").Value;
                };
                // Index 7 does not exist in the one-package file, so the job finishes with an
                // index error.
                Assert.Equal("deployment/ImportPackages.aspx", other.Redirect("importpackages", "owner", "0", "decrypted", "true", "ignoredup", "false", "ids", new[] { "7" }));
                XElement failed = other.Call("getpkgimports");
                for (int i = 0; i < 100 && failed.Element("Status").Value != "Finished"; i++, Thread.Sleep(100))
                    failed = other.Call("getpkgimports");
                Assert.StartsWith("Index was out of range.", failed.Element("ErrorMessage").Value);
                Assert.Equal("Imported", import(false));
                int copy = (int)fresh.Scalar("SELECT PackageId FROM DataPackages WHERE PackageName = @p0", Name(id));
                // The imported package's server is localhost, from the mapping.
                Assert.Equal("localhost", fresh.Invoke(typeof(Probe), "PackageServers", copy));
                // All four orders came across: 69.75.
                Assert.Equal(69.75m, fresh.Scalar($"SELECT SUM(amount) FROM administrator_{Name(id).ToLower()}.query"));
                // With ignoredup true, a second import leaves the existing copy as it is; with
                // false, the copy is replaced.
                Assert.Equal("Ignored", import(true));
                Assert.Equal("Replaced", import(false));
                // The replacement has a PackageId other than that of the first import.
                Assert.Equal(1L, fresh.Scalar("SELECT COUNT(*) FROM DataPackages WHERE PackageName = @p0 AND PackageId <> @p1", Name(id), copy));
            }
        }
    }
}
