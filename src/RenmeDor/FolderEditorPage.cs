/*
 * Edits an existing catalog folder or creates a new one. ParseClientRequest builds the Folder on
 * every load. In edit mode it takes the id from the query; for a new folder it allocates an id and
 * sets the parent and owner. On a first load in edit mode the stored folder fills the properties
 * control. SaveClick copies the control values onto the folder and updates or inserts it.
 * LoadObject and SaveObject each open and close their own connection.
 */
using System;
using System.Data.OleDb;
using RenmeDor.DataLayer;

namespace RenmeDor
{
    /// <summary>
    /// The editor of a catalog folder (~/catalog/FolderEditor.aspx?action=edit&amp;id=…, or
    /// action=new&amp;parentid=…) with its properties control; Save writes the folder.
    /// </summary>
    public partial class FolderEditorPage : EditorForm
    {
        public override void ParseClientRequest()
        {
            // Editing alone decides whether the id comes from the query or is newly allocated.
            Folder folder = new Folder { Id = Editing ? int.Parse(Request.QueryString["id"]) : AllocUniqueId() };
            if (!Editing)
            {
                folder.ParentId = int.Parse(Request.QueryString["parentid"]);
                folder.OwnerId = folder.ModifiedId = CurrentSession.Profile.Id;
            }
            CurrentObject = folder;
        }

        public override bool LoadObject()
        {
            OleDbConnection cn = AllocConnection();
            try
            {
                Folder folder = (Folder)CurrentObject;
                folder.Connection = cn;
                return folder.Load();
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        public override bool SaveObject()
        {
            OleDbConnection cn = AllocConnection();
            try
            {
                Folder folder = (Folder)CurrentObject;
                folder.Connection = cn;
                folder.LastModifiedDate = DateTime.Now;
                if (Editing)
                {
                    folder.Update();
                }
                else
                {
                    folder.Insert();
                }
                return true;
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Properties.HostForm = this;
            ParseClientRequest();
            // A new folder is never loaded, since nothing is stored yet, so its controls start
            // empty.
            if (!IsPostBack && Editing && LoadObject())
            {
                Properties.LoadProperties();
            }
        }

        protected void SaveClick(object sender, EventArgs e)
        {
            if (Editing)
            {
                // On postback CurrentObject is a fresh Folder holding little more than its id.
                // Reloading it first keeps the stored values of fields the control does not edit.
                LoadObject();
            }
            Properties.SaveProperties();
            // SaveObject reports true whenever Update or Insert returns without an exception.
            SaveObject();
        }
    }
}
