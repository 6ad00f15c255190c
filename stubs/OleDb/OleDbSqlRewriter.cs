// Stand-in for System.Data.OleDb (Mono's throws NotImplementedException), handing on to PostgreSQL
// through Npgsql: turns the few T-SQL forms the program's own SQL uses into PostgreSQL before it is sent.

using System.Collections.Generic;
using System.Text;

namespace System.Data.OleDb
{
    /// <summary>
    /// Rewrites command text for PostgreSQL. Outside string literals, quoted names and comments (copied as
    /// they are): <c>?</c> becomes <c>@p0</c>, <c>@p1</c>… in order; <c>[name]</c> becomes <c>"name"</c>
    /// in lower case; <c>getdate()</c> becomes <c>LOCALTIMESTAMP</c>; <c>dateadd(part, n, x)</c> becomes
    /// <c>(x + (n) * interval '1 part')</c>; a statement <c>delete t where …</c> gets its <c>from</c>.
    /// </summary>
    internal sealed class OleDbSqlRewriter
    {
        private readonly string sql;
        private int placeholders;

        private OleDbSqlRewriter(string sql)
        {
            this.sql = sql;
        }

        /// <summary>Rewrites <paramref name="sql"/>; <paramref name="placeholderCount"/> is the number of <c>?</c>.</summary>
        internal static string Rewrite(string sql, out int placeholderCount)
        {
            // The real System.Data.OleDb does no such step: it passes command text to the OLE DB
            // provider as written. Here, null or empty text gives an empty string and a count of
            // zero. Any other text is rewritten in one pass by a fresh instance, so the
            // placeholder count starts at zero for each call.
            if (string.IsNullOrEmpty(sql))
            {
                placeholderCount = 0;
                return sql ?? string.Empty;
            }
            OleDbSqlRewriter rewriter = new OleDbSqlRewriter(sql);
            StringBuilder result = new StringBuilder(sql.Length + 16);
            rewriter.RewriteRange(0, sql.Length, result, true);
            placeholderCount = rewriter.placeholders;
            return result.ToString();
        }

        /// <summary>Rewrites the text from <paramref name="start"/> to <paramref name="end"/> into <paramref name="output"/>.</summary>
        private void RewriteRange(int start, int end, StringBuilder output, bool statementStart)
        {
            int i = start;
            while (i < end)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    int close = SkipQuoted(i, end, c);
                    output.Append(sql, i, close - i);
                    i = close;
                    statementStart = false;
                }
                else if (c == '-' && i + 1 < end && sql[i + 1] == '-')
                {
                    int close = sql.IndexOf('\n', i);
                    close = close < 0 || close > end ? end : close;
                    output.Append(sql, i, close - i);
                    i = close;
                }
                else if (c == '/' && i + 1 < end && sql[i + 1] == '*')
                {
                    int close = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    close = close < 0 || close + 2 > end ? end : close + 2;
                    output.Append(sql, i, close - i);
                    i = close;
                }
                else if (c == '[')
                {
                    int close = SkipBracketed(i, end);
                    if (close - i < 2 || sql[close - 1] != ']')
                    {
                        output.Append(sql, i, end - i);
                        i = end;
                    }
                    else
                    {
                        string name = sql.Substring(i + 1, close - i - 2).Replace("]]", "]");
                        // Unlike SQL Server, where a bracketed name keeps its case, the name is
                        // lower-cased and wrapped in double quotes. Any double quote inside it is
                        // doubled, so [My"Col] becomes "my""col".
                        output.Append('"').Append(name.ToLowerInvariant().Replace("\"", "\"\"")).Append('"');
                        i = close;
                    }
                    statementStart = false;
                }
                else if (c == '?')
                {
                    // Where the real OleDb leaves each ? to the provider as a positional marker,
                    // this one becomes a named @pN. The counter is shared with the nested
                    // RewriteRange calls made for dateadd, so numbering follows the order in the
                    // source text. In dateadd(day, ?, ?), the amount gets @p0 and the date @p1,
                    // even though the date is written first in the output.
                    output.Append("@p").Append(placeholders);
                    placeholders++;
                    i++;
                    statementStart = false;
                }
                else if (c == ';')
                {
                    output.Append(c);
                    i++;
                    statementStart = true;
                }
                else if (c == '@' || c == ':' || char.IsDigit(c))
                {
                    // A named parameter, a cast or a number: copied with its word characters.
                    int close = i + 1;
                    while (close < end && IsWordChar(sql[close]))
                    {
                        close++;
                    }
                    output.Append(sql, i, close - i);
                    i = close;
                    statementStart = false;
                }
                else if (IsWordStart(c))
                {
                    int close = i + 1;
                    while (close < end && IsWordChar(sql[close]))
                    {
                        close++;
                    }
                    string word = sql.Substring(i, close - i);
                    i = RewriteWord(word, close, end, output, statementStart);
                    statementStart = false;
                }
                else
                {
                    output.Append(c);
                    i++;
                    if (!char.IsWhiteSpace(c))
                    {
                        statementStart = false;
                    }
                }
            }
        }

        /// <summary>Writes a word and what it stands for; returns where scanning goes on.</summary>
        private int RewriteWord(string word, int next, int end, StringBuilder output, bool statementStart)
        {
            if (statementStart && Is(word, "delete"))
            {
                output.Append(word);
                if (NeedsFrom(next, end))
                {
                    output.Append(" from");
                }
                return next;
            }
            if (Is(word, "getdate"))
            {
                int open = SkipSpace(next, end);
                if (open < end && sql[open] == '(')
                {
                    int close = SkipSpace(open + 1, end);
                    if (close < end && sql[close] == ')')
                    {
                        output.Append("LOCALTIMESTAMP");
                        return close + 1;
                    }
                }
            }
            if (Is(word, "dateadd"))
            {
                int open = SkipSpace(next, end);
                if (open < end && sql[open] == '(')
                {
                    int close = FindClose(open, end);
                    string interval;
                    int[] commas = TopLevelCommas(open + 1, close);
                    if (close < end && commas.Length == 2
                        && TryUnit(sql.Substring(open + 1, commas[0] - open - 1).Trim(), out interval))
                    {
                        StringBuilder amount = new StringBuilder();
                        RewriteRange(commas[0] + 1, commas[1], amount, false);
                        StringBuilder date = new StringBuilder();
                        RewriteRange(commas[1] + 1, close, date, false);
                        output.Append('(').Append(date.ToString().Trim()).Append(" + (")
                            .Append(amount.ToString().Trim()).Append(") * interval '").Append(interval).Append("')");
                        return close + 1;
                    }
                }
            }
            output.Append(word);
            return next;
        }

        /// <summary>
        /// Whether <c>delete</c> ending before <paramref name="at"/> lacks its <c>from</c>: true for
        /// <c>delete t …</c>, false for <c>delete from t</c> and <c>delete a from t …</c>.
        /// </summary>
        private bool NeedsFrom(int at, int end)
        {
            int nameStart = SkipSpace(at, end);
            if (nameStart == at || nameStart >= end)
            {
                return false;
            }
            if (Is(WordAt(nameStart, end), "from"))
            {
                return false;
            }
            int nameEnd = SkipName(nameStart, end);
            if (nameEnd == nameStart)
            {
                return false;
            }
            return !Is(WordAt(SkipSpace(nameEnd, end), end), "from");
        }

        /// <summary>The end of a possibly dotted table name made of words, <c>[x]</c> and <c>"x"</c>.</summary>
        private int SkipName(int i, int end)
        {
            while (i < end)
            {
                char c = sql[i];
                if (c == '[')
                {
                    i = SkipBracketed(i, end);
                }
                else if (c == '"')
                {
                    i = SkipQuoted(i, end, '"');
                }
                else if (IsWordStart(c))
                {
                    while (i < end && IsWordChar(sql[i]))
                    {
                        i++;
                    }
                }
                else
                {
                    break;
                }
                if (i < end && sql[i] == '.')
                {
                    i++;
                }
                else
                {
                    break;
                }
            }
            return i;
        }

        /// <summary>The word starting at <paramref name="i"/>, or an empty string.</summary>
        private string WordAt(int i, int end)
        {
            int close = i;
            while (close < end && IsWordChar(sql[close]))
            {
                close++;
            }
            return sql.Substring(i, close - i);
        }

        /// <summary>The position of the <c>)</c> matching the <c>(</c> at <paramref name="open"/>, or <paramref name="end"/>.</summary>
        private int FindClose(int open, int end)
        {
            int depth = 0;
            int i = open;
            while (i < end)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    i = SkipQuoted(i, end, c);
                    continue;
                }
                if (c == '[')
                {
                    i = SkipBracketed(i, end);
                    continue;
                }
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
                i++;
            }
            return end;
        }

        /// <summary>The positions of the commas between <paramref name="start"/> and <paramref name="end"/> not inside brackets.</summary>
        private int[] TopLevelCommas(int start, int end)
        {
            List<int> commas = new List<int>();
            int depth = 0;
            int i = start;
            while (i < end)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    i = SkipQuoted(i, end, c);
                    continue;
                }
                if (c == '[')
                {
                    i = SkipBracketed(i, end);
                    continue;
                }
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                else if (c == ',' && depth == 0)
                {
                    commas.Add(i);
                }
                i++;
            }
            return commas.ToArray();
        }

        /// <summary>The end of a quoted literal or name starting at <paramref name="i"/>; doubled quotes stay inside.</summary>
        private int SkipQuoted(int i, int end, char quote)
        {
            i++;
            while (i < end)
            {
                if (sql[i] == quote)
                {
                    if (i + 1 < end && sql[i + 1] == quote)
                    {
                        i += 2;
                        continue;
                    }
                    return i + 1;
                }
                i++;
            }
            return end;
        }

        /// <summary>The end of a <c>[name]</c> starting at <paramref name="i"/>; <c>]]</c> stays inside.</summary>
        private int SkipBracketed(int i, int end)
        {
            return SkipQuoted(i, end, ']');
        }

        /// <summary>The first position at or after <paramref name="i"/> that is not white space.</summary>
        private int SkipSpace(int i, int end)
        {
            while (i < end && char.IsWhiteSpace(sql[i]))
            {
                i++;
            }
            return i;
        }

        /// <summary>The PostgreSQL interval for one unit of a T-SQL datepart (or its abbreviation).</summary>
        private static bool TryUnit(string datepart, out string interval)
        {
            switch (datepart.ToLowerInvariant())
            {
                case "year":
                case "yy":
                case "yyyy":
                    interval = "1 year";
                    return true;
                case "quarter":
                case "qq":
                case "q":
                    interval = "3 months";
                    return true;
                case "month":
                case "mm":
                case "m":
                    interval = "1 month";
                    return true;
                case "day":
                case "dd":
                case "d":
                case "dayofyear":
                case "dy":
                case "y":
                case "weekday":
                case "dw":
                case "w":
                    interval = "1 day";
                    return true;
                case "week":
                case "wk":
                case "ww":
                    interval = "1 week";
                    return true;
                case "hour":
                case "hh":
                    interval = "1 hour";
                    return true;
                case "minute":
                case "mi":
                case "n":
                    interval = "1 minute";
                    return true;
                case "second":
                case "ss":
                case "s":
                    interval = "1 second";
                    return true;
                case "millisecond":
                case "ms":
                    interval = "1 millisecond";
                    return true;
                default:
                    interval = null;
                    return false;
            }
        }

        private static bool Is(string word, string keyword)
        {
            return string.Equals(word, keyword, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWordStart(char c)
        {
            return char.IsLetter(c) || c == '_';
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$';
        }
    }
}
