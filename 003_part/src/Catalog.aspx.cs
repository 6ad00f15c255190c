using System;
using System.Data.OleDb;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using UIControls;

public partial class dashboard_dialogs_chart_Catalog : Ralvizo.Dashboard.Controls.Chart.ACatalog
{
    /// <summary>
    /// Overrides the base page load; localization runs only after the base setup completes.
    /// </summary>
    protected override void Page_Load(object sender, EventArgs e)
    {
        base.Page_Load(sender, e);

        // Applies localized captions to this page's controls using the dialog's resource key.
        Language.AddControls(this, "dashboard.dialogs.chart.Catalog");


    }

}
