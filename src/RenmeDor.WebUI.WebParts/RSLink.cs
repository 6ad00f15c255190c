using System;
using System.Web;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// A link to a Reporting Services report; the action registered for its next redraw goes out
    /// with that drawing.
    /// </summary>
    [Serializable]
    public class RSLink : DashboardComponent
    {
        public string PostRedraw = string.Empty;

        public void RegisterPostRedraw(string action)
        {
            PostRedraw = action;
        }

        public override string Render()
        {
            string html = string.Format("<div id=\"{0}\" class=\"part rslink\" data-postredraw=\"{1}\"><div class=\"caption\">{2}</div></div>", ClientId,
                HttpUtility.HtmlAttributeEncode(PostRedraw), HttpUtility.HtmlEncode(Caption));
            PostRedraw = string.Empty;
            return html;
        }
    }
}
