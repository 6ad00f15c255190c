/*
 * Gathers meta tags and stylesheet names while the page runs, and when the page raises
 * PreRenderComplete adds them to its head as HtmlMeta and HtmlLink controls. Registering only
 * stores pairs and names in lists, so nothing reaches the page until that event, and calls made
 * after it do not show up in this render.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace AnalyzerMobile.Web
{
    /// <summary>
    /// Collects the meta tags and stylesheets a page registers and adds them to the page's head
    /// (a head with runat="server") before it renders.
    /// </summary>
    public class ClientResourceManager
    {
        private readonly Page _page;
        private readonly string _scriptPath;
        private readonly string _styleSheetPath;
        private readonly List<KeyValuePair<string, string>> _metaTags = new List<KeyValuePair<string, string>>();
        private readonly List<string> _styles = new List<string>();

        public ClientResourceManager(Page page, string scriptPath, string styleSheetPath)
        {
            _page = page;
            _scriptPath = scriptPath;
            _styleSheetPath = styleSheetPath;
            // Subscribing here means every RegisterMetaTag and RegisterStyleInclude call made
            // before PreRenderComplete is included. Duplicate registrations are kept, and each one
            // adds its own element.
            _page.PreRenderComplete += AddToHeader;
        }

        public void RegisterMetaTag(string name, string content)
        {
            _metaTags.Add(new KeyValuePair<string, string>(name, content));
        }

        /// <summary>
        /// Links the stylesheet &lt;styleSheetPath&gt;/&lt;name&gt;.css.
        /// </summary>
        public void RegisterStyleInclude(string name)
        {
            _styles.Add(name);
        }

        private void AddToHeader(object sender, EventArgs e)
        {
            // Meta tags go into the head first, in the order they were registered, and the
            // stylesheet links follow.
            foreach (KeyValuePair<string, string> tag in _metaTags)
            {
                HtmlMeta meta = new HtmlMeta();
                meta.Name = tag.Key;
                meta.Content = tag.Value;
                _page.Header.Controls.Add(meta);
            }
            foreach (string style in _styles)
            {
                HtmlLink link = new HtmlLink();
                // With styleSheetPath "styles" and name "mobile", the href is "styles/mobile.css".
                link.Href = string.Format("{0}/{1}.css", _styleSheetPath, style);
                link.Attributes["rel"] = "stylesheet";
                link.Attributes["type"] = "text/css";
                _page.Header.Controls.Add(link);
            }
        }
    }
}
