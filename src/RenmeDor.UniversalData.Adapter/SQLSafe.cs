using System;
using System.Text.RegularExpressions;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// A filter for SQL text that users type (names, expressions, SELECT statements).
    /// </summary>
    public static class SQLSafe
    {
        private static readonly Regex Forbidden = new Regex(
            @";|--|/\*|\b(insert|update|delete|drop|alter|create|truncate|exec|execute|merge|grant|revoke|deny|into|backup|restore|shutdown|dbcc|openrowset|opendatasource|xp_\w*|sp_\w*)\b",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// False when, outside string literals, the text holds a statement separator, a comment or a
        /// word that changes data, schema or rights; a quote when quotes are not allowed, or a
        /// parenthesis or bracket when grouping is not allowed.
        /// </summary>
        public static bool IsSafe(string text, bool allowQuotes, bool allowGrouping)
        {
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }
            if (!allowQuotes && text.IndexOfAny(new[] { '\'', '"' }) >= 0)
            {
                return false;
            }
            if (!allowGrouping && text.IndexOfAny(new[] { '(', ')', '[', ']' }) >= 0)
            {
                return false;
            }
            string[] pieces = text.Split('\'');
            for (int i = 0; i < pieces.Length; i += 2)
            {
                if (Forbidden.IsMatch(pieces[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
