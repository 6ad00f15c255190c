using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;

namespace UIControls
{
    /// <summary>
    /// The translated texts of one part of the UI: the resource file
    /// languages/{UserControlName}.{CurrentLanguage}.xml of the site, made of
    /// &lt;Control Id="…" Text="…"/&gt; elements (en-US when no language is set).
    /// </summary>
    public class LanguageProcessor2
    {
        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>();

        public string CurrentLanguage { get; set; }

        public string UserControlName { get; set; }

        /// <summary>
        /// Reads the resource file; a missing file leaves no texts.
        /// </summary>
        public void BindResource()
        {
            _texts.Clear();
            string language = string.IsNullOrEmpty(CurrentLanguage) ? "en-US" : CurrentLanguage;
            string path = Path.Combine(HttpRuntime.AppDomainAppPath, "languages", string.Format("{0}.{1}.xml", UserControlName, language));
            if (!File.Exists(path))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            foreach (XmlElement control in doc.GetElementsByTagName("Control"))
            {
                _texts[control.GetAttribute("Id")] = control.GetAttribute("Text");
            }
        }

        /// <summary>
        /// The text of the key; the key itself when the resource file has none.
        /// </summary>
        public string GetResource(string key)
        {
            string text;
            return _texts.TryGetValue(key, out text) ? text : key;
        }
    }
}
