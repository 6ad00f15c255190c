/*
 * Base class for HTTP handlers that need session state. Its properties read the cache, session,
 * request, response, server utility, user session and global cache from HttpContext.Current on
 * every access. Helpers read an app setting, build an XML string in memory, and switch the session
 * to a security context. AllocXmlTextWriter opens a root element that FinishXmlTextWriter later
 * closes, so the two calls must be made as a pair on the same writer and stream. ProcessRequest is
 * empty here, so derived handlers override it.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using RenmeDor.DataLayer;
using System.IO;
using System.Xml;
using System.Configuration;

public class BaseHandler : IHttpHandler, IRequiresSessionState
{
    protected System.Web.Caching.Cache Cache { get { return HttpContext.Current.Cache; } }
    protected System.Web.SessionState.HttpSessionState Session { get { return HttpContext.Current.Session; } }
    protected System.Web.HttpRequest Request { get { return HttpContext.Current.Request; } }
    protected System.Web.HttpResponse Response { get { return HttpContext.Current.Response; } }
    protected System.Web.HttpServerUtility Server { get { return HttpContext.Current.Server; } }
    protected RenmeDor.UserSession CurrentSession { get { return RenmeDor.UserSession.Current; } }
    protected RenmeDor.GlobalCache GOC { get { return RenmeDor.GlobalCache.Current; } }

    /// <summary>
    /// An exception while reading configuration gives an empty string. A key that is simply missing
    /// gets whatever the AppSettings indexer returns, which is null.
    /// </summary>
    protected string GetAppSetting(string key)
    {
        try
        {
            return ConfigurationSettings.AppSettings[key];
        }
        catch
        {
            return string.Empty;
        }
    }

    protected void AllocXmlTextWriter(out XmlTextWriter xw, out MemoryStream ms, string rootElementName)
    {
        ms = new MemoryStream();
        // UTF8Encoding(false) writes no byte-order mark, so the returned string starts directly
        // with the XML declaration.
        xw = new XmlTextWriter(ms, new UTF8Encoding(false));
        xw.Formatting = Formatting.None;
        xw.WriteStartDocument(false);
        xw.WriteStartElement(rootElementName);
    }

    protected string FinishXmlTextWriter(XmlTextWriter xw, MemoryStream ms)
    {
        try
        {
            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();
            xw.Close();
            return UTF8Encoding.UTF8.GetString(ms.ToArray());
        }
        finally
        {
            if (ms != null) ms.Close();
        }
    }

    protected void DoImpersonate()
    {
        // The context number comes from the "context" query value if one is given, or else from
        // the one an earlier request stored in session. -1 means none was found, and then nothing
        // is done.
        int secCon = -1;
        string scParam = Request.QueryString["context"];
        if (scParam != null && !scParam.Equals(string.Empty))
        {
            secCon = int.Parse(scParam);
        }
        else
        {
            object scSess = Session["___CurrentSecurityContext"];
            if (scSess != null)
            {
                secCon = (int)scSess;
            }
        }

        if (secCon != -1)
        {
            try
            {
                RenmeDor.OEMServices.SecurityContext.Validate(secCon);
                if (GOC.SiteConfiguration.SL != 11)
                {
                    var threadContext = HttpContext.Current;
                    RenmeDor.Global.InitUserSession(threadContext.User, threadContext.Request, threadContext.Session, threadContext.Cache);
                }
                // The context is stored only after Validate succeeds, so later requests without
                // the query value reuse the last validated context.
                Session["___CurrentSecurityContext"] = secCon;
            }
            catch (Exception ex)
            {
                Response.Write(ex.Message);
                Response.End();
            }
        }
    }

    #region IHttpHandler Members

    public virtual bool IsReusable { get { return false; } }

    public virtual void ProcessRequest(HttpContext context)
    {
    }

    #endregion
}
