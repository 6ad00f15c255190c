using System;
using System.Linq;
using System.Web.UI.WebControls;
using RenmeDor.Adapter.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The custom groups of one attribute of an Analyzer part
    /// (~/dashboard/dialogs/customgroup/ItemsEditor.aspx?containerId=…&amp;partId=…&amp;owner=[Dim].[Attr]
    /// &amp;src=…&amp;newTable=…), where the group editor returns to: a group is opened, copied (the
    /// editor opens the copy) or a new one started in the editor.
    /// </summary>
    public partial class ItemsEditorPage : CubePage
    {
        protected override void OnLoad(EventArgs e)
        {
            ParseRequest();
            base.OnLoad(e);
            if (!IsPostBack)
            {
                foreach (IGroupItem gi in Level.GroupItems)
                {
                    Items.Items.Add(new ListItem(gi.Name, gi.Id.ToString()));
                }
            }
        }

        /// <summary>
        /// The level of the owner ([Dim].[Attr] or [Dim].[Attr].[Level]) in the part.
        /// </summary>
        private IMdxLevel Level
        {
            get
            {
                string[] names = Request.QueryString["owner"].Replace("[", string.Empty).Replace("]", string.Empty).Split('.');
                IMdxDimension dim = (IMdxDimension)Component.Invoke("FindDimension", names[0] + "." + names[1]);
                return dim.Levels[names[names.Length - 1]];
            }
        }

        private void OpenEditor(string query)
        {
            Response.Redirect(string.Format("MemberGroupEditor.aspx?containerId={0}&partId={1}&owner={2}&src={3}&newTable={4}&from=items{5}",
                ContainerId, PartId, Server.UrlEncode(Request.QueryString["owner"]), Server.UrlEncode(Request.QueryString["src"]), Request.QueryString["newTable"], query));
        }

        protected void EditClick(object sender, EventArgs e)
        {
            OpenEditor("&itemId=" + Items.SelectedValue);
        }

        protected void NewClick(object sender, EventArgs e)
        {
            OpenEditor(string.Empty);
        }

        /// <summary>
        /// A copy of the selected group, named "Copy of …" (again while the name is taken), joins
        /// the attribute; the editor opens it as a copy (its Cancel drops it).
        /// </summary>
        protected void CopyClick(object sender, EventArgs e)
        {
            IMdxLevel level = Level;
            IGroupItem origin = level.GroupItems.First(g => g.Id.ToString() == Items.SelectedValue);
            IGroupItem copy = (IGroupItem)((ICloneable)origin).Clone();
            copy.Id = level.GroupItems.Max(g => g.Id) + 1;
            copy.Name = "Copy of " + origin.Name;
            while (level.GroupHashes.ContainsKey(copy.Name))
            {
                copy.Name = "Copy of " + copy.Name;
            }
            level.GroupItems.Add(copy);
            level.GroupHashes[copy.Name] = copy;
            OpenEditor("&copy=1&itemId=" + copy.Id);
        }
    }
}
