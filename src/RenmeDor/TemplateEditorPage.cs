/*
 * RangeHelper fills a range editor's three drop-downs with the members of a cube attribute. It
 * offers "last" options, or "last completed/incomplete" ones when a complete-description entry
 * exists for the attribute. TemplateEditorPage lists the current user's chart template folders
 * into a drop-down a derived page supplies. When the user has no folders, it first inserts a
 * "Default" folder. Both close their connection in a finally block.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using RenmeDor.DataLayer;
using System.Collections.Generic;

public class RangeHelper
{
    private RenmeDor.Dashboard.StdInterface.CubeBasedComponent _component;
    private RenmeDor.GlobalCache _globalCache;

    public RangeHelper(RangeUserInterface userInterface, RenmeDor.Dashboard.StdInterface.CubeBasedComponent component, RenmeDor.GlobalCache globalCache, string dimension, string attribute)
    {
        this.UserInterface = userInterface;
        _component = component;
        _globalCache = globalCache;
        this.Dimension = dimension;
        this.Attribute = attribute;
    }

    public string Dimension { get; set; }
    public string Attribute { get; set; }
    public RangeUserInterface UserInterface { get; set; }

    /// <summary>
    /// Runs at most once per interface through IsLoaded. That flag is set only after the query
    /// completes without an exception, so a failure leaves it false.
    /// </summary>
    public void ListMembers()
    {
        RenmeDor.Adapter.StdInterface.CompleteDescConfig cdc = RenmeDor.Adapter.StdInterface.CompleteDescConfig.Current;
        if (UserInterface.IsLoaded)
        {
            return;
        }

        RenmeDor.Adapter.StdInterface.ConnectionInfo ci = null;
        var component = this._component;
        var sc = new RenmeDor.Dashboard.StdInterface.SharedConnection(component.DataSourceId, component.CatalogName);
        try
        {
            sc.Connection.Open();
            var reader = _globalCache.GetSchemaReader(component.DataSourceId, out ci);
            ci.IgnoreDSOQuery = true;
            ci.AddCalculatedMembers = false;

            string attribute = this.Attribute;
            var members = reader.QueryChildren(sc.Connection, ci, component.CubeName, RenmeDor.Adapter.StdInterface.SchemaMemberType.Level, "member", string.Format("Dimension/{0}/Members/", attribute), null);
            // Lists are rebuilt only when the top query returns exactly one member that has
            // children; that member's children become the entries. Otherwise the lists keep their
            // old items, but IsLoaded still becomes true.
            if (members.Count == 1 && members[0].HasChildren)
            {
                members = reader.QueryChildren(sc.Connection, ci, component.CubeName, RenmeDor.Adapter.StdInterface.SchemaMemberType.Level, "member", string.Format("Dimension/{0}/Members/{1}", attribute, members[0].Description), null);

                var cbxes = new DropDownList[] { this.UserInterface.PeriodBase, this.UserInterface.FromMember, this.UserInterface.ToMember };
                foreach (var cbx in cbxes) cbx.Items.Clear();

                this.UserInterface.PeriodBase.Items.Add(new ListItem(this.UserInterface.FromFirst.Text, "#first"));

                RenmeDor.Adapter.StdInterface.CompleteDescription desc = null;
                if (cdc != null)
                {
                    // Looks up the full attribute name first, then its last dotted part, so
                    // "Date.Month" falls back to "Month".
                    desc = cdc.Find(this.Dimension, attribute);
                    if (desc == null)
                    {
                        string[] attrs = attribute.Split(new char[] { '.' });
                        desc = cdc.Find(this.Dimension, attrs[attrs.Length - 1]);
                    }
                }
                if (desc != null)
                {
                    this.UserInterface.PeriodBase.Items.Add(new ListItem(this.UserInterface.FromLastCompleted.Text, "#completed"));
                    this.UserInterface.PeriodBase.Items.Add(new ListItem(this.UserInterface.FromLastIncomplete.Text, "#incomplete"));
                    // PeriodBase always starts with "#first". With a description it adds
                    // "#completed" and "#incomplete" and selects "#completed"; without one it adds
                    // and selects "#last".
                    this.UserInterface.PeriodBase.SelectedValue = "#completed";
                }
                else
                {
                    this.UserInterface.PeriodBase.Items.Add(new ListItem(this.UserInterface.FromLast.Text, "#last"));
                    this.UserInterface.PeriodBase.SelectedValue = "#last";
                }

                this.UserInterface.FromLast.Visible = this.UserInterface.ToLast.Visible = desc == null;
                this.UserInterface.ToLastCompleted.Visible = this.UserInterface.ToLastIncomplete.Visible = this.UserInterface.FromLastCompleted.Visible = this.UserInterface.FromLastIncomplete.Visible = desc != null;
                if (desc != null)
                {
                    this.UserInterface.ToLast.Checked = false;
                    this.UserInterface.ToLastCompleted.Checked = true;
                }

                if (desc != null) this.UserInterface.ToLastCompleted.Checked = true;

                // Each member becomes a separate ListItem in each of the three lists. Its value is
                // the Description, the same key used above to query children.
                foreach (RenmeDor.Adapter.StdInterface.SchemaMember schemaMem in members)
                    foreach (var cbx in cbxes)
                    {
                        var li = new ListItem();
                        li.Text = schemaMem.Name;
                        li.Value = schemaMem.Description;
                        cbx.Items.Add(li);
                    }
            }
        }
        finally
        {
            if (sc != null) sc.Close();
        }
        this.UserInterface.IsLoaded = true;
    }
}

public class TemplateEditorPage : CubePage
{
    protected virtual DropDownList DisplayFolders { get { return null; } }
    protected virtual CheckBox SharedButton { get { return null; } }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
    }

    /// <summary>
    /// DisplayFolders is null in this class, so a derived page must override it before calling
    /// this. An empty folder list gets a new default folder, inserted on the same open connection,
    /// as its only entry.
    /// </summary>
    protected virtual void ListFolders()
    {
        var cn = AllocConnection();
        try
        {
            var cf = new ChartTemplateFolder();
            cf.Connection = cn;
            var folders = cf.ListFolders(RenmeDor.UserSession.Current.Profile.Id);
            if (folders.Count == 0)
            {
                var f = AddDefaultFolder(cn);
                folders.Add(new KeyValuePair<int, string>(f.FolderId, f.FolderName));
            }
            DisplayFolders.Items.Clear();
            foreach (var folder in folders)
            {
                var li = new ListItem(folder.Value, folder.Key.ToString());
                DisplayFolders.Items.Add(li);
            }
        }
        finally
        {
            RenmeDor.Utility.CloseConnection(cn);
        }
    }

    private ChartTemplateFolder AddDefaultFolder(System.Data.OleDb.OleDbConnection cn)
    {
        var f = new ChartTemplateFolder();
        f.Connection = cn;
        // The new folder gets a generated id, ParentId -1 and the current profile as owner.
        f.FolderId = RenmeDor.BasePage.AllocUniqueId();
        f.FolderName = "Default";
        f.ParentId = -1;
        f.OwnerId = RenmeDor.UserSession.Current.Profile.Id;
        f.CompanyId = GetCompanyId();
        f.Insert();
        return f;
    }
}
