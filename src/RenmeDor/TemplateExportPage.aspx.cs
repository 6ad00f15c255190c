/*
 * Reads datasrcid and src from the query string on load, and Close redirects to the template
 * browser with both values.
 */
using System;

public class TemplateExportPage : RenmeDor.BasePage
{
	private string _datasrcId		= string.Empty;
	private string _src				= string.Empty;

	private void ParseRequest()
	{
		_datasrcId = Request.QueryString["datasrcid"];
		_src = Request.QueryString["src"];
	}
	protected void Close()
	{
		// A missing parameter gives null, which string.Format writes as empty text.
		Response.Redirect(string.Format("../charttemplate/TemplateBrowser.aspx?datasrcid={0}&src={1}", _datasrcId, _src));
	}

	protected override void IncludeGeneralJS()
	{
		// this page must use ScriptToken
		ClientScript.RegisterClientScriptInclude("general", string.Format("../scripts/general.js{0}", ScriptToken));
	}
	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		// The query values are read only after base.OnLoad, so they are still empty while the base
		// load runs.
		ParseRequest();
	}
}
