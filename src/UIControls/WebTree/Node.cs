using System.Collections.Generic;

namespace UIControls.WebTree
{
    /// <summary>
    /// A node of a WebTree: its text, the key (Tag) the page knows it by, and its child nodes.
    /// </summary>
    public class Node
    {
        public string Text = string.Empty;
        public object Tag;
        public List<Node> Nodes = new List<Node>();
    }
}
