// Stand-in for the MDX engine of Analysis Services: the calculated measures of a query's WITH
// clause, evaluated cell by cell against the current members of the cell and the slicer.
//
//   expr    := sum [IS sum]
//   sum     := product {(+ | -) product},  product := unary {(* | /) unary},  unary := [-] postfix
//   postfix := primary {. (CURRENTMEMBER | PARENT | PREVMEMBER | NEXTMEMBER | FIRSTCHILD | LASTCHILD
//                          | LEVEL | MEMBERS | CHILDREN | MEMBERVALUE | NAME | ITEM(n) | [name] | word)}
//   primary := number | 'text' | ( expr {, expr} ) | IIF(expr, expr, expr) | TAIL(expr, n)
//              | PARALLELPERIOD(level, n, member) | DATESERIAL(expr, expr, expr) | YEAR(expr)
//              | MONTH(expr) | INT(expr) | [name] | word
// A name is a calculated measure, a measure, [Measures] or a hierarchy ([Dimension] or
// [Dimension.Hierarchy]). Dates are OLE Automation dates; a member's value is its name read as a
// date or a number. A cell whose formula fails shows #Error, as Analysis Services does.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.AnalysisServices.AdomdClient
{
    internal sealed partial class MdxEvaluator
    {
        /// <summary>
        /// A level of a hierarchy in an expression.
        /// </summary>
        private sealed class LevelRef
        {
            public OlapHierarchy Hierarchy;
            public int Depth;
        }

        private readonly Dictionary<OlapMeasure, Func<Dictionary<OlapHierarchy, OlapMember>, object>> calculations =
            new Dictionary<OlapMeasure, Func<Dictionary<OlapHierarchy, OlapMember>, object>>();

        private MdxEvaluator owner;
        private int depth;

        /// <summary>
        /// The calculated measures of WITH MEMBER [Measures].[name] AS 'expr' [, FORMAT_STRING = 'f']
        /// [, SOLVE_ORDER = n] (the order is of no use when only measures are calculated).
        /// </summary>
        private void ParseWith()
        {
            if (!AcceptWord("WITH"))
            {
                return;
            }
            while (AcceptWord("MEMBER"))
            {
                // Only calculated measures are accepted here; Analysis Services also allows WITH
                // MEMBER on the hierarchies of other dimensions.
                if (Peek.Kind != 'b' || !string.Equals(Peek.Text, "Measures", StringComparison.OrdinalIgnoreCase))
                {
                    throw Error("Query parser: only calculated measures ([Measures].[name]) are supported, not '{0}'.", Peek.Text);
                }
                pos++;
                ExpectSymbol(".");
                string name = tokens[pos++].Text;
                ExpectWord("AS");
                string expression = ExpectQuoted();
                OlapMeasure measure = new OlapMeasure { Name = name, Aggregate = "Calculated", FormatString = string.Empty };
                while (AcceptSymbol(","))
                {
                    if (AcceptWord("SOLVE_ORDER"))
                    {
                        ExpectSymbol("=");
                        ExpectNumber();
                        continue;
                    }
                    ExpectWord("FORMAT_STRING");
                    ExpectSymbol("=");
                    measure.FormatString = ExpectQuoted();
                }
                measure.Member = new OlapMember { Name = name, UniqueName = "[Measures]." + OlapMember.Quote(name), Measure = measure };
                MdxEvaluator parser = new MdxEvaluator(expression) { cube = cube, owner = this };
                calculations[measure] = parser.ParseExpression();
                if (parser.Peek.Kind != 'e')
                {
                    throw parser.Unexpected("the end of the formula of " + measure.Member.UniqueName);
                }
            }
        }

        private string ExpectQuoted()
        {
            if (Peek.Kind != 'q')
            {
                throw Unexpected("a quoted text");
            }
            return tokens[pos++].Text;
        }

        private OlapMeasure FindCalculated(string name)
        {
            return (owner ?? this).calculations.Keys.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The value of a cell: a calculated measure's formula in the cell's members, or the measure's
        /// aggregate; NaN when the formula fails.
        /// </summary>
        private double? Value(List<OlapMember> tuple, Dictionary<OlapHierarchy, List<OlapMember>> slicer, OlapMeasure measure)
        {
            if (!calculations.ContainsKey(measure))
            {
                return Compute(tuple, slicer, measure);
            }
            Dictionary<OlapHierarchy, OlapMember> context = slicer.ToDictionary(s => s.Key, s => s.Value[0]);
            foreach (OlapMember m in tuple.Where(m => m.Hierarchy != null))
            {
                context[m.Hierarchy] = m;
            }
            try
            {
                return Number(calculations[measure](context), context);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// A value as a number: a measure, member or tuple is the cell it names.
        /// </summary>
        private double? Number(object value, Dictionary<OlapHierarchy, OlapMember> context)
        {
            if (value == null || value is double)
            {
                return (double?)value;
            }
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            string text = value as string;
            if (text != null)
            {
                DateTime date;
                double number;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    return number;
                }
                return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date.ToOADate() : double.NaN;
            }
            List<OlapMember> tuple = value as List<OlapMember> ?? (value is OlapMember ? new List<OlapMember> { (OlapMember)value } : null);
            if (tuple == null)
            {
                return double.NaN;
            }
            Dictionary<OlapHierarchy, OlapMember> cell = new Dictionary<OlapHierarchy, OlapMember>(context);
            foreach (OlapMember m in tuple.Where(m => m.Hierarchy != null))
            {
                cell[m.Hierarchy] = m;
            }
            OlapMeasure measure = tuple.Select(m => m.Measure).FirstOrDefault(m => m != null) ?? cube.Measures.FirstOrDefault();
            MdxEvaluator root = owner ?? this;
            if (!root.calculations.ContainsKey(measure))
            {
                return Compute(cell.Values.ToList(), new Dictionary<OlapHierarchy, List<OlapMember>>(), measure);
            }
            if (++root.depth > 64)
            {
                throw Error("The formula of {0} refers to itself.", measure.Member.UniqueName);
            }
            try
            {
                return Number(root.calculations[measure](cell), cell);
            }
            finally
            {
                root.depth--;
            }
        }

        /// <summary>
        /// A calculated measure's value as the cell shows it: dates by a date format, numbers by the
        /// measure's format.
        /// </summary>
        private static string Format(OlapMeasure measure, double? value)
        {
            string format = measure.FormatString;
            if (value != null && format.IndexOfAny(new[] { 'y', 'M', 'd' }) >= 0 && format.IndexOfAny(new[] { '#', '0' }) < 0)
            {
                return DateTime.FromOADate(value.Value).ToString(format, CultureInfo.InvariantCulture);
            }
            return measure.Format(value);
        }

        private Func<Dictionary<OlapHierarchy, OlapMember>, object> ParseExpression()
        {
            Func<Dictionary<OlapHierarchy, OlapMember>, object> left = ParseSum();
            if (AcceptWord("IS"))
            {
                Func<Dictionary<OlapHierarchy, OlapMember>, object> right = ParseSum(), l = left;
                left = c => Same(l(c), right(c));
            }
            return left;
        }

        private static bool Same(object a, object b)
        {
            LevelRef la = a as LevelRef, lb = b as LevelRef;
            return la != null && lb != null ? la.Hierarchy == lb.Hierarchy && la.Depth == lb.Depth : a != null && a == b;
        }

        private Func<Dictionary<OlapHierarchy, OlapMember>, object> ParseSum()
        {
            Func<Dictionary<OlapHierarchy, OlapMember>, object> left = ParseProduct();
            while (Peek.Kind == 's' && (Peek.Text == "+" || Peek.Text == "-"))
            {
                left = Arithmetic(left, tokens[pos++].Text, ParseProduct());
            }
            return left;
        }

        private Func<Dictionary<OlapHierarchy, OlapMember>, object> ParseProduct()
        {
            Func<Dictionary<OlapHierarchy, OlapMember>, object> left = ParseUnary();
            while (Peek.Kind == 's' && (Peek.Text == "*" || Peek.Text == "/"))
            {
                left = Arithmetic(left, tokens[pos++].Text, ParseUnary());
            }
            return left;
        }

        /// <summary>
        /// Empty cells count as 0, except that dividing by an empty cell or 0 gives an empty cell.
        /// </summary>
        private Func<Dictionary<OlapHierarchy, OlapMember>, object> Arithmetic(Func<Dictionary<OlapHierarchy, OlapMember>, object> left, string op,
            Func<Dictionary<OlapHierarchy, OlapMember>, object> right)
        {
            MdxEvaluator root = owner ?? this;
            return c =>
            {
                double? a = root.Number(left(c), c), b = root.Number(right(c), c);
                switch (op)
                {
                    case "+": return a == null && b == null ? null : (object)((a ?? 0) + (b ?? 0));
                    case "-": return a == null && b == null ? null : (object)((a ?? 0) - (b ?? 0));
                    case "*": return a == null || b == null ? null : (object)(a.Value * b.Value);
                    // An empty cell results when dividing by zero or by an empty cell here. In
                    // Analysis Services, a nonzero number divided by zero or by an empty cell
                    // gives infinity, and the cell shows that value rather than an empty one.
                    default: return a == null || b == null || b.Value == 0 ? null : (object)(a.Value / b.Value);
                }
            };
        }

        private Func<Dictionary<OlapHierarchy, OlapMember>, object> ParseUnary()
        {
            if (AcceptSymbol("-"))
            {
                Func<Dictionary<OlapHierarchy, OlapMember>, object> operand = ParseUnary();
                MdxEvaluator root = owner ?? this;
                return c => -root.Number(operand(c), c);
            }
            Func<Dictionary<OlapHierarchy, OlapMember>, object> value = ParsePrimary();
            while (AcceptSymbol("."))
            {
                Token t = tokens[pos++];
                Func<Dictionary<OlapHierarchy, OlapMember>, object> target = value;
                if (t.Kind == 'w' && t.Text.ToUpperInvariant() == "ITEM")
                {
                    ExpectSymbol("(");
                    int index = ExpectNumber();
                    ExpectSymbol(")");
                    value = c => Item(target(c), index);
                }
                else if (t.Kind == 'w' || t.Kind == 'b')
                {
                    value = c => Apply(target(c), t, c);
                }
                else
                {
                    throw Error("Query parser: a function or a name was expected at position {0}, not '{1}'.", t.Pos, t.Text);
                }
            }
            return value;
        }

        private Func<Dictionary<OlapHierarchy, OlapMember>, object> ParsePrimary()
        {
            Token t = tokens[pos++];
            MdxEvaluator root = owner ?? this;
            if (t.Kind == 'n')
            {
                string text = t.Text;
                if (Peek.Kind == 's' && Peek.Text == "." && tokens[pos + 1].Kind == 'n')
                {
                    text += "." + tokens[pos + 1].Text;
                    pos += 2;
                }
                object number = double.Parse(text, CultureInfo.InvariantCulture);
                return c => number;
            }
            if (t.Kind == 'q')
            {
                return c => t.Text;
            }
            if (t.Kind == 's' && t.Text == "(")
            {
                List<Func<Dictionary<OlapHierarchy, OlapMember>, object>> items = new List<Func<Dictionary<OlapHierarchy, OlapMember>, object>> { ParseExpression() };
                while (AcceptSymbol(","))
                {
                    items.Add(ParseExpression());
                }
                ExpectSymbol(")");
                if (items.Count == 1)
                {
                    return items[0];
                }
                return c => items.Select(i => i(c)).SelectMany(v => v as List<OlapMember> ?? new List<OlapMember> { (OlapMember)v }).ToList();
            }
            if (t.Kind == 'w' && Peek.Kind == 's' && Peek.Text == "(")
            {
                string function = t.Text.ToUpperInvariant();
                pos++;
                List<Func<Dictionary<OlapHierarchy, OlapMember>, object>> args = new List<Func<Dictionary<OlapHierarchy, OlapMember>, object>> { ParseExpression() };
                while (AcceptSymbol(","))
                {
                    args.Add(ParseExpression());
                }
                ExpectSymbol(")");
                Func<Dictionary<OlapHierarchy, OlapMember>, double> n = (c) => root.Number(args[0](c), c) ?? 0;
                switch (function)
                {
                    case "IIF":
                        return c => Truth(args[0](c), c) ? args[1](c) : args[2](c);
                    case "TAIL":
                        // The count is read from a second argument that must be present, even
                        // though a null count falls back to 1. In Analysis Services the count of
                        // Tail is optional and defaults to 1. Here, a call with one argument
                        // throws at evaluation, and the cell shows #Error.
                        return c => ((List<List<OlapMember>>)args[0](c)).Skip(Math.Max(0, ((List<List<OlapMember>>)args[0](c)).Count - (int)(root.Number(args[1](c), c) ?? 1))).ToList();
                    case "PARALLELPERIOD":
                        // All three arguments must be given. With fewer, the argument list is
                        // indexed out of range at evaluation, and the cell shows #Error. In
                        // Analysis Services the level, the count (default 1) and the member of
                        // ParallelPeriod are all optional, and the member defaults to the current
                        // member of the time dimension.
                        return c => ParallelPeriod((LevelRef)args[0](c), (int)(root.Number(args[1](c), c) ?? 1), (OlapMember)args[2](c));
                    case "DATESERIAL":
                        return c => new DateTime((int)n(c), 1, 1).AddMonths((int)(root.Number(args[1](c), c) ?? 1) - 1).AddDays((root.Number(args[2](c), c) ?? 1) - 1).ToOADate();
                    case "YEAR":
                        return c => (double)DateTime.FromOADate(n(c)).Year;
                    case "MONTH":
                        return c => (double)DateTime.FromOADate(n(c)).Month;
                    case "INT":
                        return c => Math.Floor(n(c));
                }
                // This error is raised while the formula is parsed, so the whole statement fails
                // rather than one cell. It covers every function outside the switch, including
                // Sum, Avg and Aggregate, which Analysis Services provides.
                throw Error("The function '{0}' is not supported.", t.Text);
            }
            if (t.Kind == 'b' || t.Kind == 'w')
            {
                return c => Resolve(t.Text);
            }
            throw Error("Query parser: a value was expected at position {0}, not '{1}'.", t.Pos, t.Text);
        }

        private bool Truth(object value, Dictionary<OlapHierarchy, OlapMember> context)
        {
            return value is bool ? (bool)value : ((owner ?? this).Number(value, context) ?? 0) != 0;
        }

        /// <summary>
        /// A name on its own: a calculated measure, a measure, the Measures dimension or a hierarchy.
        /// </summary>
        private object Resolve(string name)
        {
            OlapMeasure measure = FindCalculated(name) ?? cube.FindMeasure(name);
            if (measure != null)
            {
                return measure.Member;
            }
            if (string.Equals(name, "Measures", StringComparison.OrdinalIgnoreCase))
            {
                return cube;
            }
            OlapHierarchy h = cube.FindDimension(name) ?? cube.Hierarchies.FirstOrDefault(x => string.Equals(x.Dimension + "." + x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (h == null)
            {
                throw Error("The name '{0}' was not found in the cube '{1}'.", name, cube.Name);
            }
            return h;
        }

        private object Apply(object target, Token t, Dictionary<OlapHierarchy, OlapMember> context)
        {
            string f = t.Kind == 'w' ? t.Text.ToUpperInvariant() : null;
            if (target is OlapCube)
            {
                OlapMeasure measure = FindCalculated(t.Text) ?? cube.FindMeasure(t.Text);
                return measure == null ? null : measure.Member;
            }
            OlapHierarchy h = target as OlapHierarchy;
            if (h != null)
            {
                OlapMember current;
                switch (f)
                {
                    case "CURRENTMEMBER": return context.TryGetValue(h, out current) ? current : h.All;
                    case "MEMBERS": return h.Members.Select(m => new List<OlapMember> { m }).ToList();
                    case "CHILDREN": return h.All.Children.Select(m => new List<OlapMember> { m }).ToList();
                }
                int level = h.Levels.FindIndex(l => string.Equals(l, t.Text, StringComparison.OrdinalIgnoreCase));
                return level >= 0 ? (object)new LevelRef { Hierarchy = h, Depth = level } : h.Find(t.Text);
            }
            LevelRef lr = target as LevelRef;
            if (lr != null && f == "MEMBERS")
            {
                return lr.Hierarchy.Members.Where(m => m.Depth == lr.Depth).Select(m => new List<OlapMember> { m }).ToList();
            }
            OlapMember member = target as OlapMember;
            if (member == null || member.Hierarchy == null)
            {
                return null;
            }
            switch (f)
            {
                case "PARENT": return member.Parent;
                case "PREVMEMBER": return Lag(member, 1);
                case "NEXTMEMBER": return Lag(member, -1);
                case "FIRSTCHILD": return member.Children.FirstOrDefault();
                case "LASTCHILD": return member.Children.LastOrDefault();
                case "LEVEL": return new LevelRef { Hierarchy = member.Hierarchy, Depth = member.Depth };
                case "CHILDREN": return member.Children.Select(m => new List<OlapMember> { m }).ToList();
                case "NAME": return member.Name;
                case "MEMBERVALUE": return member.Parent == null ? null : member.Name;
            }
            return member.Children.FirstOrDefault(m => string.Equals(m.Name, t.Text, StringComparison.OrdinalIgnoreCase));
        }

        private static object Item(object set, int index)
        {
            List<List<OlapMember>> tuples = set as List<List<OlapMember>>;
            if (tuples == null || index >= tuples.Count)
            {
                return null;
            }
            return tuples[index].Count == 1 ? (object)tuples[index][0] : tuples[index];
        }

        /// <summary>
        /// The member n places before this one on its level (after it for a negative n), or null.
        /// </summary>
        private static OlapMember Lag(OlapMember member, int n)
        {
            List<OlapMember> level = member.Hierarchy.Members.Where(m => m.Depth == member.Depth).ToList();
            int index = level.IndexOf(member) - n;
            return index >= 0 && index < level.Count ? level[index] : null;
        }

        /// <summary>
        /// The member at the same place under the ancestor n periods (of the level) back.
        /// </summary>
        private static OlapMember ParallelPeriod(LevelRef level, int n, OlapMember member)
        {
            if (member == null || member.Depth < level.Depth)
            {
                return null;
            }
            List<int> path = new List<int>();
            OlapMember ancestor = member;
            for (; ancestor.Depth > level.Depth; ancestor = ancestor.Parent)
            {
                path.Insert(0, ancestor.Parent.Children.IndexOf(ancestor));
            }
            OlapMember result = Lag(ancestor, n);
            foreach (int i in path)
            {
                result = result == null || i >= result.Children.Count ? null : result.Children[i];
            }
            return result;
        }
    }
}
