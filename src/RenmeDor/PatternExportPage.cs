/*
 * Export page that reads "datasrcid" and "src" from the query string on load. Close redirects back
 * to the pattern browser carrying both values.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using RenmeDor;

#region PatternExportPage Class

public class PatternExportPage : BasePage
{
    private string _datasrcId = string.Empty;
    private string _src = string.Empty;

    #region Private Methods

    private void ParseRequest()
    {
        _datasrcId = Request.QueryString["datasrcid"];
        _src = Request.QueryString["src"];
    }

    #endregion

    #region Protected Methods

    protected void Close()
    {
        // Both values are put into the URL as they were read, without encoding.
        Response.Redirect(string.Format("../pattern/PatternBrowser.aspx?datasrcid={0}&src={1}", _datasrcId, _src));
    }

    #endregion

    #region Event Handling

    protected override void IncludeGeneralJS()
    {
        // Adds ScriptToken to the general.js include URL.
        this.ClientScript.RegisterClientScriptInclude("general", string.Format("../scripts/general.js{0}", this.ScriptToken));
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        this.ParseRequest();
    }

    #endregion
}

#endregion
