using System;
using RenmeDor.Adapter.StdInterface;

namespace RenmeDor.WebUI.WebParts.OLAP
{
    /// <summary>
    /// A calculated measure of a pivot table: its MDX formula and the format of its values (a date
    /// format for a measure that is not numeric).
    /// </summary>
    [Serializable]
    public class CalculatedMeasure : IMdxUserDefinedMember, IMdxFormulaMember
    {
        public string Name { get; set; }
        public string Expression = string.Empty;
        public string FormatString = string.Empty;
        public int SolveOrder;

        public string UniqueName
        {
            get { return "[Measures].[" + Name.Replace("]", "]]") + "]"; }
        }
    }

    /// <summary>
    /// A rule that colours a measure's cell when it compares so with another measure's cell of its
    /// row (op: &lt;, &lt;=, &gt;, &gt;=, =, &lt;&gt;).
    /// </summary>
    [Serializable]
    public class MeasureAlert
    {
        public string Name = string.Empty;
        public string Left = string.Empty;
        public string Operator = string.Empty;
        public string Right = string.Empty;
        public int Color;

        public bool Applies(double left, double right)
        {
            switch (Operator)
            {
                case "<": return left < right;
                case "<=": return left <= right;
                case ">": return left > right;
                case ">=": return left >= right;
                case "=": return left == right;
                default: return left != right;
            }
        }
    }
}
