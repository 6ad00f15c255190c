/*
 * Integration tests that drive the data-package designer handler over HTTP. Each test builds a
 * DesignedPackage, which makes a package from a CSV through a DpClient, opens the designer page
 * for it and then posts designer commands that always carry the package id. Raw returns the reply
 * body as text. Call parses the body as XML and fails the test when the root is a ServerException.
 * Error, Json, Rows, Data and Schema reduce replies to plain strings that the assertions compare.
 * Processed and Imported poll status commands until work ends or a retry cap runs out, and all
 * tests share one SiteFixture instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace RenmeDor.Tests
{
    /// <summary>A package made from a CSV (processed first when asked), open in the designer; requests to the designer handler ~/datapackage2/DesignerHandler.ashx.</summary>
    internal sealed class DesignedPackage
    {
        /// <summary>
        /// The constructor does not use this path. Raw posts to it, and so do tests that build
        /// requests from their own DpClient (the fresh session and the query-source test).
        /// </summary>
        public const string Path = "/datapackage2/DesignerHandler.ashx";
        /// <summary>
        /// The client whose session made and opened the package. Passing one DpClient to several
        /// packages puts them in the same session, as the column-copy and rename tests do.
        /// </summary>
        public readonly DpClient Dp;
        /// <summary>
        /// The package id from CsvPackage. Raw sends it as datapkgid, and it keys the DataPackages
        /// queries in Name and in the tests.
        /// </summary>
        public readonly int Id;

        /// <summary>
        /// A null csv is passed on to CsvPackage as it stands. Packages made without csv have the
        /// columns Region, Product, Amount, Units and OrderDate and 12 rows, as the schema and
        /// row-count assertions below show.
        /// </summary>
        public DesignedPackage(SiteFixture site, string csv = null, bool processed = false, DpClient dp = null)
        {
            // Without a dp argument each package gets its own client, and so its own session and
            // its own Upload file.
            Dp = dp ?? new DpClient(site);
            // CsvPackage returns the new package id. The package name is read back later from the
            // database through Name, not kept here.
            Id = Dp.CsvPackage(csv: csv);
            // The designer page is fetched before any command is posted. Every place in this file
            // that posts designer commands first opens this page for the same package in the same
            // session, including the fresh-session save as and the query-source test.
            Dp.Client.Get($"/datapackage2/designer/Designer.aspx?datapkgid={Id}");
            // With processed set, the constructor waits for processing to finish and requires an
            // empty status message, so a test that needs a processed cube fails here if processing
            // reported an error.
            if (processed)
                Assert.Equal("", Process());
        }

        /// <summary>Processes the package (the process command), waits for getstatus to say it is done; its message.</summary>
        public string Process()
        {
            // The process command must answer with an empty body. Any other reply fails the test
            // here instead of being returned as a status message.
            Assert.Equal("", Raw("process"));
            // The result is the status message, not the reply to process, so callers see the
            // worker's outcome. For example, the config test expects "Unable to load Data Source."
            // here.
            return Processed();
        }

        /// <summary>Waits for getstatus to say that processing is done; its message.</summary>
        public string Processed()
        {
            // One getstatus is made before the loop, so a package that is already done costs a
            // single request.
            XElement status = Call("getstatus");
            // Up to 300 more getstatus calls are made while Done is "0". The sleep sits in the
            // iterator, so after each retry the loop waits 100 ms before testing the result, about
            // 30 seconds in all.
            for (int i = 0; i < 300 && status.Element("Done").Value == "0"; i++, Thread.Sleep(100))
                status = Call("getstatus");
            // After the loop, Done must be "1", so running out of retries fails the test instead
            // of returning the message of unfinished work.
            Assert.Equal("1", status.Element("Done").Value);
            // Msg is empty after a clean run, as the constructor and the worker test require, and
            // holds the error text otherwise.
            return status.Element("Msg").Value;
        }

        /// <summary>
        /// The name is re-read from DataPackages on every use, so it follows setpackage renames.
        /// Tests build schema names from it (administrator_ plus the name in lower case), the
        /// geography folder and MDX cube names.
        /// </summary>
        public string Name => (string)Dp.Site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", Id);

        /// <summary>The uploaded file the package's CSV source reads.</summary>
        public string Upload => System.IO.Path.Combine(Dp.Site.SitePath, "temporary", Dp.SessionId + ".csv");

        /// <summary>Posts the command on the open package.</summary>
        public string Raw(string command, params object[] properties) => Dp.Post(Path, command, new object[] { "datapkgid", Id.ToString() }.Concat(properties).ToArray());

        /// <summary>
        /// Only XML replies can go through Call. XElement.Parse throws on the empty body that many
        /// commands return on success, so those commands go through Raw and are compared with "".
        /// </summary>
        public XElement Call(string command, params object[] properties)
        {
            // The designer page opened by the constructor must already be open in this session
            // before the request is made.
            string body = Raw(command, properties);
            // A root element other than ServerException is returned whole. Callers pick the child
            // they need, such as data, schema, Url or Changes.
            XElement reply = XElement.Parse(body);
            // The raw body is the assertion message, so a failing test shows the server's
            // exception text.
            Assert.False(reply.Name == "ServerException", body);
            // Refusals whose root is not ServerException pass this check. The tests read their
            // Message through Error instead.
            return reply;
        }

        /// <summary>The JSON text of a reply.</summary>
        public string Json(string command, params object[] properties) => Call(command, properties).Value;

        /// <summary>The message of a refusal.</summary>
        public string Error(string command, params object[] properties) => XElement.Parse(Raw(command, properties)).Element("Message")?.Value;

        /// <summary>The rows of a dataset reply, cells joined by "|".</summary>
        public static string[] Rows(XElement dataset) => dataset.Element("data").Elements("row").Select(r => string.Join("|", r.Elements("cell").Select(c => c.Value))).ToArray();

        /// <summary>A page of the entity's rows.</summary>
        public string[] Data(string entity, int begin = 0, int end = 100, string sortby = "", string sortdir = "") =>
            Rows(Call("getdata", "entity", entity, "begin", begin, "end", end, "sortby", sortby, "sortdir", sortdir));

        /// <summary>The fact view's columns as getschema lists them: alias (a for an attribute, m for a measure, the flags set) in folder.</summary>
        public string Schema(string entity = "fact") => string.Join(" ", Call("getschema", "entity", entity).Element("data").Elements("row").Select(r =>
            r.Elements("cell").First().Value + "(" + ((string)r.Attribute("isattr") == "1" ? "a" : "m")
            + string.Concat(new[] { "ishidden", "iskey", "isdate", "islookup", "isuser" }.Where(f => (string)r.Attribute(f) == "1").Select(f => "," + f.Substring(2)))
            + ")" + r.Elements("cell").Last().Value));

        /// <summary>
        /// Builds an item element from name and value pairs. For example, Item("begin", "0", "end",
        /// "3") gives
        /// &lt;item&gt;&lt;begin&gt;0&lt;/begin&gt;&lt;end&gt;3&lt;/end&gt;&lt;/item&gt;. Length /
        /// 2 rounds down, so an odd last field is dropped. Buckets, lookup mappings, table lists
        /// and drillthrough entries are sent this way.
        /// </summary>
        public static XElement Item(params string[] fields) => new XElement("item", Enumerable.Range(0, fields.Length / 2).Select(i => new XElement(fields[2 * i], fields[2 * i + 1])));

        /// <summary>Waits for the package's import (getimports on the package handler) to end; its state.</summary>
        public XElement Imported()
        {
            // The first read goes through DpClient.Imported. The retries below go straight to
            // getimports through Dp.Call, both keyed by datapkgid.
            XElement state = Dp.Imported("datapkgid", Id.ToString());
            // The loop retries while CubeStatus equals the literal compared here, at most 100 more
            // times 100 ms apart. Unlike Processed, there is no assertion after the loop.
            for (int i = 0; i < 100 && state.Element("CubeStatus").Value == "Inititializing"; i++, Thread.Sleep(100))
                state = Dp.Call("getimports", "datapkgid", Id.ToString());
            // The state is returned whether the cube finished or the retries ran out. Callers
            // assert Status and CubeStatus themselves, as in the upload and refresh tests.
            return state;
        }
    }

    /// <summary>The data-package designer's commands through the served handler, on packages made from CSV files.</summary>
    public class DesignerHandlerTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// xUnit makes one SiteFixture for this class and hands it to every test instance.
        /// Packages, files and other site state made by one test are still in that fixture when
        /// later tests run.
        /// </summary>
        readonly SiteFixture site;

        /// <summary>
        /// The fixture gives the site path, connection string, scalar queries and Probe invocation
        /// used by the tests.
        /// </summary>
        public DesignerHandlerTests(SiteFixture site) => this.site = site;

        /// <summary>
        /// The generated CSV has 501 rows. regions[i % 3] puts South on i = 1, West on i = 2 and
        /// North on i = 3, and Amount is i * 2, so row 501 is North with 1002.
        /// </summary>
        [Fact]
        public void StagedRowsAreCountedPagedSortedDownloadedAndSummed()
        {
            // The order of this array together with i % 3 fixes the expected rows. Three regions
            // over 501 rows gives 167 rows each.
            string[] regions = { "North", "South", "West" };
            // The constructor is called without processed, so every command in this test works on
            // the staged rows, not on a cube.
            var p = new DesignedPackage(site, "Id,Region,Amount\n" + string.Join("\n", Enumerable.Range(1, 501).Select(i => $"{i},{regions[i % 3]},{i * 2}")));
            // The fact view and entity index 0 count the same 501 rows here.
            Assert.Equal("<rowcount>501</rowcount>", p.Raw("getrowcount", "entity", "fact"));
            // Entity index 0 is accepted where the fact view is also accepted. Counts are the same
            // on both.
            Assert.Equal("<rowcount>501</rowcount>", p.Raw("getrowcount", "entity", "0"));
            // The page runs from begin to end over rows sorted by Amount descending. Begin 0 and
            // end 3 give three rows.
            XElement page = p.Call("getdata", "entity", "fact", "begin", 0, "end", 3, "sortby", "Amount", "sortdir", "desc");
            // Skip(1) passes over the Id column, so the two sorting values belong to Region (none)
            // and Amount (desc).
            Assert.Equal("none desc", string.Join(" ", page.Element("schema").Elements().Skip(1).Select(c => (string)c.Attribute("sorting"))));
            // Descending by Amount gives 1002, 1000 and 998, that is i = 501, 500 and 499. Their
            // regions come from i % 3 = 0, 2 and 1.
            Assert.Equal(new[] { "501|North|1002", "500|West|1000", "499|South|998" }, DesignedPackage.Rows(page));
            // Begin 3 and end 5 give the fourth and fifth sorted rows, 996 and 994. So begin
            // counts from zero and end is exclusive.
            Assert.Equal(new[] { "498|North|996", "497|West|994" }, p.Data("fact", 3, 5, "Amount", "desc"));
            // An unknown entity gives a refusal with a message rather than a ServerException, so
            // Error can read it.
            Assert.Equal("Unable_to_locate_entity.", p.Error("getdata", "entity", "nosuch", "begin", 0, "end", 3));
            // previewdest marks all three columns with fact equal to 1.
            Assert.Equal("1 1 1", string.Join(" ", p.Call("previewdest", "entity", "fact").Element("schema").Elements().Select(c => (string)c.Attribute("fact"))));

            // downloaddata replies with the name of a file written under the site's temporary
            // folder, not with the rows themselves.
            string csv = p.Call("downloaddata", "entity", "0").Value;
            // The file has the header line plus one line per row.
            string[] lines = File.ReadAllLines(Path.Combine(site.SitePath, "temporary", csv));
            // The header comes back in lower case and the values are quoted. The first data row is
            // in source order (i = 1, South, 2), not in any sort used above.
            Assert.Equal(new[] { "id,region,amount", "\"1\",\"South\",\"2\"" }, lines.Take(2));
            // 501 data lines plus one header line gives 502.
            Assert.Equal(502, lines.Length);

            // Amount runs 2, 4 and so on up to 1002, with every value distinct. The average is (2
            // + 1002) / 2 = 502.
            Assert.Equal("Rows=501 Values=501 Distinct_values=501 Empty_values=0 Minimum=2 Maximum=1002 Average=502",
                string.Join(" ", p.Call("getstat", "entity", "fact", "column", "Amount").Elements().Select(s => s.Attribute("name").Value + "=" + s.Value)));
            // The distinct Region values come back as a sorted JSON array.
            Assert.Equal("[\"North\",\"South\",\"West\"]", p.Json("listcolumnvalues", "column", "Region"));
            // Each row reads value, count, mapped value. Nothing is consolidated yet, so each
            // value maps to itself, 167 times.
            Assert.Equal(new[] { "North|167|North", "South|167|South", "West|167|West" }, DesignedPackage.Rows(p.Call("distinguish", "entity", "fact", "column", "Region")));
            // Id has 501 distinct values, and distinguish answers with toomany and that count
            // instead of rows.
            Assert.Equal("<toomany>501</toomany>", p.Raw("distinguish", "entity", "fact", "column", "Id"));
            // distinguish_f returns all 501 rows for the same column that distinguish refused to
            // list.
            Assert.Equal(501, DesignedPackage.Rows(p.Call("distinguish_f", "entity", "fact", "column", "Id")).Length);
        }

        /// <summary>
        /// Uses the default CSV package to check what the designer reports before any edit.
        /// </summary>
        [Fact]
        public void DesignerListsTheSchemaEntitiesCubeAndColumns()
        {
            // No csv and no processing, so this is the 12-row default package.
            var p = new DesignedPackage(site);
            // Schema prints alias(a or m plus set flags) followed by the folder. Here every folder
            // is empty, and OrderDate alone carries the date flag.
            Assert.Equal("Region(a) Product(a) Amount(m) Units(m) OrderDate(a,date)", p.Schema());
            // The times attribute of the last schema row, OrderDate, is compared as the literal
            // string.
            Assert.Equal("1,0,0,0", (string)p.Call("getschema", "entity", "fact").Element("data").Elements().Last().Attribute("times"));
            // listentities nests entity elements under adapter. Only the first entity is read.
            XElement entity = p.Call("listentities").Element("adapter").Element("entity");
            // The single CSV entity is index 0, named sales and marked primary.
            Assert.Equal("0 sales 1", $"{entity.Attribute("index").Value} {entity.Attribute("name").Value} {entity.Attribute("primary").Value}");
            // getcubeschema lists dimensions by Name and measures by their text.
            XElement cube = p.Call("getcubeschema");
            // The attributes become dimensions and the two numeric columns become measures.
            Assert.Equal("Region Product OrderDate|Amount Units", string.Join(" ", cube.Element("Dimensions").Elements().Select(d => d.Element("Name").Value)) + "|" + string.Join(" ", cube.Element("Measures").Elements().Select(m => m.Value)));
            // All five columns of entity 0 have fact set to 0 here, in source column order.
            Assert.Equal("0:Region 0:Product 0:Amount 0:Units 0:OrderDate", string.Join(" ", p.Call("listcolumns", "entity", "0").Elements().Select(c => c.Attribute("fact").Value + ":" + c.Value)));
            // Only OrderDate is listed as a time column, matching its date flag in the schema.
            Assert.Equal("[\"OrderDate\"]", p.Json("listtimecolumns"));
            // The reply for the tablename Product lists Product alone.
            Assert.Equal("[\"Product\"]", p.Json("listtablecolumns", "tablename", "Product"));
        }

        /// <summary>
        /// Two packages share one session. The first gets a renamed measure and is saved, so its
        /// Revenue column can later be copied into the second package.
        /// </summary>
        [Fact]
        public void ColumnsAreEditedAndReferencedOnesKept()
        {
            // One client for both packages, so copycolumn on p can name other.Id as srcpkgid.
            var dp = new DpClient(site);
            var other = new DesignedPackage(site, dp: dp);
            // setmeasure replies with the new alias and the original column name. Revenue, with
            // Max and folder Money, is what copycolumn brings back at the end.
            Assert.Equal("<alias original=\"Amount\">Revenue</alias>", other.Raw("setmeasure", "column", "Amount", "name", "Revenue", "aggr", "Max", "dispfolder", "Money", "isdefault", "0", "format", "#,0.00"));
            // The edit is saved before p is made, so the copy at the end reads the saved settings.
            Assert.Equal("", other.Raw("save"));
            // p is built in the same session after other has been saved.
            var p = new DesignedPackage(site, dp: dp);

            // Hides Units, which the schema below shows as Units(m,hidden).
            Assert.Equal("", p.Raw("hidecolumns", "entity", "fact", "visible", "false", "columns", new[] { "Units" }));
            // The duplicate of Amount is named Amount1, the name the rename below starts from.
            Assert.Equal("", p.Raw("duplicatecolumn", "entity", "fact", "column", "Amount"));
            // The new name may contain a space.
            Assert.Equal("", p.Raw("renamecolumn", "entity", "fact", "oldValue", "Amount1", "newValue", "Amount copy"));
            // Renaming onto an existing column is refused. The refusal names the target column.
            Assert.Equal("Column_Region_already_exists.", p.Error("renamecolumn", "entity", "fact", "oldValue", "Amount copy", "newValue", "Region"));
            // The copy becomes an attribute, so it is listed as Amount copy(a).
            Assert.Equal("", p.Raw("settype", "entity", "fact", "newtype", "a", "columns", new[] { "Amount copy" }));
            // Product is marked as key.
            Assert.Equal("", p.Raw("setkey", "entity", "fact", "status", "true", "columns", new[] { "Product" }));
            // Checks the result of the edits so far. The duplicate is listed first, and Units
            // keeps its measure type while hidden.
            Assert.Equal("Amount copy(a) Region(a) Product(a,key) Amount(m) Units(m,hidden) OrderDate(a,date)", p.Schema());
            // Drops the date flag from OrderDate, so listtimecolumns later returns [] and the
            // schema shows OrderDate(a).
            Assert.Equal("", p.Raw("cleardate", "columns", new[] { "OrderDate" }));
            // Renames Product to Item, puts it in the folder Goods and sets Region as its name
            // column, which is why Region can no longer be deleted.
            Assert.Equal("<alias original=\"Product\">Item</alias>", p.Raw("setattr", "column", "Product", "name", "Item", "keycolumn", "", "namecolumn", "Region", "dispfolder", "Goods", "attrtype", "Regular"));
            // Region is now referenced by Item's settings, so deleting it is refused.
            Assert.Equal("Region_or_duplicate_is_referenced_by_other_settings_and_cannot_be_deleted.", p.Error("deletecolumns", "entity", "fact", "columns", new[] { "Region" }));
            // Renames the measure Amount to Sales with Sum and an empty folder.
            Assert.Equal("<alias original=\"Amount\">Sales</alias>", p.Raw("setmeasure", "column", "Amount", "name", "Sales", "aggr", "Sum", "dispfolder", "", "isdefault", "1", "format", ""));
            // Links OrderDate to Item's member properties. This makes OrderDate referenced, and it
            // is why OrderDate later shows up among Item's attributes in the cube schema.
            Assert.Equal("", p.Raw("updatememprops", "column", "Item", "columns", new[] { "OrderDate" }));
            // OrderDate is now referenced, so deleting it is refused the same way as Region.
            Assert.Equal("OrderDate_or_duplicate_is_referenced_by_other_settings_and_cannot_be_deleted.", p.Error("deletecolumns", "entity", "fact", "columns", new[] { "OrderDate" }));
            // Sets a multi-select on Region with ";" as delimiter.
            Assert.Equal("", p.Raw("multiselect", "column", "Region", "name", "Regions", "delimiter", ";"));
            // Clears the filters of every fact-view column.
            Assert.Equal("", p.Raw("clearfilter", "entity", "fact", "column", "all"));
            // The unreferenced duplicate can be deleted, and the reply carries refresh 0.
            Assert.Equal("<refresh>0</refresh>", p.Raw("deletecolumns", "entity", "fact", "columns", new[] { "Amount copy" }));
            // Units is still in the fact view, so deleting it from entity 0 is refused until it is
            // taken out of the fact view.
            Assert.Equal("Units_is_in_FactViewcomma_please_remove_this_column_from_FactView_first.", p.Error("deletecolumns", "entity", "0", "columns", new[] { "Units" }));
            // Removes Units from the fact view first. The reply is not checked, and the schema
            // below shows Units gone.
            p.Raw("deletecolumns", "entity", "fact", "columns", new[] { "Units" });
            // Shows that Amount copy and Units are gone, Item keeps key and the folder Goods,
            // Sales has no folder, and OrderDate lost its date flag.
            Assert.Equal("Region(a) Item(a,key)Goods Sales(m) OrderDate(a)", p.Schema());
            // Adds Units from entity 0 back into the fact view. Units comes back as an attribute,
            // Units(a), in the later schema.
            Assert.Equal("", p.Raw("addfactcolumn", "entity", "0", "column", "Units"));
            // Adding the same column to the fact view a second time is refused.
            Assert.Equal("Column_Units_already_exists_in_FactView.", p.Error("addfactcolumn", "entity", "0", "column", "Units"));
            // The date flag was cleared above, so no time columns are left.
            Assert.Equal("[]", p.Json("listtimecolumns"));
            // ElementAt(1) reads the second dimension, Item, whose attributes now include
            // OrderDate from the member-property link.
            Assert.Equal("Item|OrderDate", string.Join("|", p.Call("getcubeschema").Element("Dimensions").Elements().ElementAt(1).Element("Attributes").Elements().Select(a => a.Value)));

            // Copies Revenue from the other package. The existing value "replace" swaps it in
            // where Sales stood, without hierarchies.
            Assert.Equal("", p.Raw("copycolumn", "srcpkgid", other.Id, "columns", new[] { "Revenue" }, "existing", "replace", "hierarchies", "false"));
            // Revenue arrives with the folder Money set on the other package, and Units sits last
            // as an attribute.
            Assert.Equal("Region(a) Item(a,key)Goods Revenue(m)Money OrderDate(a) Units(a)", p.Schema());
            // Begin 1 and end 2 give the second row. The columns follow the schema order above:
            // Region, Item, Revenue, OrderDate, Units.
            Assert.Equal(new[] { "North|Bikes|21.00000000|01/12/2024 00:00:00|2" }, p.Data("fact", 1, 2));
        }

        /// <summary>
        /// Checks computed columns and a replacement fact query on the staged default rows.
        /// </summary>
        [Fact]
        public void UserColumnsAndFactSqlComputeOnTheStagedRows()
        {
            // Default package with 12 rows.
            var p = new DesignedPackage(site);
            // A user column is an expression over the staged columns. Every default row divides to
            // 10.5.
            Assert.Equal("", p.Raw("addusercolumn", "name", "Price", "expr", "amount / units"));
            // The new column comes last in the schema, with the user flag.
            Assert.Equal("Price(a,user)", p.Schema().Split(' ').Last());
            // Every row ends with the Price value 10.5 at the precision the server returns.
            Assert.All(p.Data("fact"), r => Assert.EndsWith("|10.5000000000000000", r));
            // A statement separator in the expression is refused as InvalidExpression.
            Assert.Equal("InvalidExpression", p.Error("addusercolumn", "name", "Bad", "expr", "1; DROP TABLE sales"));
            // An unknown column in the expression is also refused.
            Assert.Equal("InvalidExpression", p.Error("editusercolumn", "column", "Price", "name", "Price", "expr", "nosuch + 1"));
            // Renames Price to Twice and changes its expression to units * 2.
            Assert.Equal("", p.Raw("editusercolumn", "column", "Price", "name", "Twice", "expr", "units * 2"));
            // Sorted ascending by Twice, the first row has Units 1, so Twice is 2.
            Assert.Equal("North|Helmets|10.50000000|1|01/11/2024 00:00:00|2", p.Data("fact", 0, 1, "Twice")[0]);

            // Twice is removed before the fact SQL is replaced. The reply is not checked.
            p.Raw("deletecolumns", "entity", "fact", "columns", new[] { "Twice" });
            // A second statement is refused here too.
            Assert.Equal("InvalidExpression", p.Error("setfactsql", "sql", "SELECT 1; DELETE FROM sales"));
            // A grouping query replaces the fact view. Its output columns become the schema.
            Assert.Equal("", p.Raw("setfactsql", "sql", "SELECT region, SUM(amount) AS total FROM sales GROUP BY region"));
            // Only the query's columns remain: region as attribute and total as measure.
            Assert.Equal("region(a) total(m)", p.Schema());
            // Sorted by region, North sums to 504 and South to 315, 819 in all, as the cube tests
            // also show.
            Assert.Equal(new[] { "North|504.00000000", "South|315.00000000" }, p.Data("fact", 0, 10, "region", "asc"));
            // setfact with entity 0 puts the fact view back on the source entity.
            Assert.Equal("", p.Raw("setfact", "entity", "0"));
            // The schema is back to the default columns and flags.
            Assert.Equal("Region(a) Product(a) Amount(m) Units(m) OrderDate(a,date)", p.Schema());
            // The count is back to the 12 staged rows.
            Assert.Equal("<rowcount>12</rowcount>", p.Raw("getrowcount", "entity", "fact"));
        }

        /// <summary>
        /// A four-row CSV so that mappings, buckets and lookups can be traced row by row.
        /// </summary>
        [Fact]
        public void ValuesAreMappedAndBucketedAndTablesLookedUp()
        {
            // Customer 1 appears twice. This is what lets the lookup against customers work and
            // makes the one against orders repeat rows.
            var p = new DesignedPackage(site, "Customer,Region,Amount,Units,OrderDate\n1,North,10,1,2024-01-05\n2,South,20,2,2024-02-25\n1,North,30,3,2024-03-05\n3,East,40,8,2024-03-09");
            // consolidate maps North to Up and South to Down, and replies changed true.
            Assert.Equal("<changed>true</changed>", p.Raw("consolidate", "entity", "fact", "column", "Region", "mappings", new[] { "North", "Up", "South", "Down" }));
            // East has no mapping and keeps its value. The mapped values are the third cell.
            Assert.Equal(new[] { "East|1|East", "North|2|Up", "South|1|Down" }, DesignedPackage.Rows(p.Call("distinguish", "entity", "fact", "column", "Region")));
            // Units buckets [0,3) few and [3,100) many put Units 1 and 2 in few and Units 3 and 8
            // in many, so 3 falls in the second bucket.
            Assert.Equal("<changed>true</changed>", p.Raw("discretize", "entity", "fact", "column", "Units", "datetype", "", "datevalue", "",
                "buckets", new[] { DesignedPackage.Item("begin", "0", "end", "3", "desc", "few"), DesignedPackage.Item("begin", "3", "end", "100", "desc", "many") }));
            // Dates are bucketed by days after the reference 2024-01-01. Jan 5 is 4 days and Feb
            // 25 is 55, so both are early. Mar 5 is 64 and Mar 9 is 68 (2024 has Feb 29), so both
            // are late.
            p.Raw("discretize", "entity", "fact", "column", "OrderDate", "datetype", "Reference", "datevalue", "2024-01-01",
                "buckets", new[] { DesignedPackage.Item("begin", "0", "end", "60", "desc", "early"), DesignedPackage.Item("begin", "60", "end", "999", "desc", "late") });
            // Shows the mapped Region and both bucketed columns on each row, in source order.
            Assert.Equal(new[] { "1|Up|10|few|early", "2|Down|20|few|early", "1|Up|30|many|late", "3|East|40|many|late" }, p.Data("fact"));

            // SourceDb is disposed at the end of this block, after its tables have been imported
            // into the package.
            using (SourceDb src = new SourceDb())
            {
                // Connect takes the package id, so the tables confirmed below are added to this
                // package.
                string inter = src.Connect(p.Dp, p.Id.ToString());
                // Adds customers and orders as entities of the package.
                p.Dp.Redirect("confirmtables", "interobjid", inter, "datapkgid", p.Id, "entities",
                    new[] { "customers", "orders" }.Select(t => DesignedPackage.Item("database", src.Name, "name", t, "fullname", $"[public].[{t}]")).ToArray());
                // Waits for the import keyed by the connection's id before any lookup is made.
                p.Dp.Imported("interobjid", inter);
            }
            // A lookup on orders is refused because customer values repeat there, and joining
            // would multiply fact rows.
            Assert.Equal("The values of customer repeat in orders: the lookup would repeat rows.",
                p.Error("newlookup", "destination", 2, "mappings", new[] { "Customer", "customer" }, "columns", new[] { "amount" }, "outerJoin", "false"));
            // Destination 1 is the entity the listing below names customers. Customer maps to id
            // and name is brought in.
            Assert.Equal("<changed>true</changed>", p.Raw("newlookup", "destination", 1, "mappings", new[] { "Customer", "id" }, "columns", new[] { "name" }, "outerJoin", "false"));
            // The lookup is named from the fact view and the destination table, and lists its key
            // column.
            Assert.Equal("[{\"Item1\":\"[FactView] - [customers]\",\"Item2\":\"Customer\"}]", p.Json("listlookups"));
            // Customer gains the lookup flag, and name is placed right after it.
            Assert.Equal("Customer(m,lookup) name(a) Region(a)", string.Join(" ", p.Schema().Split(' ').Take(3)));
            // updatelookup keeps the key, adds region and switches to an outer join.
            Assert.Equal("<changed>true</changed>", p.Raw("updatelookup", "mappings", new[] { "Customer", "id" }, "columns", new[] { "name", "region" }, "outerJoin", "true"));
            // Entity 1 lists id with fact 0 and the looked-up name and region with fact 1.
            Assert.Equal("0:id 1:name 1:region", string.Join(" ", p.Call("listcolumns", "entity", "1").Elements().Select(c => c.Attribute("fact").Value + ":" + c.Value)));
            // Keeps the first four cells: Customer, name, the looked-up region and the mapped
            // Region. Customer 3 gets North from customers while its fact Region stays East.
            Assert.Equal(new[] { "1|Ann|North|Up", "2|Bob|South|Down", "1|Ann|North|Up", "3|Cy|North|East" }, p.Data("fact").Select(r => string.Join("|", r.Split('|').Take(4))));
            // The key of a lookup counts as referenced, so Customer cannot be deleted.
            Assert.Equal("Customer_or_duplicate_is_referenced_by_other_settings_and_cannot_be_deleted.", p.Error("deletecolumns", "entity", "fact", "columns", new[] { "Customer" }));
            // Lookups are deleted by the name listlookups gave. The reply spells True with a
            // capital, unlike the other changed replies.
            Assert.Equal("<changed>True</changed>", p.Raw("deletelookups", "names", new[] { "[FactView] - [customers]" }));
            // No lookups are left after the delete.
            Assert.Equal("[]", p.Json("listlookups"));
            // Dropping the lookup removes name and region and the lookup flag from Customer.
            Assert.Equal("Customer(m) Region(a) Amount(m) Units(m) OrderDate(a,date)", p.Schema());
        }

        /// <summary>
        /// Builds hierarchies and a geography output on the default package, then moves objects
        /// between display folders.
        /// </summary>
        [Fact]
        public void HierarchiesGeographyAndDisplayFolders()
        {
            // Default package with 12 rows.
            var p = new DesignedPackage(site);
            // Makes Sales Area over Region and Product in the folder Places.
            Assert.Equal("", p.Raw("newhierarchy", "name", "Sales Area", "dispfolder", "Places", "isgeo", "false", "levels", new[] { "Region", "Product" }));
            // A second hierarchy with the same name is refused.
            Assert.Equal("Hierarchy_Sales Area_already_exists.", p.Error("newhierarchy", "name", "Sales Area", "dispfolder", "", "isgeo", "false", "levels", new[] { "Region" }));
            // A level naming a missing column is refused before any address work is done.
            Assert.Equal("Column_Nope_does_not_exist.", p.Error("processaddress", "name", "Map", "column", "", "geocode", "false", "levels", new[] { "Region", "Nope" }));
            // processaddress without geocoding groups rows by the levels.
            Assert.Equal("", p.Raw("processaddress", "name", "Map", "column", "", "geocode", "false", "levels", new[] { "Region", "Product" }));
            // The address status reports four places, one per Region and Product pair.
            Assert.Equal("<Processor><Done>1</Done><Msg><![CDATA[Map: 4 places of Region > Product.]]></Msg></Processor>", p.Raw("getaddressstatus"));
            // Output goes under geography in a folder named after the package plus "__" and the
            // hierarchy name.
            string geo = Path.Combine(site.SitePath, "geography", p.Name + "__");
            // The counts per Region and Product add up to the 12 default rows: 4 + 4 + 2 + 2.
            Assert.Equal(new[] { "Region,Product,Rows", "North,Bikes,4", "North,Helmets,4", "South,Bikes,2", "South,Helmets,2" }, File.ReadAllLines(Path.Combine(geo + "Map", "places.csv")));
            // Asking for geocoding fails with a message that starts with these words. Only the
            // start is compared.
            Assert.StartsWith("No geocoding service", p.Error("processaddress", "name", "Map", "column", "Region", "geocode", "true", "country", "true", "levels", new string[0]));

            // Updating a hierarchy that does not exist is refused, and the refusal names it.
            Assert.Equal("Cannot_find_Nope.", p.Error("updatehierarchy", "oldname", "Nope", "name", "World", "dispfolder", "", "isgeo", "true", "levels", new[] { "Region" }));
            // Renames Map to World and marks it as geographic.
            Assert.Equal("", p.Raw("updatehierarchy", "oldname", "Map", "name", "World", "dispfolder", "Places", "isgeo", "true", "levels", new[] { "Region", "Product" }));
            // The rename moves the geography folder, so places.csv is under World and the Map
            // folder is gone.
            Assert.True(File.Exists(Path.Combine(geo + "World", "places.csv")) && !Directory.Exists(geo + "Map"));
            // Both hierarchies are listed by name.
            Assert.Equal("[\"Sales Area\",\"World\"]", p.Json("listhierarchies"));
            // Skip(3) passes the three dimensions Region, Product and OrderDate. Leaf values give
            // the hierarchy name and its level names.
            Assert.Equal("Sales Area|Region Product", string.Join("|", p.Call("getcubeschema").Element("Dimensions").Elements().Skip(3).First().Elements().Select(e => string.Join(" ", e.DescendantsAndSelf().Where(d => !d.HasElements).Select(d => d.Value)))));

            // Splitting on "}," keeps the last JSON object, which is World in the folder Places.
            Assert.Equal("{\"type\":3,\"name\":\"World\",\"folder\":\"Places\"}]", p.Json("listschemaobjects").Split(new[] { "}," }, StringSplitOptions.None).Last());
            // Deleting the Places folder empties the folder of every object in it. The settings
            // move Amount to Money and Region to Where.
            Assert.Equal("", p.Raw("updatefolders", "deletedfolders", "[\"Places\"]", "settings", "[{\"type\":1,\"name\":\"Amount\",\"folder\":\"Money\"},{\"type\":0,\"name\":\"Region\",\"folder\":\"Where\"}]",
                "deletednodes", "[{\"type\":3,\"name\":\"World\",\"folder\":\"Places\"}]"));
            // Sales Area also ends with an empty folder, although only World was listed in
            // deletednodes.
            Assert.Equal("[{\"type\":0,\"name\":\"Region\",\"folder\":\"Where\"},{\"type\":0,\"name\":\"Product\",\"folder\":\"\"},{\"type\":1,\"name\":\"Amount\",\"folder\":\"Money\"},"
                + "{\"type\":1,\"name\":\"Units\",\"folder\":\"\"},{\"type\":0,\"name\":\"OrderDate\",\"folder\":\"\"},{\"type\":3,\"name\":\"Sales Area\",\"folder\":\"\"},{\"type\":3,\"name\":\"World\",\"folder\":\"\"}]",
                p.Json("listschemaobjects"));
            // Deleting a hierarchy that does not exist is refused.
            Assert.Equal("Cannot_find_Nope.", p.Error("deletehierarchy", "name", "Nope"));
            // A single hierarchy is deleted by name.
            Assert.Equal("", p.Raw("deletehierarchy", "name", "World"));
            // deletehierarchies takes a list of names.
            Assert.Equal("", p.Raw("deletehierarchies", "names", new[] { "Sales Area" }));
            // No hierarchies are left.
            Assert.Equal("[]", p.Json("listhierarchies"));
        }

        /// <summary>
        /// Calculated measures need the processed cube, so the package is built with processed set.
        /// </summary>
        [Fact]
        public void CalculatedMeasuresAndDrillthroughOfTheProcessedCube()
        {
            // The constructor has already required an empty process message.
            var p = new DesignedPackage(site, processed: true);
            // Only the start of the formula list is compared.
            Assert.StartsWith("[{\"Item1\":\"YTD\",\"Item2\":\"Year to date\",\"Item3\":\"Period to date\"},{", p.Json("listformulas"));
            // A plain calculated measure from an MDX expression in the folder Calc.
            Assert.Equal("", p.Raw("addcalcmeasure", "name", "Avg Price", "expr", "[Measures].[Amount] / [Measures].[Units]", "isdefault", "true", "format", "", "dispfolder", "Calc"));
            // A name that clashes with an existing measure is refused.
            Assert.Equal("Amount_already_exists.", p.Error("addcalcmeasure", "name", "Amount", "expr", "1", "isdefault", "true", "format", "", "dispfolder", ""));
            // The edit is keyed by orgname and renames the measure to Price.
            Assert.Equal("", p.Raw("editcalcmeasure", "orgname", "Avg Price", "name", "Price", "expr", "[Measures].[Amount] / [Measures].[Units]", "isdefault", "false", "format", "0.00", "dispfolder", "Calc"));
            // The Name inside the JSON is not used. The name parameter names the measure.
            Assert.Equal("", p.Raw("addadvcalcmeasure", "name", "YTD Amount", "json", "{\"Name\":\"ignored\",\"FormulaId\":\"YTD\",\"Arguments\":[\"Amount\",\"OrderDate\"]}"));
            // The stored JSON adds Name, an empty Expression, DefaultFormats true and a
            // DisplayFolder equal to the name.
            Assert.Equal("{\"FormulaId\":\"YTD\",\"Arguments\":[\"Amount\",\"OrderDate\"],\"Name\":\"YTD Amount\",\"Expression\":\"\",\"DefaultFormats\":true,\"FormatString\":\"\",\"DisplayFolder\":\"YTD Amount\"}",
                p.Json("getadvcalcmeasure", "name", "YTD Amount"));
            // The edit renames the measure, changes the formula and sets the folder Time.
            Assert.Equal("", p.Raw("editadvcalcmeasure", "orgname", "YTD Amount", "json", "{\"Name\":\"QTD Amount\",\"FormulaId\":\"QTD\",\"Arguments\":[\"Amount\",\"OrderDate\"],\"DisplayFolder\":\"Time\"}"));
            // Item2 is 0 for the plain measure and 1 for the formula-based one.
            Assert.Equal("[{\"Item1\":\"Price\",\"Item2\":0},{\"Item1\":\"QTD Amount\",\"Item2\":1}]", p.Json("listcalcmeasures"));
            // Both measures appear in the cube schema under CalculatedMeasures.
            Assert.Equal("Price QTD Amount", string.Join(" ", p.Call("getcubeschema").Element("CalculatedMeasures").Elements().Select(m => m.Value)));
            // An unknown name in the list refuses the delete.
            Assert.Equal("Cannot_find_Nope.", p.Error("deletecalcmeasures", "names", new[] { "Nope" }));
            // A single calculated measure is deleted by name.
            Assert.Equal("", p.Raw("deletecalcmeasure", "name", "Price"));
            // deletecalcmeasures takes a list of names.
            Assert.Equal("", p.Raw("deletecalcmeasures", "names", new[] { "QTD Amount" }));
            // No calculated measures are left.
            Assert.Equal("[]", p.Json("listcalcmeasures"));

            // Entries with enabled false are left out, so Product is dropped from drillthrough.
            Assert.Equal("", p.Raw("updatedrillthrough", "attributes", new[] { DesignedPackage.Item("name", "Region", "index", "0", "enabled", "true"), DesignedPackage.Item("name", "Product", "index", "1", "enabled", "false") },
                "measures", new[] { DesignedPackage.Item("name", "Amount", "index", "0", "enabled", "true") }));
            // The setting is read from cubes.xml in the site folder, from the Database whose Name
            // matches the package name.
            XElement cube = XDocument.Load(Path.Combine(site.SitePath, "cubes.xml")).Root.Elements("Database").Single(d => (string)d.Attribute("Name") == p.Name).Element("Cube");
            // Only the enabled attribute and measure are written.
            Assert.Equal("Region|Amount", (string)cube.Element("Drillthrough").Attribute("Attributes") + "|" + (string)cube.Element("Drillthrough").Attribute("Measures"));
        }

        /// <summary>
        /// Renames a package, saves it under new names and checks the copies' data in the database.
        /// </summary>
        [Fact]
        public void PackageIsRenamedSavedAndSavedAsACopy()
        {
            // One client, so the package made on the next line and p share a session.
            var dp = new DpClient(site);
            // A second package is made only to give a name that is already taken.
            string taken = (string)site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", dp.CsvPackage());
            // p is the package being renamed.
            var p = new DesignedPackage(site, dp: dp);
            // Builds setpackage parameters. The same string is used for the database and cube
            // names.
            Func<string, string, object[]> props = (name, db) => new object[] { "dimtype", "Regular", "filtered", "false", "datelang", "0", "tabularMode", "false", "name", name, "database", db, "cube", db, "desc", "By region", "save", "true" };
            // The refusal names the taken name. Trim drops whitespace around the message.
            Assert.Equal($"{taken}_already_exists.", p.Error("setpackage", props(taken, taken)).Trim());
            // A successful rename with save true replies with an empty body.
            Assert.Equal("", p.Raw("setpackage", props("Sales Cube", "Sales Cube")));
            // Both the name and the description are written to DataPackages.
            Assert.Equal(new object[] { "Sales Cube", "By region" }, site.Query("SELECT PackageName, Description FROM DataPackages WHERE PackageId = @p0", p.Id).Single());
            // The staged rows now live in a schema named after the new name in lower case, with
            // the space turned into an underscore.
            Assert.Equal(12L, site.Scalar("SELECT COUNT(*) FROM administrator_sales_cube.sales"));
            // The data still reads through the renamed package.
            Assert.Equal(new[] { "North|Helmets|10.50000000|1|01/11/2024 00:00:00" }, p.Data("fact", 0, 1));

            // save as onto an existing package name is refused.
            Assert.Equal("DataPackage_Sales Cube_already_exists.", p.Error("saveas", "name", "Sales Cube"));
            // save as replies with the new package id.
            int copy = int.Parse(p.Call("saveas", "name", "Sales Copy").Element("id").Value);
            // The copy is registered under its own name.
            Assert.Equal("Sales Copy", site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", copy));
            // The copy has its own schema with all 12 rows.
            Assert.Equal(12L, site.Scalar("SELECT COUNT(*) FROM administrator_sales_copy.sales"));
            // A user column added after save as, posted with p.Id.
            Assert.Equal("", p.Raw("addusercolumn", "name", "Twice", "expr", "units * 2"));
            // Saves the current state.
            Assert.Equal("", p.Raw("save"));
            // The copy's attribute list contains Twice, so the column added and saved after save
            // as is written to the copy.
            Assert.Equal("Region Product Amount Units OrderDate Twice", string.Join(" ", dp.Call("listattributes", "datapkgid", copy).Elements().Select(a => a.Element("Alias").Value)));

            // Save as in a session that did not run the wizard, whose package names are first read after the insert.
            var fresh = new DpClient(site);
            // Opens the designer on the original package in the new session, as the constructor
            // does before posting.
            fresh.Client.Get($"/datapackage2/designer/Designer.aspx?datapkgid={p.Id}");
            // Posted with the fresh client directly, because DesignedPackage always uses its own
            // Dp.
            XElement saved = XElement.Parse(fresh.Post(DesignedPackage.Path, "saveas", "datapkgid", p.Id.ToString(), "name", "Fresh Copy"));
            // The whole reply is the assertion message if the root is not saveas.
            Assert.True(saved.Name == "saveas", saved.ToString());
            // Reads the id the same way as the first save as.
            int other = int.Parse(saved.Element("id").Value);
            // The copy made in the fresh session is registered.
            Assert.Equal("Fresh Copy", site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", other));
            // The copy has its own schema with all 12 rows.
            Assert.Equal(12L, site.Scalar("SELECT COUNT(*) FROM administrator_fresh_copy.sales"));
        }

        /// <summary>
        /// Replaces the upload with a file that has an extra Channel column, then confirms the
        /// schema change, appends the rows and checks the adapter's credentials.
        /// </summary>
        [Fact]
        public void NewUploadIsValidatedAndMappedIntoTheFileSource()
        {
            // Default package, whose CSV source reads the Upload file.
            var p = new DesignedPackage(site);
            // Two rows with a new sixth column, Channel.
            File.WriteAllText(p.Upload, "Region,Product,Amount,Units,OrderDate,Channel\nNorth,Bikes,5.5,1,2024-05-01,Web\nEast,Bikes,7.5,2,2024-05-02,Shop");
            // With validateonly true, the reply points to schema validation for group 0.
            Assert.Equal($"ValidateSchema.aspx?datapkgid={p.Id}&group=0", p.Call("processupload", "adindex", 0, "filename", "Sales.csv", "validateonly", "true").Element("Url").Value);
            // Entity -1 with group 0 is sent to read the pending changes.
            XElement changes = p.Call("validateschema", "entity", -1, "group", 0).Element("Changes").Element("SchemaChanges");
            // The entity sales changed. Channel is added, and nothing is removed or changes type.
            Assert.Equal("sales true Channel||", string.Join(" ", changes.Element("EntityName").Value, changes.Element("Changed").Value, string.Join("|", new[] { "Added", "Removed", "TypeChanged" }.Select(n => changes.Element(n).Value))));
            // Confirming applies the change.
            Assert.Equal("", p.Raw("confirmchanges", "entity", -1, "group", 0));
            // Channel joins the schema as an attribute, listed last.
            Assert.Equal("Region(a) Product(a) Amount(m) Units(m) OrderDate(a,date) Channel(a)", p.Schema());
            // With validateonly false, the reply points to entity mapping instead.
            Assert.Equal($"MapEntities.aspx?datapkgid={p.Id}&adindex=0", p.Call("processupload", "adindex", 0, "filename", "Sales.csv", "validateonly", "false").Element("Url").Value);
            // Maps the uploaded sales onto the sales entity with Append, and the reply points to
            // the loader.
            Assert.Equal($"../DataLoader.aspx?datapkgid={p.Id}", p.Call("mapsources", "adindex", 0, "mappings", new[] { DesignedPackage.Item("entity", "sales", "source", "sales", "qsource", "sales", "action", "Append") }).Element("Url").Value);
            // Imported waits for the load and returns its state.
            Assert.Equal("Finished", p.Imported().Element("Status").Value);
            // Begin 12 skips the 12 default rows, so the two appended rows follow them.
            Assert.Equal(new[] { "North|Bikes|5.50000000|1|05/01/2024 00:00:00|Web", "East|Bikes|7.50000000|2|05/02/2024 00:00:00|Shop" }, p.Data("fact", 12, 20));
            // 12 rows plus the 2 appended ones gives 14.
            Assert.Equal("<rowcount>14</rowcount>", p.Raw("getrowcount", "entity", "0"));

            // With default credentials the username and password may be empty.
            Assert.Equal("", p.Raw("updateadapter", "adindex", 0, "fileloc", p.Upload, "defaultcr", "true", "username", "", "password", ""));
            // A missing file with wrong credentials gives the same message as the next case.
            Assert.Equal("Invalid_credentials_or_file_does_not_exist.", p.Error("updateadapter", "adindex", 0, "fileloc", "/nowhere/sales.csv", "defaultcr", "false", "username", "administrator", "password", "wrong"));
            // An existing file with a wrong password is refused with the same message.
            Assert.Equal("Invalid_credentials_or_file_does_not_exist.", p.Error("updateadapter", "adindex", 0, "fileloc", p.Upload, "defaultcr", "false", "username", "administrator", "password", "wrong"));
            // Correct credentials for an existing file are accepted.
            Assert.Equal("", p.Raw("updateadapter", "adindex", 0, "fileloc", p.Upload, "defaultcr", "false", "username", "administrator", "password", "RenmeDor!1"));
            // Confirming the tables sends the flow back to schema validation for group 0.
            Assert.Equal($"ValidateSchema.aspx?datapkgid={p.Id}&group=0", p.Call("confirmtables", "adindex", 0, "entities", new[] { DesignedPackage.Item("fullname", "sales") }).Element("Url").Value);
        }

        /// <summary>
        /// A package made from a SQL query on a source database. The designer previews queries,
        /// changes them and then reloads.
        /// </summary>
        [Fact]
        public void QuerySourceIsPreviewedAndItsSchemaChangesConfirmed()
        {
            // One client for setup and commands. This package is not a DesignedPackage.
            var dp = new DpClient(site);
            using (SourceDb src = new SourceDb())
            {
                // Connect without a package id. The package is made by confirmsql below.
                string inter = src.Connect(dp);
                // The query package comes from SELECT * over orders.
                dp.Redirect("confirmsql", "interobjid", inter, "database", src.Name, "sql", "SELECT * FROM orders");
                // The new package id is read from the import state.
                int id = int.Parse(dp.Imported("interobjid", inter).Element("PackageId").Value);
                // Opens the designer before posting, as the constructor does.
                dp.Client.Get($"/datapackage2/designer/Designer.aspx?datapkgid={id}");
                // The same as Raw, for a package id that is not wrapped in a DesignedPackage.
                Func<string, object[], string> raw = (c, a) => dp.Post(DesignedPackage.Path, c, new object[] { "datapkgid", id.ToString() }.Concat(a).ToArray());
                // The same as Error: null when the reply has no Message.
                Func<string, object[], string> error = (c, a) => XElement.Parse(raw(c, a)).Element("Message")?.Value;

                // Preview runs the query on the source database and returns rows without storing
                // them.
                Assert.Equal(new[] { "1|20.50", "3|12.00" }, DesignedPackage.Rows(XElement.Parse(raw("previewsql", new object[] { "entity", 0, "sql", "SELECT id, amount FROM orders WHERE customer <> 2 AND amount < 25" }))));
                // A statement that is not a query is refused.
                Assert.Equal("InvalidExpression", error("previewsql", new object[] { "entity", 0, "sql", "DELETE FROM orders" }));
                // Keeps the columns of SELECT *, and the reply is empty.
                Assert.Equal("", raw("updatequery", new object[] { "entity", 0, "sql", "SELECT * FROM orders WHERE amount > 10" }));
                // Changing the column set gives a list of changes instead of applying them.
                XElement changes = XElement.Parse(raw("updatequery", new object[] { "entity", 0, "sql", "SELECT id, amount * 2 AS doubled FROM orders" }));
                // doubled is added, and customer, amount and ordered are both removed and in
                // conflict.
                Assert.Equal("doubled|customer amount ordered|customer amount ordered", string.Join("|", new[] { "Added", "Removed", "Conflicts" }.Select(n => string.Join(" ", changes.Element(n).Elements().Select(e => e.Value)))));
                // updatequeryconflicts applies the same query despite the conflicts.
                Assert.Equal("", raw("updatequeryconflicts", new object[] { "entity", 0, "sql", "SELECT id, amount * 2 AS doubled FROM orders" }));
                // The package now has only id and doubled.
                Assert.Equal("id doubled", string.Join(" ", dp.Call("listattributes", "datapkgid", id).Elements().Select(a => a.Element("Alias").Value)));

                // A wrong password gives the source database's login error.
                Assert.Equal("Login failed for user 'renmedor'.", error("updateadapter", new object[] { "adindex", 0, "server", "127.0.0.1", "timeout", 5, "properties", "", "authentication", "true", "username", "renmedor", "password", "bad" }));
                // These settings are accepted with this password value.
                Assert.Equal("", raw("updateadapter", new object[] { "adindex", 0, "server", "127.0.0.1", "timeout", 5, "properties", "", "authentication", "true", "username", "renmedor", "password", "********" }));
                // Refresh reloads through the query now in place.
                Assert.Equal("", raw("refreshdata", new object[0]));
                // Waits for the import of the package and checks it finished.
                Assert.Equal("Finished", dp.Imported("datapkgid", id.ToString()).Element("Status").Value);
                // The loaded table is named query, in the package's schema. The sum of doubled
                // shows that the new query's rows were loaded.
                Assert.Equal(139.5m, site.Scalar($"SELECT SUM(doubled) FROM administrator_{((string)site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", id)).ToLower()}.query"));
            }
        }

        /// <summary>
        /// Appends a row to the upload of a processed package and checks that a refresh reaches the
        /// staged rows, the time table and the cube.
        /// </summary>
        [Fact]
        public void RefreshTakesNewRowsIntoTheStagingTablesAndTheProcessedCube()
        {
            // Processed package, which also logs its first processing run.
            var p = new DesignedPackage(site, processed: true);
            // Probe.BuildTimeTable runs through the fixture with the session and package ids.
            site.Invoke(typeof(Probe), "BuildTimeTable", p.Dp.SessionId, p.Id.ToString());
            // The new row is West with Amount 100 and the date 2024-06-01.
            File.AppendAllText(p.Upload, "\nWest,Bikes,100,1,2024-06-01");
            // Refresh is accepted with an empty reply.
            Assert.Equal("", p.Raw("refreshdata"));
            // Imported waits for both the load and the cube.
            XElement state = p.Imported();
            // Both the load and the cube report Finished.
            Assert.Equal("Finished Finished", state.Element("Status").Value + " " + state.Element("CubeStatus").Value);
            // 12 default rows plus 1 gives 13.
            Assert.Equal("<rowcount>13</rowcount>", p.Raw("getrowcount", "entity", "fact"));
            // The time table has 13 rows and reaches the new date, and month 6 is named June.
            Assert.Equal(new object[] { 13L, new DateTime(2024, 6, 1), "June" }, site.Query($"SELECT COUNT(*), MAX(date), MAX(monthname) FILTER (WHERE month = 6) FROM \"administrator_{p.Name.ToLower()}\".__timetable").Single());
            // 819 from North and South plus West's 100 gives 919 for All.
            Assert.Equal("All=919; North=504; South=315; West=100", site.Invoke(typeof(Probe), "Mdx", p.Name, $"SELECT [Measures].[Amount] ON 0, [Region].[Region].MEMBERS ON 1 FROM [{p.Name}]"));
            // After refresh the status is done with an empty message.
            Assert.Equal("<Processor><Done>1</Done><Msg><![CDATA[]]></Msg></Processor>", p.Raw("getstatus"));

            // The log holds one row per processing run.
            string[] log = DesignedPackage.Rows(p.Call("getlog"));
            // The first processing run and the refresh make two entries.
            Assert.Equal(2, log.Length);
            // Each entry names the cube.
            Assert.All(log, l => Assert.Contains($"Processed the cube {p.Name} of", l));
            // deletelog clears the log.
            Assert.Equal("", p.Raw("deletelog"));
            // The log is now empty.
            Assert.Empty(DesignedPackage.Rows(p.Call("getlog")));
        }

        /// <summary>
        /// Holds a lock on the staging table so the process command can be seen running on a worker
        /// after the request has returned.
        /// </summary>
        [Fact]
        public void ProcessCommandProcessesThePackageOnAWorkerAndReportsItsStatus()
        {
            // An unprocessed package, so processing starts here.
            var p = new DesignedPackage(site);
            // A separate database connection, which holds the lock.
            using (var cn = new Npgsql.NpgsqlConnection(site.ConnectionString))
            {
                cn.Open();
                // The lock lasts until this transaction ends.
                var tx = cn.BeginTransaction();
                // Locks the package's sales table. Processing cannot read it until the commit
                // below.
                new Npgsql.NpgsqlCommand($"LOCK TABLE \"administrator_{p.Name.ToLower()}\".sales", cn, tx).ExecuteNonQuery();
                // The command returns at once while the work waits on the lock.
                Assert.Equal("", p.Raw("process"));
                // Done stays 0 while the lock is held.
                Assert.Equal("<Processor><Done>0</Done><Msg><![CDATA[]]></Msg></Processor>", p.Raw("getstatus"));
                // The commit releases the lock so processing can go on.
                tx.Commit();
            }
            // Processed waits for the end and requires an empty message.
            Assert.Equal("", p.Processed());
            // Amount and Units per region. North's 504 and South's 315 give 819, and the Units
            // give 78.
            Assert.Equal("All=819,78; North=504,48; South=315,30", site.Invoke(typeof(Probe), "Mdx", p.Name, $"SELECT {{[Measures].[Amount], [Measures].[Units]}} ON 0, [Region].[Region].MEMBERS ON 1 FROM [{p.Name}]"));
            // There is one log entry, counting the 12 rows.
            Assert.Contains($"Processed the cube {p.Name} of 12 rows.", DesignedPackage.Rows(p.Call("getlog")).Single());

            // Rewrites the site's package config to name DataSourceId 999.
            File.WriteAllText(Path.Combine(site.SitePath, "config", "datapackage.config"), "<DataPackageConfig><AnalysisAdmin><DataSourceId>999</DataSourceId></AnalysisAdmin></DataPackageConfig>");
            // Process now returns the load error as the status message rather than an empty one.
            Assert.Equal("Unable to load Data Source.", p.Process());
        }

        /// <summary>
        /// Checks attribute and table permissions on the processed cube.
        /// </summary>
        [Fact]
        public void RoleSecurityIsTestedOnTheProcessedCube()
        {
            // Processed package, so members and role checks can run against the cube.
            var p = new DesignedPackage(site, processed: true);
            // Only the start of the role list is compared.
            Assert.StartsWith("[{\"Item1\":1,\"Item2\":\"IT Users\"},{\"Item1\":2,\"Item2\":\"Power Users\"},{\"Item1\":3,\"Item2\":\"End Users\"}", p.Json("listroles"));
            // The Region members are All, North and South, each with its unique name.
            Assert.Equal("[{\"Item1\":\"All\",\"Item2\":\"[Region].[Region].[All]\"},{\"Item1\":\"North\",\"Item2\":\"[Region].[Region].&[North]\"},{\"Item1\":\"South\",\"Item2\":\"[Region].[Region].&[South]\"}]",
                p.Json("listmembers", "dimname", "Region", "attrname", "Region"));

            // Lets role 3 see North only and makes North the default member.
            string perm = "{\"RoleId\":3,\"DimensionName\":\"Region\",\"AttributeName\":\"Region\",\"AllowedMemberSet\":\"{[Region].[Region].&[North]}\",\"DeniedMemberSet\":null,\"DefaultMember\":\"[Region].[Region].&[North]\"}";
            // Before any update, role 3 has no permission here.
            Assert.Equal("null", p.Json("getattrperm", "dimname", "Region", "attrname", "Region", "roleid", 3));
            // Testing the permission accepts it with an empty reply.
            Assert.Equal("", p.Raw("testattrperm", "perm", perm));
            // West is not a member of this cube, so the update is refused and the message names
            // the cube.
            Assert.Equal($"The member '[Region].[Region].&[West]' was not found in the cube '{p.Name}'.", p.Error("updateattrperm", "perm", perm.Replace("North", "West")));
            // The update reports found True.
            Assert.Equal("<found>True</found>", p.Raw("updateattrperm", "perm", perm));
            // The stored permission comes back as the same JSON text.
            Assert.Equal(perm, p.Json("getattrperm", "dimname", "Region", "attrname", "Region", "roleid", 3));

            // A DAX row filter on sales for role 3.
            string rows = "{\"RoleId\":3,\"TableName\":\"sales\",\"RowFilter\":\"'sales'[Region] = \\\"North\\\" && [Amount] > 50\"}";
            // Testing the filter accepts it with an empty reply.
            Assert.Equal("", p.Raw("testtableperm", "perm", rows));
            // An unknown column makes the DAX check fail, and its message is returned.
            Assert.Equal("Query (DAX): The column 'Town' cannot be found in the table 'sales'.", p.Error("testtableperm", "perm", rows.Replace("Region", "Town")));
            // The update reports found True.
            Assert.Equal("<found>True</found>", p.Raw("updatetableperm", "perm", rows));
            // The stored filter comes back as the same text.
            Assert.Equal(rows, p.Json("gettableperm", "tablename", "sales", "roleid", 3));
            // An empty RowFilter gives found False.
            Assert.Equal("<found>False</found>", p.Raw("updatetableperm", "perm", "{\"RoleId\":3,\"TableName\":\"sales\",\"RowFilter\":\"\"}"));
            // After the empty filter, role 3 has no table permission, so the reply is null.
            Assert.Equal("null", p.Json("gettableperm", "tablename", "sales", "roleid", 3));
        }
    }
}
