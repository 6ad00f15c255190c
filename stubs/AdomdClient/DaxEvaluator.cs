// Stand-in for the DAX engine of Analysis Services (tabular): it answers the queries the product sends
// to test row filters, from the facts of the cube data file. A cube is a table under its Table attribute
// (else its name); its columns are its dimensions (the member of each fact) and its measures.
//
//   query := EVALUATE table
//   table := 'name' | name | FILTER(table, cond)
//   cond  := and {(|| | OR) and},  and := not {(&& | AND) not},  not := NOT not | cmp
//   cmp   := value [(= | == | <> | != | < | > | <= | >=) value]
//   value := 'table'[column] | [column] | "text" | number | TRUE() | FALSE() | BLANK() | (cond)

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// Parses one DAX query and computes its rows.
    /// </summary>
    internal sealed class DaxEvaluator
    {
        private readonly List<KeyValuePair<char, string>> tokens = new List<KeyValuePair<char, string>>();
        private readonly OlapDatabase db;
        private int pos;
        private OlapCube table;
        private OlapFact row;

        private DaxEvaluator(OlapDatabase db, string dax)
        {
            this.db = db;
            Lex(dax);
        }

        public static IDataReader Execute(OlapDatabase db, string dax)
        {
            return new DaxEvaluator(db, dax).Run();
        }

        private IDataReader Run()
        {
            Word("EVALUATE");
            List<OlapFact> facts = Table();
            Expect('e', null);
            DataTable result = new DataTable(Name(table));
            foreach (OlapHierarchy h in table.Hierarchies)
            {
                result.Columns.Add(Name(table) + "[" + h.Dimension + "]", typeof(string));
            }
            foreach (OlapMeasure m in table.Measures)
            {
                result.Columns.Add(Name(table) + "[" + m.Name + "]", typeof(double));
            }
            foreach (OlapFact f in facts)
            {
                result.Rows.Add(table.Hierarchies.Select(h => f.Members.ContainsKey(h) ? (object)f.Members[h].Name : DBNull.Value)
                    .Concat(f.Values.Select(v => v.HasValue ? (object)v.Value : DBNull.Value)).ToArray());
            }
            return result.CreateDataReader();
        }

        private static string Name(OlapCube cube)
        {
            return cube.Table.Length > 0 ? cube.Table : cube.Name;
        }

        private List<OlapFact> Table()
        {
            KeyValuePair<char, string> t = Next();
            if (t.Key == 'w' && t.Value.Equals("FILTER", StringComparison.OrdinalIgnoreCase))
            {
                Expect('s', "(");
                List<OlapFact> facts = Table();
                Expect('s', ",");
                int start = pos;
                List<OlapFact> kept = new List<OlapFact>();
                foreach (OlapFact f in facts)
                {
                    pos = start;
                    row = f;
                    if (Truth(Or()))
                    {
                        kept.Add(f);
                    }
                }
                if (facts.Count == 0)
                {
                    row = null;
                    Or();
                }
                Expect('s', ")");
                return kept;
            }
            // Only FILTER and a bare table name make a table here. Any other DAX table function,
            // such as CALCULATETABLE, ends in this error.
            if (t.Key != 'q' && t.Key != 'w')
            {
                throw Error("A table is expected, not '{0}'.", t.Value);
            }
            table = db.Cubes.FirstOrDefault(c => string.Equals(Name(c), t.Value, StringComparison.OrdinalIgnoreCase));
            if (table == null)
            {
                throw Error("The table '{0}' does not exist in the model '{1}'.", t.Value, db.Name);
            }
            return table.Facts;
        }

        private object Or()
        {
            object left = And();
            // OR and AND are taken as infix words here. In DAX they are functions with two
            // arguments, OR(a, b), and this parser rejects that form as an unexpected word.
            while (Peek("||") || PeekWord("OR"))
            {
                pos++;
                bool right = Truth(And());
                left = Truth(left) || right;
            }
            return left;
        }

        private object And()
        {
            object left = Not();
            while (Peek("&&") || PeekWord("AND"))
            {
                pos++;
                bool right = Truth(Not());
                left = Truth(left) && right;
            }
            return left;
        }

        private object Not()
        {
            if (PeekWord("NOT"))
            {
                pos++;
                return !Truth(Not());
            }
            object left = Value();
            string[] ops = { "=", "==", "<>", "!=", "<", ">", "<=", ">=" };
            if (ops.Any(Peek))
            {
                string op = Next().Value;
                object right = Value();
                int c = Compare(left, right);
                switch (op)
                {
                    case "=":
                    // = and == give the same result here. In DAX, BLANK() = 0 is true and only ==
                    // tells BLANK from 0. Here Compare orders null apart from 0, so both are
                    // false.
                    case "==":
                        return c == 0;
                    case "<>":
                    case "!=":
                        return c != 0;
                    case "<":
                        return c < 0;
                    case ">":
                        return c > 0;
                    case "<=":
                        return c <= 0;
                    default:
                        return c >= 0;
                }
            }
            return left;
        }

        private object Value()
        {
            KeyValuePair<char, string> t = Next();
            switch (t.Key)
            {
                case 'q':
                    if (table == null || !string.Equals(t.Value, Name(table), StringComparison.OrdinalIgnoreCase))
                    {
                        throw Error("The column's table '{0}' is not the filtered table.", t.Value);
                    }
                    KeyValuePair<char, string> c = Next();
                    if (c.Key != 'b')
                    {
                        throw Error("A column of '{0}' is expected.", t.Value);
                    }
                    return Column(c.Value);
                case 'b':
                    return Column(t.Value);
                case 't':
                    return t.Value;
                case 'n':
                    return double.Parse(t.Value, CultureInfo.InvariantCulture);
                case 'w':
                    string word = t.Value.ToUpperInvariant();
                    if (word == "TRUE" || word == "FALSE" || word == "BLANK")
                    {
                        Expect('s', "(");
                        Expect('s', ")");
                        return word == "BLANK" ? null : (object)(word == "TRUE");
                    }
                    break;
                case 's':
                    if (t.Value == "(")
                    {
                        object v = Or();
                        Expect('s', ")");
                        return v;
                    }
                    break;
            }
            throw Error("Unexpected '{0}'.", t.Value);
        }

        private object Column(string name)
        {
            OlapHierarchy h = table == null ? null : table.FindDimension(name);
            if (h != null)
            {
                OlapMember m;
                return row != null && row.Members.TryGetValue(h, out m) ? m.Name : null;
            }
            OlapMeasure measure = table == null ? null : table.FindMeasure(name);
            if (measure == null)
            {
                throw Error("The column '{0}' cannot be found in the table '{1}'.", name, table == null ? string.Empty : Name(table));
            }
            return row == null ? null : row.Values[table.Measures.IndexOf(measure)];
        }

        private static int Compare(object a, object b)
        {
            if (a == null || b == null)
            {
                // Null (BLANK) sorts below every value here, even below negative numbers and text.
                // In DAX, a blank compared with a number counts as 0, and compared with text it
                // counts as an empty string.
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            }
            double x, y;
            // Text that parses as a number is compared as a number here, so "10" < "9" is false,
            // whereas DAX compares two texts as text and finds it true. DAX also raises an error
            // when text is compared with a number.
            if (double.TryParse(Convert.ToString(a, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && double.TryParse(Convert.ToString(b, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            {
                return x.CompareTo(y);
            }
            return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        private static bool Truth(object v)
        {
            if (v is bool)
            {
                return (bool)v;
            }
            if (v is double)
            {
                return (double)v != 0;
            }
            throw new AdomdErrorResponseException(string.Format("The filter's value '{0}' is not true or false.", v));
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
                if (i >= s.Length)
                {
                    tokens.Add(new KeyValuePair<char, string>('e', "end of query"));
                    return;
                }
                char c = s[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    StringBuilder sb = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length)
                        {
                            throw Error("A name or text lacks its closing {0}.", close);
                        }
                        if (s[i] == close)
                        {
                            if (i + 1 < s.Length && s[i + 1] == close)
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
                    tokens.Add(new KeyValuePair<char, string>(c == '\'' ? 'q' : c == '"' ? 't' : 'b', sb.ToString()));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int start = i;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
                    {
                        i++;
                    }
                    tokens.Add(new KeyValuePair<char, string>('n', s.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
                    {
                        i++;
                    }
                    tokens.Add(new KeyValuePair<char, string>('w', s.Substring(start, i - start)));
                }
                else
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : null;
                    string op = new[] { "||", "&&", "==", "<>", "!=", "<=", ">=" }.Contains(two) ? two : c.ToString();
                    if ("()," .IndexOf(c) < 0 && op.Length == 1 && "=<>".IndexOf(c) < 0)
                    {
                        throw Error("Unexpected '{0}'.", c);
                    }
                    tokens.Add(new KeyValuePair<char, string>('s', op));
                    i += op.Length;
                }
            }
        }

        private KeyValuePair<char, string> Next()
        {
            return tokens[Math.Min(pos++, tokens.Count - 1)];
        }

        private bool Peek(string symbol)
        {
            return tokens[pos].Key == 's' && tokens[pos].Value == symbol;
        }

        private bool PeekWord(string word)
        {
            return tokens[pos].Key == 'w' && tokens[pos].Value.Equals(word, StringComparison.OrdinalIgnoreCase);
        }

        private void Word(string word)
        {
            if (!PeekWord(word))
            {
                throw Error("The query must begin with {0}.", word);
            }
            pos++;
        }

        private void Expect(char kind, string text)
        {
            KeyValuePair<char, string> t = Next();
            if (t.Key != kind || (text != null && t.Value != text))
            {
                throw Error("'{0}' is expected, not '{1}'.", text ?? "the end of the query", t.Value);
            }
        }

        private static AdomdErrorResponseException Error(string format, params object[] args)
        {
            return new AdomdErrorResponseException("Query (DAX): " + string.Format(format, args));
        }
    }
}
