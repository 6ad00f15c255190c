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
