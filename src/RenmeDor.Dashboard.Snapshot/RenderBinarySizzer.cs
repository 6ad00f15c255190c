using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace RenmeDor.Dashboard.Snapshot
{
    /// <summary>
    /// Turns the image references to RenderBinary.axd (img src and CSS url()) whose key the binary bag
    /// holds into the key's file name, which the export then replaces by the image's data.
    /// </summary>
    public class RenderBinarySizzer
    {
        private readonly Hashtable bag;
        private readonly Regex reference;

        public RenderBinarySizzer(Hashtable bag)
            : this(bag, @"(?<=src=[""']|url\()")
        {
        }

        protected RenderBinarySizzer(Hashtable bag, string before)
        {
            this.bag = bag;
            reference = new Regex(before + @"[^""')]*RenderBinary\.axd\?([^""')]*)", RegexOptions.IgnoreCase);
        }

        public string run(string html)
        {
            return reference.Replace(html, m =>
            {
                string key = HttpUtility.ParseQueryString(HttpUtility.HtmlDecode(m.Groups[1].Value))["key"];
                return key != null && bag.ContainsKey(key) ? Path.GetFileName(key) : m.Value;
            });
        }
    }
}
