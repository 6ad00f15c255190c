/*
 * Fills the folder list of the template editor. When the query names an attribute, it also fills
 * the period-range controls, handing them to a RangeHelper for the component's cube, the dimension
 * and the attribute. Both are filled only on the first request.
 */
using System;
using System.Web.UI.WebControls;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The chart-template editor (~/charttemplate/default.aspx): the user's template folders and,
    /// for a part's time attribute (query dimension and attribute), the period range lists.
    /// </summary>
    public partial class ChartTemplateEditorPage : TemplateEditorPage
    {
        protected override DropDownList DisplayFolders
        {
            get { return ddlFolders; }
        }

        protected override CheckBox SharedButton
        {
            get { return chkShared; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // On postback the lists keep their view-state items and selection, so refilling them
            // would lose the user's choices.
            if (!IsPostBack)
            {
                ListFolders();
                if (!string.IsNullOrEmpty(Request.QueryString["attribute"]))
                {
                    ParseRequest();
                    RangeUserInterface ui = new RangeUserInterface
                    {
                        PeriodBase = ddlPeriodBase, FromMember = ddlFrom, ToMember = ddlTo, FromFirst = rdoFromFirst, FromLast = rdoFromLast,
                        ToFirst = rdoToFirst, ToLast = rdoToLast, FromLastCompleted = rdoFromLastCompleted, FromLastIncomplete = rdoFromLastIncomplete,
                        ToLastCompleted = rdoToLastCompleted, ToLastIncomplete = rdoToLastIncomplete
                    };
                    // The cast needs the edited component to be cube-based; any other part throws
                    // InvalidCastException here.
                    new RangeHelper(ui, (CubeBasedComponent)Component, GOC, Request.QueryString["dimension"], Request.QueryString["attribute"]).ListMembers();
                }
            }
        }
    }
}
