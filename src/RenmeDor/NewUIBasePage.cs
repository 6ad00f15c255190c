using System;
using System.Text;
using System.Xml;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RenmeDor;

public class NewUIBasePage : BasePage
{
	public enum ClientInitDataType
	{
		XML,
		JSON
	}

	#region Properties

	private string _relativePath = string.Empty;
	protected string RelativePath
	{
		get
		{
			if (string.IsNullOrEmpty(_relativePath))
			{
				// "~/a/b/page.aspx" splits into 4 parts, giving 2 levels and "../../". At the root
				// the result is empty, so it is recomputed on each read.
				int levels = Request.AppRelativeCurrentExecutionFilePath.Split('/').Length - 2;
				for (int i = 0; i < levels; i++)
				{
					_relativePath += "../";
				}
			}
			return _relativePath;
		}
	}

	private string PageName
	{
		get
		{
			// The part after the last underscore of the base type's name: a base type named
			// "dashboard_Editor" gives "Editor".
			var names = GetType().BaseType.Name.Split('_');
			return names[names.Length - 1];
		}
	}

	protected virtual string ScriptBehind
	{
		get { return PageName; }
	}

	protected virtual string ClientClass
	{
		get
		{
			var name = PageName;
			// Lower-cases only the first letter: "Editor" becomes "editor". An empty page name
			// throws here.
			return name[0].ToString().ToLower()[0] + name.Substring(1);
		}
	}

	protected virtual string[] ScriptsToInclude
	{
		get { return new string[0]; }
	}

	protected virtual string ClientInitData
	{
		get { return String.Empty; }
	}

	protected virtual ClientInitDataType InitDataType
	{
		get { return ClientInitDataType.XML; }
	}

	private string _dialogCaption = string.Empty;
	protected string DialogCaption
	{
		get { return _dialogCaption; }
		set { _dialogCaption = value; }
	}

	protected virtual string CaptionSize
	{
		get { return "2em"; }
	}

	#endregion
	#region Methods

	protected void IncludeScript(string script)
	{
		IncludeScript(script, false);
	}

	protected virtual void IncludeScript(string script, bool isSameFolder)
	{
		// Only isSameFolder=true or script with "../" in the name are allowed now
		bool relative = false;
		// A path containing "../" is used as given, overriding isSameFolder, and no ".js" is
		// appended.
		if (script.IndexOf("../") >= 0)
		{
			isSameFolder = false;
			relative = true;
		}

		HtmlGenericControl s = new HtmlGenericControl("script");
		s.Attributes.Add("type", "text/javascript");

		if (isSameFolder)
		{
			s.Attributes.Add("src", string.Format("{0}.js{1}", script, ScriptToken));
		}
		else if (relative)
		{
			s.Attributes.Add("src", string.Format("{0}{1}", script, ScriptToken));
		}
		else
		{
			// "base" gives RelativePath + "uifrwk/base.js" followed by the token.
			s.Attributes.Add("src", string.Format("{0}uifrwk/{1}.js{2}", RelativePath, script, ScriptToken));
		}

		Page.Header.Controls.Add(s);
	}

	protected string[] GetStringArrayFromQueryString(string name)
	{
		string val = Request.QueryString[name];
		if (!string.IsNullOrEmpty(val))
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, external entities and DTDs in the query value are not fetched.
			doc.XmlResolver = null;
			doc.LoadXml(HttpUtility.UrlDecode(val));
			// Expects array/string elements; other shapes give an empty array, and malformed XML
			// throws.
			XmlNodeList nodes = doc.SelectNodes("//array/string");
			string[] arr = new string[nodes.Count];
			for (int i = 0; i < nodes.Count; i++)
			{
				arr[i] = nodes[i].InnerText;
			}
			return (arr);
		}
		return (new string[0]);
	}

	protected override void IncludeGeneralJS()
	{
		// calc the relative path from the page's path inside the application
		int levels = Request.AppRelativeCurrentExecutionFilePath.Count(c => c == '/') - 1;
		var relativePath = string.Concat(string.Concat(Enumerable.Repeat("../", levels)), "scripts/general.js");
		// A page at the application root has no "../" in the path: the script is in its own folder.
		if (levels > 0)
			IncludeScript(relativePath);
		else
			IncludeScript("scripts/general", true);
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);

		//
		// Call the base scripts:
		// General.js - Global functions
		// base.js, uicore.js, errorbox.js, ajaxclient.js - Base MVC framework
		//
		IncludeGeneralJS();
		// Framework scripts are added to the header before the page's own scripts and its
		// script-behind file.
		IncludeScript("base");
		IncludeScript("uicore");
		IncludeScript("errorbox");
		IncludeScript("ajaxclient");

		// Call the scripts defined in control implementation
		foreach (string script in ScriptsToInclude)
		{
			IncludeScript(script);
		}

		//
		// Call the scripts with same name as class implementation
		//
		if (!string.IsNullOrEmpty(ScriptBehind))
		{
			IncludeScript(ScriptBehind, true);
		}

		//
		// Call the initialization:
		// Create the client and invoke the init function
		//
		if (!string.IsNullOrEmpty(ClientClass))
		{
			HtmlGenericControl script = new HtmlGenericControl("script");
			script.Attributes.Add("language", "javascript");
			script.Attributes.Add("type", "text/javascript");
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("// <![CDATA[");
			sb.AppendLine("var client;");

			// Init data
			string data = ClientInitData;
			if (!string.IsNullOrEmpty(data))
			{
				if (InitDataType == ClientInitDataType.XML)
				{
					// The data goes between single quotes as is, so it must come without unescaped
					// quotes or line breaks.
					sb.AppendLine(string.Format("var initData = global.parseXml('{0}');", data));
				}
				else
				{
					sb.AppendLine(string.Format("var initData = JSON.parse('{0}');", data));
				}
			}
			else
			{
				sb.AppendLine("var initData;");
			}

			// Provided dialog caption for dynamically created dialogs
			if (!string.IsNullOrEmpty(_dialogCaption))
			{
				// The caption is placed between single quotes as is, with the same rule as the
				// init data.
				sb.AppendLine(string.Format("var dialogCaption = '{0}';", _dialogCaption));
			}
			else
			{
				sb.AppendLine("var dialogCaption;");
			}

			// Provided dialog caption font size for heading in the title 
			sb.AppendLine(string.Format("var _uifx_captionSize = '{0}';", CaptionSize));
			// Defines window_onload, which creates the client and calls init only when defined.
			sb.AppendLine(GetInitScript());

			sb.AppendLine("// ]]>");
			script.InnerHtml = sb.ToString();
			Page.Header.Controls.Add(script);
		}
	}

	protected virtual string GetInitScript()
	{
		return string.Format("function window_onload() {{ client = new {0}(); if (typeof client.init !== 'undefined') {{ client.init(); }} }}", ClientClass);
	}

	protected void ExecuteScript(string script)
	{
		string domain = GetAppSetting("Domain");
		// Sets document.domain from the Domain setting first; a failure there is swallowed in the
		// browser.
		Response.Write(string.Format("<script language='JavaScript'>try {{ document.domain = '{0}'; }} catch(e) {{}}</script>", domain));

		//use original window's setTimeout function to run the script, to avoid the WindowBlockedException(Script has timed out) in IE ver6&7		
		//div_designer.parentNode --> form1 --> body --> iframe --> #document --> smallWindow(div)
		var template = IsBrowserIE && !IsBrowserIE11
			? @"<script>window.frameElement.ownerDocument.parentWindow.execScript(""{0}"", 'javascript');</script>"
			: @"<script>window.frameElement.ownerDocument.defaultView.setTimeout(""{0}"", 0);</script>";

		// The script goes between double quotes as is, so it must not contain unescaped double
		// quotes.
		Response.Write(string.Format(template, script));
	}

	#endregion
}
