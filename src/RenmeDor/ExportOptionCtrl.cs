using System.Web;
using System.Web.UI;

namespace RenmeDor
{
    /// <summary>
    /// The export options of a report or of a user's preferences
    /// (~/dashboard/dialogs/report/ExportOptionCtrl.ascx): sheet, expansion, PDF layout and paper.
    /// </summary>
    public partial class ExportOptionCtrl : UserControl
    {
        /// <summary>
        /// The kind of page that hosts the options (UserPreference …).
        /// </summary>
        public string PageType { get; set; }

        public bool ShowSheetSelection
        {
            get { return rowSheets.Visible; }
            set { rowSheets.Visible = value; }
        }

        public bool ShowExpandAll
        {
            get { return rowExpandAll.Visible; }
            set { rowExpandAll.Visible = value; }
        }

        /// <summary>
        /// The options shown: those set, with what the user chose in the controls.
        /// </summary>
        public ExportOptions Options
        {
            get
            {
                ExportOptions options = new ExportOptions(HttpUtility.ParseQueryString((string)ViewState["Options"] ?? string.Empty));
                options.IsCurrentPage = chkCurrentSheet.Checked;
                options.IsExportExpandAllRow = options.IsExportExpandAllColumn = chkExpandAll.Checked;
                options.PdfLayout = int.Parse(ddlLayout.SelectedValue);
                options.PdfPaper = ddlPaper.SelectedValue;
                return options;
            }
            set
            {
                ViewState["Options"] = value.toURL();
                chkCurrentSheet.Checked = value.IsCurrentPage;
                chkExpandAll.Checked = value.IsExportExpandAllRow;
                ddlLayout.SelectedValue = value.PdfLayout.ToString();
                ddlPaper.SelectedValue = value.PdfPaper;
            }
        }
    }
}
