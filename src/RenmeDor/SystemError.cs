using System;
using System.Collections;
using System.Web.UI.WebControls;

namespace RenmeDor
{
    /// <summary>
    /// The error page that Application_Error redirects to: it shows the error kept in
    /// Cache["ApplicationError"].
    /// </summary>
    public class SystemError : System.Web.UI.Page
    {
        protected Literal Message;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Hashtable table = Cache["ApplicationError"] as Hashtable;
            Exception error = table == null ? null : table["Error"] as Exception;
            Message.Text = error == null ? string.Empty : string.Format("{0} ({1}, {2})", error.Message, table["PagePath"], table["TimeStamp"]);
        }
    }
}
