using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace RenmeDor.Tests
{
    /// <summary>A package made from a CSV, open in the designer, and the designer handler ~/datapackage2/DesignerHandler.ashx.</summary>
    internal sealed class DesignedPackage
    {
        public const string Path = "/datapackage2/DesignerHandler.ashx";
        public readonly DpClient Dp;
        public readonly int Id;

        public DesignedPackage(SiteFixture site, string csv = null)
        {
            Dp = new DpClient(site);
            Id = Dp.CsvPackage(csv: csv);
            Dp.Client.Get($"/datapackage2/designer/Designer.aspx?datapkgid={Id}");
        }

        public string Name => (string)Dp.Site.Scalar("SELECT PackageName FROM DataPackages WHERE PackageId = @p0", Id);

        /// <summary>The staging schema of the package.</summary>
        public string Schema => "administrator_" + Name.ToLower();

        /// <summary>Posts the command on the open package.</summary>
        public string Raw(string command, params object[] properties) => Dp.Post(Path, command, new object[] { "datapkgid", Id.ToString() }.Concat(properties).ToArray());

        public XElement Call(string command, params object[] properties)
        {
            string body = Raw(command, properties);
            XElement reply = XElement.Parse(body);
            Assert.False(reply.Name == "ServerException", body);
            return reply;
        }

        /// <summary>The JSON text of a reply.</summary>
        public string Json(string command, params object[] properties) => Call(command, properties).Value;

        /// <summary>The message of a refusal.</summary>
        public string Error(string command, params object[] properties) => XElement.Parse(Raw(command, properties)).Element("Message")?.Value;
    }

    public class ScratchTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;
        public ScratchTests(SiteFixture site) => this.site = site;

        [Fact]
        public void Explore()
        {
            var p = new DesignedPackage(site);
            var log = new System.Text.StringBuilder();
            Action<string, object[]> run = (c, a) => { string r; try { r = p.Raw(c, a); } catch (Exception e) { r = "EXC " + e.Message; } log.AppendLine("== " + c + " " + string.Join(",", a.Select(x => x is string[] s ? "[" + string.Join(",", s) + "]" : Convert.ToString(x))) + "\n" + r); };
            run("newhierarchy", new object[] { "name", "Geo", "dispfolder", "Places", "isgeo", "0", "levels", new[] { "Region", "Product" } });
            run("newhierarchy", new object[] { "name", "Geo", "dispfolder", "Places", "isgeo", "0", "levels", new[] { "Region" } });
            run("newhierarchy", new object[] { "name", "H2", "dispfolder", "", "isgeo", "0", "levels", new[] { "Nope" } });
            run("processaddress", new object[] { "name", "Map", "column", "", "language", "en", "reprocess", "0", "geocode", "0", "levels", new[] { "Region", "Product" } });
            run("processaddress", new object[] { "name", "Map2", "column", "Region", "language", "en", "reprocess", "0", "geocode", "1", "levels", new string[0] });
            run("getaddressstatus", new object[] { });
            run("updatehierarchy", new object[] { "oldname", "Map", "name", "World", "dispfolder", "F", "isgeo", "1", "levels", new[] { "Region", "Product" } });
            run("listhierarchies", new object[] { });
            run("deletehierarchy", new object[] { "name", "Geo" });
            run("deletehierarchies", new object[] { "names", new[] { "World" } });
            run("listhierarchies", new object[] { });
            run("addcalcmeasure", new object[] { "name", "Avg Price", "expr", "[Measures].[Amount] / [Measures].[Units]", "isdefault", "1", "format", "", "dispfolder", "Calc" });
            run("addcalcmeasure", new object[] { "name", "Amount", "expr", "1", "isdefault", "1", "format", "", "dispfolder", "Calc" });
            run("editcalcmeasure", new object[] { "orgname", "Avg Price", "name", "Price", "expr", "[Measures].[Amount] / [Measures].[Units]", "isdefault", "0", "format", "0.00", "dispfolder", "Calc" });
            run("addadvcalcmeasure", new object[] { "name", "YTD Amount", "json", "{\"Name\":\"YTD Amount\",\"FormulaId\":\"YTD\",\"Arguments\":[\"Amount\",\"OrderDate\"]}" });
            run("getadvcalcmeasure", new object[] { "name", "YTD Amount" });
            run("editadvcalcmeasure", new object[] { "orgname", "YTD Amount", "json", "{\"Name\":\"QTD Amount\",\"FormulaId\":\"QTD\",\"Arguments\":[\"Amount\",\"OrderDate\"],\"DisplayFolder\":\"Time\"}" });
            run("listcalcmeasures", new object[] { });
            run("listschemaobjects", new object[] { });
            run("updatefolders", new object[] { "deletedfolders", "[\"Calc\"]", "settings", "[{\"type\":1,\"name\":\"Amount\",\"folder\":\"Money\"},{\"type\":0,\"name\":\"Region\",\"folder\":\"Where\"}]", "deletednodes", "[]" });
            run("listschemaobjects", new object[] { });
            run("deletecalcmeasure", new object[] { "name", "Price" });
            run("deletecalcmeasures", new object[] { "names", new[] { "Nope" } });
            run("deletecalcmeasures", new object[] { "names", new[] { "QTD Amount" } });
            run("listcalcmeasures", new object[] { });
            site.Invoke(typeof(Probe), "ProcessPackage", p.Id);
            p.Dp.Client.Get($"/datapackage2/designer/Designer.aspx?datapkgid={p.Id}");
            run("updatedrillthrough", new object[] { "attributes", new[] { new XElement("item", new XElement("name", "Region"), new XElement("index", "0"), new XElement("enabled", "1")), new XElement("item", new XElement("name", "Product"), new XElement("index", "1"), new XElement("enabled", "0")) }, "measures", new[] { new XElement("item", new XElement("name", "Amount"), new XElement("index", "0"), new XElement("enabled", "1")) } });
            log.AppendLine(File.ReadAllText(Path.Combine(site.SitePath, "cubes.xml")).Split('\n').FirstOrDefault(l => l.Contains("Drillthrough")));
            run("listroles", new object[] { });
            run("getattrperm", new object[] { "dimname", "Region", "attrname", "Region", "roleid", "3" });
            string perm = "{\"RoleId\":3,\"DimensionName\":\"Region\",\"AttributeName\":\"Region\",\"AllowedMemberSet\":\"{[Region].[Region].&[North]}\",\"DefaultMember\":\"[Region].[Region].&[North]\"}";
            run("testattrperm", new object[] { "perm", perm });
            run("testattrperm", new object[] { "perm", perm.Replace("North", "West") });
            run("updateattrperm", new object[] { "perm", perm });
            run("getattrperm", new object[] { "dimname", "Region", "attrname", "Region", "roleid", "3" });
            run("listmembers", new object[] { "dimname", "Region", "attrname", "Region" });
            string tp = "{\"RoleId\":3,\"TableName\":\"sales\",\"RowFilter\":\"'sales'[Region] = \\\"North\\\" && [Amount] > 50\"}";
            log.AppendLine(tp);
            run("testtableperm", new object[] { "perm", tp });
            run("testtableperm", new object[] { "perm", tp.Replace("Region", "Town") });
            run("updatetableperm", new object[] { "perm", tp });
            run("gettableperm", new object[] { "tablename", "sales", "roleid", "3" });
            run("updatetableperm", new object[] { "perm", "{\"RoleId\":3,\"TableName\":\"sales\",\"RowFilter\":\"\"}" });
            run("gettableperm", new object[] { "tablename", "sales", "roleid", "3" });
            File.WriteAllText("/tmp/scratch/out.txt", log.ToString());
        }
    }
}
