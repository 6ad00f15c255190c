/*
 * Builds the schema tree of one part's cube for the dialog and lets the user set, remove or clear
 * filter criteria keyed by node tag. OnLoad finds the container among the session's open designers
 * and the part by its id, then fills the tree by mode on every request. The criterion list is
 * bound only on the first load. The button handlers change FilterCriterion, and OnPreRender runs
 * after them, so the criteria tree lists the state they leave.
 */
using System;
using System.Collections;
using System.Linq;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.UIFramework.FilterInterface;
using UIControls.WebTree;

namespace RenmeDor
{
    /// <summary>
    /// The schema tree of a part's cube (~/dashboard/dialogs/common/SchemaTree.aspx?containerId=…
    /// &amp;partId=…&amp;mode=all|measures|dimensions|attributes|time|kpis) and the filter criteria the
    /// session keeps per tree node (set, removed or released by the form's buttons).
    /// </summary>
    public partial class SchemaTreePage : BasePage
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            DashboardContainer container = (DashboardContainer)CurrentSession.Designers[new Guid(Request.QueryString["containerId"])];
            CubeBasedComponent part = (CubeBasedComponent)container.FindColumnById(Request.QueryString["partId"]).InnerComponent;
            SchemaTree tree = new SchemaTree(Tree, part.LoadCubeSchema(), part, new global::UIControls.LanguageProcessor2(), CurrentLanguage);
            // The tree is rebuilt on postbacks too; a missing mode or any mode other than the five
            // listed builds the full tree.
            switch (Request.QueryString["mode"])
            {
                case "measures":
                    tree.BuildMeasuresOnly(string.Empty);
                    break;
                case "dimensions":
                    tree.BuildDimensionOnly(false);
                    break;
                case "attributes":
                    tree.BuildDimensionOnly(true);
                    break;
                case "time":
                    tree.BuildTimeDimensionOnly();
                    break;
                case "kpis":
                    tree.EnumKPIs();
                    break;
                default:
                    tree.Build();
                    break;
            }
            if (!IsPostBack)
            {
                // Binding the enum's names lets SetCriterion turn the selected value back into the
                // enum with Enum.Parse.
                Criterion.DataSource = Enum.GetNames(typeof(NodeCriterion));
                Criterion.DataBind();
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Ordering by the key's string form keeps the listing stable across requests; Trim
            // drops the trailing spaces left when First and Second are empty.
            foreach (DictionaryEntry entry in FilterCriterion.List.Cast<DictionaryEntry>().OrderBy(x => x.Key.ToString()))
            {
                IMdxFilterNodeCriterion c = (IMdxFilterNodeCriterion)entry.Value;
                Criteria.Nodes.Add(new Node { Tag = entry.Key, Text = string.Format("{0} {1} {2} {3}", entry.Key, c.Criterion, c.First, c.Second).Trim() });
            }
        }

        /// <summary>
        /// The tree node of the tag; no tag means the root.
        /// </summary>
        private Node NodeOf(string tag)
        {
            // A new node that carries only the tag stands for the tree node; it is not looked up
            // in Tree.
            return string.IsNullOrEmpty(tag) ? null : new Node { Tag = tag };
        }

        protected void SetCriterion(object sender, EventArgs e)
        {
            // The selected name is parsed into the enum and passed as its integer value.
            FilterCriterion.Set(NodeOf(NodeTag.Text), new MdxFilterTree(), (int)Enum.Parse(typeof(NodeCriterion), Criterion.SelectedValue), First.Text, Second.Text);
        }

        protected void RemoveCriterion(object sender, EventArgs e)
        {
            FilterCriterion.Remove(NodeOf(NodeTag.Text));
        }

        protected void ReleaseCriteria(object sender, EventArgs e)
        {
            FilterCriterion.Release();
        }
    }
}
