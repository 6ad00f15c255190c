using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using RenmeDor.Adapter.StdInterface;

/// <summary>
/// The controls a group item editor declares and what each kind of group item supplies.
/// </summary>
public abstract partial class GroupItemEditorPage
{
    protected Label ErrorMessage;
    protected DropDownList Attributes;
    protected ListControl MeasureList;
    protected Label DimensionLabel;
    protected TextBox NameField;
    protected Label CountLabel;
    protected ListBox MemberList;
    protected HtmlTable MemberListTable;

    /// <summary>
    /// A new item on the level from the page's values.
    /// </summary>
    protected abstract IGroupItem CreateItem(IMdxLevel level);

    /// <summary>
    /// A new, empty item of the page's kind on the level.
    /// </summary>
    protected abstract IGroupItem CreateItemInstance(IMdxLevel level);

    /// <summary>
    /// The edited item, changed to the page's values.
    /// </summary>
    protected abstract IGroupItem UpdateItem();

    protected abstract void LoadItem(IGroupItem item);

    protected abstract void UpdateItemProperties(IGroupItem item);
}
