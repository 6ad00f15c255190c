using System;
using System.Web.UI.WebControls;

namespace RenmeDor
{
    /// <summary>
    /// The chart-template export page (~/charttemplate/TemplateExport.aspx?datasrcid=…&amp;src=…):
    /// Back returns to the template browser of the same data source.
    /// </summary>
    public class ChartTemplateExportPage : TemplateExportPage
    {
        protected Button btnBack;

        protected void btnBack_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
