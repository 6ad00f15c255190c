/*
 * Editor page for analytical patterns. On load it enables the shared button by the user's role.
 * ListFolders fills the DisplayFolders list with the current user's folders and creates a
 * "Default" folder in the database when the user has none.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Web.UI.WebControls;

using RenmeDor;
using RenmeDor.DataLayer;

public partial class PatternEditorPage : CubePage
{
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Report admins always qualify; company admins qualify only on a multi-company site.
        this.SharedButton.Enabled = IsReportAdmin || (GOC.SiteConfiguration.IsMultiComp && IsCompanyAdmin);

        if (!this.SharedButton.Enabled)
        {
            // Falls back to IT users, but only when the "Admin.FullControlAnalyticalPatterns"
            // setting is true.
            this.SharedButton.Enabled = IsITUser && AppKeyReader.GetBool("Admin.FullControlAnalyticalPatterns");
        }
    }

    protected virtual void ListFolders()
    {
        OleDbConnection cn = AllocConnection();
        try
        {
            DisplayFolder folder = new DisplayFolder();
            folder.Connection = cn;

            List<KeyValuePair<int, string>> folders = folder.ListFolders(UserSession.Current.Profile.Id);
            // Inserting a default folder when none exist means the list is never empty after this.
            if (folders.Count == 0)
            {
                DisplayFolder f = AddDefaultFolder(cn);
                folders.Add(new KeyValuePair<int, string>(f.FolderId, f.FolderName));
            }

            this.DisplayFolders.Items.Clear();
            foreach (KeyValuePair<int, string> f in folders)
            {
                // The folder name is shown as the text, and the folder id, as a string, is the
                // item value.
                ListItem item = new ListItem(f.Value, f.Key.ToString());
                this.DisplayFolders.Items.Add(item);
            }
        }
        finally
        {
            Utility.CloseConnection(cn);
        }
    }

    private DisplayFolder AddDefaultFolder(OleDbConnection cn)
    {
        DisplayFolder folder = new DisplayFolder();
        folder.Connection = cn;
        folder.FolderId = BasePage.AllocUniqueId();
        folder.FolderName = "Default";
        folder.ParentId = -1;
        folder.OwnerId = UserSession.Current.Profile.Id;
        folder.CompanyId = this.GetCompanyId();
        folder.Insert();

        return folder;
    }
}
