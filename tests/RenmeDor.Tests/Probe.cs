using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.SessionState;

namespace RenmeDor.Tests
{
    /// <summary>Reads and sets state inside the hosted application (called through SiteFixture.Invoke).</summary>
    public static class Probe
    {
        /// <summary>The values of the ASP.NET session with this id, as text.</summary>
        public static Dictionary<string, string> Session(string sessionId)
        {
            var tracker = SessionTracker.GetInstance();
            var sessions = (List<HttpSessionState>)typeof(SessionTracker).GetField("_sessions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tracker);
            var result = new Dictionary<string, string>();
            lock (sessions)
                foreach (HttpSessionState s in sessions)
                    if (s.SessionID == sessionId)
                        foreach (string key in s.Keys)
                            result[key] = Convert.ToString(s[key]);
            return result;
        }

        /// <summary>The profile name of the cached user session under "user@sessionId", or null.</summary>
        public static string CachedUser(string key) => (HttpRuntime.Cache[key] as UserSession)?.Profile.UserName;

        public static int GlobalCacheIdentity() => RuntimeHelpers.GetHashCode(GlobalCache.Current);

        public static void SetExpired(bool expired) => GlobalCache.Current.SiteConfiguration.Expired = expired;

        /// <summary>A power-user licence level (SL 4) with this many IT users allowed, or back to none (SL 0).</summary>
        public static void SetITUserLicence(int sl, int baseNumber)
        {
            SiteConfig config = GlobalCache.Current.SiteConfiguration;
            config.SL = sl;
            config.BaseNumber = baseNumber;
        }

        /// <summary>A licence that allows the OEM report services (SL 13), or back to none (SL 0, expired).</summary>
        public static void SetOemLicence(bool on)
        {
            SiteConfig config = GlobalCache.Current.SiteConfiguration;
            config.SL = on ? 13 : 0;
            config.Expired = !on;
        }

        /// <summary>The start steps of a full licence (licence rows checked, then loaded); the servers loaded.</summary>
        public static string CheckLicenceRows()
        {
            GlobalCache goc = GlobalCache.Current;
            goc.CheckLicenseDatabase();
            goc.LoadLicenseDatabase();
            return string.Join(",", goc.SiteConfiguration.LicensesDb.Select(l => l.ServerName));
        }

        /// <summary>The HTML of every part of an open temp instance, or null when there is none.</summary>
        public static string RenderInstance(string instanceId) =>
            (GlobalCache.Current.TempInstances[instanceId] as TempInstance)?.Report.Container.ComponentsInContainer
                .Aggregate("", (html, c) => html + c.Render());

        /// <summary>The caller's settings of an open temp instance as text, or null when there is none.</summary>
        public static string InstanceSettings(string instanceId)
        {
            var ti = GlobalCache.Current.TempInstances[instanceId] as TempInstance;
            return ti == null ? null : string.Join("|", ti.PPSMode, ti.Cubes?.Length, string.Join(",", ti.HiddenButtons.Cast<int>()),
                ti.CustomButtons?.Length, ti.Visibilities.First + "," + ti.Visibilities.Second, ti.ValidSessionId, string.Join(",", ti.ReportFilter ?? new string[0]));
        }

        /// <summary>A concurrent-user licence level (SL 11) with that many seats, or back to none (SL 0).</summary>
        public static void SetConcurrentLicence(int sl, int total)
        {
            SiteConfig config = GlobalCache.Current.SiteConfiguration;
            config.SL = sl;
            config.TotalConcurrentNumber = total;
        }

        /// <summary>Adds to a saved report a sheet holding an Analyzer part (its rows a hierarchy of the Sales
        /// cube, one measure), or with multiView a MultiView part on the first sheet that shows the added
        /// sheets in turn (they are then skipped when all sheets export); letterPaper stores report options.</summary>
        public static void AddSheets(int reportId, string[] sheets, bool multiView, bool letterPaper)
        {
            using (var cn = GlobalCache.Current.GetConnection())
            {
                var report = new DataLayer.Report { Connection = cn, Id = reportId, Binder = new DeserializationBinder() };
                report.Load();
                var container = report.Container;
                var shown = new List<int>();
                foreach (string sheet in sheets)
                {
                    string[] parts = sheet.Split('|');
                    container.SwitchSheet(container.Sheets.Max(s => s.Id) + 1);
                    container.Sheets.Add(new Dashboard.StdInterface.Sheet { Id = container.CurrentSheetId, Name = parts[0], SkipFromExportAll = multiView });
                    var part = (WebUI.WebParts.OLAP.Analyzer)container.GetDefaultComponent("Analyzer", parts[1], parts[1]);
                    part.DataSourceId = 30;
                    part.CatalogName = "Sales DB";
                    part.CubeName = "Sales";
                    part.RowHierarchies.Add(parts[2]);
                    part.Measures.Add("[Measures].[Sales Amount]");
                    shown.Add(container.CurrentSheetId);
                }
                container.SwitchSheet(0);
                if (multiView)
                {
                    var view = (WebUI.WebParts.MultiView)container.GetDefaultComponent("MultiView", "Views", "Views");
                    view.VisibleSheets = shown;
                    view.CurrentSheet = shown[0];
                }
                if (letterPaper)
                    container.ExportSettings = new ExportOptions { PdfPaper = "letter", PdfLayout = 1 };
                report.Update();
            }
        }
        /// <summary>Makes a wizard state of the session append to a source of the package open there, as the designer's table selector does.</summary>
        public static void AppendTo(string sessionId, string interObjId, string packageId, int adapterIndex)
        {
            var sessions = (List<HttpSessionState>)typeof(SessionTracker).GetField("_sessions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SessionTracker.GetInstance());
            HttpSessionState session = sessions.First(s => s.SessionID == sessionId);
            var inter = (UniversalData.IntermediateDefinition)session[interObjId];
            inter.Mode = UniversalData.InterMode.Append;
            inter.Package = (UniversalData.DataPackageDefV2)((DataLayer.DataPackage)session[packageId]).PackageDef;
            inter.Adapter = inter.Package.Adapters[adapterIndex].Adapter;
        }

        /// <summary>An MDX query's rows through the OLAP stand-in: "caption=cell,cell" joined by "; ".</summary>
        public static string Mdx(string catalog, string mdx)
        {
            using (var cn = new Microsoft.AnalysisServices.AdomdClient.AdomdConnection("Data Source=localhost;Catalog=" + catalog))
            {
                cn.Open();
                var cs = new Microsoft.AnalysisServices.AdomdClient.AdomdCommand(mdx, cn).ExecuteCellSet();
                int columns = cs.Axes[0].Set.Tuples.Count;
                return string.Join("; ", cs.Axes[1].Set.Tuples.Select((t, r) => t.Members[0].Caption + "="
                    + string.Join(",", Enumerable.Range(0, columns).Select(c => Convert.ToString(cs.Cells[c, r].Value, System.Globalization.CultureInfo.InvariantCulture)))));
            }
        }

        /// <summary>The servers of a stored package's database sources.</summary>
        public static string PackageServers(int id)
        {
            var cn = GlobalCache.Current.GetConnection();
            try
            {
                var dp = new DataLayer.DataPackage { Connection = cn, Id = id, Binder = new DeserializationBinder() };
                dp.Load();
                return string.Join(",", ((UniversalData.DataPackageDefV2)dp.PackageDef).Adapters.Select(g => g.Adapter).OfType<UniversalData.Adapter.RelationalAdapter>().Select(a => a.ServerInfo.ServerName));
            }
            finally
            {
                cn.Close();
            }
        }

        /// <summary>Points the OLAP stand-in at this cube data file.</summary>
        public static void UseCubeFile(string path) => Microsoft.AnalysisServices.AdomdClient.AdomdServer.DataFile = path;

        /// <summary>Builds the time table of the package open in the session, as the designer's date settings do the first time.</summary>
        public static void BuildTimeTable(string sessionId, string packageId)
        {
            var sessions = (List<HttpSessionState>)typeof(SessionTracker).GetField("_sessions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SessionTracker.GetInstance());
            var def = (UniversalData.DataPackageDefV2)((DataLayer.DataPackage)sessions.First(s => s.SessionID == sessionId)[packageId]).PackageDef;
            new UniversalData.TimeTableBuilder(def, def.FactView, 0).Build();
        }

        /// <summary>A second sheet "Chart" holding a QuickChart of the report's first pivot table (its cube, rows and measures); saved.</summary>
        public static void AddChartSheet(int reportId)
        {
            using (var cn = GlobalCache.Current.GetConnection())
            {
                var report = new DataLayer.Report { Id = reportId, Connection = cn, Binder = new DeserializationBinder() };
                report.Load();
                var dc = report.Container;
                var table = (WebUI.WebParts.OLAP.Analyzer)dc.ComponentsInContainer[0];
                dc.Sheets.Add(new Dashboard.StdInterface.Sheet { Id = 1, Name = "Chart" });
                dc.CurrentSheetId = 1;
                var chart = (WebUI.WebParts.OLAP.QuickChart)dc.GetDefaultComponent("QuickChart", "Chart", "Sales chart");
                dc.CurrentSheetId = 0;
                chart.InitializeCube(table.DataSourceId, table.CatalogName, table.CubeName);
                chart.RowHierarchies = table.RowHierarchies;
                chart.Measures = table.Measures;
                report.Save();
            }
        }

        /// <summary>Puts a chart string into the bag of an open temp instance's dashboard and sets whether the bag is kept alive.</summary>
        public static void PutInBag(string instanceId, string key, string value, bool keepAlive)
        {
            var dc = ((TempInstance)GlobalCache.Current.TempInstances[instanceId]).Report.Container;
            dc.BinaryBag[key] = value;
            dc.KeepBinaryBagAlive = keepAlive;
        }

        /// <summary>The ids of the reports open in the cached user session under "user@sessionId".</summary>
        public static string OpenReports(string key) => string.Join(",", ((UserSession)HttpRuntime.Cache[key]).Reports.Keys.Cast<int>().OrderBy(id => id));
    }
}
