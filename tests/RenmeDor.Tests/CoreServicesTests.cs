/*
 * Runs the hosted site through SiteFixture and checks its core services: the SOAP catalog and
 * service methods, the load-balancer notifier, the usage-log pass, the memory dump, the
 * registration document and ObjectProxy. CoreSiteFixture prepares the site once for the whole test
 * class, so rows and cache entries left by one test remain for the next. Requests reach CorePage
 * through /core.aspx. CoreProbe runs inside the hosted application through site.Invoke, where it
 * reads or changes GlobalCache and the cached user sessions directly. A HoldGlobalCache(true) is
 * undone in a finally block so that the later tests still find the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.DataLayer;
using RenmeDor.Security.StdInterface;
using Xunit;

namespace RenmeDor.Tests
{
    /// <summary>The site with the load-balancer notice on, a usage-log pass each second and /core.aspx.</summary>
    public class CoreSiteFixture : SiteFixture
    {
        /// <summary>
        /// Changes the site before any test runs. The string replace puts the two keys first inside
        /// appSettings, and changes nothing if web.config has no literal &lt;appSettings&gt;.
        /// core.aspx is a one-line page whose code is CorePage. ann is the account the catalog and
        /// usage-log tests sign in as.
        /// </summary>
        public CoreSiteFixture()
        {
            string config = Path.Combine(SitePath, "web.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("<appSettings>",
                "<appSettings><add key=\"Admin.LBNotifier\" value=\"true\" /><add key=\"PerformanceLogTime\" value=\"1\" />"));
            File.WriteAllText(Path.Combine(SitePath, "core.aspx"), "<%@ Page Language=\"C#\" Inherits=\"RenmeDor.Tests.CorePage\" %>");
            AddAccount("ann", "pw-ann");
        }
    }

    /// <summary>What a page of the site would call: ?dump (MemoryDump), ?logpass (a usage-log pass), ?recalc or ?ids=1,2 (LBNotifier), then its messages.</summary>
    public class CorePage : Page
    {
        /// <summary>
        /// Query flags are read in order. dump answers with the export alone and returns. The other
        /// flags may be combined in one request, and all of them fall through to the message
        /// output: general text, a bar, then notify text. A hidden label gives an empty string, so
        /// "|" means neither message was shown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (Request["dump"] != null)
            {
                Response.Write(new MemoryDump().Export());
                return;
            }
            // The extra Application Name lets UsageLogPassSurvivesADroppedConnection find this
            // pass's connection in pg_stat_activity and end it.
            if (Request["logpass"] != null)
                new PerformanceLog(GlobalCache.Current.GetConnectionString() + ";Application Name=logpass", 1, Context).Log();
            if (Request["recalc"] != null)
                LBNotifier.NotifyEveryAnalyzerRecalc(GlobalCache.Current, this);
            // ids=31,32 becomes the list [31, 32]; a part that is not an integer makes int.Parse
            // throw.
            if (Request["ids"] != null)
                LBNotifier.NotifyEveryAnalyzerObjectChange(GlobalCache.Current, this, Request["ids"].Split(',').Select(int.Parse).ToList());
            // Both labels start hidden, and only what ShowErrorMessage turns visible reaches the
            // response. The tests tell which one was shown by the leading word general or notify.
            Label general = new Label { Text = "general {0}", Visible = false }, notify = new Label { Text = "notify {0}", Visible = false };
            LBNotifier.ShowErrorMessage(general, notify, Session);
            Response.Write((general.Visible ? general.Text : "") + "|" + (notify.Visible ? notify.Text : ""));
        }
    }

    public class CoreServicesTests : IClassFixture<CoreSiteFixture>
    {
        const string Admin = "administrator", Password = "RenmeDor!1";
        readonly CoreSiteFixture site;

        public CoreServicesTests(CoreSiteFixture site) => this.site = site;

        /// <summary>
        /// Posts a SOAP 1.1 envelope for method in the tempuri.org namespace and fails the test
        /// with the whole response when the status is not 200. It returns the one
        /// &lt;methodResult&gt; element as XML text, and Single throws when the reply has none or
        /// several. Callers then look for &gt;true&lt; or &gt;false&lt; in that text.
        /// </summary>
        static string Soap(SiteClient client, string path, string method, string args = "")
        {
            SiteResponse r = client.PostSoap(path, "http://tempuri.org/" + method,
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + method + " xmlns=\"http://tempuri.org/\">"
                + args + "</" + method + "></soap:Body></soap:Envelope>");
            Assert.True(r.Status == 200, r.ToString());
            return XDocument.Parse(r.Body).Descendants(XName.Get(method + "Result", "http://tempuri.org/")).Single().ToString();
        }

        /// <summary>
        /// Calls /services/services.asmx with the client that site.Client() gives when no account
        /// is named.
        /// </summary>
        string Service(string method, string args = "") => Soap(site.Client(), "/services/services.asmx", method, args);

        /// <summary>
        /// Ids sort as strings, so "10", "11", "13" keep that order, but "100" would come before
        /// "11".
        /// </summary>
        static IEnumerable<string> Ids(string xml, string element) =>
            XElement.Parse(xml).Descendants(element).Select(e => (string)e.Attribute("Id")).OrderBy(i => i);

        /// <summary>
        /// Runs CoreProbe.DataSourceName inside the hosted application, so the answer is the name
        /// the cache holds, not the one in the database.
        /// </summary>
        string CachedDataSourceName(int id) => (string)site.Invoke(typeof(CoreProbe), "DataSourceName", id);

        int UserId(string name) => (int)site.Scalar("SELECT UserId FROM Profiles WHERE UserName = @p0", name);

        /// <summary>
        /// Counts role 2's members in the database. The tests expect GlobalCache.PowerUserCount to
        /// equal this once a recalculation has run.
        /// </summary>
        int PowerUsers() => Convert.ToInt32(site.Scalar("SELECT COUNT(*) FROM RoleMembers WHERE RoleId = 2"));

        [Fact]
        public void CatalogListsWhatTheUserOwnsOrMayUse()
        {
            SiteClient ann = site.Client("ann", "pw-ann");
            ann.Get("/DynamicDefault.css.ashx");
            int id = UserId("ann");
            // Ann owns folder 10 and report 20; folders 11 to 14 and reports 21 to 24 belong to
            // user 1; policy rows exist for 11, 14, 22 and 24. Ann is expected to see folders 10,
            // 11 and 13 (13 inherits from 11) and reports 20, 21 and 22. She is not expected to
            // see folders 12 or 14, or reports 23 or 24.
            site.Execute("INSERT INTO Folders (FolderId, FolderName, ParentFolderId, OwnerId, Inherited) VALUES " +
                "(10, 'own', 2, @p0, 'N'), (11, 'role', 2, 1, 'N'), (12, 'denied', 2, 1, 'N'), (13, 'inherits 11', 11, 1, 'Y'), (14, 'private', 3, 1, 'N');" +
                "INSERT INTO Reports (ReportId, ReportName, FolderId, OwnerId, Inherited) VALUES " +
                "(20, 'own', 12, @p0, 'N'), (21, 'inherits 11', 11, 1, 'Y'), (22, 'role', 12, 1, 'N'), (23, 'denied', 11, 1, 'N'), (24, 'read only', 12, 1, 'N');" +
                "INSERT INTO ObjectPolicies VALUES (11, 'Folder', 3, 2, 3), (14, 'Folder', @p0, 0, 1), (22, 'Report', 3, 2, 2), (24, 'Report', @p0, 0, 1)", id);

            Assert.Equal(new[] { "10", "11", "13" }, Ids(Soap(ann, "/admins/Administration.asmx", "EnumFolders"), "Folder"));
            string reports = Soap(ann, "/admins/Administration.asmx", "EnumReports");
            Assert.Equal(new[] { "20", "21", "22" }, Ids(reports, "Report"));
            // The Reports element carries a Token attribute that decrypts to OUT.
            Assert.Equal("OUT", CryptoService.Decrypt((string)XElement.Parse(reports).Element("Reports").Attribute("Token")));
        }

        [Fact]
        public void ServicesRecountAndReloadCachedObjects()
        {
            Assert.Contains(">true<", Service("Recalculate"));   // its session starts the system
            Assert.Contains("GlobalCache,1", Service("MemoryUsage"));
            site.Execute("INSERT INTO DataSources (DataSrcId, DataSrcName, FolderId, OwnerId) VALUES (30, 'before', 5, 1)");
            Assert.Equal("before", CachedDataSourceName(30));
            // Renames the source in the database only, so the cache keeps the old name until
            // NotifyObjectChange reloads id 30. The added role member makes the cached
            // PowerUserCount stale until Recalculate recounts. ON CONFLICT keeps the insert from
            // failing when the row is already there.
            site.Execute("UPDATE DataSources SET DataSrcName = 'after' WHERE DataSrcId = 30; INSERT INTO RoleMembers VALUES (2, 99, 0) ON CONFLICT DO NOTHING");
            Assert.Equal("before", CachedDataSourceName(30));
            Assert.Contains(">true<", Service("NotifyObjectChange", "<objIds><int>30</int></objIds>"));
            Assert.Equal("after", CachedDataSourceName(30));
            Assert.Contains(">true<", Service("Recalculate"));
            // The recount must include member 99, added above.
            Assert.Equal(PowerUsers(), site.Invoke(typeof(CoreProbe), "PowerUserCount"));

            // A second client with a session of its own. Its first Recalculate is only there to
            // start that session, and its reply is not checked.
            SiteClient caller = new SiteClient(site);
            Soap(caller, "/services/services.asmx", "Recalculate");
            site.Invoke(typeof(CoreProbe), "HoldGlobalCache", true);   // as before the system has started
            try
            {
                // With no GlobalCache in HttpRuntime.Cache, both services still answer with status
                // 200, but with false.
                Assert.Contains(">false<", Soap(caller, "/services/services.asmx", "Recalculate"));
                Assert.Contains(">false<", Soap(caller, "/services/services.asmx", "NotifyObjectChange", "<objIds><int>30</int></objIds>"));
            }
            finally
            {
                // Puts the same GlobalCache object back through GlobalCache.Create even when an
                // assertion failed, because the class fixture shares the site with the remaining
                // tests.
                site.Invoke(typeof(CoreProbe), "HoldGlobalCache", false);
            }
        }

        [Fact]
        public void LoadBalancedPeersAreNotifiedAndFailuresShownOnce()
        {
            // Both ports are free when asked for. Only port gets a listener, so closed stands for
            // a peer that refuses connections.
            int port = FreePort(), closed = FreePort();
            HttpListener peer = new HttpListener();
            peer.Prefixes.Add("http://127.0.0.1:" + port + "/");
            peer.Start();
            new Thread(() => Forward(peer)) { IsBackground = true }.Start();
            try
            {
                SiteClient admin = site.Client(Admin, Password);
                admin.Get("/DynamicDefault.css.ashx");
                site.Execute("DELETE FROM Licenses; INSERT INTO Licenses VALUES (@p2, '1', ''), ('127.0.0.1', @p0, ''), ('127.0.0.1', @p0, '/x'), ('localhost', @p1, '');" +
                    "INSERT INTO DataSources (DataSrcId, DataSrcName, FolderId, OwnerId) VALUES (31, 'before', 5, 1)", port.ToString(), closed.ToString(), Environment.MachineName.ToUpper());
                // The rows take effect only once loaded into the cache.
                site.Invoke(typeof(CoreProbe), "LoadLicenses");
                Assert.Equal("before", CachedDataSourceName(31));
                site.Execute("UPDATE DataSources SET DataSrcName = 'after' WHERE DataSrcId = 31; INSERT INTO RoleMembers VALUES (2, 98, 0)");

                // One request reloads id 31 and shows the failures. The notify text names
                // localhost, while neither the working peer nor this machine appears.
                string shown = admin.Get("/core.aspx?ids=31").Body;
                Assert.Equal("after", CachedDataSourceName(31));
                Assert.StartsWith("|notify localhost: ", shown);
                Assert.DoesNotContain("127.0.0.1", shown);
                Assert.DoesNotContain(Environment.MachineName.ToUpper(), shown);
                // The message is shown once; a second request has nothing left to show.
                Assert.Equal("|", admin.Get("/core.aspx").Body);

                admin.Get("/core.aspx?recalc=1");
                // After the recalc notification, PowerUserCount includes member 98, added above.
                Assert.Equal(PowerUsers(), site.Invoke(typeof(CoreProbe), "PowerUserCount"));
            }
            finally
            {
                // Closing the listener makes GetContext throw HttpListenerException, which ends
                // Forward's thread.
                peer.Close();
            }
        }

        static int FreePort()
        {
            // Binding to port 0 makes the system pick a free port, whose number is read before the
            // listener is stopped.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The peer "127.0.0.1:port": hands each HTTP request on to the hosted site.</summary>
        void Forward(HttpListener peer)
        {
            // The loop's step closes each response after it has been written. When the listener
            // closes, GetContext throws HttpListenerException and the method returns.
            for (HttpListenerContext c; peer.IsListening; c.Response.Close())
            {
                try { c = peer.GetContext(); } catch (HttpListenerException) { return; }
                MemoryStream body = new MemoryStream();
                c.Request.InputStream.CopyTo(body);
                // The request is rebuilt from the method, raw URL, headers and body bytes, so the
                // site sees the same path and query the notifier sent.
                SiteResponse response = site.Send(new SiteRequest { Method = c.Request.HttpMethod, Path = c.Request.RawUrl, Headers = c.Request.Headers, Body = body.ToArray() });
                c.Response.StatusCode = response.Status;
                c.Response.ContentType = response.Headers["Content-Type"];
                c.Response.OutputStream.Write(response.Bytes, 0, response.Bytes.Length);
            }
        }

        [Fact]
        public void UsageLogReplacesThisServersRows()
        {
            SiteClient ann = site.Client("ann", "pw-ann");
            // A Chrome user agent on Windows, expected to be logged as device Desktop and browser
            // Chrome.
            ann.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US) AppleWebKit/525.13 (KHTML, like Gecko) Chrome/0.2.149.27 Safari/525.13";
            ann.Get("/DynamicDefault.css.ashx");
            // Session cache keys have the form user@sessionId, here ann with her session cookie.
            site.Invoke(typeof(CoreProbe), "OpenReport", "ann@" + ann.Cookies["ASP.NET_SessionId"]);
            // Seeds a two-day-old row under another server id and a row for this machine with
            // UserCount -1. A pass is expected to remove the first row and rewrite the second.
            site.Execute("DELETE FROM log_servers; INSERT INTO log_servers VALUES ('old', LOCALTIMESTAMP - interval '2 days', 0, 0, 0), (@p0, LOCALTIMESTAMP, 0, -1, 0)", Environment.MachineName);

            // Waits up to 300 × 100 ms, that is 30 s, until neither seeded row is left.
            for (int i = 0; i < 300 && (long)site.Scalar("SELECT COUNT(*) FROM log_servers WHERE Id = 'old' OR UserCount < 0") > 0; i++)
                Thread.Sleep(100);   // the first pass comes 15 s after the start
            Assert.Equal(new object[] { Environment.MachineName }, site.Query("SELECT Id FROM log_servers").Select(r => r[0]));
            List<object[]> user = site.Query("SELECT u.ProfileId, u.Device, u.Browser, u.Company, r.ReportName, r.ComponentCount, c.Name, c.Type, c.CellCount " +
                "FROM log_users u JOIN log_reports r ON r.UserId = u.Id JOIN log_components c ON c.ReportId = r.Id WHERE u.ProfileName = 'ann'");
            // The values come from OpenReport: report Sales with one component, Chart, of type
            // CubeBasedComponent with 42 cells.
            Assert.Equal(new object[] { UserId("ann"), "Desktop", "Chrome", "Master", "Sales", 1, "Chart", "CubeBasedComponent", 42 }, Assert.Single(user));
        }

        [Fact]
        public void UsageLogPassSurvivesADroppedConnection()
        {
            SiteClient admin = site.Client(Admin, Password);
            admin.Get("/DynamicDefault.css.ashx");
            // A second connection takes a table lock in a transaction it never commits. The pass
            // blocks on log_servers until disposal of that connection releases the lock.
            using (var locker = new Npgsql.NpgsqlConnection(site.ConnectionString))
            {
                locker.Open();
                new Npgsql.NpgsqlCommand("LOCK TABLE log_servers", locker, locker.BeginTransaction()).ExecuteNonQuery();
                // The pass runs on a pool thread because its request will block.
                var pass = System.Threading.Tasks.Task.Run(() => admin.Get("/core.aspx?logpass=1"));
                const string waiting = "FROM pg_stat_activity WHERE application_name = 'logpass' AND wait_event_type = 'Lock'";
                // Waits up to 30 s until the pass's connection, found by its Application Name, is
                // waiting on a lock.
                for (int i = 0; i < 300 && (long)site.Scalar("SELECT COUNT(*) " + waiting) == 0; i++)
                    Thread.Sleep(100);
                Assert.Single(site.Query("SELECT pg_terminate_backend(pid) " + waiting));   // the pass's connection drops
                // The page still answers with only the bar, so the lost connection neither broke
                // the request nor left a message.
                Assert.Equal("|", pass.Result.Body);
            }
        }

        [Fact]
        public void MemoryDumpShowsCacheSessionsTasksAndRequests()
        {
            SiteClient admin = site.Client(Admin, Password);
            admin.Get("/DynamicDefault.css.ashx");
            // Gives the admin's cached session an open report, so the dump has components to show.
            site.Invoke(typeof(CoreProbe), "OpenReport", Admin + "@" + admin.Cookies["ASP.NET_SessionId"]);
            var dump = Newtonsoft.Json.Linq.JObject.Parse(admin.Get("/core.aspx?dump=1").Body);
            // The dump must have exactly these four top-level properties, in this order.
            Assert.Equal(new[] { "Cache", "Sessions", "Tasks", "Requests" }, dump.Properties().Select(p => p.Name));
            Assert.Contains(dump["Cache"], e => (string)e.SelectToken("Value.Type") == "UserSession" && (string)e.SelectToken("Value.Id") == admin.Cookies["ASP.NET_SessionId"]);
            Assert.Contains(dump["Cache"], e => (string)e.SelectToken("Value.Type") == "GlobalCache" && e.SelectToken("Value.Profiles") != null);
            Assert.Contains(dump["Sessions"], s => (string)s["SessionId"] == admin.Cookies["ASP.NET_SessionId"]);
            // Each of OpenReport's two Dimension filters has 3 selectable, 1 selected and 0 sliced
            // members, which gives 6, 2 and 0. The JSONPath takes the first Chart found anywhere
            // in the dump.
            Assert.Equal(new[] { 6, 2, 0 }, new[] { "SelectableMembers", "SelectedMembers", "SlicedMembers" }   // summed over two filter dimensions
                .Select(k => (int)dump.SelectTokens("$..ComponentsInContainer[?(@.Name == 'Chart')]").First()[k]));
        }

        [Fact]
        public void RegistrationDocumentEncryptsEveryValue()
        {
            // Builds the document inside the hosted application and reads its XML text.
            XElement reg = XElement.Parse(site.Run(() => new RegistrationInfo { CompanyName = "Contoso", NumberOfEmployees = "12", SerialNumber = "SN-1" }.RegDocument.OuterXml));
            // The text of every leaf element is decrypted and keyed by its local name;
            // ToDictionary throws if two leaves share a name.
            Dictionary<string, string> values = reg.Descendants().Where(e => !e.HasElements).ToDictionary(e => e.Name.LocalName, e => CryptoService.Decrypt(e.Value));
            Assert.Equal(17, values.Count);
            // Unset fields still appear: PUNumFuture as 0 and RequestCode as an empty string.
            Assert.Equal(new[] { "Contoso", "12", "0", "SN-1", "" }, new[] { "CompanyName", "EmployeeNum", "PUNumFuture", "SerialNumber", "RequestCode" }.Select(k => values[k]));
            // The root must have only these three children, in this order.
            Assert.Equal(new[] { "ClientInfo", "SerialNumber", "RequestCode" }, reg.Elements().Select(e => e.Name.LocalName));
        }

        /// <summary>
        /// With the argument "D3", the call reaches int.ToString(string) and gives 007. With null,
        /// it reaches the parameterless ToString and gives 7.
        /// </summary>
        [Fact]
        public void ProxiesInvokeTheOverloadTheArgumentsName() =>
            Assert.Equal("007|7", new ObjectProxy(7).InvokeAncestor("ToString", new object[] { "D3" }) + "|" + new ObjectProxy(7).InvokeAncestor("ToString", null));
    }

    /// <summary>
    /// A fixed filter dimension for OpenReport. Each read of a member collection makes a new array
    /// of 3, 1 or 0 elements, and ClearFilter does nothing.
    /// </summary>
    [Serializable]
    class Dimension : RenmeDor.Adapter.StdInterface.IMdxDimension
    {
        public System.Collections.ICollection SelectableMembers => new int[3];
        public System.Collections.ICollection SelectedMembers => new int[1];
        public System.Collections.ICollection SlicedMembers => new int[0];
        public string Name { get; set; }
        public string Caption { get; set; }
        public RenmeDor.Adapter.StdInterface.MdxLevelCollection Levels { get; } = new RenmeDor.Adapter.StdInterface.MdxLevelCollection();
        public IEnumerable<RenmeDor.Adapter.StdInterface.IMdxCreateMember> CreateMembers => new RenmeDor.Adapter.StdInterface.IMdxCreateMember[0];
        public string FullName => Name;
        public bool IsSingleFilter { get; set; }
        public int FilteredLevel { get; set; }
        public void ClearFilter() { }
    }

    /// <summary>Reads and sets state inside the hosted application (called through SiteFixture.Invoke).</summary>
    public static class CoreProbe
    {
        /// <summary>
        /// Holds the GlobalCache that HoldGlobalCache(true) took out, so that
        /// HoldGlobalCache(false) can put the same object back. It lives in the hosted
        /// application's static state.
        /// </summary>
        static GlobalCache held;

        /// <summary>The data source's name as the cache holds it, loaded and cached when absent (as DataCenter.GetDataSource does).</summary>
        public static string DataSourceName(int id)
        {
            // The cache lookup gives null for an id not yet loaded. Only then is the row read
            // through a fresh connection, which is closed before the object is cached. Later calls
            // therefore see the cached name even after the row changes.
            DataSource ds = (DataSource)GlobalCache.Current.DataSources[id];
            if (ds == null)
            {
                ds = new DataSource { Id = id, Connection = GlobalCache.Current.GetConnection() };
                ds.Load();
                Utility.CloseConnection(ds.Connection);
                GlobalCache.Current.DataSources[id] = ds;
            }
            return ds.Name;
        }

        public static int PowerUserCount() => GlobalCache.Current.PowerUserCount;

        /// <summary>Takes the GlobalCache out of the cache (hold) or puts it back.</summary>
        public static void HoldGlobalCache(bool hold)
        {
            if (hold)
            {
                held = GlobalCache.Current;
                HttpRuntime.Cache.Remove(GlobalCache.Key);
            }
            else
                GlobalCache.Create(held);
        }

        /// <summary>Behind the licence check: a full licence loads the licence rows.</summary>
        public static void LoadLicenses()
        {
            SiteConfig config = GlobalCache.Current.SiteConfiguration;
            // Clears both flags so that LoadLicenseDatabase sees a full, unexpired licence.
            config.IsEvalVersion = config.Expired = false;
            GlobalCache.Current.LoadLicenseDatabase();
        }

        /// <summary>Puts an open report with one cube component into the cached user session.</summary>
        public static void OpenReport(string sessionKey)
        {
            DashboardContainer container = new DashboardContainer();
            // The component is cast to CubeBasedComponent. Its 42 cells and the two Dimension
            // filters are what the usage-log and memory-dump tests read back.
            var chart = (CubeBasedComponent)container.GetDefaultComponent("CubeBasedComponent", "Chart", "");
            chart.log_cellCount = 42;
            chart.Filters.AddRange(new[] { new Dimension(), new Dimension() });
            ((UserSession)HttpRuntime.Cache[sessionKey]).Reports[40] = new Report { Id = 40, Name = "Sales", Container = container, log_openReport = DateTime.Now };
        }
    }
}
