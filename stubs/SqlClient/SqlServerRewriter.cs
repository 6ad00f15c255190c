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
    /// <c>ALTER DATABASE … RENAME TO</c> otherwise). String literals are left alone.
    /// </summary>
    internal static class SqlServerRewriter
    {
        private static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase);

        internal static string Rewrite(string sql, bool databasesAreSchemas)
        {
            int placeholders;
            sql = OleDbSqlRewriter.Rewrite(sql, out placeholders);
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
    }
}
