using System;
using System.Data.OleDb;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;

namespace RenmeDor
{
    /// <summary>
    /// The data-package designer page (datapackage2/designer/Designer.aspx?datapkgid=…[&amp;entity=…]):
    /// it opens the package into the session under its id, where the wizard and the designer's
    /// requests find it, and shows its fact view or the entity asked for.
    /// </summary>
    public class DataPackageDesignerPage : NewDPBasePage
    {
        protected Literal PackageName;
        protected Literal Columns;
        protected Button btnClose;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            btnClose.Click += delegate { CloseDialog(); };
            if (CurrentPackage == null && !string.IsNullOrEmpty(DataPackageId))
            {
                OleDbConnection cn = AllocConnection();
                try
                {
                    Session[DataPackageId] = LoadPackage(cn, int.Parse(DataPackageId));
                }
                finally
                {
                    Utility.CloseConnection(cn);
                }
            }
            UniversalData.Adapter.GenericEntity entity = string.IsNullOrEmpty(Request.QueryString["entity"]) ? CurrentFactView : GetEntity(Request.QueryString["entity"]);
            PackageName.Text = HttpUtility.HtmlEncode(CurrentPackage.Name);
            Columns.Text = entity == null ? string.Empty : HttpUtility.HtmlEncode(entity.Name + ": " + string.Join(", ", entity.Columns.Select(c => c.Alias)));
        }
    }
}
