/*
 * Prepares the template catalog dialog page. On load it applies language texts, picks a dialog
 * caption, puts the search prompt into the search box, hides two labels and fills the cube
 * drop-down from an array already stored in session state.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.Common;
using System.Data.SqlClient;
using System.Web.Profile;
using RenmeDor.Template.Server;

public class dashboard_templates_forms_Catalog : TemplateBasePage, IRequiresSessionState
{
    protected HtmlInputText txtSearch;
    protected Label lblDialogCaption;
    protected Label lblDialogCaption2;
    protected Label lblSearch;
    protected Label lblAllTemplates;
    protected Label lblNoCube;
    protected Label lblOptions;
    protected Label lblCube;
    protected DropDownList ddlCube;
    protected HtmlInputButton btnNext;
    protected HtmlInputButton btnCancel;
    protected UIControls.LanguageProcessor2 Language;
    protected HtmlForm form1;

    protected new DefaultProfile Profile => (DefaultProfile) Context.Profile;

    protected ASP.global_asax ApplicationInstance => (ASP.global_asax) Context.ApplicationInstance;

    protected override string[]ScriptsToInclude =>
        new []{"../scripts/tbase.js", "simplelist", "tileview", "multipage", "dialog", "../../../scripts/require.js"};

    protected override string ClientClass => "Catalog";

    protected override void Page_Load(object sender, EventArgs e)
    {
        LoadLanguage(Language);

        // Insight mode takes its caption from the second label, otherwise from the first.
        DialogCaption = IsInsight ? lblDialogCaption2.Text : lblDialogCaption.Text;
        txtSearch.Value = lblSearch.Text;

        // Inline display:none keeps these labels in the markup without showing them.
        lblAllTemplates.Style["display"] = "none";
        lblNoCube.Style["display"] = "none";

        // Each item shows the cube name and uses the cube's string form as its value. A missing
        // session entry makes this foreach throw a NullReferenceException.
        foreach (TemplateHandler.ClientCube c in (TemplateHandler.ClientCube[]) Session["__template_catalog_cubes"])
            ddlCube.Items.Add(new ListItem(c.Cube, c.ToString()));

        _ = (RenmeDor.Template.Client.ClientSelection)Session["__template_catalog_info"];
    }
}
