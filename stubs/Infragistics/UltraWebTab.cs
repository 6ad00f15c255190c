// Stand-in for the Infragistics UltraWebTab control (Infragistics.WebUI.UltraWebTab): a tab strip
// whose tabs hold their controls; every tab renders, each with its caption, as the dialogs post
// the values of all their tabs at once.

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Infragistics.WebUI.UltraWebTab
{
    /// <summary>
    /// A tab strip: the Tab controls written inside it.
    /// </summary>
    [ParseChildren(false)]
    public class UltraWebTab : WebControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div id=\"{0}\" class=\"ultrawebtab\">", ClientID);
            RenderChildren(writer);
            writer.Write("</div>");
        }
    }

    /// <summary>
    /// A tab with its caption and the controls written inside it.
    /// </summary>
    [ParseChildren(false)]
    public class Tab : WebControl
    {
        public string Text { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"tab\"><div class=\"tabcaption\">{0}</div>", HttpUtility.HtmlEncode(Text));
            RenderChildren(writer);
            writer.Write("</div>");
        }
    }
}
