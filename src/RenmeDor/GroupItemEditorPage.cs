/*
 * Drives a dialog page for creating or editing a group item on the first level of a cube dimension
 * attribute. ParseRequest reads the query string first. LoadProperties then fills the form from
 * one of three sources: the schema tree command parameters, an owner passed from a menu, or an
 * existing item found by id. SaveProperties checks visibility and name uniqueness, creates or
 * updates the item and re-keys the level's group hash. Confirm or Cancel then redirects back to
 * the items editor or closes the dialog. Dimension name, new-table flag and the item's old name
 * and caption live in ViewState so they survive postbacks, while the other fields are read again
 * on each request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using RenmeDor;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using System.Data;
using RenmeDor.Essential;
using RenmeDor.Subscription;
using System.Text.RegularExpressions;

public partial class GroupItemEditorPage : CubePage
{
    #region Variables
    /// <summary>
    /// Kept in ViewState so the dimension chosen on the first request survives postbacks; reads as
    /// an empty string when never set.
    /// </summary>
    protected string DimensionName
    {
        get
        {
            object ret = ViewState["DimensionName"];
            return (ret != null) ? (string)ret : String.Empty;
        }
        set
        {
            ViewState["DimensionName"] = value;
        }
    }

    /// <summary>
    /// Persisted in ViewState; once true it stays true for the page, because ParseRequest only
    /// re-reads the newTable query value while this is false.
    /// </summary>
    protected bool NewTable
    {
        get
        {
            object ret = ViewState["NewTable"];
            return ((ret != null) ? (bool)ret : false);
        }
        set
        {
            ViewState["NewTable"] = value;
        }
    }

    /// <summary>
    /// Name the item had when the page loaded it; SaveProperties compares it with the new name to
    /// allow an unchanged name and to re-key the level's group hash.
    /// </summary>
    protected string OldName
    {
        get
        {
            object ret = ViewState["OldName"];
            return (ret != null) ? (string)ret : String.Empty;
        }
        set
        {
            ViewState["OldName"] = value;
        }
    }

    protected string OldCaption
    {
        get
        {
            object ret = ViewState["OldCaption"];
            return (ret != null) ? (string)ret : String.Empty;
        }
        set
        {
            ViewState["OldCaption"] = value;
        }
    }

    /// <summary>
    /// -1 means no item id was given, so a new item is being created.
    /// </summary>
    private int _itemId = -1;
    private string _refId = String.Empty;
    private string _copy = String.Empty;
    private string _owner = String.Empty;
    private string _from = String.Empty;
    private string _cmd = String.Empty;
    private string _param = String.Empty;
    /// <summary>
    /// Three cube fields taken from positions 4 to 6 of the colon-separated param; the default is
    /// only replaced when ParseRequest parses a param.
    /// </summary>
    private string[] _cubeData = new string[] { "-1", "", "" };
    private string _objType = String.Empty;
    private string _objParent = String.Empty;
    private string _objName = String.Empty;
    /// <summary>
    /// True when the command was appendfilter; changes how the dimension name is parsed and makes
    /// the temporary dimension a single filter.
    /// </summary>
    private bool _isFilter = false;

    protected string From
    {
        get
        {
            return _from;
        }
    }

    private string _src = String.Empty;
    protected string Src
    {
        get
        {
            return _src;
        }
        set
        {
            _src = value;
        }
    }

    protected string Owner
    {
        get
        {
            return _owner;
        }
        set
        {
            _owner = value;
        }
    }

    protected string Copy
    {
        get
        {
            return _copy;
        }
    }
    #endregion

    #region Controls
    /// <summary>
    /// Returns null here, which makes OnLoadComplete skip the schema version check; a subclass can
    /// supply the row to hide.
    /// </summary>
    protected virtual HtmlTableRow CaptionRow
    {
        get
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the item being saved will be visible; false here, so SaveProperties then requires
    /// some other visible item on the level.
    /// </summary>
    protected virtual bool IsItemVisible
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Cap passed to each schema children query in ListMembers.
    /// </summary>
    protected virtual int MemberListLimit
    {
        get
        {
            return 500;
        }
    }
    #endregion

    /// <summary>
    /// A locale id stored in session under __CurrentLocaleId wins over the current session's
    /// locale; the stored value must be a boxed int for the cast to succeed.
    /// </summary>
    protected int GetCurrentLocaleId()
    {
        object localeObj = Session["__CurrentLocaleId"];

        if (localeObj != null)
            return (int)localeObj;

        return CurrentSession.CurrentLocaleId;
    }

    protected override void OnLoadComplete(EventArgs e)
    {
        if (CaptionRow != null)
        {
            CubeSchema schema = LoadCubeSchema();

            // Hides the caption row when the schema version number is below 10, so 9.5 hides it
            // and 10 keeps it.
            if ((schema != null) && (schema.VersionNumber < 10d))
            {
                CaptionRow.Style[HtmlTextWriterStyle.Display] = "none";
            }
        }

        base.OnLoadComplete(e);
    }

    protected CubeSchema LoadCubeSchema()
    {
        return (CubeSchema)Component.Invoke("LoadCubeSchema", null);
    }

    protected void ClearErrorMessage()
    {
        ErrorMessage.Text = String.Empty;
        ErrorMessage.Visible = false;
    }

    protected void RefreshCharts()
    {
        Component["RefreshCharts"] = true;
    }

    protected override void ParseRequest()
    {
        base.ParseRequest();

        string itemId = Request.QueryString["itemId"];

        // An absent or empty itemId gives -1 for a new item; a non-numeric value makes int.Parse
        // throw FormatException.
        _itemId = String.IsNullOrEmpty(itemId) ? -1 : int.Parse(itemId);
        _from = Request.QueryString["from"];
        _src = Request.QueryString["src"];
        _owner = Request.QueryString["owner"];
        _copy = Request.QueryString["copy"];
        _refId = Request.QueryString["refId"];

        // When only a refId is given, the owner is taken from the referenced member's dimension
        // full name, which later sends LoadProperties down the menu path instead of the schema
        // tree path.
        if (!string.IsNullOrEmpty(_refId) && string.IsNullOrEmpty(_owner))
        {
            // Should be only applicable for new item page now.
            IMdxMember m = (IMdxMember)Component.Invoke("GetMemberByRefId", new string[] { _refId });

            if (m != null)
                _owner = m.Level.Dimension.FullName;
        }

        if (NewTable == false)
        {
            string newTable = Request.QueryString["newTable"];
            // A missing value means false; any text other than true or false makes bool.Parse
            // throw.
            NewTable = (String.IsNullOrEmpty(newTable) == false && bool.Parse(newTable));
        }

        // Only a new item without an owner comes from the schema tree, so only then are cmd and
        // param read.
        if ((_itemId == -1) && String.IsNullOrEmpty(_owner))
        {
            _cmd = Request.QueryString["cmd"];
            _param = Request.QueryString["param"];

            // param needs at least ten colon-separated fields: 4 to 6 are cube data, 7 the object
            // type, 8 the parent name and 9 the object name; for example
            // a:b:c:d:1:x:y:level:Date.Year:z gives type level and parent Date.Year.
            string[] pair = _param.Split(new char[] { ':' });
            _cubeData = new string[] { pair[4], pair[5], pair[6] };
            _objType = pair[7];
            _objParent = pair[8];
            _objName = pair[9];

            _isFilter = _cmd.Equals("appendfilter");
        }
    }

    /// <summary>
    /// For a filter the name comes from the object name, otherwise from the parent; a hierarchy
    /// always uses its own name and a non-filter dimension its parent. In the split cases only the
    /// part before the first dot is kept, so a level filter on Date.Year gives Date.
    /// </summary>
    protected string ParseDimensionName()
    {
        if (_isFilter)
        {
            if (_objType.Equals("hierarchy"))
                return _objName;
            else
                return _objName.Split(new char[] { '.' })[0];
        }
        else
        {
            if (_objType.Equals("hierarchy"))
                return _objName;
            else if (_objType.Equals("dimension"))
                return _objParent;
            else
                return _objParent.Split(new char[] { '.' })[0];
        }
    }

    /// <summary>
    /// Opens a connection from the component, checks the name before reloading members, and closes
    /// the connection in finally even when a check throws.
    /// </summary>
    protected void ReloadMembers(IGroupItem gi)
    {
        IDbConnection conn = null;
        try
        {
            conn = ((CubeBasedComponent)Component).GetConnection();

            gi.ValidateName(conn);
            gi.ReloadMembers(conn);
        }
        finally
        {
            Utility.CloseConnection(conn);
        }
    }


    /// <summary>
    /// Same connection handling as ReloadMembers; the name is checked before the full validation
    /// runs.
    /// </summary>
    protected void ValidateItem(IGroupItem gi)
    {
        IDbConnection conn = null;
        try
        {
            conn = ((CubeBasedComponent)Component).GetConnection();

            gi.ValidateName(conn);
            gi.Validate(conn);
        }
        finally
        {
            Utility.CloseConnection(conn);
        }
    }

    /// <summary>
    /// Name check alone, with the connection closed in finally.
    /// </summary>
    protected void ValidateName(IGroupItem gi)
    {
        IDbConnection conn = null;
        try
        {
            conn = ((CubeBasedComponent)Component).GetConnection();

            gi.ValidateName(conn);
        }
        finally
        {
            Utility.CloseConnection(conn);
        }
    }

    /// <summary>
    /// Replays the schema tree command with fields 7 to 9 rewritten to dimension, DimensionName and
    /// the selected attribute, so the component adds that attribute as a dimension. Returns null
    /// when the component does not consume the request, otherwise whatever FindDimension returns
    /// for the selected attribute.
    /// </summary>
    protected IMdxDimension CreateTempDimension()
    {
        CubeBasedComponent cbc = (CubeBasedComponent)Component;
        string[] pair = _param.Split(new char[] { ':' });
        pair[7] = "dimension";
        pair[8] = DimensionName;
        pair[9] = Attributes.SelectedValue;

        bool consumed = false;
        try
        {
            // ForceIgnoreStep and NeedCompletion are restored in finally even if ConsumeRequest
            // throws; PendingCompletion is set true for commands without filter in their name and
            // is left as set.
            cbc["ForceIgnoreStep"] = true;
            cbc["PendingCompletion"] = !_cmd.ToLower().Contains("filter");
            cbc.NeedCompletion = false;
            consumed = cbc.ConsumeRequest(_cmd, string.Join(":", pair));
        }
        finally
        {
            cbc["ForceIgnoreStep"] = false;
            cbc.NeedCompletion = true;
        }

        if (consumed == false)
            return null;

        IMdxDimension dim = cbc.FindDimension(Attributes.SelectedValue);

        // A dimension added from a filter command becomes a single filter on its first level.
        if ((_isFilter) && (dim != null))
        {
            dim.IsSingleFilter = true;
            dim.FilteredLevel = 0;
        }

        return dim;
    }

    /// <summary>
    /// With no owner the dimension is first created from the schema tree command; with an owner it
    /// is taken as already present. When dock is true the new item is added to the first level's
    /// group items.
    /// </summary>
    protected IGroupItem CreateNewGroupItem(bool dock)
    {
        CubeBasedComponent cbc = (CubeBasedComponent)Component;
        bool createSucceeded = false;

        if (String.IsNullOrEmpty(_owner) == true)
            createSucceeded = (CreateTempDimension() != null);
        else
            createSucceeded = true;

        if (createSucceeded == true)
        {
            IGroupItem gi = null;
            IMdxDimension dim = cbc.FindDimension(Attributes.SelectedValue);

            if ((dim != null) && (dim.Levels.Count > 0))
            {
                IMdxLevel level = dim.Levels[0];

                gi = CreateItem(level);

                if (gi != null)
                {
                    // Attach item to BO Group

                    if (dock == true)
                    {
                        level.GroupItems.Add(gi);
                    }

                    return gi;
                }
            }

            // Reached when creation succeeded but the dimension, its levels or the created item
            // are missing; a failed temporary dimension instead falls through to return null.
            if (gi == null)
                throw new Exception("Unable to create group item");
        }

        return null;
    }

    void ListAttributes(string dimName)
    {
        Attributes.Items.Clear();

        // Each pair's key becomes the list value and its value the shown text.
        foreach (KeyValuePair<string, string> kvp in GetAttributes(dimName))
            Attributes.Items.Add(new ListItem(kvp.Value, kvp.Key));
    }

    /// <summary>
    /// Builds the measure list from two sources: real measure levels of the component's first
    /// measures dimension, then the cube schema's measure objects. Levels linked to a created
    /// member are included only when includesLocal is true. Entries are gathered in a HashList
    /// keyed on the pair's Key before MeasureList is refilled.
    /// </summary>
    protected virtual void ListMeasures(bool includesLocal)
    {
        HashList<KeyValuePair<string, string>> htMeasures = new HashList<KeyValuePair<string, string>>("Key");
        MdxCollection cmdMeasures = (MdxCollection)Component["Measures"];

        if ((cmdMeasures != null) && (cmdMeasures.Count > 0))
        {
            IMdxDimension dim = cmdMeasures.Dimensions[0];
            foreach (IMdxLevel level in dim.Levels)
            {
                if (level.IsRealMeasure == true)
                {
                    if (((level.LinkedCreateMember != null) && (includesLocal == true)) ||
                        (level.LinkedCreateMember == null))
                        htMeasures.Add(new KeyValuePair<string, string>(level.Name, level.Caption));
                }
            }
        }

        foreach (RenmeDor.Adapter.StdInterface.Measure msr in LoadCubeSchema().MeasureObjects)
            htMeasures.Add(new KeyValuePair<string, string>(msr.Name, msr.Caption));
        
        MeasureList.Items.Clear();
        
        foreach (KeyValuePair<string, string> kvp in htMeasures)
            MeasureList.Items.Add(new ListItem(kvp.Value, kvp.Key));
    }

    /// <summary>
    /// Fills the check list in three passes: the given members, all pre-selected; then unselected
    /// groups from the level except thisItem and names already listed; then unselected schema
    /// members whose description was not listed. Values start with 0$$$ for groups and 1$$$ for
    /// members; level groups carry their id after the prefix, input groups their name, and member
    /// names are HTML-attribute encoded. Nothing is listed when no level is found.
    /// </summary>
    protected void ListChildren(IGroupItem thisItem, List<SpecializedMember> members, CheckBoxList listbox)
    {
        listbox.Items.Clear();

        IMdxLevel level = GetLevel();
        if (level != null)
        {
            Hashtable htGroups = new Hashtable();
            Hashtable htMembers = new Hashtable();

            if (members != null)
            {
                foreach (SpecializedMember member in members)
                {
                    ListItem li = null;
                    if (member.MemberType == SpecializedMemberType.Group)
                    {
                        li = new ListItem(member.Caption);
                        li.Value = String.Format("0$$${0}", member.Name);

                        // Tracks names already listed so the same groups are not added twice
                        // from the level; a repeated name in the input throws on Add.
                        htGroups.Add(member.Name, null);
                    }
                    else
                    {
                        li = new ListItem(member.Caption);
                        li.Value = String.Format("1$$${0}", HttpUtility.HtmlAttributeEncode(member.Name));

                        // As with groups, a repeated member name in the input makes Add throw.
                        htMembers.Add(member.Name, null);
                    }

                    li.Selected = true;
                    listbox.Items.Add(li);
                }
            }

            foreach (IGroupItem groupItem in level.GroupItems)
            {
                if ((groupItem != thisItem) && !htGroups.ContainsKey(groupItem.Name))
                {
                    ListItem li = new ListItem(groupItem.Name);
                    li.Value = String.Format("0$$${0}", groupItem.Id);

                    listbox.Items.Add(li);
                }
            }

            foreach (SchemaMember member in ListMembers())
            {
                if (!htMembers.ContainsKey(member.Description))
                {
                    ListItem li = new ListItem(member.Name);
                    li.Value = "1$$$" + HttpUtility.HtmlAttributeEncode(member.Description);
                    
                    listbox.Items.Add(li);
                }
            }
        }
    }

    /// <summary>
    /// Returns null when no attribute is selected; the shared connection is closed in finally
    /// whatever the queries do.
    /// </summary>
    protected SchemaMemberCollection ListMembers()
    {
        CubeBasedComponent cbc = (CubeBasedComponent)Component;
        ConnectionInfo ci = null;

        string dim = Attributes.SelectedValue;

        SharedConnection sc = new SharedConnection(cbc.DataSourceId, cbc.CatalogName);
        try
        {
            sc.Connection.Open();

            ISchemaReader reader = GOC.GetSchemaReader(cbc.DataSourceId, out ci);

            // Ignore DSO query whenever called from AM3 
            ci.IgnoreDSOQuery = true;
            ci.AddCalculatedMembers = false;

            SchemaMemberCollection childMembers = null;

            if (String.IsNullOrEmpty(dim) == false)
            {
                childMembers = reader.QueryChildren(sc.Connection, ci, cbc.CubeName, SchemaMemberType.Level, "member", String.Format("Dimension/{0}/Members/", dim), MemberListLimit);
                // When the top query yields exactly one member that has children, the list is
                // replaced by that member's children, going down one level only.
                if ((childMembers.Count == 1) && childMembers[0].HasChildren)
                {
                    // Get the smallest node
                    childMembers = reader.QueryChildren(sc.Connection, ci, cbc.CubeName, SchemaMemberType.Level, "member", String.Format("Dimension/{0}/Members/{1}", dim, childMembers[0].Description), MemberListLimit);
                }
            }

            return childMembers;
        }
        finally
        {
            if (sc != null)
                sc.Close();
        }
    }

    /// <summary>
    /// Fills the aggregation drop-down with the GroupAggregation enum names only when the control
    /// exists and is still empty, so repeated calls add nothing.
    /// </summary>
    protected void ListAggregations()
    {
        DropDownList ddlAggregation = (DropDownList)FindControl("ddlAggregation");
        if ((ddlAggregation != null) && (ddlAggregation.Items.Count == 0))
        {
            foreach (string aggrName in Enum.GetNames(typeof(GroupAggregation)))
            {
                ddlAggregation.Items.Add(aggrName);
            }
        }
    }

    protected void InitFromSchemaTree()
    {
        CubeBasedComponent cbc = (CubeBasedComponent)Component;

        // NewTable becomes true when the component has no data source (-1), catalog or cube yet;
        // nothing more happens if UpdateCubeData rejects the parsed cube fields.
        NewTable = (cbc.DataSourceId == -1 && String.IsNullOrEmpty(cbc.CatalogName) && String.IsNullOrEmpty(cbc.CubeName));

        if (cbc.UpdateCubeData(_cubeData))
        {
            DimensionName = ParseDimensionName();

            string q_dimName = String.Format("[{0}]", DimensionName);
            // The dimension's key attribute, brackets removed, is the fallback selection below.
            string originalAttrName = GetKeyAttribute(q_dimName).Replace("[", "").Replace("]", "");

            ListAttributes(q_dimName);

            // A hierarchy selects the key attribute; a dimension or level selects its own name or
            // its parent only when that is an attribute, else the key attribute. Any other type
            // leaves the list's default selection.
            if (_objType == "hierarchy")
                Attributes.SelectedValue = originalAttrName;
            else if (_objType == "dimension")
            {
                if (IsAttribute(_objName))
                    Attributes.SelectedValue = _objName;
                else
                    Attributes.SelectedValue = originalAttrName;
            }
            else if (_objType == "level")
            {
                if (IsAttribute(_objParent))
                    Attributes.SelectedValue = _objParent;
                else
                    Attributes.SelectedValue = originalAttrName;
            }
        }
    }

    /// <summary>
    /// Returns the caption of the hierarchy named by the bracketed DimensionName, falling back to
    /// DimensionName when there is no schema or no such hierarchy.
    /// </summary>
    protected string LookupTranslatedCaption()
    {
        CubeSchema schema = LoadCubeSchema();
        if (schema != null)
        {
            Hierarchy hier = schema.GetHierarchy(String.Format("[{0}]", DimensionName));
            if (hier != null)
                return hier.Caption;
        }

        return DimensionName;
    }

    /// <summary>
    /// Runs only while the attribute list is empty. The owner needs at least two dotted parts:
    /// [Product].[Category] gives DimensionName Product and key Product.Category. The list item
    /// shows the dimension caption when the dimension is found, else the second part.
    /// </summary>
    protected void InitFromMenu()
    {
        if (Attributes.Items.Count == 0)
        {
            CubeBasedComponent cbc = (CubeBasedComponent)Component;

            string[] pair = _owner.Replace("[", "").Replace("]", "").Split(new char[] { '.' });
            DimensionName = pair[0];
            string key = pair[0] + "." + pair[1];

            IMdxDimension d = cbc.FindDimension(key);
            if (d != null)
            {
                DimensionLabel.Text = LookupTranslatedCaption();
                Attributes.Items.Add(new ListItem(d.Caption, key));
            }
            else
                Attributes.Items.Add(new ListItem(pair[1], key));
        }
    }

    /// <summary>
    /// New items take the schema tree path when there is no owner, otherwise the menu path, and
    /// then get a generated unique name. Existing items are found by id, and their old name and
    /// caption are stored before LoadItem fills the form. The label falls back to the raw
    /// DimensionName when still empty.
    /// </summary>
    protected virtual void LoadProperties()
    {
        if (_itemId == -1)
        {
            if (String.IsNullOrEmpty(_owner) == true)
                InitFromSchemaTree();
            else
                InitFromMenu();

            NameField.Text = GenerateGroupName();
            ListAggregations();
        }
        else
        {
            IGroupItem item = FindItem();
            if (item != null)
            {
                OnBeforeLoadItem();

                OldName = item.Name;
                OldCaption = item.Caption;

                LoadItem(item);
                DimensionLabel.Text = LookupTranslatedCaption();
            }
        }

        if (String.IsNullOrEmpty(DimensionLabel.Text) == true)
            DimensionLabel.Text = DimensionName;
    }

    protected virtual void OnBeforeLoadItem()
    {
        ListAggregations();
    }

    /// <summary>
    /// Returns false and shows the exception message instead of throwing; every failure below,
    /// duplicates included, ends in that catch.
    /// </summary>
    protected virtual bool SaveProperties()
    {
        try
        {
            IMdxLevel level = GetLevel();

            int vis = (IsItemVisible ? 1 : 0);
            // When the item itself will be hidden, counts visible items on the level with another
            // id; a level whose other items are all hidden fails the save.
            if (vis == 0)
            {
                foreach (IGroupItem gi in level.GroupItems)
                {
                    if ((gi.Id != _itemId) && ((gi.Visible == true)))
                        vis++;
                }

                if (vis == 0)
                    throw new Exception("Must contain at least one visible item");
            }

            string newName = NameField.Text;

            // Only check when Group is to be renamed
            if (ItemExists(level, NameField.Text))
            {
                // An existing name is allowed only when editing and the name is unchanged; the
                // lookup ignores case but the unchanged test does not.
                if (_itemId == -1 || newName != OldName)
                    throw new DuplicateNameException(String.Format("[{0}] already exists in current attribute", NameField.Text));
            }

            // A new item is created and docked on the level; an existing one is updated.
            IGroupItem item = (_itemId == -1) ? CreateNewGroupItem(true) : UpdateItem();
            if (item != null)
            {
                item.RuntimeMembers.Clear();
                string itemName = item.Name;
                string oldName = OldName;

                // On a rename the level's group hash drops the old key and gains the new one, so
                // lookups by name follow the rename; an entry already under the new name is left
                // as it is.
                if (itemName != oldName)
                {
                    Hashtable ht = item.Level.GroupHashes;

                    if (ht.ContainsKey(oldName))
                        ht.Remove(oldName);

                    if (!ht.ContainsKey(itemName))
                        ht.Add(itemName, item);
                }
            }

            IMdxDimension dim = ((CubeBasedComponent)Component).FindDimension(Attributes.SelectedValue);
            // A single-filter dimension has its filter cleared and is set back to a single filter
            // on level 0.
            if ((dim != null) && (dim.IsSingleFilter == true))
            {
                dim.ClearFilter();
                dim.IsSingleFilter = true;
                dim.FilteredLevel = 0;
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage.Visible = true;
            ErrorMessage.Text = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// First level of the dimension named by the selected attribute, or null when there is none.
    /// </summary>
    protected IMdxLevel GetLevel()
    {
        IMdxDimension dim = ((CubeBasedComponent)Component).FindDimension(Attributes.SelectedValue);

        if ((dim != null) && (dim.Levels.Count > 0))
            return dim.Levels[0];

        return null;
    }

    protected IGroupItem FindItem()
    {
        return FindItem(_itemId);
    }

    /// <summary>
    /// Sets DimensionName and adds one attribute entry from the owner as a side effect. The level
    /// is looked up by the owner's last dotted part, so [Date].[Year].[Year] gives key Date.Year
    /// and level Year; returns the item with the matching id or null.
    /// </summary>
    protected virtual IGroupItem FindItem(int itemId)
    {
        string[] pair = _owner.Replace("[", "").Replace("]", "").Split(new char[] { '.' });

        DimensionName = pair[0];
        string key = pair[0] + "." + pair[1];

        IMdxDimension d = ((CubeBasedComponent)Component).FindDimension(key);
        if (d != null)
        {
            Attributes.Items.Add(new ListItem(d.Caption, key));
            IMdxLevel level = d.Levels[pair[pair.Length - 1]];
            if (level != null)
            {
                foreach (IGroupItem gi in level.GroupItems)
                {
                    if (gi.Id == itemId)
                        return gi;
                }
            }
        }
        else
            Attributes.Items.Add(new ListItem(pair[1], key));

        return null;
    }

    /// <summary>
    /// Compares names ignoring case, so Group 1 and group 1 count as the same; a null level means
    /// no items.
    /// </summary>
    bool ItemExists(IMdxLevel level, string name)
    {
        if (level == null) return false;

        foreach (IGroupItem item in level.GroupItems)
        {
            if (name.ToLower().Equals(item.Name.ToLower()))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the first free Group N starting at 1: with Group 1 and Group 2 taken it returns Group
    /// 3. Returns Group 1 when no dimension is found.
    /// </summary>
    protected virtual string GenerateGroupName()
    {
        IMdxDimension dim = ((CubeBasedComponent)Component).FindDimension(Attributes.SelectedValue);
        if (dim == null)
            return "Group 1";

        IMdxLevel level = dim.Levels[0];

        int i = 1;
        string newName = String.Format("Group {0}", i);

        while (ItemExists(level, newName))
        {
            i++;
            newName = String.Format("Group {0}", i);
        }

        return newName;
    }

    /// <summary>
    /// Builds an instance on the first level that this method does not add to the level's group
    /// items, so Evaluate can preview members without touching the level.
    /// </summary>
    IGroupItem CreateItemForEvaluation()
    {
        IGroupItem gi = null;
        CubeBasedComponent cbc = (CubeBasedComponent)Component;
        IMdxDimension dim = cbc.FindDimension(Attributes.SelectedValue);
        if ((dim != null) && (dim.Levels.Count > 0))
        {
            gi = CreateItemInstance(dim.Levels[0]);
        }

        return gi;
    }

    /// <summary>
    /// Previews the form's current settings: copies them onto a scratch item, lists its members
    /// over a fresh connection, shows the count and names, and reveals the member table. Errors go
    /// to the message label and the connection is closed in finally.
    /// </summary>
    protected virtual void Evaluate()
    {
        IDbConnection conn = null;
        ErrorMessage.Visible = false;

        try
        {
            IGroupItem gi = CreateItemForEvaluation();
            if (gi != null)
            {
                UpdateItemProperties(gi);
            }

            conn = ((CubeBasedComponent)Component).GetConnection();

            List<KeyValuePair<string, string>> lstMembers = gi.ListMembers(conn);
            // The plural test gives "0 Members Selected", "1 Member Selected" and "2 Members
            // Selected".
            CountLabel.Text = String.Format("{0} Member{1} Selected", lstMembers.Count, ((lstMembers.Count != 1) ? "s" : ""));

            MemberList.Items.Clear();

            foreach (KeyValuePair<string, string> kvp in lstMembers)
                MemberList.Items.Add(kvp.Value);

            MemberListTable.Style[HtmlTextWriterStyle.Display] = "inline";
        }
        catch (Exception ex)
        {
            ErrorMessage.Visible = true;
            ErrorMessage.Text = ex.Message;
        }
        finally
        {
            Utility.CloseConnection(conn);
        }
    }

    /// <summary>
    /// State saved by UseTempItem so UseOriginalItem can put the original back in the same slot;
    /// _oIndex stays -1 until UseTempItem runs.
    /// </summary>
    IMdxLevel _oLevel;
    IGroupTable _oOwner;
    int _oIndex = -1;

    /// <summary>
    /// Swaps a clone into the original's slot on its level. Owner and Level are cleared on the
    /// original before cloning, so the clone is made without them and then given them; the original
    /// keeps both null until UseOriginalItem is called.
    /// </summary>
    protected IGroupItem UseTempItem(IGroupItem origin)
    {
        _oOwner = origin.Owner;
        _oLevel = origin.Level;
        _oIndex = _oLevel.GroupItems.IndexOf(origin);

        origin.Owner = null;
        origin.Level = null;

        IGroupItem ret = (IGroupItem)((ICloneable)origin).Clone();

        ret.Owner = _oOwner;
        ret.Level = _oLevel;
        _oLevel.GroupItems[_oIndex] = ret;

        return ret;
    }

    /// <summary>
    /// Restores owner, level and slot only if UseTempItem ran on this page instance; otherwise it
    /// does nothing.
    /// </summary>
    protected void UseOriginalItem(IGroupItem origin)
    {
        if ((_oOwner != null) && (_oLevel != null) && (_oIndex >= 0))
        {
            origin.Owner = _oOwner;
            origin.Level = _oLevel;
            _oLevel.GroupItems[_oIndex] = origin;
        }
    }

    /// <summary>
    /// Opened from the items editor, it redirects back with the same container, part, owner, source
    /// and new-table values; otherwise it refreshes and redraws the component and closes the
    /// dialog. When saving fails nothing happens, and the error stays shown.
    /// </summary>
    protected virtual void Confirm()
    {
        if (SaveProperties() == true)
        {
            if (String.IsNullOrEmpty(_from) == false)
            {
                Response.Redirect(String.Format("ItemsEditor.aspx?containerId={0}&partId={1}&owner={2}&src={3}&newTable={4}", ContainerId, PartId, Owner, Src, NewTable.ToString()));
            }
            else
            {
                Component.Refresh();

                RedrawComponent();
                CloseDialog();
            }
        }
    }

    protected virtual void Cancel()
    {
        // When the item was a copy (copy=1), the copied item is removed from both the level's
        // group hash and its item list before leaving.
        if (_copy != String.Empty && _copy == "1")
        {
            IGroupItem item = FindItem();
            if (item != null)
            {
                IMdxLevel level = item.Level;
                level.GroupHashes.Remove(item.Name);
                level.GroupItems.Remove(item);
            }
        }

        if (!String.IsNullOrEmpty(_from))
        {
            Response.Redirect(String.Format("ItemsEditor.aspx?containerId={0}&partId={1}&owner={2}&src={3}&newTable={4}", ContainerId, PartId, Owner, Src, NewTable));
        }
        else
        {
            // A table that was new when the dialog opened is reset on cancel.
            if (NewTable == true)
            {
                Component.Reset();
            }
            
            CloseDialog();
        }
    }
}
