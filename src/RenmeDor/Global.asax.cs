/*
 * Bootstraps the web application and each user's session. The session that finds no GlobalCache in
 * the ASP.NET cache builds it, tests the database, and later starts the background engines.
 * Sessions then keep a database status in session state and get a UserSession cached under the
 * user-session key. InitUserSession loads or creates the user's profile through a lock-guarded
 * profile table, applies the concurrent-user limit and fills session keys for language, user id
 * and role names. CheckLicense and the expiry checks in Session_Start set license and upgrade
 * flags in session state. Application_Error stores error details in the cache and redirects to
 * SystemError.aspx.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Threading;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Web.Caching;
using System.Diagnostics;
using System.Web.Configuration;
using RenmeDor;
using RenmeDor.DataLayer;
using RenmeDor.Template;
using RenmeDor.UIControls;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Security.StdInterface;
using RenmeDor.Subscription;
using System.Net;
using System.Collections;
using RenmeDor.UniversalData;
using RenmeDor.UniversalData.AnalysisServices;
using RenmeDor.UniversalData.StdInterface;
using RenmeDor.DSModel;
using RenmeDor.ObjectModel;
using System.Collections.Specialized;
using RenmeDor.DataLayer.Services;
using RenmeDor.Essential;
namespace RenmeDor
{
	public class Global : System.Web.HttpApplication
	{
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Yields null both when the cache itself is unavailable and when the GlobalCache entry is
		/// absent, for example before startup or after a failed startup removed it.
		/// </summary>
		private GlobalCache GOC
		{
			get
			{
				if (Context.Cache == null)
				{
					return null;
				}
				object o = Context.Cache[GlobalCache.Key];
				if (o != null)
				{
					return (GlobalCache)o;
				}
				else
				{
					return null;
				}
			}
		}

		private bool IsUserSessionExisted
		{
			get
			{
				// The key comes from GetUserSessionId, so this is true only while a UserSession is
				// cached under UserSession.CurrentUserKey.
				string key = GetUserSessionId(User, Request);
				return Context.Cache[key] != null;
			}
		}

		public static GeneralStatus GetDBStatus(HttpSessionState session)
		{
			// A session that never reached a connection test has no entry, which reads as Unknown;
			// Session_Start uses Unknown to decide whether to test the connection.
			object o = session["DBStatus"];
			if (o != null)
			{
				return (GeneralStatus)o;
			}
			else
			{
				return GeneralStatus.Unknown;
			}
		}

		public static void SetDBStatus(HttpSessionState session, GeneralStatus status, string message)
		{
			// Status and message are always written together; the success path passes string.Empty
			// as the message.
			session["DBStatus"] = status;
			session["DBError"] = message;
		}

		public static string GetUserSessionId(System.Security.Principal.IPrincipal user, HttpRequest request)
		{
			// The key is UserSession.CurrentUserKey alone; the user and request arguments are not
			// consulted.
			return UserSession.CurrentUserKey;
		}

		private static bool TestConnection(HttpSessionState session, System.Web.Caching.Cache cache)
		{
			// Requires the GlobalCache entry to exist already: the lookup and GetConnection sit
			// outside the try, so a missing entry throws instead of recording Failed.
			OleDbConnection cn = ((GlobalCache)cache[GlobalCache.Key]).GetConnection();
			try
			{
				cn.Open();
				SetDBStatus(session, GeneralStatus.Ok, string.Empty);
				return true;
			}
			catch (Exception exc)
			{
				SetDBStatus(session, GeneralStatus.Failed, exc.Message);
				return false;
			}
			finally
			{
				// The connection is only opened as a probe and is closed on both success and
				// failure.
				Utility.CloseConnection(cn);
			}
		}

		public static bool RestartSystem(System.Security.Principal.IPrincipal user, HttpRequest request, HttpSessionState session, System.Web.Caching.Cache cache, string configPath)
		{
			// The old status, cached user session and GlobalCache are dropped first, so startup
			// rebuilds everything instead of finding the old instance and skipping its work.
			session.Remove("DBStatus");
			cache.Remove(GetUserSessionId(user, request));
			cache.Remove(GlobalCache.Key);
			try
			{
				StartupSystem(session, cache, configPath);
				InitUserSession(user, request, session, cache);
				GlobalCache.Current.SiteConfiguration.LoadRegisteredComponents(configPath);

				// An unconfigured site never runs TestConnection, so its status stays Unknown and
				// the restart reports false. Any exception from the three steps also yields false.
				return GetDBStatus(session) == GeneralStatus.Ok;
			}
			catch
			{
				return false;
			}
		}

		private static readonly string[] initPaths = new string[] { "admins", "dashboard" };

		public static void StartupSystem(HttpSessionState session, System.Web.Caching.Cache cache, string configPath)
		{
			StartupSystem(session, cache, configPath, true);
		}

		/// <summary>
		/// Session_Start passes false because it already holds _systemStartupLock when it calls
		/// this.
		/// </summary>
		public static void StartupSystem(HttpSessionState session, System.Web.Caching.Cache cache, string configPath, bool locking)
		{
			if (locking)
			{
				lock (_systemStartupLock)
				{
					InternalStartupSystem(session, cache, configPath);
				}
			}
			else
			{
				InternalStartupSystem(session, cache, configPath);
			}
		}

		private static void InternalStartupSystem(HttpSessionState session, System.Web.Caching.Cache cache, string configPath)
		{
			try
			{
				// Only the first caller does any work; later callers find the entry and return, so
				// startup is idempotent while the GlobalCache is cached.
				if (cache[GlobalCache.Key] == null)
				{
					GlobalCache goc = new GlobalCache(cache, configPath);
					goc.BOCConnectionStringExt = AppKeyReader.GetString("BOCConnectionStringExt");
					if (goc != null && !goc.SiteConfiguration.LicenseErrMsg.Equals(string.Empty))
					{
						// A license message does not stop startup; it only marks the session's
						// database status as Failed with the message appended.
						SetDBStatus(session, GeneralStatus.Failed, "Unknown license related error occurred. " + goc.SiteConfiguration.LicenseErrMsg);
					}
					// Create runs before TestConnection, which reads the GlobalCache back from the
					// cache by GlobalCache.Key rather than taking goc.
					GlobalCache.Create(goc);

					if (goc.SiteConfiguration.Configured && TestConnection(session, cache))
					{
						try
						{
							// If InitCache fails, an upgrade is attempted and InitCache is retried
							// once. A second failure reaches the outer catch, which removes the
							// cache entry and rethrows.
							goc.InitCache();
						}
						catch
						{
							goc.Upgrade();
							goc.InitCache();
						}
						// The license database is checked, loaded and power users recalculated
						// only when none of the PPS, evaluation or bundle-evaluation flags is set
						// and SL is not 13.
						if (!goc.SiteConfiguration.IsPPSVersion && !goc.SiteConfiguration.IsEvalVersion && goc.SiteConfiguration.SL != 13 && !goc.SiteConfiguration.IsBundleEval)
						{
							goc.CheckLicenseDatabase();
							goc.LoadLicenseDatabase();
							goc.RecalculatePowerUsers(false);
						}
					}

					// The performance log is started once per process unless the
					// PerformanceLogDisable setting is true.
					if (!PerformanceLog.IsStart() && !AppKeyReader.GetBool("PerformanceLogDisable"))
					{
						string connectionString = AppKeyReader.GetString("PerformanceLogConnectionString");
						if (string.IsNullOrEmpty(connectionString))
						{
							// With no dedicated connection string configured, the log writes
							// through the GlobalCache's own connection string.
							connectionString = goc.GetConnectionString();
						}

						int performanceLogTime = AppKeyReader.GetInt("PerformanceLogTime");
						if (performanceLogTime == 0)
						{
							// A configured value of 0 becomes 600, so the log always gets a
							// positive interval.
							performanceLogTime = 600;
						}

						PerformanceLog.Start(connectionString, performanceLogTime, HttpContext.Current);
					}
				}
			}
			catch (Exception exc)
			{
				// Removing the half-built entry lets the next session retry the whole startup
				// instead of reusing a broken GlobalCache.
				cache.Remove(GlobalCache.Key);
				throw exc;
			}
		}

		private static void Warmup()
		{
		}

		/// <summary>
		/// Issues HTTP GETs to a list of URIs on a separate thread, carrying the credentials and
		/// cookies of the request that created it.
		/// </summary>
		private class RequestThread
		{
			private StringCollection _uris;
			private System.Net.ICredentials _credentials;
			private HttpContext _context;

			public RequestThread(StringCollection uris, System.Net.ICredentials credentials, HttpContext context)
			{
				_uris = uris;
				_credentials = credentials;
				_context = context;
			}

			public void Post()
			{
				// The thread runs at lowest priority and is not awaited, so the caller continues
				// at once.
				Thread requestThread = new Thread(new ThreadStart(this.PostRequest));
				requestThread.Priority = ThreadPriority.Lowest;
				requestThread.Start();
			}

			private void PostRequest()
			{
				try
				{
					foreach (string uri in _uris)
					{
						HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
						req.Credentials = _credentials;
						req.CookieContainer = new CookieContainer();

						HttpRequest request = _context.Request;
						// Every cookie of the originating request is copied with path "/" and the
						// request's host as domain, so the outgoing requests carry the same
						// cookies.
						foreach (string cookieName in request.Cookies.AllKeys)
						{
							string hostName = request.Url.Host;
							req.CookieContainer.Add(new System.Net.Cookie(request.Cookies[cookieName].Name, request.Cookies[cookieName].Value, "/", hostName));
						}

						// Only the round trip matters; the response is closed unread.
						req.GetResponse().Close();
					}
				}
				catch
				{
				}
			}
		}

		private readonly static object _profileCacheLock = new object();

		/// <summary>
		/// Walks a directory tree recursively and adds one URL per directory that holds any .aspx
		/// file, built from the first file that GetFiles returns.
		/// </summary>
		private static void PostInitRequest(StringCollection initUris, string path)
		{
			string[] fList = Directory.GetFiles(path, "*.aspx");
			if (fList.Length > 0)
			{
				int index = path.IndexOf("\\web\\");
				string res = path.Substring(index + 5, path.Length - index - 5);
				string[] strSplit = fList[0].Split('\\');
				string fileName = strSplit[strSplit.Length - 1];

				HttpRequest request = HttpContext.Current.Request;
				initUris.Add(string.Format("{0}://{1}:{2}{3}/{4}/{5}", request.Url.Scheme, request.Url.Host, request.Url.Port, request.ApplicationPath, res, fileName));
			}

			foreach (string dir in Directory.GetDirectories(path))
			{
				PostInitRequest(initUris, dir);
			}
		}

		private static Hashtable InitProfileCache()
		{
			// The profile table is one Hashtable shared by all users in the ASP.NET cache with a
			// two-hour sliding expiration. Callers hold _profileCacheLock, so two requests cannot
			// both create it.
			Hashtable profileCache = (Hashtable)HttpContext.Current.Cache["___AZ_ProfileCache"];
			if (profileCache == null)
			{
				profileCache = new Hashtable();
				HttpContext.Current.Cache.Add(
					"___AZ_ProfileCache",
					profileCache,
					null,
					Cache.NoAbsoluteExpiration,
					TimeSpan.FromHours(2),
					CacheItemPriority.Normal,
					null);
			}
			return profileCache;
		}

		private static void LoadRequestInfo(HttpRequest request, HttpSessionState session, UserSession us)
		{
			if (request.Cookies["OEMWebClientIP"] != null)
			{
				// The cookie value is copied into session state, where LogUserLogin later reads it
				// as the logged host.
				session["___OEMWebClientIP"] = request.Cookies["OEMWebClientIP"].Value;
			}

			// Requests to these four pages mark the session as FromThisAnalyzer.
			if (request.Path.EndsWith("subscription/Dummy.aspx") ||
				request.Path.EndsWith("subscription/MailAgent.aspx") || request.Path.EndsWith("services/FileExporter.aspx") || request.Path.EndsWith("services/Mailman.aspx"))
			{
				us.FromThisAnalyzer = true;
			}

			us.ClientAddress = request.UserHostAddress;
			us.ClientBrowser = request.Browser.Browser;
			// A Chrome browser whose user agent also contains "Edge" is recorded as "Edge".
			if (us.ClientBrowser.Equals("Chrome") && request.UserAgent.IndexOf("Edge") > -1)
			{
				us.ClientBrowser = "Edge";
			}
		}

		private static void LogUserLogin(HttpSessionState session, Cache cache, OleDbConnection cn, UserProfile profile)
		{
			try
			{
				// A login row is written only when a LogController is cached and has the Login
				// action enabled.
				LogController logController = (LogController)cache[LogController.CacheKey];
				if (logController != null && logController.CheckAction(LogActions.Login))
				{
					Log log = new Log(-1, string.Empty, string.Empty, LogActions.Login);
					log.Connection = cn;
					log.UserId = profile.Id;
					log.UserName = profile.UserName;
					if (session["___OEMWebClientIP"] != null)
					{
						log.UserHost = (string)session["___OEMWebClientIP"];
					}
					log.Insert();
				}
			}
			catch
			{
				//do not throw the exception
			}
		}

		/// <summary>
		/// Creates and stores a profile for a user not yet in the repository, or throws when
		/// configuration or limits forbid a new user.
		/// </summary>
		private static UserProfile CreateNewProfile(GlobalCache goc, OleDbConnection cn, string userName)
		{
			UserProfile profile = new UserProfile();
			profile.UserName = userName;
			profile.Connection = cn;
			profile.SecurityAdapter = goc.GetSecurityAdapter();
			SiteConfig siteConfig = goc.SiteConfiguration;
			// SaaS sites, and named-user licenses that block unknown users, never create profiles
			// on the fly; the exception aborts session setup.
			if (siteConfig.IsSaaS || (siteConfig.IsNamedUserLicense && siteConfig.IsBlockUnknownUser))
			{
				throw new Exception("Cannot find your User Profile in Analyzer! Please contact your system administrator to create your User Profile.");
			}

			bool isPowerUserEndUser = siteConfig.SL == 4 || siteConfig.SL == 5;

			if (siteConfig.IsEvalVersion)
			{
				// An evaluation allows up to six profiles: with six records present, the seventh
				// user is refused.
				if (profile.GetRecordCount() >= 6)
				{
					throw new Exception("The number of Analyzer Users exceeds the number limited in Evaluation edition");
				}
			}
			else if ((isPowerUserEndUser == true && siteConfig.PWS != int.MaxValue) || siteConfig.IsNamedUserLicense)
			{
				// The same check applies with PWS as the limit. For example, with PWS = 10 and 10
				// records present, a new user throws.
				if (profile.GetRecordCount() >= siteConfig.PWS)
				{
					throw new Exception(string.Format("The number of User Profiles exceeds the number limited in authorization rules: {0}.", siteConfig.PWS));
				}
			}

			bool assignPowerUserToEndUser = false;
			int powerUserCount = 0, endUserCount = 0;
			if (goc.SiteConfiguration.IsSNIndPUEU)
			{
				Role r = new Role();
				r.Connection = cn;
				r.CountPowerUserEndUser(goc.GetSecurityAdapter(), out powerUserCount, out endUserCount);
				// With EUL = 0, a new user becomes a power user while power users number fewer
				// than PWS. Otherwise 0 >= 0 holds, so the branch below throws.
				if (goc.SiteConfiguration.EUL == 0 && powerUserCount < goc.SiteConfiguration.PWS)
				{
					assignPowerUserToEndUser = true;
				}
				else if (endUserCount >= goc.SiteConfiguration.EUL)
				{
					throw new Exception("The number of End Users exceeds the number limited in authorization rules");
				}
			}

			// The id is allocated only after all limit checks pass.
			profile.Id = BasePage.AllocUniqueId();
			profile.EMail = profile.SecurityAdapter.GetUserPrincipalName(userName);
			profile.PreferedLanguage = goc.SiteConfiguration.PreferedLanguage;
			profile.CurrentFormat = goc.SiteConfiguration.DefaultCurrentFormat;
			profile.RowsPerPage = goc.SiteConfiguration.RowsPerPage;
			profile.SeperationType = 0;
			profile.RefreshRate = -1;
			profile.DefaultHomePage = (UserHomePage)goc.SiteConfiguration.DefaultHomePage;

			if (goc.SiteConfiguration.IsPPSVersion)
			{
				// PPS installations give a new user both the power-user and end-user roles.
				// Otherwise SL 4 or 5, or the power-user assignment above, selects the power-user
				// role, and anything else gets the end-user role.
				profile.CreateProfile(new int[] { Role.PowerUserId, Role.EndUserId });
			}
			else if (isPowerUserEndUser == true | assignPowerUserToEndUser)
			{
				profile.CreateProfile(Role.PowerUserId);
			}
			else
			{
				profile.CreateProfile(Role.EndUserId);
			}

			return profile;
		}

		/// <summary>
		/// Writes a comma-separated list of the profile's non-key role names to
		/// session["UserRoleNames"]; a null profile leaves the session untouched.
		/// </summary>
		public static void CacheUserRoles(OleDbConnection cn, HttpSessionState session, UserProfile profile)
		{
			if (profile != null)
			{
				string strCompany = string.Empty;
				bool isSaaSSSO = GlobalCache.Current.SiteConfiguration.IsSaaSSSO;
				if (isSaaSSSO)
				{
					strCompany = profile.Company;
				}

				string roleNames = string.Empty;
				profile.Connection = cn;
				ArrayList roles = profile.GetRoles(true);
				int j = 0;
				// Roles are walked from last to first, so roles [A, B, C] give "C,B,A". j counts
				// the names written and puts commas only between them.
				for (int i = roles.Count - 1; i >= 0; i--)
				{
					int roleId = (int)roles[i];
					if (!Role.IsKeyRole(roleId))
					{
						if (j > 0)
						{
							roleNames += ",";
						}

						string roleName = Role.GetName(cn, roleId);
						// Under SaaS SSO each name becomes "Company_Role" passed through
						// GetSafeName.
						roleNames += isSaaSSSO ? Essential.SSASString.GetSafeName(string.Format("{0}_{1}", strCompany, roleName)) : roleName;
						j++;
					}
				}
				session["UserRoleNames"] = roleNames;
			}
		}

		/// <summary>
		/// Counts every UserSession in the cache, in total and for this company, to drive threshold
		/// notices and the site-wide limit. The master company always passes.
		/// </summary>
		private static bool CheckConcurrent(Cache cache, int companyId, OleDbConnection cn, HttpSessionState session, GlobalCache goc)
		{
			if (companyId == Company.MasterId)
			{
				return true;
			}
			int usageCount = 0;
			int companyUsageCount = 0;
			IDictionaryEnumerator ie = cache.GetEnumerator();
			while (ie.MoveNext())
			{
				if (ie.Value is UserSession)
				{
					usageCount++;
					if (((UserSession)ie.Value).Profile.CompanyId == companyId)
					{
						companyUsageCount++;
					}
				}
			}

			Company company = new Company();
			company.Connection = cn;
			company.Id = companyId;
			company.Load();
			try
			{
				if (company.Threshold > 0)
				{
					// The limit is integer math: ConcurrentUserLimit 50 at Threshold 80 gives 40.
					// So with 40 company sessions cached the next one (41) triggers the notice.
					if (companyUsageCount + 1 > company.ConcurrentUserLimit * company.Threshold / 100)
					{
						// The "Notify"+id flag lets the notice fire once per crossing; dropping
						// back under the threshold sets it to true again.
						if (cache["Notify" + company.Id] == null || ((bool)cache["Notify" + company.Id]) == true)
						{
							company.NotifyThreshold();
							cache["Notify" + company.Id] = false;
						}
					}
					else
					{
						cache["Notify" + company.Id] = true;
					}
				}
			}
			catch
			{
			}

			int totalConcurrentNumber = goc.SiteConfiguration.TotalConcurrentNumber;
			// The new session is not counted yet, so with a total of 20 and 19 cached sessions it
			// is allowed and the twenty-first is refused.
			if (usageCount < totalConcurrentNumber)
			{
				return true;
			}

			// On refusal the limit is left in session["___CE___"] for the caller to report.
			session.Add("___CE___", totalConcurrentNumber);
			return false;
		}

		public static UserSession InitUserSession(System.Security.Principal.IPrincipal user, HttpRequest request, HttpSessionState session, System.Web.Caching.Cache cache)
		{
			return InitUserSession(string.Empty, user, request, session, cache);
		}

		/// <summary>
		/// Builds the user session of the signed-in user (or of userName when given): the profile
		/// is read from the repository, or created for an unknown user, and the session is cached
		/// under the user-session key. Null when the concurrent-user limit is reached.
		/// </summary>
		public static UserSession InitUserSession(string userName, System.Security.Principal.IPrincipal user, HttpRequest request, HttpSessionState session, System.Web.Caching.Cache cache)
		{
			if (string.IsNullOrEmpty(userName))
			{
				userName = user.Identity.Name;
			}

			// The user session of this session and user stays as it is (with its open reports).
			UserSession cached = cache[GetUserSessionId(user, request)] as UserSession;
			// A session that is not new, with a cached UserSession for the same user name compared
			// case-insensitively, gets that session back unchanged.
			if (cached != null && !session.IsNewSession && string.Equals(cached.Profile.UserName, userName, StringComparison.OrdinalIgnoreCase))
			{
				return cached;
			}

			GlobalCache goc = (GlobalCache)cache[GlobalCache.Key];
			OleDbConnection cn = goc.GetConnection();
			try
			{
				cn.Open();
				UserProfile profile;
				// The lock keeps two requests from loading or creating the same profile at once.
				// The key is lower-cased user name plus database and data source, so each
				// repository has its own entry.
				lock (_profileCacheLock)
				{
					Hashtable profileCache = InitProfileCache();
					string profileKey = (userName + cn.Database + cn.DataSource).ToLower();
					profile = (UserProfile)profileCache[profileKey];
					if (profile == null)
					{
						profile = new UserProfile();
						profile.Connection = cn;
						profile.UserName = userName;
						if (!profile.LoadByUserName())
						{
							profile = CreateNewProfile(goc, cn, userName);
						}
						// Newly created profiles are cached too, so the limit checks in
						// CreateNewProfile run only on the first session of a user.
						profileCache[profileKey] = profile;
					}
				}
				// A cached profile still holds the connection of the call that cached it, so it is
				// pointed at this call's open connection before use.
				profile.Connection = cn;
				if (profile.SecurityAdapter == null)
				{
					profile.SecurityAdapter = goc.GetSecurityAdapter();
				}

				if (!CheckConcurrent(cache, profile.CompanyId, cn, session, goc))
				{
					// Returning null leaves no UserSession in the cache; the connection is still
					// closed by the finally block.
					return null;
				}

				UserSession us = new UserSession(profile, session.SessionID);
				LoadRequestInfo(request, session, us);
				// The cached UserSession gets a sliding expiration equal to the session timeout in
				// minutes.
				cache.Insert(GetUserSessionId(user, request), us, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(session.Timeout));

				// The language is looked up by the profile's PreferedLanguage, and its code and
				// locale id go into session state.
				SupportedLanguage language = (SupportedLanguage)goc.SiteConfiguration.SupportedLanguages[profile.PreferedLanguage];
				session["CurrentLanguage"] = language.Code;
				session["__CurrentLocaleId"] = language.LocaleId;
				session["CurrentLangId"] = profile.PreferedLanguage;
				session["CurrentUserId"] = profile.Id;
				session["IsITUser"] = profile.IsITUser;
				CacheUserRoles(cn, session, profile);
				LogUserLogin(session, cache, cn, profile);
				return us;
			}
			finally
			{
				Utility.CloseConnection(cn);
			}
		}

		/// <summary>
		/// Returns false when user counts exceed the licensed numbers, also on any exception, and
		/// leaves details in session["___LE___INFO"]. Only one of the first five branches runs; the
		/// mobile, build-number and report checks follow whenever that branch passes.
		/// </summary>
		public bool CheckLicense(GlobalCache goc)
		{
			int powerUserCount, endUserCount;
			OleDbConnection cn = null;
			try
			{
				cn = goc.GetConnection();
				ISecurityAdapter sa = goc.GetSecurityAdapter();
				Role r = new Role();
				r.Connection = cn;

				// A negative PWS fails outright.
				if (goc.SiteConfiguration.PWS < 0)
				{
					return false;
				}

				SiteConfig siteConfig = goc.SiteConfiguration;
				bool isPowerUserEndUser = siteConfig.SL == 4 || siteConfig.SL == 5;
				// For SL 4 or 5 with PWS at int.MaxValue or at most 1, the IT-user count is
				// compared with BaseNumber.
				if (isPowerUserEndUser == true && (siteConfig.PWS == int.MaxValue || siteConfig.PWS <= 1))
				{
					r.Id = Role.ITUserId;
					int count = r.GetUserCount(sa);
					if (count > goc.BaseNumber)
					{
						SetLicenseErrorInfo(count);
						return false;
					}
				}
				else if ((isPowerUserEndUser == true && siteConfig.PWS > 1) || siteConfig.IsNamedUserLicense)
				{
					// int.MaxValue as PWS skips the count here and in the branches below.
					if (siteConfig.PWS != int.MaxValue)
					{
						UserProfile up = new UserProfile();
						up.Connection = cn;

						int count = up.GetRecordCount();
						if (count > siteConfig.PWS)
						{
							SetLicenseErrorInfo(count);
							return false;
						}
					}
				}
				else if (goc.SiteConfiguration.IsSNIndPUEU)
				{
					if (goc.SiteConfiguration.PWS != int.MaxValue)
					{
						r.CountPowerUserEndUser(sa, out powerUserCount, out endUserCount);
						// Both counts are reported together when either exceeds its limit.
						if (powerUserCount > goc.SiteConfiguration.PWS || endUserCount > goc.SiteConfiguration.EUL)
						{
							SetLicenseErrorInfo(new int[] { powerUserCount, endUserCount });
							return false;
						}
					}
				}
				else if (goc.SiteConfiguration.SL == 11)
				{
					Company c = new Company();
					c.Connection = cn;
					int totalConcurrent = goc.SiteConfiguration.TotalConcurrentNumber;
					// For SL 11 only the concurrent numbers are checked; a negative result fails.
					int avaliable = c.AvailableConcurrentNumber(totalConcurrent, false);
					if (avaliable < 0)
					{
						return false;
					}
				}
				else
				{
					if (goc.SiteConfiguration.PWS != int.MaxValue)
					{
						r.Id = Role.PowerUserId;
						int count = r.GetUserCount(sa);
						if (count > goc.SiteConfiguration.PWS)
						{
							SetLicenseErrorInfo(count);
							return false;
						}
					}
				}

				if (goc.SiteConfiguration.MobileLicense != int.MaxValue)
				{
					r.Id = Role.MobileUserId;
					int count = r.GetUserCount(sa);
					if (count > goc.SiteConfiguration.MobileLicense)
					{
						// Error info here is a pair of the offending value and a fixed negative
						// code, the same shape used by the two checks below.
						SetLicenseErrorInfo(new int[] { count, -23 });
						return false;
					}
				}

				if (!siteConfig.IsValidSNBuildNum)
				{
					SetLicenseErrorInfo(new int[] { siteConfig.SNBuildNum, -26 });
					return false;
				}

				// A ReportLimit of 0 or less disables the report-count check.
				if (siteConfig.ReportLimit > 0 && Report.GetCount(cn) > siteConfig.ReportLimit)
				{
					SetLicenseErrorInfo(new int[] { 1, -1005 });
					return false;
				}

				return true;
			}
			catch
			{
				return false;
			}
			finally
			{
				Utility.CloseConnection(cn);
			}
		}

		private void SetLicenseErrorInfo(int info)
		{
			SetLicenseErrorInfo(new int[] { info });
		}

		private void SetLicenseErrorInfo(int[] info)
		{
			// Session.Add replaces any earlier value, so only the last failure's info remains.
			Session.Add("___LE___INFO", info);
		}

		public Global()
		{
			InitializeComponent();
		}

		private void RegisterLicenseError()
		{
			Session.Add("___LE___", true);
		}

		private void RegisterUpgradeError()
		{
			Session.Add("___UE___", true);
		}

		private void ClearLicenseError()
		{
			Session.Remove("___LE___");
		}

		private readonly static object _systemStartupLock = new object();
		private readonly static object _sessionStartLock = new object();

		private void TruncateStepList()
		{
			OleDbConnection cn = GOC.GetConnection();
			try
			{
				StepItem si = new StepItem();
				si.Connection = cn;
				si.Truncate();
			}
			catch
			{
			}
			finally
			{
				Utility.CloseConnection(cn);
			}
		}

		/// <summary>
		/// Stores a fixed string under an application-state key read by a UI component library.
		/// </summary>
		protected void Application_Start(object sender, System.EventArgs e)
		{
			Application["ComponentArtWebUI_AppKey"] = "This edition of ComponentArt Web.UI is licensed for Contoso Analyzer application only.";
		}

		protected void Session_Start(object sender, System.EventArgs e)
		{
			SessionTracker.GetInstance().AddSession(Session);
			bool startupSystem = false;
			// startupSystem is set only after StartupSystem returns, so a failed startup skips the
			// finally-block work that needs a GOC.
			try
			{
				// Make sure the system only started once upon plural concurrent session start.
				lock (_systemStartupLock)
				{
					// Checked inside the lock so that concurrent session starts run startup only
					// once.
					if (GOC == null)
					{
						//the actions to execute when there is no GOC
						StartupSystem(Session, Context.Cache, "config", false);
						startupSystem = true;
					}
				}

				if (GOC != null)
				{
					if (GOC.SiteConfiguration.Configured == false)
					{
						// An unconfigured site marks the session with user id -1.
						Session["CurrentUserId"] = -1;
					}

					// Sessions after the first have no status yet, so each tests the connection
					// once.
					if (GOC.SiteConfiguration.Configured && GetDBStatus(Session) == GeneralStatus.Unknown)
					{
						TestConnection(Session, Context.Cache);
					}
				}

				if (GOC != null && GetDBStatus(Session) == GeneralStatus.Ok)
				{
					CheckUpgradeFlag();

					if (startupSystem)
					{
						// Only the session that performed startup truncates the step list.
						TruncateStepList();
					}

					UserSession us = null;
					// With LDAP or external authentication and no identity yet, only the license
					// is checked; the early return still runs the finally block.
					if ((GOC.SiteConfiguration.IsLDAP || GOC.SiteConfiguration.IsExtAuth) && User.Identity.Name.Equals(string.Empty))
					{
						if (!CheckLicense(GOC))
						{
							RegisterLicenseError();
							return;
						}
					}
					else
					{
						try
						{
							// A failure is followed by one upgrade and one retry; a second failure
							// goes to the outer catch and sets Failed.
							us = InitUserSession(User, Request, Session, Context.Cache);
						}
						catch
						{
							//May be there is a new field and table will be created.
							GOC.Upgrade();
							us = InitUserSession(User, Request, Session, Context.Cache);
						}
						if (us != null && us.Profile.SecurityAdapter == null)
						{
							us.Profile.SecurityAdapter = GOC.GetSecurityAdapter();
						}
					}

					if (!GOC.SiteConfiguration.IsPPSVersion)
					{
						if ((GOC.SiteConfiguration.IsEvalVersion || GOC.SiteConfiguration.IsBundleEval || GOC.SiteConfiguration.IsPOCLicense) && GOC.SiteConfiguration.Expired)
						{
							RegisterLicenseError();
						}
						else if (GOC.SiteConfiguration.YearExpired || !GOC.SiteConfiguration.IsAllActivationCodeValid)
						{
							RegisterLicenseError();
						}
						else
						{
							// When the concurrent limit made us null, the user-count and instance
							// checks are skipped and the license error is cleared.
							if (us != null && (!CheckLicense(GOC) || !GOC.CheckInstances()))
							{
								RegisterLicenseError();
							}
							else
							{
								ClearLicenseError();
							}
						}
					}
				}
			}
			catch (Exception exc)
			{
				// An exception whose message is exactly "CsvColumnHeader" is recorded as
				// NeedUpgrade; any other is recorded as Failed.
				if (exc.Message.Equals("CsvColumnHeader"))
				{
					SetDBStatus(Session, GeneralStatus.NeedUpgrade, exc.Message);
				}
				else
				{
					SetDBStatus(Session, GeneralStatus.Failed, exc.Message);
				}
			}
			finally
			{
				if (startupSystem)
				{
					// Runs only in the session that did startup: it loads registered components
					// and, on a configured site, starts the engines enabled by the
					// SubscriptionServer and PollingServer settings.
					GOC.SiteConfiguration.LoadRegisteredComponents("config");

					Warmup();
					// process Subscription Notification Queue at application start
					if (GOC.SiteConfiguration.Configured)
					{
						if (AppKeyReader.GetBool("SubscriptionServer"))
						{
							new JobEngine(HttpContext.Current).Start();
						}

						if (AppKeyReader.GetBool("PollingServer"))
						{
							new PollingEngine(HttpContext.Current).Start();
							new ProcessEngine(HttpContext.Current).Start();
						}
					}
				}
			}
		}

		private void CheckUpgradeFlag()
		{
			// Sites using external authentication skip the upgrade. Otherwise, an upgrade that
			// leaves UpgradeFlag false sets session["___UE___"].
			if (!GOC.SiteConfiguration.UpgradeFlag && !GOC.SiteConfiguration.IsExtAuth)
			{
				GOC.Upgrade("config");
				if (!GOC.SiteConfiguration.UpgradeFlag)
				{
					RegisterUpgradeError();
				}
			}
		}

		public static void CheckUpgradeFlag(HttpSessionState session, Cache cache, bool forced)
		{
			GlobalCache goc = (GlobalCache)cache[GlobalCache.Key];
			// forced runs the upgrade even when UpgradeFlag is already set; a flag still false
			// afterwards throws with the configuration's exception message.
			if (!goc.SiteConfiguration.UpgradeFlag || forced)
			{
				goc.Upgrade("config");
				if (!goc.SiteConfiguration.UpgradeFlag)
				{
					throw new Exception("Errors occurred in the upgrade process: " + goc.SiteConfiguration.ExceptionMsg);
				}
			}
		}

		protected void Application_BeginRequest(object sender, System.EventArgs e)
		{
		}

		protected void Application_EndRequest(object sender, System.EventArgs e)
		{
		}

		protected void Application_AuthenticateRequest(object sender, System.EventArgs e)
		{
		}

		protected void Application_Error(object sender, System.EventArgs e)
		{
			string errPath = string.Empty;
			string errDesc = string.Empty;
			try
			{
				// Errors raised on SystemError.aspx itself return without another redirect.
				if (Request.Path.IndexOf("SystemError.aspx") >= 0)
				{
					return;
				}

				Hashtable table = new Hashtable();
				Exception exc = Server.GetLastError().GetBaseException();
				if (exc != null)
				{

					// The query text is the path, message and stack trace, URL-encoded with '<'
					// replaced by '_'.
					errDesc = "error=" + Server.UrlEncode(Request.Path + " " + exc.Message.Replace('<', '_') + " " + exc.StackTrace);
					table["Error"] = exc;
				}
				table["TimeStamp"] = DateTime.Now;
				table["PagePath"] = Request.Path;
				table["MoreInfo"] = string.Format("Version: {0}.{1}&nbsp;{2}&nbsp;OS: {3}", GOC.SiteConfiguration.Version, GOC.SiteConfiguration.Build, GOC.SiteConfiguration.ServicePack, System.Environment.OSVersion);

				// The details table goes to the application-wide cache under one key, so each
				// error replaces the previous one for all users.
				Context.Cache["ApplicationError"] = table;

				if (GOC.SiteConfiguration.SL == 13)
				{
					errPath = "link=detail&";
				}
				else if (GOC.SiteConfiguration.IsSaaS)
				{
					errPath = "link=customsupport&";
				}

				// The error text is cut to 1000 characters under external authentication and to
				// 1900 otherwise.
				int maxLength = GOC.SiteConfiguration.IsExtAuth ? 1000 : 1900;
				if (errDesc.Length > maxLength)
				{
					errDesc = errDesc.Substring(0, maxLength);
				}
			}

			catch
			{
			}

			HttpContext.Current.Server.ClearError();
			// Clearing the error before redirecting lets the error page be shown in place of the
			// default error response.
			Response.Redirect("~/SystemError.aspx?" + errPath + errDesc);
		}

		protected void Session_End(object sender, System.EventArgs e)
		{
		}

		protected void Application_End(object sender, System.EventArgs e)
		{
		}

		#region Web Form Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
