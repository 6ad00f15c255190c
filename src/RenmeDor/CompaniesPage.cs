using System;
using System.Collections;
using System.Web;

namespace RenmeDor
{
    /// <summary>
    /// The companies of a multi-company site (~/admins/Companies.aspx[?CompanyId=…&amp;CompanyName=…]):
    /// the list, the company the page was opened for; Open shows the page for the chosen company
    /// (from the master list), Next goes on with the current company, Back returns to frompage.
    /// </summary>
    public partial class CompaniesPage : CompanyPage
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!IsPostBack)
            {
                Companies.Items.AddRange(GetCompanyTable());
                Hashtable names = GetCompanyHashtable();
                Current.Text = CompanyId == -1 ? string.Empty : HttpUtility.HtmlEncode(names[CompanyId]);
            }
        }

        protected void OpenClick(object sender, EventArgs e)
        {
            GoTarget(PageName, int.Parse(Companies.SelectedValue), Companies.SelectedItem.Text);
        }

        protected void NextClick(object sender, EventArgs e)
        {
            GoTarget(PageName);
        }

        protected void BackClick(object sender, EventArgs e)
        {
            GoBack();
        }
    }
}
