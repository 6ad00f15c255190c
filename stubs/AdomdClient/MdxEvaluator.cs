// Stand-in for the MDX engine of Analysis Services: a lexer, a recursive-descent parser and an
// evaluator for the subset the product sends, computing cells from the facts of the cube data file.
//
//   query  := [WITH {MEMBER [Measures].[name] AS 'expr' [, FORMAT_STRING = 'f'] [, SOLVE_ORDER = n]}]
//             SELECT [axis {, axis}] FROM cube [WHERE set]     (expr: MdxCalculations.cs)
//   axis   := [NON EMPTY] set ON (COLUMNS | ROWS | 0 | 1)
//   set    := term {* term}                      (crossjoin)
//   term   := { [set {, set}] } | ( set {, set} ) | HEAD(set, n) | TAIL(set, n) | CROSSJOIN(set, set) | path
//   path   := seg {. seg} [.MEMBERS | .ALLMEMBERS | .CHILDREN],  seg := [name] | &[name] | word
//             (a first segment [Dimension.Hierarchy] names that hierarchy)

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// Parses one MDX statement and computes its cell set.
    /// </summary>
    internal sealed partial class MdxEvaluator
    {
        /// <summary>
        /// A token: Kind 'b' a bracketed name, 'w' a word, 'n' a number, 's' a symbol, 'e' the end.
        /// </summary>
        private struct Token
        {
            public char Kind;
            public string Text;
            public int Pos;
        }

        private readonly List<Token> tokens = new List<Token>();
        private int pos;
        private OlapCube cube;

        private MdxEvaluator(string mdx)
        {
            Lex(mdx);
        }

        public static CellSet Execute(OlapDatabase db, string mdx)
        {
            return new MdxEvaluator(mdx).Run(db);
        }

        private void Lex(string s)
        {
            int i = 0;
            while (true)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                {
                    i++;
                }
                Token t = new Token { Pos = i };
                if (i >= s.Length)
                {
                    t.Kind = 'e';
                    t.Text = "end of statement";
                    tokens.Add(t);
                    return;
                }
                if (s[i] == '[')
                {
                    StringBuilder sb = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length)
                        {
                            throw Error("The name at position {0} lacks its closing ']'.", t.Pos);
                        }
                        if (s[i] == ']')
                        {
                            if (i + 1 < s.Length && s[i + 1] == ']')
                            {
                                i++;
                            }
                            else
                            {
                                break;
                            }
                        }
                        sb.Append(s[i]);
                    }
                    i++;
                    t.Kind = 'b';
                    t.Text = sb.ToString();
                }
                else if (char.IsLetterOrDigit(s[i]) || s[i] == '_')
                {
                    int start = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
                    {
                        i++;
                    }
                    t.Text = s.Substring(start, i - start);
                    t.Kind = char.IsDigit(t.Text[0]) ? 'n' : 'w';
                }
                else if (s[i] == '\'')
                {
                    int end = i + 1;
                    while (end < s.Length && (s[end] != '\'' || (end + 1 < s.Length && s[end + 1] == '\'')))
                    {
                        end += s[end] == '\'' ? 2 : 1;
                    }
                    if (end >= s.Length)
                    {
                        throw Error("The string at position {0} lacks its closing quote.", t.Pos);
                    }
                    t.Kind = 'q';
                    t.Text = s.Substring(i + 1, end - i - 1).Replace("''", "'");
                    i = end + 1;
                }
                else if ("{}(),.*&+-/=".IndexOf(s[i]) >= 0)
                {
                    t.Kind = 's';
                    t.Text = s[i++].ToString();
                }
                else
                {
                    throw Error("The character '{0}' at position {1} is not understood.", s[i], i);
                }
                tokens.Add(t);
            }
        }

        private Token Peek
        {
            get { return tokens[pos]; }
        }

        private bool IsWord(string word)
        {
            return Peek.Kind == 'w' && string.Equals(Peek.Text, word, StringComparison.OrdinalIgnoreCase);
        }

        private bool AcceptWord(string word)
        {
            if (IsWord(word))
            {
                pos++;
                return true;
            }
            return false;
        }

        private bool AcceptSymbol(string symbol)
        {
            if (Peek.Kind == 's' && Peek.Text == symbol)
            {
                pos++;
                return true;
            }
            return false;
        }

        private void ExpectWord(string word)
        {
            if (!AcceptWord(word))
            {
                throw Unexpected(word);
            }
        }

        private void ExpectSymbol(string symbol)
        {
            if (!AcceptSymbol(symbol))
            {
                throw Unexpected("'" + symbol + "'");
            }
        }

        private int ExpectNumber()
        {
            if (Peek.Kind != 'n')
            {
                throw Unexpected("a number");
            }
            return int.Parse(tokens[pos++].Text, CultureInfo.InvariantCulture);
        }

        private AdomdErrorResponseException Unexpected(string wanted)
        {
            return Error("Query parser: {0} was expected at position {1}, not '{2}'.", wanted, Peek.Pos, Peek.Text);
        }

        private static AdomdErrorResponseException Error(string format, params object[] args)
        {
            return new AdomdErrorResponseException(string.Format(format, args));
        }

        private CellSet Run(OlapDatabase db)
        {
            // The cube comes first: the sets before FROM are resolved against it.
            int from = tokens.FindIndex(t => t.Kind == 'w' && string.Equals(t.Text, "FROM", StringComparison.OrdinalIgnoreCase));
            // Only the token after FROM is taken as the cube. A subselect, FROM (SELECT ...),
            // which Analysis Services accepts, is looked up here as a cube named "(" and fails.
            if (from < 0 || tokens[from + 1].Kind == 'e')
            {
                throw Error("Query parser: the statement names no cube (FROM).");
            }
            string cubeName = tokens[from + 1].Text;
            cube = db.Cubes.FirstOrDefault(c => string.Equals(c.Name, cubeName, StringComparison.OrdinalIgnoreCase));
            if (cube == null)
            {
                throw Error("The cube '{0}' either does not exist or has not been processed (database '{1}').", cubeName, db.Name);
            }

            ParseWith();
            ExpectWord("SELECT");
            List<OlapMember>[][] axes = new List<OlapMember>[2][];
            bool[] nonEmpty = new bool[2];
            while (!IsWord("FROM"))
            {
                bool ne = AcceptWord("NON");
                if (ne)
                {
                    ExpectWord("EMPTY");
                }
                List<List<OlapMember>> set = ParseSet();
                ExpectWord("ON");
                int axis = AcceptWord("COLUMNS") ? 0 : AcceptWord("ROWS") ? 1 : ExpectNumber();
                // Only COLUMNS and ROWS (0 and 1) are accepted. Analysis Services also allows
                // PAGES, SECTIONS, CHAPTERS and numbered axes beyond 1.
                if (axis > 1 || axes[axis] != null)
                {
                    throw Error("Query parser: the axis {0} is not allowed here.", axis);
                }
                axes[axis] = set.ToArray();
                nonEmpty[axis] = ne;
                if (!AcceptSymbol(","))
                {
                    break;
                }
            }
            if (axes[1] != null && axes[0] == null)
            {
                throw Error("Query parser: the ROWS axis needs a COLUMNS axis.");
            }
            ExpectWord("FROM");
            pos++;

            Dictionary<OlapHierarchy, List<OlapMember>> slicer = new Dictionary<OlapHierarchy, List<OlapMember>>();
            OlapMeasure slicerMeasure = null;
            if (AcceptWord("WHERE"))
            {
                foreach (OlapMember m in ParseSet().SelectMany(t => t))
                {
                    if (m.Measure != null)
                    {
                        // Only the first measure in the slicer is kept; any further measures there
                        // are dropped without an error.
                        slicerMeasure = slicerMeasure ?? m.Measure;
                    }
                    else
                    {
                        if (!slicer.ContainsKey(m.Hierarchy))
                        {
                            slicer[m.Hierarchy] = new List<OlapMember>();
                        }
                        slicer[m.Hierarchy].Add(m);
                    }
                }
            }
            if (Peek.Kind != 'e')
            {
                throw Unexpected("the end of the statement");
            }

            // A missing axis counts as one empty tuple.
            List<OlapMember>[] cols = axes[0] ?? new[] { new List<OlapMember>() };
            List<OlapMember>[] rows = axes[1] ?? new[] { new List<OlapMember>() };
            double?[,] values = new double?[cols.Length, rows.Length];
            OlapMeasure[,] measures = new OlapMeasure[cols.Length, rows.Length];
            for (int c = 0; c < cols.Length; c++)
            {
                for (int r = 0; r < rows.Length; r++)
                {
                    List<OlapMember> tuple = cols[c].Concat(rows[r]).ToList();
                    OlapMeasure measure = tuple.Select(m => m.Measure).FirstOrDefault(m => m != null) ?? slicerMeasure ?? cube.Measures.FirstOrDefault();
                    measures[c, r] = measure;
                    values[c, r] = measure == null ? null : Value(tuple, slicer, measure);
                }
            }

            List<int> keptCols = Enumerable.Range(0, cols.Length).Where(c => !nonEmpty[0] || Enumerable.Range(0, rows.Length).Any(r => values[c, r] != null)).ToList();
            List<int> keptRows = Enumerable.Range(0, rows.Length).Where(r => !nonEmpty[1] || Enumerable.Range(0, cols.Length).Any(c => values[c, r] != null)).ToList();

            List<Axis> result = new List<Axis>();
            if (axes[0] != null)
            {
                result.Add(new Axis("Axis0", keptCols.Select(c => ToTuple(cols[c])).ToList()));
            }
            if (axes[1] != null)
            {
                result.Add(new Axis("Axis1", keptRows.Select(r => ToTuple(rows[r])).ToList()));
            }
            List<Cell> cells = new List<Cell>();
            foreach (int r in keptRows)
            {
                foreach (int c in keptCols)
                {
                    OlapMeasure m = measures[c, r];
                    cells.Add(double.IsNaN(values[c, r] ?? 0) ? new Cell(null, "#Error") : new Cell(values[c, r], m == null ? string.Empty : Format(m, values[c, r])));
                }
            }
            return new CellSet(result, cells, keptCols.Count);
        }

        private static Tuple ToTuple(List<OlapMember> members)
        {
            return new Tuple(members.Select(m => new Member(m)).ToList());
        }

        /// <summary>
        /// The measure's aggregate over the facts under every member of the tuple and, for each
        /// hierarchy of the slicer, under one of its members.
        /// </summary>
        private double? Compute(List<OlapMember> tuple, Dictionary<OlapHierarchy, List<OlapMember>> slicer, OlapMeasure measure)
        {
            List<List<OlapMember>> groups = tuple.Where(m => m.Hierarchy != null).Select(m => new List<OlapMember> { m }).ToList();
            groups.AddRange(slicer.Values);
            int index = cube.Measures.IndexOf(measure);
            List<double> found = new List<double>();
            foreach (OlapFact fact in cube.Facts)
            {
                if (fact.Values[index].HasValue && groups.All(g => g.Any(m => Covers(m, fact))))
                {
                    found.Add(fact.Values[index].Value);
                }
            }
            return measure.Compute(found);
        }

        private static bool Covers(OlapMember m, OlapFact fact)
        {
            OlapMember fm;
            return m.Parent == null || (fact.Members.TryGetValue(m.Hierarchy, out fm) && m.Covers(fm));
        }

        private List<List<OlapMember>> ParseSet()
        {
            List<List<OlapMember>> set = ParseTerm();
            while (AcceptSymbol("*"))
            {
                set = Cross(set, ParseTerm());
            }
            return set;
        }

        private List<List<OlapMember>> ParseTerm()
        {
            List<List<OlapMember>> set;
            if (AcceptSymbol("{"))
            {
                set = new List<List<OlapMember>>();
                if (!AcceptSymbol("}"))
                {
                    do
                    {
                        set.AddRange(ParseSet());
                    }
                    while (AcceptSymbol(","));
                    ExpectSymbol("}");
                }
            }
            else if (AcceptSymbol("("))
            {
                set = ParseSet();
                while (AcceptSymbol(","))
                {
                    set = Cross(set, ParseSet());
                }
                ExpectSymbol(")");
            }
            else if (AcceptWord("HEAD"))
            {
                ExpectSymbol("(");
                set = ParseSet();
                ExpectSymbol(",");
                // The count after the comma is required here. In Analysis Services the count of
                // Head and Tail is optional and defaults to 1.
                set = set.Take(ExpectNumber()).ToList();
                ExpectSymbol(")");
            }
            else if (AcceptWord("TAIL"))
            {
                ExpectSymbol("(");
                set = ParseSet();
                ExpectSymbol(",");
                set = set.Skip(Math.Max(0, set.Count - ExpectNumber())).ToList();
                ExpectSymbol(")");
            }
            else if (AcceptWord("CROSSJOIN"))
            {
                ExpectSymbol("(");
                set = ParseSet();
                ExpectSymbol(",");
                // Exactly two sets are taken here. In Analysis Services, Crossjoin accepts more
                // than two.
                set = Cross(set, ParseSet());
                ExpectSymbol(")");
            }
            else
            {
                set = ParsePath().Select(m => new List<OlapMember> { m }).ToList();
            }
            return set;
        }

        private static List<List<OlapMember>> Cross(List<List<OlapMember>> a, List<List<OlapMember>> b)
        {
            return a.SelectMany(x => b.Select(y => x.Concat(y).ToList())).ToList();
        }

        /// <summary>
        /// A member path with its optional function, as the members it stands for.
        /// </summary>
        private List<OlapMember> ParsePath()
        {
            List<KeyValuePair<string, bool>> segs = new List<KeyValuePair<string, bool>>();
            string function = null;
            do
            {
                // A segment marked with & is matched against member names below, just as an
                // unmarked one is. In Analysis Services the ampersand makes the segment a member
                // key.
                bool key = AcceptSymbol("&");
                Token t = Peek;
                if (t.Kind == 'w' && !key && segs.Count > 0 && new[] { "MEMBERS", "ALLMEMBERS", "CHILDREN" }.Contains(t.Text.ToUpperInvariant()))
                {
                    pos++;
                    // ALLMEMBERS is treated as MEMBERS here. So [Measures].ALLMEMBERS lists only
                    // the stored measures, whereas in Analysis Services it also includes the
                    // calculated ones.
                    function = t.Text.ToUpperInvariant() == "CHILDREN" ? "CHILDREN" : "MEMBERS";
                    break;
                }
                if (t.Kind != 'b' && t.Kind != 'w' && t.Kind != 'n')
                {
                    throw Unexpected("a name");
                }
                pos++;
                segs.Add(new KeyValuePair<string, bool>(t.Text, key));
            }
            while (AcceptSymbol("."));

            string text = string.Join(".", segs.Select(s => (s.Value ? "&" : string.Empty) + OlapMember.Quote(s.Key))) + (function == null ? string.Empty : "." + function);
            if (string.Equals(segs[0].Key, "Measures", StringComparison.OrdinalIgnoreCase))
            {
                if (segs.Count == 1 && function == "MEMBERS")
                {
                    return cube.Measures.Select(m => m.Member).ToList();
                }
                OlapMeasure measure = segs.Count == 2 && function == null ? cube.FindMeasure(segs[1].Key) : null;
                measure = measure ?? (segs.Count == 2 && function == null ? FindCalculated(segs[1].Key) : null);
                if (measure == null)
                {
                    throw Error("The measure '{0}' was not found in the cube '{1}'.", text, cube.Name);
                }
                return new List<OlapMember> { measure.Member };
            }

            if (cube.FindDimension(segs[0].Key) == null && segs[0].Key.Contains("."))
            {
                string[] names = segs[0].Key.Split(new[] { '.' }, 2);
                segs[0] = new KeyValuePair<string, bool>(names[0], false);
                segs.Insert(1, new KeyValuePair<string, bool>(names[1], false));
            }
            OlapHierarchy h = cube.FindDimension(segs[0].Key);
            if (h == null)
            {
                throw Error("The dimension '{0}' was not found in the cube '{1}'.", OlapMember.Quote(segs[0].Key), cube.Name);
            }
            int i = 1;
            if (i < segs.Count && !segs[i].Value && string.Equals(segs[i].Key, h.Name, StringComparison.OrdinalIgnoreCase))
            {
                i++;
            }
            int level = -1;
            if (i < segs.Count && !segs[i].Value)
            {
                level = h.Levels.FindIndex(l => string.Equals(l, segs[i].Key, StringComparison.OrdinalIgnoreCase));
                if (level >= 0)
                {
                    i++;
                }
            }
            OlapMember member = null;
            for (; i < segs.Count; i++)
            {
                IEnumerable<OlapMember> candidates = member != null ? member.Children : level >= 0 ? h.Members.Where(m => m.Depth == level) : h.Members;
                member = candidates.FirstOrDefault(m => string.Equals(m.Name, segs[i].Key, StringComparison.OrdinalIgnoreCase));
                if (member == null)
                {
                    throw Error("The member '{0}' was not found in the cube '{1}'.", text, cube.Name);
                }
            }

            if (member != null && function != "MEMBERS")
            {
                return function == "CHILDREN" ? member.Children.ToList() : new List<OlapMember> { member };
            }
            if (member == null && level >= 0 && function != "CHILDREN")
            {
                return h.Members.Where(m => m.Depth == level).ToList();
            }
            if (member == null && level < 0)
            {
                return function == "MEMBERS" ? h.Members.ToList() : function == "CHILDREN" ? h.All.Children.ToList() : new List<OlapMember> { h.All };
            }
            throw Error("The function in '{0}' does not apply to what it follows.", text);
        }
    }
}
