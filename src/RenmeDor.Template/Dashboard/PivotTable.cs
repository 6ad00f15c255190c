using System;
using System.Drawing;
using System.Linq;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.WebUI.WebParts.OLAP;

namespace RenmeDor.Template.Dashboard
{
    /// <summary>
    /// A report's pivot table (an Analyzer part) as a template builds it: cube, axes, calculated
    /// measures, their formats and order, alerts and a quick filter.
    /// </summary>
    public class PivotTable
    {
        public PivotTable(CubeBasedComponent instance)
        {
            Instance = instance;
        }

        public CubeBasedComponent Instance { get; private set; }

        private Analyzer Table
        {
            get { return (Analyzer)Instance; }
        }

        public string Caption
        {
            get { return Instance.Caption; }
            set { Instance.Caption = value; }
        }

        public bool InitializeCube(int dataSourceId, string databaseName, string cubeName)
        {
            return Table.InitializeCube(dataSourceId, databaseName, cubeName);
        }

        /// <summary>
        /// Lays the table out with the arguments of InitializeAxes (slicer, rows, columns, measures).
        /// </summary>
        public void InitializeAxes(object[] axes)
        {
            Instance.Invoke("InitializeAxes", axes);
        }

        /// <summary>
        /// Offers the members of the hierarchy's level (by its position) as the table's quick
        /// filter, at most max of them; a level index below 0 offers none.
        /// </summary>
        public void EnableQuickFilter(string hierarchy, int levelIndex, int max)
        {
            RenmeDor.Adapter.StdInterface.Dimension dim = Instance.LoadCubeSchema().Dimensions.Cast<RenmeDor.Adapter.StdInterface.Dimension>().FirstOrDefault(d => d.Name == hierarchy);
            if (dim != null && levelIndex >= 0 && levelIndex < dim.Levels.Count)
            {
                Table.QuickFilterLevel = dim.Levels[levelIndex].Name;
                Table.QuickFilterLimit = max;
            }
        }

        /// <summary>
        /// The cube's measure of that name; null when the cube has none.
        /// </summary>
        public IMdxLevel GetMeasureByName(string name)
        {
            RenmeDor.Adapter.StdInterface.Measure measure = Instance.LoadCubeSchema().MeasureObjects.Cast<RenmeDor.Adapter.StdInterface.Measure>().FirstOrDefault(m => m.Name == name);
            return measure == null ? null : new MdxLevel { Name = measure.Name, Caption = measure.Caption, IsRealMeasure = true, FullName = "[Measures].[" + measure.Name.Replace("]", "]]") + "]" };
        }

        /// <summary>
        /// A calculated measure of an MDX formula; a measure that is not numeric (a date) shows its
        /// values by a date format. The description is not shown by the table.
        /// </summary>
        public IMdxUserDefinedMember AddMdxCalculation(string caption, string mdx, string formatString, string description, int solveOrder, bool numeric)
        {
            return Table.AddCalculation(caption, mdx, !string.IsNullOrEmpty(formatString) ? formatString : numeric ? "#,##0.00" : "yyyy-MM-dd", solveOrder);
        }

        /// <summary>
        /// A calculated measure "left op right" (a whole number when asked), then "constantOp
        /// constant" when a constant operator is given, shown as a percentage when asked.
        /// </summary>
        public IMdxFormulaMember AddSimpleCalculation(string caption, string left, string right, string op, bool percent, bool wholeNumber, int constant, string constantOp)
        {
            string formula = string.Format("[{0}] {1} [{2}]", left.Replace("]", "]]"), op, right.Replace("]", "]]"));
            formula = wholeNumber ? "Int(" + formula + ")" : formula;
            formula = string.IsNullOrEmpty(constantOp) ? formula : string.Format("({0}) {1} {2}", formula, constantOp, constant);
            return Table.AddCalculation(caption, formula, percent ? "0.00%" : wholeNumber ? "#,##0" : "#,##0.00", 10);
        }

        /// <summary>
        /// Formats the calculated measures given: the format, else a number (a percentage when
        /// asked) with that many decimals.
        /// </summary>
        public void SetStyle(string format, bool percent, int decimals, params object[] members)
        {
            string f = !string.IsNullOrEmpty(format) ? format : (percent ? "0" : "#,##0") + (decimals > 0 ? "." + new string('0', decimals) : string.Empty) + (percent ? "%" : string.Empty);
            foreach (CalculatedMeasure calc in members.OfType<CalculatedMeasure>())
            {
                calc.FormatString = f;
            }
            Table.Refresh();
        }

        /// <summary>
        /// The table's measures become those given (measures, calculated measures or names), in
        /// that order.
        /// </summary>
        public void ReorderMeasures(params object[] members)
        {
            Table.Measures = members.Select(m => m is IMdxLevel ? ((IMdxLevel)m).FullName : m is CalculatedMeasure ? ((CalculatedMeasure)m).UniqueName : "[Measures].[" + m + "]").ToList();
            Table.Refresh();
        }

        /// <summary>
        /// Colours a measure's cells (by name) that compare so with another measure's.
        /// </summary>
        public void AddSimpleAlert(string name, string left, string op, string right, Color color)
        {
            Table.Alerts.Add(new MeasureAlert { Name = name, Left = left, Operator = op, Right = right, Color = color.ToArgb() });
        }

        public void Refresh()
        {
            Instance.Refresh();
        }

        /// <summary>
        /// Filters the table by members (caption, unique name) of an attribute ("Dimension.Hierarchy"),
        /// in place of its former filter on that attribute.
        /// </summary>
        public void FilterAttribute(string attribute, Tuple<string, string>[] members)
        {
            string hierarchy = "[" + attribute.Replace("]", "]]").Replace(".", "].[") + "].";
            Table.SlicerMembers.RemoveAll(m => m == attribute || m.StartsWith(hierarchy));
            Table.SlicerMembers.AddRange(members.Select(m => m.Item2));
            Table.Refresh();
        }
    }
}
