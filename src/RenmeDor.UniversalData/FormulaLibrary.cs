using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// The formulas that advanced calculated measures are made from, by group ("Time" …), read from a
    /// JSON file of the site's config folder: {"Groups":[{"Name":"Time","Formulas":[{"Id","Name","Category"}]}]}.
    /// </summary>
    public class FormulaLibrary
    {
        public List<Group> Groups = new List<Group>();

        /// <summary>
        /// The group of that name, or null.
        /// </summary>
        public Group this[string name]
        {
            get { return Groups.FirstOrDefault(g => g.Name == name); }
        }

        /// <summary>
        /// The library of the file (under the config folder); null when there is no such file.
        /// </summary>
        public static FormulaLibrary Load(string file)
        {
            string path = Path.Combine(HttpRuntime.AppDomainAppPath, "config", file);
            return File.Exists(path) ? JsonConvert.DeserializeObject<FormulaLibrary>(File.ReadAllText(path)) : null;
        }

        public class Group
        {
            public string Name;
            public List<Formula> Formulas = new List<Formula>();
        }

        public class Formula
        {
            public string Id;
            public string Name;
            public string Category;
        }
    }
}
