/*
 * Web methods for mobile clients built on Analyzer2005. OpenReportMobile opens a package through
 * the inherited OpenReportPackage, copies its fields into a ReportItem and adds a designer URL.
 * CloseReportMobile rebuilds a ReportInstance from the item and closes it. Both methods catch
 * every exception and return it inside their result object instead of throwing. When WS_Auth is
 * "anonymous", opened packages are kept in an application-wide synchronized table, keyed by
 * session ID, that holds one Hashtable per session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using RenmeDor.OEMServices;
using RenmeDor.Security.StdInterface;
using RenmeDor.Mobile;


[WebService(Namespace = "http://analyzer.example/analyzermobile/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class AnalyzerMobileWS : Analyzer2005
{
	private bool IsWSAuthAnonymous
	{
		get
		{
			// ToLower makes the match case-insensitive, so "Anonymous" also counts.
			return (Application["WS_Auth"] != null && Application["WS_Auth"].ToString().ToLower() == "anonymous");
		}
	}

	private Hashtable OEMSessionStore
	{
		get
		{
			if (Application["OEM_Session_Store"] == null)
			{
				// The second check under the lock stops two simultaneous first requests from each
				// creating a store and one replacing the other.
				Application.Lock();
				if (Application["OEM_Session_Store"] == null)
					Application["OEM_Session_Store"] = Hashtable.Synchronized(new Hashtable());
				Application.UnLock();
			}
			return (Application["OEM_Session_Store"] as Hashtable);
		}
	}

	private Hashtable OEMSession
	{
		get
		{
			// Each session gets its own table the first time it is read.
			if (OEMSessionStore[Session.SessionID] == null)
			{
				OEMSessionStore[Session.SessionID] = new Hashtable();
			}
			return (OEMSessionStore[Session.SessionID] as Hashtable);
		}
	}

	private Dictionary<int, ReportPackage> OpenedPackages
	{
		get
		{
			if (OEMSession["OpenedPackages"] == null)
			{
				OEMSession["OpenedPackages"] = new Dictionary<int, ReportPackage>();
			}
			return (OEMSession["OpenedPackages"] as Dictionary<int, ReportPackage>);
		}
	}

	// new added delegate functions are all for analyzer mobile
	[WebMethod(true)]
	public ReportItem OpenReportMobile(SecurityContext context, int reportId, string clientUserAgent)
	{
		ReportItem item = new ReportItem();

		try
		{
			ReportPackage package = this.OpenReportPackage(context, reportId, clientUserAgent);

			if (IsWSAuthAnonymous)
			{
				// Opening the same reportId again replaces the earlier package.
				OpenedPackages[reportId] = package;
			}

			// transform the report package to report item
			item.ActiveSheetId = package.ActiveSheetId;
			item.Description = package.Description;
			item.InstanceId = package.InstanceId;
			item.IsFavorite = package.IsFavorite;
			item.Message = package.Message;
			item.ReportName = package.ReportName;
			item.Sheets.AddRange(package.Sheets);
			item.Source = package.Source;
			item.StackTrace = package.StackTrace;
			item.Success = package.Success;
			item.ReportId = reportId;

			Uri cu = HttpContext.Current.Request.Url;
			item.ReportUrl = string.Format(
				"{0}://{1}{2}{3}/dashboard/designer.aspx?action=open&reportid={4}&folderid=0&tabindex=0&token={5}",
				cu.Scheme,
				cu.Host,
				(cu.Port == 80) ? "" : ":" + cu.Port,
				HttpContext.Current.Request.ApplicationPath,
				reportId,
				CryptoService.Encrypt("OUT")
			);
		}
		catch (Exception ex)
		{
			// The exception is recorded in the returned item, so the caller reads the failure from
			// it rather than from a SOAP fault.
			BaseStateHelper.InitStateObject(item, ex);
		}

		return (item);
	}

	[WebMethod(true)]
	public BaseState CloseReportMobile(SecurityContext context, ReportItem item, bool saveBeforeClose)
	{
		BaseState state = new BaseState();

		try
		{
			ReportInstance instance = new ReportInstance(item.InstanceId, item.ReportId);
			// CloseReport reports a failure in the instance it returns, not by throwing.
			ReportInstance closed = this.CloseReport(context, instance, saveBeforeClose);
			if (!closed.Success)
				throw new Exception(closed.Message);
		}
		catch (Exception ex)
		{
			// Failures thrown by the close check above reach the client through the returned
			// state.
			BaseStateHelper.InitStateObject(state, ex);
		}

		return (state);
	}
}
