using System;
using System.Data.OleDb;
using RenmeDor.DataLayer;

namespace RenmeDor
{
    /// <summary>
    /// The permissions of a catalog object (~/admins/PermissionPage.aspx?objectId=…): its policies
    /// in the grid; a member (user, group or role id) can be added; Save replaces the stored
    /// policies by the grid's in one batch.
    /// </summary>
    public partial class ObjectPermissionPage : PermissionPage
    {
        private int ObjectId
        {
            get { return int.Parse(Request.QueryString["objectId"]); }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Permissions.IsShowCompanyName = GOC.SiteConfiguration.IsMultiComp;
            if (!IsPostBack)
            {
                OleDbConnection cn = AllocConnection();
                try
                {
                    LoadPermissions(ObjectId, cn, Permissions);
                }
                finally
                {
                    Utility.CloseConnection(cn);
                }
            }
        }

        protected void AddClick(object sender, EventArgs e)
        {
            Permissions.AddItem(int.Parse(MemberId.Text), MemberName.Text, MemberType.SelectedValue, PermissionState.Yes, PermissionState.No, PermissionState.No, PermissionState.No, PermissionState.No, PermissionState.No);
        }

        protected void SaveClick(object sender, EventArgs e)
        {
            OleDbConnection cn = AllocConnection();
            try
            {
                BatchRunner br = new BatchRunner(BatchJobType.Sync, cn) { TransactionEnabled = true };
                SavePermissions(ObjectId, br, Permissions, true);
                br.Execute();
                GOC.NotifyObjectChange(ObjectId);
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }
    }
}
