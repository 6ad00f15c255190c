/*
 * Tells the other web servers listed in the site licenses to recalculate or to reload changed
 * objects. The static entry points check the Admin.LBNotifier app setting and build one notifier
 * for each distinct server name other than this machine. For each notifier they can log in by
 * posting to LoginAction.aspx and then call services.asmx. The login and the service call share
 * that notifier's cookie container, so the cookies set at login go along with the service call.
 * Failures are stored under session keys rather than thrown, and ShowErrorMessage later shows and
 * clears them.
 */
using System;
using System.Web.UI;
using System.Net;
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace RenmeDor
{
	public class LBNotifier
	{
		/// <summary>
		/// Session key for the per-server failures collected by StartNotify; it is set to an empty
		/// string when every server succeeds.
		/// </summary>
		public const string ErrorMessageKeyAfterNotify = "ErrorMessageAfterNotifyEveryAnalyzer";
		/// <summary>
		/// Session key for a failure outside the per-server loop, such as reading settings, listing
		/// servers or building credentials.
		/// </summary>
		public const string ErrorMessageKeyGeneral = "NotifierGeneralErrorMessage";
		bool		_isSSL;
		string		_serverName;
		string		_port;
		string		_virtualDir;
		/// <summary>
		/// Created by SendRequest on first login and reused by the later web-service calls; it
		/// stays null when no login is sent.
		/// </summary>
		CookieContainer	_cookies;

		private enum NotifyType
		{
			Recalculate,
			ObjectChange
		}

		public LBNotifier( bool isSSL, string serverName, string port, string virtualDir )
		{
			_isSSL = isSSL;
			_serverName = serverName;
			_port = port;
			_virtualDir = virtualDir;
		}
		
		public void Recalculate( ICredentials credentials )
		{
			RenmeDor.AnalyzerServices.Services service = new RenmeDor.AnalyzerServices.Services();
			// Carries the cookies from an earlier SendLoginRequest so the call runs in that
			// logged-in session; without a login no container is attached.
			if ( _cookies != null )
			{
				service.CookieContainer = _cookies;
			}
			service.Credentials = credentials;
			service.Url = GetUrl("services/services.asmx");
			service.Recalculate();
		}

		public void NotifyObjectChange( List<int> objectIdList, ICredentials credentials )
		{
			RenmeDor.AnalyzerServices.Services service = new RenmeDor.AnalyzerServices.Services();
			if ( _cookies != null )
			{
				service.CookieContainer = _cookies;
			}
			service.Credentials = credentials;
			service.Url = GetUrl("services/services.asmx");
			service.NotifyObjectChange(objectIdList.ToArray());
		}
	
		public void SendLoginRequest( string userId, string password )
		{
			string postData = string.Format( "userid={0}&password={1}", System.Web.HttpUtility.UrlEncode( userId ), System.Web.HttpUtility.UrlEncode( password ) );
			string response = SendRequest( postData, "LoginAction.aspx" );
			// Any body other than exactly "OK" counts as failure, and only its first line becomes
			// the exception message.
			if ( response != "OK" )
			{
				// error
				int i = response.IndexOfAny( new char[] { '\r', '\n' } );
				if ( i >= 0 )
				{
					response = response.Substring(0,i);
				}
				throw new Exception( response );
			}
		}

		string GetUrl( string page )
		{
			return string.Format( "{0}://{1}:{2}{3}/{4}", ( _isSSL ? "https" : "http" ),
				_serverName, _port, _virtualDir, page );
		}

		string SendRequest( string postData, string page )
		{
			string result = string.Empty;
			System.Net.HttpWebRequest req = (HttpWebRequest)System.Net.HttpWebRequest.Create( GetUrl(page) );
			if ( _cookies == null )
			{
				_cookies = new CookieContainer();
			}
			req.CookieContainer = _cookies;
			req.Method = "POST";
			req.ContentLength = postData.Length;
			req.ContentType = "application/x-www-form-urlencoded";
			req.UserAgent = "Analyzer Job Engine"; // this prevents login page from redirecting
			System.IO.StreamWriter wrt = new System.IO.StreamWriter( req.GetRequestStream() );
			try
			{
				wrt.Write( postData );
			}
			finally
			{
				wrt.Close();
			}

			// GetResponse throws for HTTP error statuses, so those reach the caller as exceptions
			// rather than as response text.
			WebResponse res = req.GetResponse();
			if ( res != null )
			{
				System.IO.Stream responseStream = res.GetResponseStream();
				System.IO.StreamReader reader = new System.IO.StreamReader( responseStream );
				try
				{
					result = reader.ReadToEnd();
				}
				finally
				{
					res.Close();
				}
			}
			else
			{
				result = "No response";
			}

			return result;
		}

		#region notifier methods to be called by users

		private static bool IsNeedLogin( GlobalCache goc, Page page, out string userId, out string password )
		{
			// With external authentication on, the user id and the decrypted password kept in
			// session are used to log in to each server; a missing session entry throws here.
			bool isNeedLogin = goc.SiteConfiguration.IsExtAuth;
			if ( isNeedLogin )
			{
				userId = page.Session["___extAuthenticatedUserId"].ToString();
				password = RenmeDor.Security.StdInterface.CryptoService.Decrypt( page.Session["___extAuthenticatedPwd"].ToString() );
				return isNeedLogin;
			}
			else
			{
				userId = password = string.Empty;
				return isNeedLogin;
			}
		}

		public static void NotifyEveryAnalyzerRecalc( GlobalCache goc, Page page )
		{
			try
			{
				// Notification is off unless this app setting is true.
				if ( !AppKeyReader.GetBool( "Admin.LBNotifier" ) )
				{
					return;
				}

				Dictionary<string,LBNotifier> notifiers = FindServersNeedToNotify( goc, page );
				StartNotify( notifiers, LBNotifier.NotifyType.Recalculate, goc, page, null );		
			}
			catch(Exception exc)
			{
				page.Session[LBNotifier.ErrorMessageKeyGeneral] = exc.Message;
			}
		}
        /// <summary>
        /// notify all analyzers in LB of an object creation, modification or removal
        /// </summary>
        /// <param name="goc">global cache</param>
        /// <param name="page">page instance is used to retrieve uri in order to identify authentication type</param>
        /// <param name="objectId">id of the changed object</param>
		public static void NotifyEveryAnalyzerObjectChange( GlobalCache goc, Page page, int objectId )
        {
            List<int> objectIdList = new List<int>();
            objectIdList.Add( objectId );
            NotifyEveryAnalyzerObjectChange( goc, page, objectIdList );
        }
        /// <summary>
        /// notify all analyzers in LB of a list of object changes
        /// </summary>
        /// <param name="goc">global cache</param>
        /// <param name="page">page instance is used to retrieve uri in order to identify authentication type</param>
        /// <param name="objectIdList">list of changed object ids</param>
        public static void NotifyEveryAnalyzerObjectChange( GlobalCache goc, Page page, List<int> objectIdList )
		{
			try
			{
				// An empty id list skips notification entirely.
				if ( objectIdList.Count <= 0 || !AppKeyReader.GetBool( "Admin.LBNotifier" ) )
				{
					return;
				}

				Dictionary<string,LBNotifier> notifiers = FindServersNeedToNotify( goc, page );
				StartNotify( notifiers, LBNotifier.NotifyType.ObjectChange, goc, page, objectIdList );		
			}
			catch(Exception exc)
			{
				page.Session[LBNotifier.ErrorMessageKeyGeneral] = exc.Message;
			}
		}

		private static void StartNotify( Dictionary<string,LBNotifier> notifiers, NotifyType type, GlobalCache goc, Page page, List<int> objectIdList )
		{
			string notifyErrorMessage = string.Empty;
			string userId,password;
			// Login data and credentials are worked out once and reused for every server.
			bool isNeedLogin = IsNeedLogin( goc, page, out userId, out password );
			System.Net.ICredentials credentials = CreateCredentials( page );

			foreach(KeyValuePair<string,LBNotifier> notifier in notifiers)
			{
				try
				{
					// Login runs before each server's call, so each notifier gets its own session
					// cookies.
					if ( isNeedLogin )
					{
						notifier.Value.SendLoginRequest( userId, password );
					}
					if ( type == LBNotifier.NotifyType.Recalculate )
					{
						notifier.Value.Recalculate( credentials );
					}
                    else if ( type == LBNotifier.NotifyType.ObjectChange )
                    {
                        notifier.Value.NotifyObjectChange( objectIdList, credentials );
                    }
				}
				catch(Exception exc)
				{
					// Example: failures on web2 and web3 give "web2: msg; web3: msg; " as one
					// string for the notify label.
					notifyErrorMessage += string.Format( "{0}: {1}; ", notifier.Key, exc.Message );
				}
			}

			// Written even when empty, which replaces an earlier message; ShowErrorMessage skips
			// an empty value.
			page.Session[LBNotifier.ErrorMessageKeyAfterNotify] = notifyErrorMessage;
		}


		private static ICredentials CreateCredentials( Page page )
		{
			// when received IIS authentication, web service need to use credentials for the authentication
			string authType = page.Request.ServerVariables["AUTH_TYPE"];
			// Only Basic authentication passes the caller's user and password on; any other type,
			// or none, uses the process's default credentials.
			if ( !string.IsNullOrEmpty(authType) && authType.Equals( "Basic" ) )
			{
				// basic authentication using/password
				string user = page.Request.ServerVariables["AUTH_USER"];
				string pwd = page.Request.ServerVariables["AUTH_PASSWORD"];
				return new NetworkCredential( user, pwd );
			}
			else
			{
				return CredentialCache.DefaultCredentials;
			}
		}

		private static Dictionary<string,LBNotifier> FindServersNeedToNotify( GlobalCache goc, Page page )
		{
			// find the notify target domain name, LBNotifier
			string thisServer = page.Server.MachineName.ToLower();
			// The scheme of the current request decides http or https for every target server.
			bool httpsOn = ( page.Request.ServerVariables["HTTPS"]?.ToLower()=="on" );
			Dictionary<string,LBNotifier> notifiers = new Dictionary<string,LBNotifier>();
			
			foreach( LicenseInfoDb info in goc.SiteConfiguration.LicensesDb )
			{
				string serverName = info.ServerName.ToLower();
				// Names are compared in lower case, so this machine and case-variant duplicates
				// are skipped; the first license entry for a server wins and keeps its
				// original-case name, port and directory.
				if ( !serverName.Equals(thisServer) && !notifiers.ContainsKey(serverName) )
				{
					notifiers.Add( serverName, new LBNotifier(httpsOn, info.ServerName, info.Port, info.VirtualDir) );
				}
			}


			return notifiers;
		}
		#endregion

		#region display error message
		public static void ShowErrorMessage( Label lblMsgGeneral, Label lblMsgNotify, System.Web.SessionState.HttpSessionState session )
		{
			object value = session[LBNotifier.ErrorMessageKeyAfterNotify];
			if( value != null && value.ToString() != "" )
			{
				// The label text serves as a format string whose {0} receives the stored message,
				// and removing the key makes the message show only once.
				lblMsgNotify.Text = string.Format( lblMsgNotify.Text, value );
				lblMsgNotify.Visible = true;
				session.Remove( LBNotifier.ErrorMessageKeyAfterNotify );
			}

			value = session[LBNotifier.ErrorMessageKeyGeneral];
			if( value != null && value.ToString() != "" )
			{
				lblMsgGeneral.Text = string.Format( lblMsgGeneral.Text, value );
				lblMsgGeneral.Visible = true;
				session.Remove( LBNotifier.ErrorMessageKeyGeneral );
			}
		}
		#endregion
	}

}
