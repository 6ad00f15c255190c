using System;
using System.Web;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// A part that shows a web page (Url) or the HTML it is given (ContentHtml), whichever was
    /// given last.
    /// </summary>
    [Serializable]
    public class WebLink : DashboardComponent
    {
        private string url;
        private string contentHtml;

        public string Url
        {
            get { return url; }
            set { url = value; contentHtml = null; }
        }

        public string ContentHtml
        {
            get { return contentHtml; }
            set { contentHtml = value; url = null; }
        }

        public override string Render()
        {
            string body = !string.IsNullOrEmpty(Url)
                ? string.Format("<iframe src=\"{0}\"></iframe>", HttpUtility.HtmlAttributeEncode(Url))
                : ContentHtml ?? string.Empty;
            return string.Format("<div id=\"{0}\" class=\"part weblink\"><div class=\"caption\">{1}</div>{2}</div>", ClientId, HttpUtility.HtmlEncode(Caption), body);
        }
    }
}
