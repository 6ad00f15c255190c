/*
 * Renders a tree of nodes as HTML: Render writes a div carrying the client id, and RenderNodes
 * walks the nodes depth-first, writing one nested ul for each non-empty child list.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace UIControls.WebTree
{
    /// <summary>
    /// A tree of nodes rendered as nested lists; each item carries its node's tag.
    /// </summary>
    public class WebTree : WebControl
    {
        public List<Node> Nodes = new List<Node>();

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div id=\"{0}\" class=\"webtree\">", ClientID);
            RenderNodes(writer, Nodes);
            writer.Write("</div>");
        }

        private static void RenderNodes(HtmlTextWriter writer, List<Node> nodes)
        {
            // An empty list writes nothing, so leaf nodes get no empty ul.
            if (nodes.Count == 0)
            {
                return;
            }
            writer.Write("<ul>");
            foreach (Node n in nodes)
            {
                // Tag and Text are HTML-encoded. A null Tag writes an empty attribute, because
                // Convert.ToString gives an empty string for null.
                writer.Write("<li data-tag=\"{0}\">{1}", HttpUtility.HtmlAttributeEncode(System.Convert.ToString(n.Tag)), HttpUtility.HtmlEncode(n.Text));
                RenderNodes(writer, n.Nodes);
                writer.Write("</li>");
            }
            writer.Write("</ul>");
        }
    }
}
