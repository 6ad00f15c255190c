using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using Microsoft.AnalysisServices.AdomdClient;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Template.Client;

namespace RenmeDor.Template
{
    /// <summary>
    /// What every report template does on its page's cube and report: the cube's schema, its time
    /// levels and periods, the drill selection of the catalog and the report's dashboard.
    /// </summary>
    public class TemplateCoreService
    {
        private readonly ITemplate _page;

        public TemplateCoreService(ITemplate page)
        {
            _page = page;
        }

        public CubeSchema LoadCubeSchema()
        {
            using (SharedConnection sc = new SharedConnection(_page.DataSourceId, _page.DatabaseName))
            {
                sc.Connection.Open();
                return new CubeSchema(sc.Connection, _page.DatabaseName, _page.CubeName);
            }
        }

        private List<Level> Levels(string dimName)
        {
            RenmeDor.Adapter.StdInterface.Dimension dim = (_page.Schema ?? LoadCubeSchema()).Dimensions.Cast<RenmeDor.Adapter.StdInterface.Dimension>().FirstOrDefault(d => d.Name == dimName);
            return dim == null ? new List<Level>() : dim.Levels;
        }

        /// <summary>
        /// The position of the dimension's level of that type among its levels; -1 when it has none.
        /// </summary>
        public int GetLevelIndex(string dimName, Level.LevelTypes levelType)
        {
            return Levels(dimName).FindIndex(l => l.LevelType == levelType);
        }

        public Level GetLevelByType(string dimName, Level.LevelTypes levelType)
        {
            return Levels(dimName).FirstOrDefault(l => l.LevelType == levelType);
        }

        /// <summary>
        /// The members (caption, unique name) of a level in the cube's order.
        /// </summary>
        private Tuple<string, string>[] Members(SharedConnection sc, string level)
        {
            CellSet cs = sc.ExecuteCellSet(string.Format("SELECT {{}} ON COLUMNS, {0}.MEMBERS ON ROWS FROM [{1}]", level, _page.CubeName));
            return cs.Axes[1].Set.Tuples.Select(t => new Tuple<string, string>(t.Members[0].Caption, t.Members[0].UniqueName)).ToArray();
        }

        /// <summary>
        /// Filters the table's time hierarchy to the last periods of a level: range periods
        /// (all when range is below 1), with or without the last (still running) one.
        /// </summary>
        public void FilterTime(RenmeDor.Template.Dashboard.PivotTable table, string timeHierarchy, Level.LevelTypes levelType, bool includeLastPeriod, int range)
        {
            Level level = GetLevelByType(timeHierarchy, levelType);
            if (level == null)
            {
                return;
            }
            using (SharedConnection sc = new SharedConnection(_page.DataSourceId, _page.DatabaseName))
            {
                IEnumerable<Tuple<string, string>> periods = Members(sc, level.Name);
                periods = includeLastPeriod ? periods : periods.Take(Math.Max(0, periods.Count() - 1));
                table.FilterAttribute(timeHierarchy, (range < 1 ? periods : periods.Skip(Math.Max(0, periods.Count() - range))).ToArray());
            }
        }

        /// <summary>
        /// The unique name of the last month of the time hierarchy (the one before it when the last
        /// is left out); null when it has no month level or no months.
        /// </summary>
        public string GetLastMonth(SharedConnection sc, string time, bool includeLast)
        {
            Level month = GetLevelByType(time, Level.LevelTypes.TimeMonth);
            Tuple<string, string>[] months = month == null ? new Tuple<string, string>[0] : Members(sc, month.Name);
            int index = months.Length - (includeLast ? 1 : 2);
            return index >= 0 ? months[index].Item2 : null;
        }

        /// <summary>
        /// The last years of the time hierarchy (all when range is below 1).
        /// </summary>
        public Tuple<string, string>[] GetYears(SharedConnection sc, string time, int range)
        {
            Level year = GetLevelByType(time, Level.LevelTypes.TimeYear);
            Tuple<string, string>[] years = year == null ? new Tuple<string, string>[0] : Members(sc, year.Name);
            return range < 1 ? years : years.Skip(Math.Max(0, years.Length - range)).ToArray();
        }

        /// <summary>
        /// The months of a month-of-year attribute up to the month of lastMonth (a month member
        /// whose name reads as a date); all of them when it does not.
        /// </summary>
        public Tuple<string, string>[] GetMonths(SharedConnection sc, string attribute, string lastMonth)
        {
            Level level = Levels(attribute).FirstOrDefault();
            Tuple<string, string>[] months = level == null ? new Tuple<string, string>[0] : Members(sc, level.Name);
            string name = lastMonth == null ? string.Empty : lastMonth.Substring(lastMonth.LastIndexOf('[') + 1).TrimEnd(']');
            DateTime date;
            return DateTime.TryParse(name, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? months.Take(date.Month).ToArray() : months;
        }

        /// <summary>
        /// Applies the catalog's drill selection to a new table: the selected measure is brought into
        /// the table by the merger returned (null when there is no selection); the selection is used
        /// up when clearSelection.
        /// </summary>
        public RenmeDor.Template.Dashboard.SourceMerger ProcessSource(RenmeDor.Template.Dashboard.Dashboard dashboard, RenmeDor.Template.Dashboard.PivotTable table, RenmeDor.OEMServices.PivotTable settings, bool clearSelection)
        {
            ClientSelection selection = (ClientSelection)HttpContext.Current.Session[_page.InfoKey];
            if (clearSelection)
            {
                HttpContext.Current.Session[_page.CubesKey] = null;
                HttpContext.Current.Session[_page.InfoKey] = null;
            }
            return selection == null || string.IsNullOrEmpty(selection.Measure) ? null : new RenmeDor.Template.Dashboard.SourceMerger(table, selection);
        }

        /// <summary>
        /// The open dashboard of that id ("" for the page's report); null when the session has none.
        /// </summary>
        public DashboardContainer GetContainer(string containerId)
        {
            string id = string.IsNullOrEmpty(containerId) ? _page.ContainerId : containerId;
            return string.IsNullOrEmpty(id) ? null : (DashboardContainer)UserSession.Current.Designers[new Guid(id)];
        }
    }
}
