using System.Drawing;

namespace AnalyzerMobile.Web.UI
{
    /// <summary>
    /// What a click on a member of the hierarchy list does: run its script or list its children.
    /// </summary>
    public enum MemberClickAction
    {
        Exec,
        Expand
    }

    /// <summary>
    /// Lists the members under a key (or found by a search text).
    /// </summary>
    public delegate System.Collections.Generic.List<HierarchyMember> HierarchyQueryCallback(string key);

    /// <summary>
    /// Removes the members of these keys.
    /// </summary>
    public delegate void HierarchyEditCallback(System.Collections.Generic.List<string> keys);

    /// <summary>
    /// An entry of the hierarchy list.
    /// </summary>
    public class HierarchyMember
    {
        public HierarchyMember(string key, string name)
        {
            Key = key;
            Name = name;
            BackgroundColor = Color.Empty;
        }

        public string Key { get; set; }

        public string Name { get; set; }

        public bool IsLeaf { get; set; }

        public MemberClickAction ClickAction { get; set; }

        /// <summary>
        /// The script run on a click when ClickAction is Exec.
        /// </summary>
        public string ClientScript { get; set; }

        public Color BackgroundColor { get; set; }
    }
}
