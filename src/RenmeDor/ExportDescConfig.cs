using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Xml;

namespace RenmeDor
{
    /// <summary>
    /// The export services and limits of config/ExportDescConfig.config:
    /// &lt;ExportDescConfig Timeout FirstColumnAutoWidth&gt;&lt;ExportDesc Server Port/&gt;…
    /// </summary>
    public class ExportDescConfig
    {
        private static ExportDescConfig current;

        public IList Descriptions = new ArrayList();
        public bool FirstColumnAutoWidth;
        /// <summary>Seconds an export may take.</summary>
        public int Timeout = 300;
        /// <summary>The site's default export options (query fields as ExportOptions.toURL writes them).</summary>
        public NameValueCollection DefaultOptions = new NameValueCollection();

        /// <summary>
        /// The settings of the site, read once; without the file no service is listed.
        /// </summary>
        public static ExportDescConfig Current
        {
            get
            {
                if (current == null)
                {
                    ExportDescConfig config = new ExportDescConfig();
                    string path = Path.Combine(HttpRuntime.AppDomainAppPath, "config", "ExportDescConfig.config");
                    if (File.Exists(path))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(path);
                        XmlElement root = doc.DocumentElement;
                        config.Timeout = root.HasAttribute("Timeout") ? int.Parse(root.GetAttribute("Timeout")) : config.Timeout;
                        config.FirstColumnAutoWidth = root.GetAttribute("FirstColumnAutoWidth") == "true";
                        config.DefaultOptions = HttpUtility.ParseQueryString(root.GetAttribute("DefaultOptions"));
                        foreach (XmlElement desc in root.SelectNodes("ExportDesc"))
                        {
                            config.Descriptions.Add(new ExportDesc { Server = desc.GetAttribute("Server"), Port = int.Parse(desc.GetAttribute("Port")) });
                        }
                    }
                    current = config;
                }
                return current;
            }
        }
    }

    /// <summary>
    /// One export service: its host and port.
    /// </summary>
    public class ExportDesc
    {
        public string Server;
        public int Port;
    }
}
