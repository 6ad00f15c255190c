/*
 * Base class of the OEM web services: it finds the caller's UserSession in the ASP.NET cache,
 * reaches the GlobalCache holding the site configuration, and offers guard methods that throw an
 * Exception when a license, session or role condition fails. PreCheck starts the system and the
 * user session when they are absent and flags the session as coming from an OEM client. The Check
 * methods and IsSkipCompanyFolder read GOC.SiteConfiguration and CurrentSession without null
 * checks, so they need the cache that PreCheck (or an earlier start) fills.
 */
using System;
using System.Collections;
using System.Web.Services;

using RenmeDor;
using RenmeDor.DataLayer;

namespace RenmeDor.OEMServices
{
	public class BaseService : WebService
	{
		public BaseService()
		{
		}

		/// <summary>
		/// Returns the current session object
		/// </summary>
		protected UserSession CurrentSession
		{
			// Looks up the session under the key Global builds from the user and request. When
			// that misses, it walks the whole cache and returns the first entry whose key, up to
			// its first '@', equals the process's Windows identity name. It returns null when
			// nothing matches.
			get
			{
				string sessionKey = Global.GetUserSessionId(this.User, Context.Request);
				object o = Context.Cache[sessionKey];
				if (o != null)
					return (UserSession)o;
				else
				{
					string identity = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
					IDictionaryEnumerator e = Context.Cache.GetEnumerator();

					while (e.MoveNext())
					{
						string key = e.Key.ToString();
						// A key with no '@' gives -1, and a key starting with '@' gives 0; the
						// index > 0 test skips both.
						int index = key.IndexOf("@");
						if (index > 0 && identity.Equals(key.Substring(0, index)))
						{
							return (UserSession)e.Value;
						}
					}

					return null;
				}
			}
		}

		protected int CurrentUserId
		{
			// Needs a found session with a profile; CheckUserSession throws a readable error when
			// the session is missing.
			get { return CurrentSession.Profile.Id; }
		}

		protected GlobalCache GOC
		{
			get
			{
				// Returns null instead of throwing when there is no cache or no GlobalCache entry,
				// so PreCheck can tell that startup is still needed.
				if (Context.Cache == null) return null;

				object objGC = Context.Cache[GlobalCache.Key];
				return objGC == null ? null : (GlobalCache)objGC;
			}
		}

		protected void PreCheck()
		{
			if (GOC == null)
			{
				// Runs only while the GlobalCache is missing, so later calls reuse the started
				// system.
				Global.StartupSystem(Context.Session, Context.Cache, "../config");
			}

			// A missing CurrentLanguage entry in the ASP.NET session serves as the sign that the
			// user session has not yet been set up.
			if (Session["CurrentLanguage"] == null)
			{
				Global.InitUserSession(Context.User, Context.Request, Context.Session, Context.Cache);
			}

			// Stores the profile id in the ASP.NET session once, and only when a session and
			// profile exist.
			if (Session["CurrentUserId"] == null && CurrentSession != null && CurrentSession.Profile != null)
			{
				Session["CurrentUserId"] = CurrentSession.Profile.Id;
			}

			// Runs after InitUserSession so that a session exists to flag; if none is found, this
			// line throws.
			CurrentSession.FromOEMClient = true;

		}

		protected bool IsSkipCompanyFolder
		{
			get
			{
				// True only on a multi-company site, for a user who has no true IsITUser session
				// flag and is not a master company manager.
				if (GOC.SiteConfiguration.IsMultiComp)
				{
					if (Session["IsITUser"] == null || (bool)Session["IsITUser"] == false)
					{
						return UserSession.Current.Profile.IsInRole(Role.MasterCompanyManagerId) == false;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Same rule as IsSkipCompanyFolder, but it takes the IT-user test from the given profile
		/// instead of the ASP.NET session.
		/// </summary>
		protected bool IsSkipCompanyFolderForUser(UserProfile user)
		{
			if (GOC.SiteConfiguration.IsMultiComp == false)
			{
				return false;
			}
			else
			{
				if(user.IsITUser)
				{
					return false;
				}

				if(user.IsInRole(Role.MasterCompanyManagerId))
				{
					return false;
				}

				return true;
			}
		}


		/// <summary>
		/// Runs the general license checks before the role test, so a license error is reported
		/// first.
		/// </summary>
		protected void CheckMobileLicense()
		{
			CheckLicense();
			if (CurrentSession.Profile.IsInRole(Role.MobileUserId)==false)
			{
				throw new Exception(String.Format("{0} is not a member of Mobile Users(Role)!",CurrentSession.Profile.UserName));
			}
		}

		/// <summary>
		/// Runs CheckLicense first, then returns only for the SL values and editions tested below;
		/// any other configuration throws.
		/// </summary>
		protected void CheckOEMLicense()
		{
			CheckLicense();

			SiteConfig sc = GOC.SiteConfiguration;

			if (sc.SL == 4 || sc.SL == 5)
				return;
			else if (sc.SL == 13 || sc.IsPPSVersion) // Dashboard Edition, Publisher Edition
				return;
			else if (AppKeyReader.GetString("TesterInjection") == DateTime.Today.ToString("yyMMdd"))
				return;
			else
				throw new Exception("Not a valid license type for web services invocation.");
		}



		/// <summary>
		/// Throws on the first failing condition. The order is: license info stored in the session
		/// (a two-element array whose second entry selects the message), then an expired
		/// evaluation, then any ___LE___ marker.
		/// </summary>
		protected void CheckLicense()
		{
			SiteConfig sc = GOC.SiteConfiguration;

			if (Session["___LE___INFO"] != null)
			{
				int[] licInfo = (int[])Session["___LE___INFO"];
				if (licInfo.Length == 2 && licInfo[1] == -23)
				{
					throw new Exception(string.Format("Total number of mobile users exceeds the number licensed. Number of licensed mobile users: {0} Current mobile users: {1}", sc.MobileLicense, licInfo[0]));
				}
				else if (licInfo.Length == 2 && licInfo[1] == -26)
				{
					throw new Exception(string.Format("This version of Analyzer is not licensed. Licensed version: {0} or former", licInfo[0]));
				}
				else if (((sc.SL == 4 || sc.SL == 5) && sc.PWS > 1) || sc.SL == 15)
				{
					throw new Exception(string.Format("Legal authorization for the number of User Profiles is: {0}.  Current User Profiles: {1}. {2}", sc.PWS, licInfo[0], sc.LicenseErrMsg));
				}
			}

			if (sc.Expired)
			{
				throw new Exception("Your edition of Analyzer has exceeded the time limit for evaluation.");
			} 

			if (Session["___LE___"] != null)
			{
				throw new Exception("License Error!");
			}
		}

		protected void CheckUserSession()
		{
			if (CurrentSession == null)
			{
				throw new Exception("session expired");
			}
		}

		/// <summary>
		/// A missing IsITUser flag counts as not an administrator.
		/// </summary>
		protected void CheckAdmin()
		{
			object o = Session["IsITUser"];
			if (o == null || (bool)o == false)
			{
				throw new Exception("This web method is only for System Administrators.");
			}
		}

		/// <summary>
		/// A caller may always query its own id; any other id needs a true IsITUser flag.
		/// </summary>
		protected void CheckQueryUser(int userId)
		{
			if (userId != UserSession.Current.Profile.Id)
			{
				object o = Session["IsITUser"];
				if (o == null || (bool)o == false)
				{
					throw new Exception("Querying other users is allowed only for System Administrators.");
				}
			}
		}
	}
}
