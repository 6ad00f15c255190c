/*
 * Page base class that reads the selected company from the request and carries it across
 * redirects. CompanyId and CompanyName come from request values, and the navigation methods either
 * build a query string from them plus this page's name, or return to FromPage. Both company list
 * methods open a connection per call and close it in finally whether or not loading succeeds.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using System.Web;
using System.Web.UI.WebControls;
using RenmeDor.DataLayer;

namespace RenmeDor
{

	/// <summary>
	/// Base class for Page that need capability to handle selected company
	/// </summary>
	public class CompanyPage : BasePage 
	{
		/// <summary>
		/// Get Companies list
		/// </summary>
		protected ListItem[] GetCompanyTable()
		{
			OleDbConnection conn = AllocConnection();
			try 
            {
				return Company.GetCompanyListItems(conn);
			} 
            catch
            {
				// Any failure while loading yields an empty array, so callers can bind the list
				// without handling errors.
				return new ListItem[0];
			} 
            finally 
            {
				Utility.CloseConnection(conn);
			}
		}

		/// <summary>
		/// Get Company list in hashtable
		/// </summary>
		protected Hashtable GetCompanyHashtable()
		{
			OleDbConnection conn = AllocConnection();
			// Unlike GetCompanyTable, exceptions reach the caller here; the finally block still
			// closes the connection.
			try 
            {
				return Company.GetCompanyCache(conn);
			} 
			finally 
            {
				Utility.CloseConnection(conn);
			}
		}

        public int CompanyId
        {
            get
            {
                // Returns -1 when the value is missing or empty; a non-numeric value makes
                // int.Parse throw FormatException.
                if (String.IsNullOrEmpty(Request["companyId"]))
                {
                    return -1;
                }
                return int.Parse(Request["companyId"]);
            }
        }

		public string CompanyName
		{
			get { return  Request["companyName"]; }
		}

		protected bool FromMaster
		{	
			// Only presence in the query string counts, so fromMaster=0 also reads as true.
			get { return Request.QueryString["fromMaster"] != null; }
		}

		public void GoBack()
		{
			string url;
            // Pages with no company, or opened with fromMaster, return to FromPage without company
            // parameters.
            if (CompanyId == -1 || FromMaster) 
            {
                url = FromPage;
            }
            else 
            {
                url = string.Format("{0}?CompanyId={1}&CompanyName={2}", FromPage, CompanyId, HttpUtility.UrlEncode(CompanyName));
            }
			// Passing true ends the response, so nothing after the redirect runs.
			Response.Redirect( url , true);
		}

        public void GoTarget(string page, int cid, string cname )
        {
            // For page Edit.aspx?x=1, cid 5 and name A&B the URL is
            // Edit.aspx?x=1&frompage=<PageName>&CompanyId=5&CompanyName=A%26B&fromMaster=1; with
            // cid -1 the pattern has no {3} or {4}, so string.Format ignores those arguments.
            string separator = page.IndexOf('?') >= 0 ? "&" : "?";
            string urlPattern = "{0}{1}frompage={2}";
            if (cid != -1)
            {
                // The target page sees fromMaster, so its GoBack returns to FromPage without
                // company parameters.
                urlPattern += "&CompanyId={3}&CompanyName={4}&fromMaster=1";
            }
            string url = string.Format(urlPattern, page, separator, PageName, cid, HttpUtility.UrlEncode(cname));
            Response.Redirect(url, true);
        }

		public void GoTarget(string page )
		{
			string separator = page.IndexOf('?') >= 0 ? "&" : "?";
			string urlPattern = "{0}{1}frompage={2}";
            if (CompanyId != -1)
            {
                urlPattern += "&CompanyId={3}&CompanyName={4}";
            }
			string url = string.Format(urlPattern, page, separator, PageName, CompanyId, HttpUtility.UrlEncode(CompanyName));
			Response.Redirect( url, true);
		}
	}
}
