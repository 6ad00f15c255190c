using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using RenmeDor.Adapter.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The editor of a custom group of members on an attribute of an Analyzer part
    /// (~/dashboard/dialogs/customgroup/MemberGroupEditor.aspx, with the query values
    /// GroupItemEditorPage reads): its name, caption, visibility, aggregation and the members and
    /// other groups of the attribute it holds.
    /// </summary>
    public partial class MemberGroupEditorPage : GroupItemEditorPage
    {
        protected override bool IsItemVisible
        {
            get { return VisibleBox.Checked; }
        }

        protected override void OnLoad(EventArgs e)
        {
            ParseRequest();
            base.OnLoad(e);
            if (!IsPostBack)
            {
                LoadProperties();
                if (Members.Items.Count == 0)
                {
                    ListChildren(null, null, Members);
                }
                // An attribute dropped from the schema tree that the table does not show yet.
                if (Members.Items.Count == 0 && Attributes.SelectedValue != string.Empty)
                {
                    foreach (SchemaMember m in ListMembers())
                    {
                        Members.Items.Add(new ListItem(m.Name, "1$$$" + HttpUtility.HtmlAttributeEncode(m.Description)));
                    }
                }
            }
        }

        protected override IGroupItem CreateItemInstance(IMdxLevel level)
        {
            return new MemberGroupItem { Level = level, Id = level.GroupItems.Select(g => g.Id).DefaultIfEmpty(0).Max() + 1 };
        }

        protected override IGroupItem CreateItem(IMdxLevel level)
        {
            IGroupItem gi = CreateItemInstance(level);
            UpdateItemProperties(gi);
            ValidateItem(gi);
            return gi;
        }

        /// <summary>
        /// The edited group with the page's values, once a copy with them is valid.
        /// </summary>
        protected override IGroupItem UpdateItem()
        {
            IGroupItem gi = FindItem();
            IGroupItem changed = (IGroupItem)((ICloneable)gi).Clone();
            UpdateItemProperties(changed);
            ValidateItem(changed);
            UpdateItemProperties(gi);
            return gi;
        }

        protected override void LoadItem(IGroupItem item)
        {
            MemberGroupItem gi = (MemberGroupItem)item;
            NameField.Text = gi.Name;
            CaptionField.Text = gi.Caption;
            VisibleBox.Checked = gi.Visible;
            ddlAggregation.SelectedValue = gi.Aggregation.ToString();
            ListChildren(gi, gi.Members, Members);
        }

        /// <summary>
        /// Values of the members box: "0$$$" and a group's id or name, "1$$$" and a member's
        /// attribute-encoded unique name.
        /// </summary>
        protected override void UpdateItemProperties(IGroupItem item)
        {
            MemberGroupItem gi = (MemberGroupItem)item;
            gi.Name = NameField.Text;
            gi.Caption = CaptionField.Text;
            gi.Visible = VisibleBox.Checked;
            gi.Aggregation = (GroupAggregation)Enum.Parse(typeof(GroupAggregation), ddlAggregation.SelectedValue);
            gi.Members.Clear();
            foreach (ListItem li in Members.Items.Cast<ListItem>().Where(i => i.Selected))
            {
                string[] value = li.Value.Split(new[] { "$$$" }, 2, StringSplitOptions.None);
                IGroupItem group = value[0] == "0" ? gi.Level.GroupItems.FirstOrDefault(g => g.Id.ToString() == value[1] || g.Name == value[1]) : null;
                if (group != null)
                {
                    gi.Members.Add(new SpecializedMember { MemberType = SpecializedMemberType.Group, Name = group.Name, Caption = group.Name });
                }
                else if (value[0] == "1")
                {
                    gi.Members.Add(new SpecializedMember { MemberType = SpecializedMemberType.Member, Name = HttpUtility.HtmlDecode(value[1]), Caption = li.Text });
                }
            }
        }

        protected void OkClick(object sender, EventArgs e)
        {
            Confirm();
        }

        protected void CancelClick(object sender, EventArgs e)
        {
            Cancel();
        }

        protected void EvaluateClick(object sender, EventArgs e)
        {
            Evaluate();
        }
    }
}
