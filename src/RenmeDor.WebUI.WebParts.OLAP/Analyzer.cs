using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.AnalysisServices.AdomdClient;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.OEMServices;

namespace RenmeDor.WebUI.WebParts.OLAP
{
    /// <summary>
    /// The cube-based pivot table: measures and the members of the row and column hierarchies,
    /// queried through the OLAP adapter and rendered as an HTML table.
    /// </summary>
    [Serializable]
    public class Analyzer : CubeBasedComponent
    {
        public List<string> RowHierarchies = new List<string>();
        public List<string> ColumnHierarchies = new List<string>();
        public List<string> SlicerMembers = new List<string>();
        public List<string> Measures = new List<string>();
        [NonSerialized] private CellSet result;

        /// <summary>
        /// Points the table at a cube of a data source; false when the data source has no such cube.
        /// </summary>
        public bool InitializeCube(int dataSourceId, string databaseName, string cubeName)
        {
            using (SharedConnection sc = new SharedConnection(dataSourceId, databaseName))
            {
                if (!sc.SchemaReader.QueryCubes(sc.Connection, sc.ConnectionInfo).Any(c => c.Contains(cubeName)))
                {
                    return false;
                }
            }
            DataSourceId = dataSourceId;
            CatalogName = databaseName;
            CubeName = cubeName;
            result = null;
            return true;
        }

        /// <summary>
        /// Lays out the table: the slicer's members filter it, rows and columns show the members of
        /// their hierarchies, the measures go on the columns.
        /// </summary>
        public void InitializeAxes(Dimension[] slicer, Dimension[] rows, Dimension[] columns, RenmeDor.OEMServices.Measure[] measures)
        {
            SlicerMembers = Names(slicer);
            RowHierarchies = Names(rows);
            ColumnHierarchies = Names(columns);
            Measures = (measures ?? new RenmeDor.OEMServices.Measure[0]).Select(m => m.Name.StartsWith("[") ? m.Name : "[Measures].[" + m.Name + "]").ToList();
            result = null;
        }

        private static List<string> Names(Dimension[] dimensions)
        {
            return (dimensions ?? new Dimension[0]).Select(d => d.Name).ToList();
        }

        public override void Initialize()
        {
            result = null;
        }

        /// <summary>
        /// Drops the table's data, so that it is queried again when it is next rendered.
        /// </summary>
        public override void Refresh()
        {
            result = null;
        }

        public override void Close()
        {
            result = null;
        }

        /// <summary>
        /// Runs the table's query, so that a hierarchy, member or measure the cube no longer holds
        /// is reported.
        /// </summary>
        public override void ReloadObjectNames()
        {
            result = null;
            if (CubeName != string.Empty)
            {
                Query();
            }
        }

        /// <summary>
        /// The MDX of the table: measures crossed with the column hierarchies on columns, the row
        /// hierarchies on rows, the report filter and the slicer in the WHERE clause.
        /// </summary>
        public string GetMdx()
        {
            List<string> columns = ColumnHierarchies.Select(h => h + ".Children").ToList();
            if (Measures.Count > 0 || columns.Count == 0)
            {
                columns.Add(Measures.Count > 0 ? "{" + string.Join(", ", Measures) + "}" : "[Measures].Members");
            }
            StringBuilder mdx = new StringBuilder("SELECT ");
            mdx.Append(string.Join(" * ", columns)).Append(" ON COLUMNS");
            if (RowHierarchies.Count > 0)
            {
                mdx.Append(", ").Append(string.Join(" * ", RowHierarchies.Select(h => h + ".Children"))).Append(" ON ROWS");
            }
            mdx.Append(" FROM [").Append(CubeName).Append("]");
            IEnumerable<string> filter = SlicerMembers.Concat(Container == null || Container.ReportFilter == null ? new string[0] : Container.ReportFilter);
            List<string> groups = filter.GroupBy(Hierarchy).Select(g => g.Count() == 1 ? g.First() : "{" + string.Join(", ", g) + "}").ToList();
            if (groups.Count > 0)
            {
                mdx.Append(" WHERE (").Append(string.Join(", ", groups)).Append(")");
            }
            return mdx.ToString();
        }

        private static string Hierarchy(string member)
        {
            string[] parts = member.Split(new[] { "]." }, StringSplitOptions.None);
            return parts.Length > 1 ? parts[0] + "]." + parts[1] : member;
        }

        protected CellSet Query()
        {
            if (result == null)
            {
                DateTime start = DateTime.Now;
                using (SharedConnection sc = new SharedConnection(DataSourceId, CatalogName))
                {
                    result = sc.ExecuteCellSet(GetMdx());
                }
                log_queryTime = (int)(DateTime.Now - start).TotalMilliseconds;
            }
            return result;
        }

        /// <summary>
        /// The table (nothing while no cube is set); Render puts it in the part's frame.
        /// </summary>
        public override string GetOverridenOutput()
        {
            if (CubeName == string.Empty)
            {
                return string.Empty;
            }
            CellSet cs = Query();
            StringBuilder html = new StringBuilder();
            html.Append("<table class=\"pivot\">");
            TupleCollection columns = cs.Axes[0].Set.Tuples;
            bool hasRows = cs.Axes.Count > 1;
            html.Append("<tr>");
            if (hasRows)
            {
                html.Append("<th></th>");
            }
            foreach (Microsoft.AnalysisServices.AdomdClient.Tuple column in columns)
            {
                html.AppendFormat("<th>{0}</th>", TupleCaption(column));
            }
            html.Append("</tr>");
            int rowCount = hasRows ? cs.Axes[1].Set.Tuples.Count : 1;
            for (int row = 0; row < rowCount; row++)
            {
                html.Append("<tr>");
                if (hasRows)
                {
                    html.AppendFormat("<th>{0}</th>", TupleCaption(cs.Axes[1].Set.Tuples[row]));
                }
                for (int col = 0; col < columns.Count; col++)
                {
                    html.AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(hasRows ? cs.Cells[col, row].FormattedValue : cs.Cells[col].FormattedValue));
                }
                html.Append("</tr>");
            }
            log_cellCount = columns.Count * rowCount;
            return html.Append("</table>").ToString();
        }

        private static string TupleCaption(Microsoft.AnalysisServices.AdomdClient.Tuple tuple)
        {
            return HttpUtility.HtmlEncode(string.Join(" / ", tuple.Members.Cast<Member>().Select(m => m.Caption)));
        }

        /// <summary>
        /// "swap": the row and column hierarchies change places.
        /// </summary>
        public override void ConsumeRequest(string command, string parameters)
        {
            if (command != "swap")
            {
                base.ConsumeRequest(command, parameters);
                return;
            }
            List<string> rows = RowHierarchies;
            RowHierarchies = ColumnHierarchies;
            ColumnHierarchies = rows;
            result = null;
        }
    }
}
