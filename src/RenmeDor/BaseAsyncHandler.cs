/*
 * Base for async HTTP handlers. It exposes the current request's objects through
 * HttpContext.Current and provides XML writer helpers and DoImpersonate. The public
 * BeginProcessRequest and ProcessRequest throw, so subclasses override BeginProcessRequest. The
 * explicit interface method calls it and, if it returns null, completes the request with an empty
 * SimpleAsyncResponse on a thread-pool thread. EndProcessRequest turns an error recorded by a
 * SimpleAsyncResponse into an HTTP 500.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;
using System.Configuration;
using RenmeDor;
using RenmeDor.OEMServices;
using RenmeDor.Security.StdInterface;
using RenmeDor.UIFramework;
using RenmeDor.Essential;
using RenmeDor.Dashboard.StdInterface;

public class BaseAsyncHandler : IHttpAsyncHandler, IRequiresSessionState
{
	#region Internal properties
	// for ASP page like Calculation.aspx.cs
	protected Cache Cache
	{
		get { return (HttpContext.Current.Cache); }
	}
	protected HttpSessionState Session
	{
		get { return (HttpContext.Current.Session); }
	}
	protected HttpRequest Request
	{
		get { return (HttpContext.Current.Request); }
	}
	protected HttpResponse Response
	{
		get { return (HttpContext.Current.Response); }
	}
	protected HttpServerUtility Server
	{
		get { return (HttpContext.Current.Server); }
	}

	#region Internal properties
	protected UserSession CurrentSession
	{
		get { return (UserSession.Current); }
	}

	protected GlobalCache GOC
	{
		get { return (GlobalCache.Current); }
	}

	protected string GetAppSetting(string key)
	{
		try
		{
			// A missing key gives null; the empty string is returned only when reading the
			// configuration throws.
			return (ConfigurationSettings.AppSettings[key]);
		}
		catch
		{
			return string.Empty;
		}
	}
	#endregion
	#endregion

	#region Protected Methods

	/// <summary>
	/// Must be paired with FinishXmlTextWriter, which closes the root element opened here.
	/// </summary>
	protected void AllocXmlTextWriter(
		out XmlTextWriter xw,
		out MemoryStream ms,
		string rootElementName
	)
	{
		ms = new MemoryStream();
		// UTF8Encoding(false) writes no byte-order mark, so the decoded string does not start with
		// a stray BOM character.
		xw = new XmlTextWriter(ms, new UTF8Encoding(false));
		xw.Formatting = Formatting.None;
		xw.WriteStartDocument(false);
		xw.WriteStartElement(rootElementName);
	}

	protected string FinishXmlTextWriter(
		XmlTextWriter xw,
		MemoryStream ms
		)
	{
		try
		{
			xw.WriteEndElement();
			xw.WriteEndDocument();
			xw.Flush();
			xw.Close();
			// The result includes the XML declaration written by WriteStartDocument.
			return (Encoding.UTF8.GetString(ms.ToArray()));
		}
		finally
		{
			if (ms != null)
				ms.Close();
		}
	}

	protected void DoImpersonate()
	{
		// -1 means no context; a query-string value takes priority over the one stored in the
		// session.
		int contextId = -1;

		// If context is provided, always use it first
		string str = Request.QueryString["context"];
		if (str != null && !str.Equals(string.Empty))
		{
			// A non-numeric value throws FormatException here, outside the try block below.
			contextId = int.Parse(str);
		}
		// Otherwise, use the current context
		else
		{
            object obj = Session["___CurrentSecurityContext"];
            if (obj != null)
            {
                contextId = (int)obj;
            }
		}

		if (contextId != -1)
		{
			try
			{
				SecurityContext.Validate(contextId);

                if (GOC.SiteConfiguration.SL != 11)
                {
                    HttpContext context = HttpContext.Current;
                    Global.InitUserSession(context.User, context.Request, context.Session, context.Cache);
                }
				// The ID is stored only after validation succeeds, so later requests without a
				// context parameter reuse a validated one.
				Session["___CurrentSecurityContext"] = contextId;
			}
			catch (Exception ex)
			{
				// Any validation or session-setup error becomes the plain response body, and the
				// request ends there.
				Response.Write(ex.Message);
				Response.End();
			}
		}
	}
	#endregion

	#region Implements IHttpAsyncHandler

	/// <summary>
	/// Subclasses that hold per-request state override this to return false.
	/// </summary>
	public virtual bool IsReusable
	{
		get { return true; }
	}

	public virtual IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
	{
		throw new InvalidOperationException();
	}

	// A handler that finds nothing returns null; Mono's pipeline then waits for a callback that never
	// comes, so the request is ended here with an empty reply.
	IAsyncResult IHttpAsyncHandler.BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
	{
		IAsyncResult result = BeginProcessRequest(context, cb, extraData);
		if (result == null)
		{
			SimpleAsyncResponse empty = new SimpleAsyncResponse(cb, context, extraData);
			empty.StartAsyncWork();
			result = empty;
		}
		return result;
	}

	public virtual void EndProcessRequest(IAsyncResult result)
	{
		SimpleAsyncResponse response = result as SimpleAsyncResponse;
		if (response != null && response.Error != null)
		{
			// The original exception is kept as the inner exception of the 500 error.
			throw new HttpException(500, response.Error.Message, response.Error);
		}
	}

	public virtual void ProcessRequest(HttpContext context)
	{
		throw new InvalidOperationException();
	}
	#endregion
}
