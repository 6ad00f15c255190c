using System;
using System.Text;

namespace RenmeDor.Essential
{
    /// <summary>
    /// Names of Analysis Services objects (databases, cubes, roles): the characters that such a name
    /// may not hold, and safe forms of a name.
    /// </summary>
    public static class SSASString
    {
        /// <summary>
        /// The characters Analysis Services refuses in object names.
        /// </summary>
        public const string InvalidCharacters = ".,;'`:/\\*|?\"&%$!+=()[]{}<>";

        /// <summary>
        /// The name without the characters that Analysis Services refuses, trimmed.
        /// </summary>
        public static string GetSafeName(string name)
        {
            return GetSafeName(name, string.Empty);
        }

        /// <summary>
        /// The name with each refused character (and each control character) replaced, trimmed.
        /// </summary>
        public static string GetSafeName(string name, string replacement)
        {
            if (name == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (InvalidCharacters.IndexOf(c) >= 0 || char.IsControl(c))
                {
                    sb.Append(replacement);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// True when the name is not blank, holds no refused character and has no space around it.
        /// </summary>
        public static bool CheckName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name == name.Trim() && GetSafeName(name) == name;
        }
    }
}
