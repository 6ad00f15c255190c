using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.AnalysisServices.AdomdClient;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.OEMServices;
using Dimension = RenmeDor.OEMServices.Dimension;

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
            Charts.ForEach(c => c.Refresh());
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
        public string GetMdx(string rowSet = null)
        {
            List<string> columns = ColumnHierarchies.Select(h => h + ".Children").ToList();
            if (Measures.Count > 0 || columns.Count == 0)
            {
                columns.Add(Measures.Count > 0 ? "{" + string.Join(", ", Measures) + "}" : "[Measures].Members");
            }
            StringBuilder mdx = new StringBuilder(WithClause() + "SELECT ");
            mdx.Append(string.Join(" * ", columns)).Append(" ON COLUMNS");
            if (RowHierarchies.Count > 0)
            {
                mdx.Append(", ").Append(rowSet ?? string.Join(" * ", RowHierarchies.Select(h => h + ".Children"))).Append(" ON ROWS");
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
            html.Append(QuickFilter()).Append("<table class=\"pivot\">");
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
                    html.AppendFormat("<td{1}>{0}</td>", HttpUtility.HtmlEncode(hasRows ? cs.Cells[col, row].FormattedValue : cs.Cells[col].FormattedValue), AlertStyle(cs, col, row));
                }
                html.Append("</tr>");
            }
            html.Append(GroupRows(columns.Count));
            log_cellCount = columns.Count * rowCount;
            return html.Append("</table>").ToString();
        }

        private static string TupleCaption(Microsoft.AnalysisServices.AdomdClient.Tuple tuple)
        {
            return HttpUtility.HtmlEncode(string.Join(" / ", tuple.Members.Cast<Member>().Select(m => m.Caption)));
        }

        /// <summary>
        /// Filters the table by the members posted from another part (unique names, comma-separated).
        /// </summary>
        public void PostSelection(string selection)
        {
            SlicerMembers = HttpUtility.UrlDecode(selection).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()).ToList();
            result = null;
        }

        /// <summary>
        /// "swap": the row and column hierarchies change places. An object dropped on the table:
        /// appendrow, appendcolumn or appendfilter with the
        /// parameters "component:container:part:_:dataSourceId:database:cube:type:parent:name"; a
        /// measure joins the measures, a hierarchy (an attribute "Dim.Attr", or a level's hierarchy)
        /// the rows or columns, a member the filter. The table moves to the object's cube first; the
        /// command is logged as a step unless ForceIgnoreStep.
        /// </summary>
        public override bool ConsumeRequest(string command, string parameters)
        {
            if (command == "swap")
            {
                List<string> rows = RowHierarchies;
                RowHierarchies = ColumnHierarchies;
                ColumnHierarchies = rows;
                result = null;
                return true;
            }
            string[] p = parameters.Split(':');
            if (p.Length < 10 || (command != "appendrow" && command != "appendcolumn" && command != "appendfilter"))
            {
                return false;
            }
            if (p[6] != CubeName || p[5] != CatalogName || int.Parse(p[4]) != DataSourceId)
            {
                if (!InitializeCube(int.Parse(p[4]), p[5], p[6]))
                {
                    throw new Exception("Can not assign cube.");
                }
                RowHierarchies.Clear();
                ColumnHierarchies.Clear();
                SlicerMembers.Clear();
                Measures.Clear();
            }
            string type = p[7], name = p[9];
            if (command == "appendfilter")
            {
                SlicerMembers.Add(name);
            }
            else if (type == "measure")
            {
                Measures.Add(name.StartsWith("[") ? name : "[Measures].[" + name + "]");
            }
            else
            {
                (command == "appendrow" ? RowHierarchies : ColumnHierarchies).Add(type == "hierarchy" ? name : type == "dimension" ? Unique(name) : p[8]);
            }
            result = null;
            if (!ForceIgnoreStep)
            {
                LogStep(command);
            }
            return true;
        }

        /// <summary>
        /// The query dimensions of the table's hierarchies that dialogs have asked for, with the
        /// custom groups defined on their levels.
        /// </summary>
        public List<MdxDimension> QueryDimensions = new List<MdxDimension>();

        /// <summary>
        /// The descriptions of the steps taken on the table, oldest first.
        /// </summary>
        public List<string> Steps = new List<string>();

        public bool RefreshCharts;
        public bool ForceIgnoreStep;
        public bool PendingCompletion;
        [NonSerialized] private Analyzer dropZone;

        /// <summary>
        /// "Measures" (the table's measures, or all the cube's when it names none) or a hierarchy
        /// of the table's rows, columns or filter.
        /// </summary>
        public override IMdxDimension FindDimension(string name)
        {
            if (name == "Measures")
            {
                MdxDimension measures = new MdxDimension { Name = "Measures", FullName = "[Measures]", Caption = "Measures" };
                if (CubeName != string.Empty)
                {
                    CubeSchema schema = LoadCubeSchema();
                    IEnumerable<string> names = Measures.Count > 0 ? Measures.Select(m => m.Replace("[Measures].", string.Empty).Trim('[', ']')) : schema.Measures.Cast<string>();
                    foreach (string m in names)
                    {
                        RenmeDor.Adapter.StdInterface.Measure sm = schema.MeasureObjects.Cast<RenmeDor.Adapter.StdInterface.Measure>().FirstOrDefault(x => x.Name == m);
                        measures.Levels.Add(new MdxLevel { Name = m, Caption = sm == null ? m : sm.Caption, IsRealMeasure = sm != null, Dimension = measures });
                    }
                }
                return measures;
            }
            string unique = Unique(name);
            MdxDimension dim = QueryDimensions.FirstOrDefault(d => d.FullName == unique);
            if (dim == null && Shows(unique))
            {
                dim = (MdxDimension)CreateDimension(unique);
                if (dim != null)
                {
                    QueryDimensions.Add(dim);
                }
            }
            return dim;
        }

        private bool Shows(string hierarchy)
        {
            return RowHierarchies.Contains(hierarchy) || ColumnHierarchies.Contains(hierarchy) || SlicerMembers.Any(m => Hierarchy(m) == hierarchy);
        }

        private static string Unique(string name)
        {
            return "[" + name.Replace("[", string.Empty).Replace("]", string.Empty).Replace(".", "].[") + "]";
        }

        /// <summary>
        /// The member of that unique name (as the table shows it) on a hierarchy of the table, or
        /// null.
        /// </summary>
        public IMdxMember GetMemberByRefId(string refId)
        {
            IMdxDimension dim = FindDimension(Hierarchy(refId));
            return dim == null || dim.Levels.Count == 0 ? null : new MdxMember { UniqueName = refId, Level = dim.Levels[0] };
        }

        /// <summary>
        /// Lays the query out again after its dimensions changed: the dimensions of hierarchies no
        /// longer shown are dropped and, when asked, the groups' members are computed again.
        /// </summary>
        public void Restructure(bool refreshMembers)
        {
            QueryDimensions.RemoveAll(d => !Shows(d.FullName));
            if (refreshMembers)
            {
                QueryDimensions.ForEach(d => d.Levels.ForEach(l => l.GroupItems.ToList().ForEach(g => g.RuntimeMembers.Clear())));
            }
            result = null;
        }

        public void LogStep(string descKey)
        {
            Steps.Add(descKey);
        }

        /// <summary>
        /// The table a drop on this table's drop zone makes: on the same cube, empty at first.
        /// </summary>
        public override DashboardComponent GetVirtualComponent()
        {
            if (dropZone == null && CubeName != string.Empty)
            {
                dropZone = new Analyzer { DataSourceId = DataSourceId, CatalogName = CatalogName, CubeName = CubeName, Owner = Owner, ClientId = ClientId + "_dropzone" };
            }
            return dropZone;
        }

        /// <summary>
        /// "Measures" gives the measures dimension (as the query's axis); other names a property or
        /// field.
        /// </summary>
        public override object this[string name]
        {
            get { return name == "Measures" ? new MdxCollection(FindDimension("Measures")) : base[name]; }
            set { base[name] = value; }
        }

        /// <summary>
        /// Back to an empty table on no cube.
        /// </summary>
        public override void Reset()
        {
            DataSourceId = 0;
            CatalogName = CubeName = string.Empty;
            RowHierarchies.Clear();
            ColumnHierarchies.Clear();
            SlicerMembers.Clear();
            Measures.Clear();
            QueryDimensions.Clear();
            result = null;
        }

        /// <summary>
        /// A row for each visible custom group of the row hierarchy: its members' values
        /// aggregated column by column.
        /// </summary>
        private string GroupRows(int columnCount)
        {
            MdxDimension dim = RowHierarchies.Count == 1 ? QueryDimensions.FirstOrDefault(d => d.FullName == RowHierarchies[0]) : null;
            StringBuilder html = new StringBuilder();
            if (dim == null || dim.Levels.Count == 0)
            {
                return string.Empty;
            }
            using (SharedConnection sc = new SharedConnection(DataSourceId, CatalogName))
            {
                foreach (IGroupItem gi in dim.Levels[0].GroupItems.Where(g => g.Visible))
                {
                    List<KeyValuePair<string, string>> members = gi.ListMembers(sc.Connection);
                    GroupAggregation aggregation = gi is MemberGroupItem ? ((MemberGroupItem)gi).Aggregation : GroupAggregation.Sum;
                    html.AppendFormat("<tr class=\"group\"><th>{0}</th>", HttpUtility.HtmlEncode(gi.Caption.Length > 0 ? gi.Caption : gi.Name));
                    CellSet cs = members.Count == 0 ? null : sc.ExecuteCellSet(GetMdx("{" + string.Join(", ", members.Select(m => m.Key)) + "}"));
                    for (int col = 0; col < columnCount; col++)
                    {
                        List<double> values = new List<double>();
                        for (int row = 0; cs != null && row < cs.Axes[1].Set.Tuples.Count; row++)
                        {
                            if (cs.Cells[col, row].Value != null)
                            {
                                values.Add(Convert.ToDouble(cs.Cells[col, row].Value));
                            }
                        }
                        html.AppendFormat("<td>{0}</td>", values.Count == 0 ? string.Empty : Aggregate(aggregation, values).ToString("#,##0.##"));
                    }
                    html.Append("</tr>");
                }
            }
            return html.ToString();
        }

        private static double Aggregate(GroupAggregation aggregation, List<double> values)
        {
            switch (aggregation)
            {
                case GroupAggregation.Average:
                    return values.Average();
                case GroupAggregation.Min:
                    return values.Min();
                case GroupAggregation.Max:
                    return values.Max();
                case GroupAggregation.Count:
                    return values.Count;
                default:
                    return values.Sum();
            }
        }

        /// <summary>
        /// The table as CSV: a header (the column hierarchies' levels one row each with
        /// IncludeColumnHierarchy, else one row), the row hierarchies' names over the row captions with
        /// IncludeRowHierarchy, each row member in its own cell when CellHierarchical; captions are put
        /// in the qualifier, the cells' values are written as numbers.
        /// </summary>
        public string GetCSV(ExportCSVOptions options)
        {
            CellSet cs = Query();
            TupleCollection columns = cs.Axes[0].Set.Tuples;
            TupleCollection rows = cs.Axes.Count > 1 ? cs.Axes[1].Set.Tuples : null;
            Func<string, string> text = t => string.IsNullOrEmpty(options.Qualifier) ? t ?? string.Empty : options.Qualifier + (t ?? string.Empty).Replace(options.Qualifier, options.Qualifier + options.Qualifier) + options.Qualifier;
            Func<Microsoft.AnalysisServices.AdomdClient.Tuple, IEnumerable<string>> labels = t => options.CellHierarchical
                ? t.Members.Cast<Member>().Select(m => text(m.Caption)) : new[] { text(string.Join(" / ", t.Members.Cast<Member>().Select(m => m.Caption))) };
            int labelCount = rows == null || rows.Count == 0 ? 0 : labels(rows[0]).Count();
            List<string> lines = new List<string>();
            if (options.IncludeColumnHeader)
            {
                int levels = options.IncludeColumnHierarchy && columns.Count > 0 ? columns[0].Members.Count : 1;
                for (int level = 0; level < levels; level++)
                {
                    IEnumerable<string> head = Enumerable.Range(0, labelCount).Select(i => options.IncludeRowHierarchy && level == levels - 1
                        ? text(options.CellHierarchical && i < RowHierarchies.Count ? RowHierarchies[i] : string.Join(" / ", RowHierarchies)) : string.Empty);
                    lines.Add(string.Join(options.Delimeter, head.Concat(columns.Cast<Microsoft.AnalysisServices.AdomdClient.Tuple>().Select(c => options.IncludeColumnHierarchy
                        ? text(c.Members[level].Caption) : text(string.Join(" / ", c.Members.Cast<Member>().Select(m => m.Caption)))))));
                }
            }
            for (int row = 0; row < (rows == null ? 1 : rows.Count); row++)
            {
                IEnumerable<string> values = Enumerable.Range(0, columns.Count).Select(col => Convert.ToString(rows == null ? cs.Cells[col].Value : cs.Cells[col, row].Value, System.Globalization.CultureInfo.InvariantCulture));
                lines.Add(string.Join(options.Delimeter, (rows == null ? new string[0] : labels(rows[row])).Concat(values)));
            }
            return string.Join("\r\n", lines) + "\r\n";
        }

        public List<CalculatedMeasure> Calculations = new List<CalculatedMeasure>();
        public List<MeasureAlert> Alerts = new List<MeasureAlert>();
        public List<DashboardComponent> Charts = new List<DashboardComponent>();

        /// <summary>
        /// The level (unique name) whose members the table offers as its quick filter, at most
        /// QuickFilterLimit of them.
        /// </summary>
        public string QuickFilterLevel = string.Empty;
        public int QuickFilterLimit;

        /// <summary>
        /// Adds a calculated measure (or gives the one of that name a new formula).
        /// </summary>
        public CalculatedMeasure AddCalculation(string name, string expression, string formatString, int solveOrder)
        {
            CalculatedMeasure calc = Calculations.Find(c => c.Name == name);
            if (calc == null)
            {
                Calculations.Add(calc = new CalculatedMeasure { Name = name });
            }
            calc.Expression = expression;
            calc.FormatString = formatString ?? string.Empty;
            calc.SolveOrder = solveOrder;
            result = null;
            return calc;
        }

        /// <summary>
        /// A chart drawn from this table's rows.
        /// </summary>
        public void RegisterChart(DashboardComponent chart)
        {
            if (!Charts.Contains(chart))
            {
                Charts.Add(chart);
            }
        }

        /// <summary>
        /// The table's rows with other measures (of the cube or calculated) on the columns.
        /// </summary>
        public CellSet QueryMeasures(List<string> measures)
        {
            List<string> kept = Measures, columns = ColumnHierarchies;
            try
            {
                Measures = measures;
                ColumnHierarchies = new List<string>();
                using (SharedConnection sc = new SharedConnection(DataSourceId, CatalogName))
                {
                    return sc.ExecuteCellSet(GetMdx());
                }
            }
            finally
            {
                Measures = kept;
                ColumnHierarchies = columns;
            }
        }

        private string WithClause()
        {
            return Calculations.Count == 0 ? string.Empty : "WITH " + string.Concat(Calculations.Select(c => string.Format("MEMBER {0} AS '{1}', FORMAT_STRING = '{2}', SOLVE_ORDER = {3} ",
                c.UniqueName, c.Expression.Replace("'", "''"), c.FormatString.Replace("'", "''"), c.SolveOrder)));
        }

        private string QuickFilter()
        {
            if (QuickFilterLevel == string.Empty)
            {
                return string.Empty;
            }
            StringBuilder html = new StringBuilder().AppendFormat("<select class=\"quickfilter\" data-level=\"{0}\"><option value=\"\"></option>", HttpUtility.HtmlAttributeEncode(QuickFilterLevel));
            using (SharedConnection sc = new SharedConnection(DataSourceId, CatalogName))
            {
                foreach (Member m in sc.ExecuteCellSet(string.Format("SELECT {{}} ON COLUMNS, {0}.MEMBERS ON ROWS FROM [{1}]", QuickFilterLevel, CubeName))
                    .Axes[1].Set.Tuples.Take(QuickFilterLimit).Select(t => t.Members[0]))
                {
                    html.AppendFormat("<option value=\"{0}\"{1}>{2}</option>", HttpUtility.HtmlAttributeEncode(m.UniqueName), SlicerMembers.Contains(m.UniqueName) ? " selected=\"selected\"" : string.Empty, HttpUtility.HtmlEncode(m.Caption));
                }
            }
            return html.Append("</select>").ToString();
        }

        /// <summary>
        /// The colour of the first alert the cell's measure meets against its row's other measure.
        /// </summary>
        private string AlertStyle(CellSet cs, int col, int row)
        {
            Func<int, string> measure = c => cs.Axes[0].Set.Tuples[c].Members.Cast<Member>().Select(m => m.UniqueName).FirstOrDefault(n => n.StartsWith("[Measures]."));
            bool hasRows = cs.Axes.Count > 1;
            Func<int, object> value = c => hasRows ? cs.Cells[c, row].Value : cs.Cells[c].Value;
            string name = measure(col);
            foreach (MeasureAlert alert in Alerts.Where(a => name == "[Measures].[" + a.Left + "]"))
            {
                int right = Enumerable.Range(0, cs.Axes[0].Set.Tuples.Count).Where(c => measure(c) == "[Measures].[" + alert.Right + "]").DefaultIfEmpty(-1).First();
                if (right >= 0 && value(col) != null && value(right) != null && alert.Applies(Convert.ToDouble(value(col)), Convert.ToDouble(value(right))))
                {
                    return string.Format(" style=\"color:#{0:x6}\"", alert.Color & 0xffffff);
                }
            }
            return string.Empty;
        }
    }
}
