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
            if (File.Exists(path) && !string.IsNullOrEmpty(UserControlName))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                foreach (XmlElement e in doc.DocumentElement.SelectNodes("Resource"))
                {
                    _texts[e.GetAttribute("Id")] = e.InnerText;
                }
            }
            BindOverride();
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

        /// <summary>
        /// The page whose controls LoadLanguageProfile labels.
        /// </summary>
        public Page RuntimePage { get; set; }

        /// <summary>
        /// True: the override texts join the resource set's; false: an override file replaces them.
        /// </summary>
        public bool Combined { get; set; } = true;

        /// <summary>
        /// The element, id attribute and text attribute of the override file's entries (the text is
        /// the element's content when no text attribute is named).
        /// </summary>
        public string ResourceTagName { get; set; } = "Resource";

        public string ResourceIdAttrName { get; set; } = "Id";

        public string ResourceTextAttrName { get; set; }

        /// <summary>
        /// Keeps the files read, so that they are read once.
        /// </summary>
        public bool Cached { get; set; }

        /// <summary>
        /// The override file: OverrideFilename (from the site root, {0} taking no part), or
        /// OverridePath + (OverrideName or UserControlName) + ".{language}.xml"; both may be written
        /// with backslashes.
        /// </summary>
        public string OverrideName { get; set; }

        public string OverridePath { get; set; }

        public string OverrideFilename { get; set; }

        public string this[string key]
        {
            get { return GetResource(key); }
        }

        /// <summary>
        /// Loads the texts and labels the runtime page's controls whose ids are resource keys.
        /// </summary>
        public void LoadLanguageProfile()
        {
            BindResource();
            if (RuntimePage != null)
            {
                Label(RuntimePage);
            }
        }

        private void Label(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                string text;
                if (c.ID != null && _texts.TryGetValue(c.ID, out text))
                {
                    System.Reflection.PropertyInfo p = c is System.Web.UI.HtmlControls.HtmlInputControl ? c.GetType().GetProperty("Value") : c.GetType().GetProperty("Text");
                    if (p != null && p.CanWrite && p.PropertyType == typeof(string))
                    {
                        p.SetValue(c, text, null);
                    }
                }
                Label(c);
            }
        }

        private void BindOverride()
        {
            string file = OverrideFilename;
            if (string.IsNullOrEmpty(file) && !string.IsNullOrEmpty(OverridePath))
            {
                file = OverridePath.TrimEnd('\\', '/') + "/" + (OverrideName ?? UserControlName) + ".{0}.xml";
            }
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            file = Path.Combine(HttpRuntime.AppDomainAppPath, file.Replace('\\', '/').TrimStart('/'));
            string path = string.Format(file, string.IsNullOrEmpty(CurrentLanguage) ? DefaultLanguage : CurrentLanguage);
            if (!File.Exists(path))
            {
                path = string.Format(file, DefaultLanguage);
            }
            if (!File.Exists(path))
            {
                return;
            }
            Dictionary<string, string> texts = Cached ? (Dictionary<string, string>)HttpRuntime.Cache[path] : null;
            if (texts == null)
            {
                texts = new Dictionary<string, string>();
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                foreach (XmlElement e in doc.DocumentElement.SelectNodes("//" + ResourceTagName))
                {
                    texts[e.GetAttribute(ResourceIdAttrName)] = string.IsNullOrEmpty(ResourceTextAttrName) ? e.InnerText : e.GetAttribute(ResourceTextAttrName);
                }
                if (Cached)
                {
                    HttpRuntime.Cache.Insert(path, texts, new System.Web.Caching.CacheDependency(path));
                }
            }
            if (!Combined)
            {
                _texts.Clear();
            }
            foreach (KeyValuePair<string, string> t in texts)
            {
                _texts[t.Key] = t.Value;
            }
        }
    }
}
