using System.Text.RegularExpressions;

namespace RenmeDor.Dashboard.Snapshot
{
    /// <summary>
    /// Strips the path or query in front of a bag file name inside image references, so that only the
    /// name stands where the export puts the image's data.
    /// </summary>
    public class BagFinder
    {
        private readonly string name;

        public BagFinder(string fileName)
        {
            name = fileName;
        }

        public string run(string html)
        {
            return Regex.Replace(html, @"(?<=src=[""']|url\(|background=[""'])[^""')]*?[/\\=]" + Regex.Escape(name), name, RegexOptions.IgnoreCase);
        }
    }
}
