using System.Collections.Generic;
using System.Linq;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.WebUI.WebParts;

namespace RenmeDor.Template.Dashboard
{
    /// <summary>
    /// A report's dashboard as a template builds it: parts by type name, charts of a table, sheets.
    /// </summary>
    public class Dashboard
    {
        /// <summary>
        /// How many charts a row of charts holds at most when a chart joins it.
        /// </summary>
        public enum ColumnPosition
        {
            Column2 = 2,
            Column3 = 3
        }

        private readonly GlobalCache _goc;

        public Dashboard(DashboardContainer container, GlobalCache goc)
        {
            Instance = container;
            _goc = goc;
        }

        public DashboardContainer Instance { get; private set; }

        /// <summary>
        /// The parts of that type (registry name) in the report.
        /// </summary>
        public IEnumerable<DashboardComponent> ListComponents(string registry)
        {
            return Instance.ComponentsInContainer.Where(c => c.GetType().Name == registry);
        }

        private DashboardComponent Create(string registry)
        {
            return (DashboardComponent)_goc.SiteConfiguration.FindComponentRegistryByName(registry).CreateInstance();
        }

        /// <summary>
        /// A new part of that type: on a new sheet of that name, or (no sheet name) in a new row of
        /// the current sheet; captioned when a caption is given.
        /// </summary>
        public DashboardComponent GetDefaultComponent(string registry, string caption, string sheetName)
        {
            DashboardComponent component = Create(registry);
            if (string.IsNullOrEmpty(sheetName))
            {
                Instance.NewRow(true).Columns[0].InnerComponent = component;
                component.New();
            }
            else
            {
                Instance.InsertNewSheet(Instance.Sheets.Count, component);
                Instance.CurrentSheet.Name = sheetName;
            }
            if (!string.IsNullOrEmpty(caption))
            {
                component.Caption = caption;
            }
            return component;
        }

        /// <summary>
        /// A chart of the table's rows: beside relativeTo (before it when asked), else in the last
        /// row of the sheet while that row holds fewer charts than the position allows, else in a
        /// new row. A linked chart is told to the table, which refreshes it.
        /// </summary>
        public PivotChart CreateChart(PivotTable table, PivotChart.ChartTypes type, ColumnPosition position, string title, bool clustered, bool showValues,
            bool stacked, bool linked, DashboardComponent relativeTo, bool before)
        {
            AnalyticChart chart = (AnalyticChart)Create("AnalyticChart");
            ContainerRow last = Instance.Rows.LastOrDefault(r => r.SheetId == Instance.CurrentSheetId);
            ContainerColumn column;
            if (relativeTo != null && relativeTo.Owner != null)
            {
                column = relativeTo.Owner.Row.NewColumn(relativeTo.Owner, before);
            }
            else if (last != null && last.Columns.Count < (int)position && last.Columns.All(c => c.InnerComponent is AnalyticChart))
            {
                column = last.NewColumn(last.Columns[last.Columns.Count - 1], false);
            }
            else
            {
                column = Instance.NewRow(true).Columns[0];
            }
            column.InnerComponent = chart;
            chart.New();
            chart.Caption = title;
            chart.SetChartType((int)type);
            chart.Clustered = clustered;
            chart.ShowValues = showValues;
            chart.Stacked = stacked;
            chart.SetSource(table.Instance);
            if (linked)
            {
                table.Instance.Invoke("RegisterChart", chart);
            }
            return new PivotChart(chart);
        }

        /// <summary>
        /// Deletes the sheets (but the one to keep, a sheet or its name) whose parts read no cube;
        /// the report keeps one sheet.
        /// </summary>
        public void DeleteUnusedSheets(object keep)
        {
            foreach (Sheet sheet in Instance.Sheets.ToList())
            {
                bool unused = Instance.GetComponentsInSheet(sheet).All(c => c is CubeBasedComponent && ((CubeBasedComponent)c).CubeName == string.Empty);
                if (unused && keep != sheet && !Equals(keep, sheet.Name) && Instance.Sheets.Count > 1)
                {
                    Instance.DeleteSheet(Instance.Sheets.IndexOf(sheet));
                }
            }
            if (!Instance.ComponentsInContainer.Contains(Instance.DefaultComponent))
            {
                Instance.DefaultComponent = Instance.ComponentsInContainer.FirstOrDefault();
            }
        }
    }
}
