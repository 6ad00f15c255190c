using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Xml;

namespace UIControls
{
    /// <summary>
    /// Binds the localized texts of a resource set: the file
    /// ~/language/{CurrentLanguage}/{UserControlName}.xml, read as &lt;Resource Id="key"&gt;text&lt;/Resource&gt;
    /// elements; a language without the file falls back to en-US.
    /// </summary>
    public class LanguageProcessor2 : Control, ILanguageResource
    {
        public const string DefaultLanguage = "en-US";

        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>();

        public string UserControlName { get; set; }

        public string CurrentLanguage { get; set; }

        public void BindResource()
        {
            _texts.Clear();
            string path = ResourcePath(string.IsNullOrEmpty(CurrentLanguage) ? DefaultLanguage : CurrentLanguage);
            if (!File.Exists(path))
            {
                path = ResourcePath(DefaultLanguage);
            }
            if (!File.Exists(path))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("Resource"))
            {
                _texts[e.GetAttribute("Id")] = e.InnerText;
            }
        }

        public string GetResource(string key)
        {
            string text;
            return _texts.TryGetValue(key, out text) ? text : key;
        }

        private string ResourcePath(string language)
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath, "language", language, UserControlName + ".xml");
        }
    }
}
