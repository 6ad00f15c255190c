// Stand-in for the Infragistics UltraWebNavigator tree control (Infragistics.WebUI.UltraWebNavigator):
// the members the schema tree calls, rendering the nodes as nested lists.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Infragistics.WebUI.UltraWebNavigator
{
    /// <summary>
    /// A tree control; each node renders as a list item with its image, text and tag.
    /// </summary>
    public class UltraWebTree : WebControl
    {
        private readonly Nodes nodes = new Nodes();

        public Nodes Nodes
        {
            get { return nodes; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div id=\"{0}\" class=\"ultrawebtree\">", ClientID);
            nodes.Render(writer);
            writer.Write("</div>");
        }
    }

    /// <summary>
    /// A node of the tree.
    /// </summary>
    public class Node
    {
        private readonly Nodes nodes = new Nodes();

        public string Text = string.Empty;
        public string ImageUrl = string.Empty;
        public object Tag;
        public bool Expanded;

        public Nodes Nodes
        {
            get { return nodes; }
        }

        /// <summary>
        /// Shows the node's children, and with expandChildren theirs too.
        /// </summary>
        public void Expand(bool expandChildren)
        {
            Expanded = true;
            if (expandChildren)
            {
                foreach (Node n in nodes)
                {
                    n.Expand(true);
                }
            }
        }
    }

    /// <summary>
    /// The child nodes of a tree or a node.
    /// </summary>
    public class Nodes : IEnumerable
    {
        private readonly List<Node> list = new List<Node>();

        public int Count
        {
            get { return list.Count; }
        }

        public Node this[int index]
        {
            get { return list[index]; }
        }

        public Node Add(Node node)
        {
            list.Add(node);
            return node;
        }

        /// <summary>
        /// Orders the nodes by text, ignoring case when asked; recursive sorts the children too.
        /// </summary>
        public void Sort(bool ignoreCase, bool recursive)
        {
            StringComparer comparer = ignoreCase ? StringComparer.CurrentCultureIgnoreCase : StringComparer.CurrentCulture;
            List<Node> sorted = new List<Node>(list);
            list.Clear();
            list.AddRange(sorted.OrderBy(n => n.Text, comparer));
            if (recursive)
            {
                list.ForEach(n => n.Nodes.Sort(ignoreCase, true));
            }
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }

        internal void Render(HtmlTextWriter writer)
        {
            if (list.Count == 0)
            {
                return;
            }
            writer.Write("<ul>");
            foreach (Node n in list)
            {
                writer.Write("<li data-tag=\"{0}\" class=\"{1}\"><img src=\"{2}\" alt=\"\"/>{3}", HttpUtility.HtmlAttributeEncode(Convert.ToString(n.Tag)),
                    n.Expanded ? "expanded" : "collapsed", HttpUtility.HtmlAttributeEncode(n.ImageUrl), HttpUtility.HtmlEncode(n.Text));
                n.Nodes.Render(writer);
                writer.Write("</li>");
            }
            writer.Write("</ul>");
        }
    }
}
