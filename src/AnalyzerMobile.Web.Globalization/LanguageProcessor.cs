using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;

namespace AnalyzerMobile.Web.Globalization
{
    /// <summary>
    /// The terms of a language file: &lt;Control Id="…" Text="…"/&gt; elements, looked up by Id.
    /// </summary>
    public class LanguageProcessor
    {
        private readonly Dictionary<string, string> _terms = new Dictionary<string, string>();

        public string Filename { get; set; }

        /// <summary>
        /// The translation of a term, or null.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string text;
                return _terms.TryGetValue(key, out text) ? text : null;
            }
        }

        internal IDictionary<string, string> Terms
        {
            get { return _terms; }
        }

        /// <summary>
        /// Reads the terms of the file Filename.
        /// </summary>
        public void Load()
        {
            _terms.Clear();
            foreach (XElement term in XDocument.Load(Filename).Descendants("Control"))
            {
                _terms[(string)term.Attribute("Id")] = (string)term.Attribute("Text");
            }
        }

        /// <summary>
        /// Sets the text of each control of the page whose ID names a term.
        /// </summary>
        public void TranslatePage(Page page)
        {
            Translate(page);
        }

        private void Translate(Control control)
        {
            string text = control.ID == null ? null : this[control.ID];
            if (text != null && control is ITextControl)
            {
                ((ITextControl)control).Text = text;
            }
            else if (text != null && control is IButtonControl)
            {
                ((IButtonControl)control).Text = text;
            }
            foreach (Control child in control.Controls)
            {
                Translate(child);
            }
        }
    }
}
