// Stand-in for System.Data.SqlClient (SQL Server): turns the T-SQL forms that the program's SQL uses
// into PostgreSQL before it is sent.

using System.Data.OleDb;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Rewrites T-SQL for PostgreSQL: the forms the OleDb stand-in rewrites (<c>[name]</c> as a quoted
    /// lower-case name, <c>getdate()</c>, <c>dateadd</c>), then <c>SELECT TOP n …</c> as <c>… LIMIT n</c>,
    /// the schema <c>dbo</c> of a name dropped, the types <c>nvarchar(max)</c>, <c>nvarchar</c>,
    /// <c>datetime</c>, <c>bit</c> as <c>text</c>, <c>varchar</c>, <c>timestamp</c>, <c>boolean</c>, and
    /// <c>CREATE/DROP/ALTER DATABASE</c> as the schema statements when databases are schemas (as
    /// <c>ALTER DATABASE … RENAME TO</c> otherwise), <c>DROP INDEX i ON t</c> as <c>DROP INDEX i</c> and
    /// <c>DATEDIFF(day, a, b)</c> as a difference of dates. String literals are left alone.
    /// </summary>
    internal static class SqlServerRewriter
    {
        private static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase);

        internal static string Rewrite(string sql, bool databasesAreSchemas)
        {
            int placeholders;
            sql = OleDbSqlRewriter.Rewrite(sql, out placeholders);
            sql = DateDiff(sql);
            string limit = null;
            Match top = Top.Match(sql);
            if (top.Success)
            {
                limit = top.Groups[1].Value;
                sql = "SELECT " + sql.Substring(top.Length);
            }
            // Outside string literals only: the text is cut at each quote and every other piece rewritten.
            string[] pieces = sql.Split('\'');
            for (int i = 0; i < pieces.Length; i += 2)
            {
                string s = pieces[i];
                s = Regex.Replace(s, @"(""dbo""|\bdbo)\.", string.Empty, RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"\bn?varchar\s*\(\s*max\s*\)", "text", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"\bnvarchar\b", "varchar", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"\bdatetime2?\b", "timestamp", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"\bbit\b", "boolean", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"\b(DROP\s+INDEX\s+(?:IF\s+EXISTS\s+)?(?:""[^""]*""|\w+))\s+ON\s+(?:""[^""]*""|\w+)", "$1", RegexOptions.IgnoreCase);
                if (databasesAreSchemas)
                {
                    s = Regex.Replace(s, @"\bCREATE\s+DATABASE\b", "CREATE SCHEMA", RegexOptions.IgnoreCase);
                    s = Regex.Replace(s, @"\bDROP\s+DATABASE\s+((?:IF\s+EXISTS\s+)?(?:""[^""]*""|\w+))", "DROP SCHEMA $1 CASCADE", RegexOptions.IgnoreCase);
                    s = Regex.Replace(s, @"\bALTER\s+DATABASE\s+(""[^""]*""|\w+)\s+MODIFY\s+NAME\s*=", "ALTER SCHEMA $1 RENAME TO", RegexOptions.IgnoreCase);
                }
                else
                {
                    s = Regex.Replace(s, @"\bALTER\s+DATABASE\s+(""[^""]*""|\w+)\s+MODIFY\s+NAME\s*=", "ALTER DATABASE $1 RENAME TO", RegexOptions.IgnoreCase);
                }
                pieces[i] = s;
            }
            sql = string.Join("'", pieces);
            if (limit != null)
            {
                sql = sql.TrimEnd().TrimEnd(';') + " LIMIT " + limit;
            }
            return sql;
        }

        /// <summary>
        /// Each DATEDIFF(day, a, b) outside string literals as (CAST(b AS date) - CAST(a AS date)).
        /// </summary>
        private static string DateDiff(string sql)
        {
            Match m = Regex.Match(sql, @"\bDATEDIFF\s*\(\s*day\s*,", RegexOptions.IgnoreCase);
            while (m.Success)
            {
                if (sql.Substring(0, m.Index).Split('\'').Length % 2 == 0)
                {
                    m = m.NextMatch();
                    continue;
                }
                int depth = 0, comma = -1, end = -1;
                bool quoted = false;
                for (int i = m.Index + m.Length; i < sql.Length && end < 0; i++)
                {
                    char c = sql[i];
                    if (c == '\'')
                    {
                        quoted = !quoted;
                    }
                    else if (!quoted && c == '(')
                    {
                        depth++;
                    }
                    else if (!quoted && c == ')')
                    {
                        if (depth-- == 0)
                        {
                            end = i;
                        }
                    }
                    else if (!quoted && c == ',' && depth == 0)
                    {
                        comma = i;
                    }
                }
                if (comma < 0 || end < 0)
                {
                    break;
                }
                string from = sql.Substring(m.Index + m.Length, comma - m.Index - m.Length), to = sql.Substring(comma + 1, end - comma - 1);
                sql = sql.Substring(0, m.Index) + "(CAST(" + to.Trim() + " AS date) - CAST(" + from.Trim() + " AS date))" + sql.Substring(end + 1);
                m = Regex.Match(sql, @"\bDATEDIFF\s*\(\s*day\s*,", RegexOptions.IgnoreCase);
            }
            return sql;
        }
    }
}
