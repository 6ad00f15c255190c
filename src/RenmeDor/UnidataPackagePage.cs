using System;
using System.Web;
using System.Web.UI.WebControls;

namespace RenmeDor
{
    /// <summary>
    /// A page of the Universal Data wizard (datapackage/Package.aspx?packageid=…): it loads the package,
    /// tells whether it exists and is being processed, checks a name for the cube and goes on to the
    /// next page; its objects editor (UnidataObjectsEditor) finds the package's objects by key.
    /// </summary>
    public class UnidataPackagePage : UnidataPage
    {
        protected Literal State;
        protected TextBox txtName;
        protected Literal NameCheck;
        protected Button btnCheck;
        protected Button btnNext;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            btnCheck.Click += delegate { NameCheck.Text = HttpUtility.HtmlEncode(CheckName(txtName.Text) + " " + GetSafeName(txtName.Text)); };
            btnNext.Click += delegate { Redirect("Next.aspx", new[] { "packageid=" + CurrentPackage.Id }); };
            LoadDataPackage();
            State.Text = HttpUtility.HtmlEncode(string.Format("{0} exists={1} processing={2}", CurrentPackage.Name, IsExist(CurrentPackage.Id), IsProcessing(CurrentPackage.Id)));
        }
    }
}
