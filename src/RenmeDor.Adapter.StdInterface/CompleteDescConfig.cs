using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The attributes whose periods may be incomplete (a running month …), from
    /// ~/config/completedesc.config: &lt;CompleteDescriptions&gt;&lt;CompleteDescription Dimension="" Attribute=""/&gt;…;
    /// without the file there are none.
    /// </summary>
    public class CompleteDescConfig
    {
        private readonly List<CompleteDescription> _descriptions = new List<CompleteDescription>();

        public static CompleteDescConfig Current
        {
            get
            {
                CompleteDescConfig config = new CompleteDescConfig();
                string path = Path.Combine(HttpRuntime.AppDomainAppPath, "config", "completedesc.config");
                if (File.Exists(path))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(path);
                    foreach (XmlElement e in doc.DocumentElement.SelectNodes("CompleteDescription"))
                    {
                        config._descriptions.Add(new CompleteDescription { Dimension = e.GetAttribute("Dimension"), Attribute = e.GetAttribute("Attribute") });
                    }
                }
                return config;
            }
        }

        /// <summary>
        /// The description of the dimension's attribute, or null.
        /// </summary>
        public CompleteDescription Find(string dimension, string attribute)
        {
            return _descriptions.Find(d => d.Dimension == dimension && d.Attribute == attribute);
        }
    }

    public class CompleteDescription
    {
        public string Dimension;
        public string Attribute;
    }
}
