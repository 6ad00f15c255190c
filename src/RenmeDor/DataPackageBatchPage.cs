using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;

namespace RenmeDor
{
    /// <summary>
    /// A page over one package or several (datapackage2/designer/Packages.aspx?packageid=id;id[&amp;load=true]):
    /// it loads them and lists them.
    /// </summary>
    public class DataPackageBatchPage : NewDPCompatiblePage
    {
        protected Literal Packages;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LoadDataPackage();
            Packages.Text = HttpUtility.HtmlEncode((BatchMode ? "Batch: " : "One: ") + string.Join(", ", CurrentPackages.Select(p => p.Name)));
        }
    }
}
