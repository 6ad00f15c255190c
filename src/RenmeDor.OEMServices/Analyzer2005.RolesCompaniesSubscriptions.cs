/*
 * Web methods that manage role membership, companies, mail-delivery subscriptions and a
 * session-held text buffer. Almost every public method first validates the SecurityContext, then
 * runs PreCheck and CheckLicense, and then works through a data-layer object on a connection from
 * GOC. Failures come back to the caller as a result object that carries the exception, not as a
 * thrown error. Role-membership changes call GOC.NotifyUserChange after each write. Triggering a
 * subscription loads it and posts its delivery settings as a form to the application's MailAgent
 * page, using credentials chosen from the current request's authentication type. A job log and the
 * subscription's last-run status are written whether or not that post succeeds.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using RenmeDor.UniversalData;
using RenmeDor.DataLayer;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.Data.OleDb;
using System.Net;
using System.Text;

namespace RenmeDor.OEMServices {
	public partial class Analyzer2005 : BaseService
    {
        #region Role methods
        /// <summary>
        /// Key roles are refused before any connection is opened. NotifyUserChange runs only after
        /// Delete returns, and any exception, including that refusal, becomes an error Role.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public Role DeleteRole(SecurityContext context, int roleId)
        {
            // Declared outside the try so the finally block can close it; it stays null when
            // validation, the checks or the key-role test throw first.
            OleDbConnection conn = null;
            try
            {
                SecurityContext.Validate(context);
                PreCheck();
                CheckLicense();
                if (RenmeDor.DataLayer.Role.IsKeyRole(roleId))
                {
                    throw new Exception("System roles can not be deleted.");
                }

                conn = GOC.GetConnection();
                RenmeDor.DataLayer.Role role = new RenmeDor.DataLayer.Role();
                role.Connection = conn;
                role.Id = roleId;
                role.Delete();
                GOC.NotifyUserChange();

                return new Role(true);
            }
            catch (Exception e)
            {
                return new Role(e);
            }
            finally
            {
                Utility.CloseConnection(conn);
            }
        }

        #region RoleMember methods
        /// <summary>
        /// Returns the same member object it was given, with Success set or the exception recorded
        /// on it. The role comes from roleId, not from member.RoleId.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public RoleMember AddRoleMember(SecurityContext context, int roleId, RoleMember member)
        {
            OleDbConnection conn = null;
            try
            {
                SecurityContext.Validate(context);
                PreCheck();
                CheckLicense();
                conn = GOC.GetConnection();

                RenmeDor.DataLayer.RoleMember rm = new RenmeDor.DataLayer.RoleMember();
                rm.Connection = conn;
                rm.RoleId = roleId;
                rm.MemberId = member.MemberId;
                rm.MemberType = member.MemberType;
                rm.Insert();
                GOC.NotifyUserChange();

                member.Success = true;
                return member;
            }
            catch (Exception e)
            {
                member.InformException(e);
                return member;
            }
            finally
            {
                Utility.CloseConnection(conn);
            }
        }

        /// <summary>
        /// The row to remove is identified by three values together: roleId, member.MemberId and
        /// member.MemberType. The member object is returned as the result, as in AddRoleMember.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public RoleMember DeleteRoleMember(SecurityContext context, int roleId, RoleMember member)
        {
            OleDbConnection conn = null;
            try
            {
                SecurityContext.Validate(context);
                PreCheck();
                CheckLicense();
                conn = GOC.GetConnection();

                RenmeDor.DataLayer.RoleMember rm = new RenmeDor.DataLayer.RoleMember();
                rm.Connection = conn;
                rm.RoleId = roleId;
                rm.MemberId = member.MemberId;
                rm.MemberType = member.MemberType;
                rm.Delete();
                GOC.NotifyUserChange();

                member.Success = true;
                return member;
            }
            catch (Exception e)
            {
                member.InformException(e);
                return member;
            }
            finally
            {
                Utility.CloseConnection(conn);
            }
        }

        /// <summary>
        /// Removes all members of one role in a single filtered delete, then calls NotifyUserChange
        /// once.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public BaseState ClearRoleMembers(SecurityContext context, int roleId)
        {
            OleDbConnection conn = null;
            try
            {
                SecurityContext.Validate(context);
                PreCheck();
                CheckLicense();
                conn = GOC.GetConnection();

                RenmeDor.DataLayer.RoleMember rm = new RenmeDor.DataLayer.RoleMember();
                rm.Connection = conn;
                // The filter is built from the integer, so roleId 7 gives "RoleId = 7" and removes
                // every member row of role 7.
                rm.CustomDelete(string.Format("RoleId = {0}", roleId));
                GOC.NotifyUserChange();

                return new BaseState(true);
            }
            catch (Exception e)
            {
                return new BaseState(e);
            }
            finally
            {
                Utility.CloseConnection(conn);
            }
        }

        /// <summary>
        /// A role with no members yields an empty array. An error yields a one-element array
        /// holding an error RoleMember, so callers must check the first element's state.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public RoleMember[] GetRoleMembers(SecurityContext context, int roleId)
        {
            try
            {
                SecurityContext.Validate(context);
                PreCheck();
                CheckLicense();
                List<RoleMember> members = new List<RoleMember>();
                // Unlike the methods above, this disposes the connection with using instead of
                // closing it in finally.
                using (OleDbConnection conn = GOC.GetConnection())
                {
                    RenmeDor.DataLayer.RoleMember rm = new RenmeDor.DataLayer.RoleMember();
                    rm.Connection = conn;
                    using (OleDbDataReader r = rm.ExecuteReader("RoleId = " + roleId))
                    {
                        while (r.Read())
                        {
                            RoleMember m = new RoleMember();
                            m.RoleId = roleId;
                            m.MemberId = (int)r["MemberId"];
                            // Unboxing the column straight to the enum throws InvalidCastException
                            // when the stored type differs from the enum's underlying type; the
                            // catch then turns that into the error array.
                            m.MemberType = (RoleMemberType)r["MemberType"];
                            members.Add(m);
                        }
                    }
                }

                return members.ToArray();
            }
            catch (Exception e)
            {
                return new RoleMember[] {new RoleMember(e)};
            }
		}
		#endregion
		#endregion

		#region Company
        /// <summary>
        /// An empty filter reads every company. Reader ordinals 0–5 follow the order of the field
        /// list.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public Company[] GetCompanies(SecurityContext context) {
			try {
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				List<Company> companies = new List<Company>();
				using (OleDbConnection conn = GOC.GetConnection()) {
					RenmeDor.DataLayer.Company comp = new RenmeDor.DataLayer.Company();
					comp.Connection = conn;
                    string fields = "CompanyId,CompanyName,Description,ConcurrentUserLimit,AdminEmail,Threshold";
                    using (OleDbDataReader r = comp.ExecuteReader(fields, string.Empty)) {
						while (r.Read()) {
							// GetString and GetInt32 throw on DBNull, so one null Description or
							// AdminEmail fails the whole call and returns the error array.
							companies.Add(new Company(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4), r.GetInt32(5)));
						}
					}
				}
				
				return companies.ToArray();
			}
			catch (Exception e) {
				return new Company[] {new Company(e)};
			}
		}

        /// <summary>
        /// Returns Company(false) when Load finds no row, which keeps "not found" apart from an
        /// error, reported as Company(e).
        /// </summary>
        [WebMethod(EnableSession = true)]
		public Company GetCompany(SecurityContext context, int companyId) {
			try {
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				using (OleDbConnection conn = GOC.GetConnection()) {
					RenmeDor.DataLayer.Company comp = new RenmeDor.DataLayer.Company();
					comp.Connection = conn;
					comp.Id = companyId;
					if (comp.Load()) {
						return new Company(comp.Id, comp.Name, comp.Description, comp.ConcurrentUserLimit, comp.AdminEmail, comp.Threshold);
					}
				}
				
			    return new Company(false);
			}
			catch (Exception e) {
				return new Company(e);
			}
		}

        /// <summary>
        /// Resolves the company's folder id first, then loads that folder. It returns
        /// CatalogItem(false) when the load fails.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public CatalogItem GetCompanyFolder(SecurityContext context, int companyId) {
			try {
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				using (OleDbConnection conn = GOC.GetConnection()) {
					RenmeDor.DataLayer.Folder folder = new RenmeDor.DataLayer.Folder();
					folder.Connection = conn;
					folder.Id = RenmeDor.DataLayer.Folder.GetCompanyFolderId(companyId, conn);
					if (folder.Load()) {
                        // The folder path is built for the session's CurrentLanguage; if that key
                        // is missing, the cast yields null and null is passed on.
                        return new CatalogItem(folder.Id, folder.Name, folder.Description, CatalogItemType.Folder, folder.ParentId, folder.GetFolderPath((string)Context.Session["CurrentLanguage"], false), folder.CreateDate, folder.LastModifiedDate, folder.OwnerId, folder.ModifiedId, folder.CompanyId);
					}
				}
				
				return new CatalogItem(false);
			}
			catch (Exception e) {
				return new CatalogItem(e);
			}
		}

        /// <summary>
        /// The id is quoted in the filter, so companyId 12 gives "CompanyId = '12'". Each row is
        /// mapped by LoadRole, the same mapping GetRoleReader's other callers use.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public Role[] GetRolesByCompanyId(SecurityContext context, int companyId) {
			try	{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				List<Role> roles = new List<Role>();
				string filter = String.Format("CompanyId = '{0}'", companyId);
				using (OleDbConnection conn = GOC.GetConnection()) {
					using (OleDbDataReader r = GetRoleReader(conn, filter)) {
						while (r.Read()) {
							roles.Add(LoadRole(r));
						}
					}
				}

				return roles.ToArray();
			}
			catch (Exception e) {
				return new Role[] {new Role(e)};
			}
		}

        /// <summary>
        /// Same pattern as GetRolesByCompanyId, reading user profiles through GetUserProfileReader
        /// and mapping each row with LoadUser.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public User[] GetUsersByCompanyId(SecurityContext context, int companyId) {
			try {
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				List<User> users = new List<User>();
				string filter = String.Format("CompanyId = '{0}'", companyId);
				using (OleDbConnection conn = GOC.GetConnection()) {
					using (OleDbDataReader r = GetUserProfileReader(conn, filter)) {
						while (r.Read()) {
							users.Add(LoadUser(r));
						}
					}
				}
				return users.ToArray();
			}
			catch (Exception e) {
				return new User[] {new User(e)};
			}
		}

        /// <summary>
        /// Only Name and Description are copied from the input. The work is done by the data
        /// layer's CreateCompany, which needs the current user's profile. The input object is
        /// returned with its new Id, or with the exception recorded.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public Company CreateCompany(SecurityContext context, Company company) {
			try {
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				RenmeDor.DataLayer.Company comp = new RenmeDor.DataLayer.Company();
				// The id is the hash code of a new GUID string, so ids are not sequential and can
				// be negative.
				comp.Id = Guid.NewGuid().ToString().GetHashCode();
				comp.Name = company.Name;
				comp.Description = company.Description;
				using (OleDbConnection conn = GOC.GetConnection()) {
					comp.Connection = conn;
					RenmeDor.UserSession session = RenmeDor.UserSession.Current;
					// A missing session or profile is turned into an exception, which the catch
					// records on the returned company.
					if (session != null && session.Profile != null) {
						comp.CreateCompany(session.Profile);
					}
					else {
						throw new Exception("Cannot get current User Profile!");	
					}
				}
				
				company.Id = comp.Id;
				company.Success = true;
				return company;
			}
			catch (Exception e) {
				company.InformException(e);
				return company;
			}
		}

        /// <summary>
        /// Deletes by id without loading the row first, and calls no NotifyUserChange, unlike the
        /// role methods.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public Company DeleteCompany(SecurityContext context, int companyId) {
			try {
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				using (OleDbConnection conn = GOC.GetConnection()) {
					RenmeDor.DataLayer.Company comp = new RenmeDor.DataLayer.Company();
					comp.Connection = conn;
					comp.Id = companyId;
					comp.Delete();
				}
				
				return new Company(true);
			}
			catch (Exception e) {
				return new Company(e);
			}	
		}
		#endregion

		#region MailAgent
        /// <summary>
        /// Callers whose session IsITUser flag is missing or false get only the subscriptions they
        /// own. Only IT users receive every subscription.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public Subscription[] GetSubscriptions(SecurityContext context) {
			try	{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				object isItUserSession = Session["IsITUser"];
				// A non-bool value in the session throws InvalidCastException here, which ends in
				// the error array.
				if (isItUserSession == null || ((bool)isItUserSession) == false)
					return GetSubscriptionsByOwnerId(context, RenmeDor.UserSession.Current.Profile.Id);
				List<Subscription> subscs = new List<Subscription>();
				using (OleDbConnection conn = GOC.GetConnection()) {
					RenmeDor.DataLayer.Subscription sub = new RenmeDor.DataLayer.Subscription();
					sub.Connection = conn;
					string fields = "SubscriptionId, Description, SubscriptionType, Enabled, ReportId, LastRun, LastStatus, CreateDate, LastModifiedDate, OwnerId, ModifiedId";
					using (OleDbDataReader r = sub.ExecuteReader(fields, string.Empty)) {
						while (r.Read()) {
							// Enabled is stored as text: only "Y" gives true, so "N" or "y" give
							// false. The description is right-trimmed. A null LastRun makes
							// GetDateTime throw.
							subscs.Add(new Subscription(
								r.GetInt32(0), 
								r.GetString(1).TrimEnd(),
								(SubscriptionType)r.GetInt32(2),
								r.GetString(3).Equals("Y"),
								r.GetInt32(4),
								r.GetDateTime(5),
								r.GetString(6),
								r.GetDateTime(7),
								r.GetDateTime(8),
								r.GetInt32(9),
								r.GetInt32(10)
								));
						}
					}
				}

				return subscs.ToArray();
			}
			catch (Exception e) {
				return new Subscription[] {new Subscription(e)};
			}
		}

        /// <summary>
        /// Returns success only when the sending path reports exactly "OK"; any other text becomes
        /// the message of an error state.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public BaseState TriggerSubscription(SecurityContext context, int subscriptionId) {
			try	{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				RenmeDor.DataLayer.Subscription sub = new RenmeDor.DataLayer.Subscription();
				sub.Id = subscriptionId;
				bool loaded = false;
				// The connection is disposed before sending, so it is not held open during the
				// HTTP request.
				using (OleDbConnection conn = GOC.GetConnection()) {
					sub.Connection = conn;
					loaded = sub.Load();
				}

				// When the load fails, nothing is posted and no job log is written; the caller
				// gets only the message built here.
				string status = loaded ? SendSubscription(sub) : "Cannot load Subscription. SubscriptionId = " + subscriptionId;
				// An exception from SendSubscription has already been logged there, and is turned
				// into an error state by the catch below.
				return status.Equals("OK") ? new BaseState(true) : new BaseState(new Exception(status));
			}
			catch (Exception e) {
				return new BaseState(e);
			}
		}

        [WebMethod(EnableSession = true)]
		public Subscription[] GetSubscriptionsByOwnerId(SecurityContext context, int userId) {
			try	{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				// Access is gated by CheckQueryUser on the requested owner id before any
				// subscription is read.
				CheckQueryUser(userId);
				
				using (OleDbConnection conn = GOC.GetConnection()) {
					List<Subscription> subscs = MetaHelper.LoadSubscription("OwnerId = " + userId, conn);
					return subscs.ToArray();
				}
			}
			catch (Exception e) {
				return new Subscription[] {new Subscription(e)};
			}
		}

        /// <summary>
        /// Permission is checked against the report's creator, loaded first, and not against the
        /// owners of the subscriptions returned.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public Subscription[] GetSubscriptionsByReportId(SecurityContext context, int reportId) {
			try {
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				
				using (OleDbConnection conn = GOC.GetConnection()) {
					List<CatalogItem> reports = MetaHelper.LoadCatalogItem(CatalogItemType.Report, "ReportId=" + reportId, conn, false);
					// A null list, an empty list or an unsuccessful first item are all treated as
					// a missing report.
					if (reports == null || reports.Count == 0 || !reports[0].Success)	{
						throw new Exception("Cannot load Report: " + reportId);
					}
					
					CheckQueryUser(reports[0].CreatedBy);
			
					List<Subscription> subscs = MetaHelper.LoadSubscription("ReportId = " + reportId, conn);
					return subscs.ToArray();
				}
			}
			catch (Exception e) {
				return new Subscription[] {new Subscription(e)};
			}
		}

        /// <summary>
        /// Keeps one credential row per user id. The escaped user name and password are placed in
        /// an XML element, encrypted, and then updated or inserted depending on whether Load found
        /// an existing row.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public BaseState StoreCredentialForUser(SecurityContext context, int userId, string userName, string password) {
			try {
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				CheckQueryUser(userId);
				
				using (OleDbConnection conn = GOC.GetConnection()) {
					RenmeDor.DataLayer.Credential cred = new RenmeDor.DataLayer.Credential();
					cred.Connection = conn;
					cred.Id = userId;
					bool exists = cred.Load();
					// '&' is replaced first so the entities added afterwards are not escaped
					// again. For example, a"b becomes a&quot;b, not a&amp;quot;b.
					cred.Definition = RenmeDor.Security.StdInterface.CryptoService.Encrypt(
						String.Format("<Credential UserName=\"{0}\" Password=\"{1}\"/>", 
							userName.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;"),
							password.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;")));
					if (exists) {
						cred.Update();
					}
					else {
						cred.Insert();
					}
				}
				
				return new BaseState();
			}
			catch (Exception e) {
				return new BaseState(e);
			}
		}

        /// <summary>
        /// One Subscription object is reused for every id. The first id that fails to load or to
        /// pass CheckQueryUser stops the loop, and subscriptions handled before it have already
        /// been saved. The user name is stored as given; the password is encrypted.
        /// </summary>
        [WebMethod(EnableSession = true)]
		public BaseState ChangeCredentialInSubscriptions(SecurityContext context, int[] subscriptionIds, string username, string password) {
			try {
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				
				using (OleDbConnection conn = GOC.GetConnection()) {
					RenmeDor.DataLayer.Subscription sub = new RenmeDor.DataLayer.Subscription();
					sub.Connection = conn;
					foreach (int subId in subscriptionIds) {
						sub.Id = subId;
						if (sub.Load() == false) {
							throw new Exception("Cannot load Subscription: " + subId);
						}
						CheckQueryUser(sub.OwnerId);
						RenmeDor.Subscription.SubscriptionDef def = sub.SubDef;
						def.UserId = username;
						def.Password = RenmeDor.Security.StdInterface.CryptoService.Encrypt(password);
						sub.Save();
					}
				}
				
				return new BaseState();
			}
			catch (Exception e) {
				return new BaseState(e);
			}
		}

		/// <summary>
		/// The job log is created before the request, so its Date marks the start time. The
		/// response body is returned as the status. On an exception the message is kept as the
		/// status and the exception is rethrown, and finally writes the log in both cases.
		/// </summary>
		private string SendSubscription(RenmeDor.DataLayer.Subscription sub) {
			string res = string.Empty;
			RenmeDor.DataLayer.JobLog log = CreateJobLog(sub);
			try	{
				RenmeDor.Subscription.SubscriptionDef def = sub.SubDef;
				// The target URL is built from the current request, so the post goes to the same
				// host, port and application.
				HttpWebRequest wr = (HttpWebRequest)HttpWebRequest.Create(GetUrl("subscription/MailAgent.aspx"));
				SetupCredential(wr, def);

				//write the form values into the request message
				string postData = GetPostData(sub);

			    wr.Method = "POST";
				// ContentLength is the string's character count. It matches the bytes written by
				// the UTF-8 StreamWriter while postData is ASCII, which URL encoding provides for
				// the encoded fields.
				wr.ContentLength = postData.Length;
				wr.ContentType = "application/x-www-form-urlencoded";

				// Disposing the writer closes the request stream. That has to happen before
				// GetResponse is called.
				using (StreamWriter sw = new StreamWriter(wr.GetRequestStream())) {
					sw.Write(postData);
				}

				//send the request message and get the response stream
				WebResponse response = wr.GetResponse();
				// GetResponse throws a WebException for HTTP error statuses, so those take the
				// catch path, not this branch.
				if (response != null) {
					using (Stream s = response.GetResponseStream()) {
						using (StreamReader sr = new StreamReader(s)) {
							res = sr.ReadToEnd();
						}
					}
					response.Close();
				}
				else {
					// Any status other than "OK", this one included, is reported as a failure by
					// TriggerSubscription.
					res = "No response";
				}
			}
			catch (Exception ex) {
				res = ex.Message;
				// Rethrown after recording the message, so the finally block logs the failure text
				// before the caller sees the exception.
				throw ex;
			}
			finally	{
				WriteJobLog(sub, log, res);
			}

			return res;
		}

		/// <summary>
		/// Fills the log from the subscription. The report name comes from LookupReportName and is
		/// empty if the report is not found; the owner name is empty if GOC returns no profile.
		/// Date is set to now and later serves as the start time for Duration.
		/// </summary>
		private RenmeDor.DataLayer.JobLog CreateJobLog(RenmeDor.DataLayer.Subscription sub) {
			RenmeDor.DataLayer.JobLog log = new RenmeDor.DataLayer.JobLog();
			log.SubscriptionId = sub.Id;
			log.Description = sub.Description;
			log.ReportId = sub.ReportId;
			log.OwnerId = sub.OwnerId;
			log.ReportName = LookupReportName(sub.ReportId);
			RenmeDor.DataLayer.UserProfile user = GOC.GetUserProfile(sub.OwnerId);
			log.OwnerName = user == null ? string.Empty : user.UserName;
			log.Date = DateTime.Now;
			return log;
		}

		/// <summary>
		/// Duration is the seconds since log.Date. For example, a log created at 10:00:00 and
		/// written at 10:00:03.5 gets 3.5. A status of "OK" is stored as "Succeeded", and any other
		/// status is stored as is. All exceptions are swallowed, so a logging failure never
		/// replaces the send result or its exception.
		/// </summary>
		private void WriteJobLog(RenmeDor.DataLayer.Subscription sub, RenmeDor.DataLayer.JobLog log, string status) {
			try {
				log.Duration = (DateTime.Now - log.Date).TotalSeconds;
				log.Message = status.Equals("OK") ? "Succeeded" : status;
				// LastRun records when the send started, not when it finished.
				sub.LastRun = log.Date;
				sub.LastStatus = log.Message;
				using (OleDbConnection conn = GOC.GetConnection()) {
					log.Connection = conn;
					log.Insert();
					// The subscription's earlier connection was disposed in TriggerSubscription,
					// so a fresh one is attached. UpdatePartial then writes only LastRun and
					// LastStatus.
					sub.Connection = conn;
					sub.UpdatePartial("LastRun", "LastStatus");
				}					
			}
			catch {	}
		}

		/// <summary>
		/// Opens its own connection and returns an empty string when no report with that id loads.
		/// </summary>
		private string LookupReportName(int reportId) {
			RenmeDor.DataLayer.Report reportItem = new RenmeDor.DataLayer.Report();
			reportItem.Id = reportId;
			using (OleDbConnection conn = GOC.GetConnection()) {
				reportItem.Connection = conn;
				return reportItem.Load() ? reportItem.Name : string.Empty;
			}
		}

		private string GetUrl(string page) {
			HttpRequest request = System.Web.HttpContext.Current.Request;
			return string.Format("{0}://{1}:{2}{3}/{4}", request.Url.Scheme, request.Url.Host, request.Url.Port, request.ApplicationPath, page);
		}

		/// <summary>
		/// The current request's AUTH_TYPE picks the scheme. For Basic and Forms, the
		/// subscription's stored user and decrypted password are used, or the request's own user
		/// and password when def is null. Any other type sends the process's default credentials.
		/// </summary>
		private void SetupCredential(HttpWebRequest wr, RenmeDor.Subscription.SubscriptionDef def) {
			NameValueCollection variables = Context.Request.ServerVariables;
			string authType = variables["AUTH_TYPE"]; 
			string authUser = variables["AUTH_USER"]; 
			string authPassword = variables["AUTH_PASSWORD"];

			if (authType == "Basic") {
				string userId = (def == null) ? authUser : def.UserId;
				string password = (def == null) ? authPassword : RenmeDor.Security.StdInterface.CryptoService.Decrypt(def.Password);
				SetBasicAuthHeader(wr, userId, password);
				// Basic is sent twice: directly as the Authorization header with PreAuthenticate
				// set, and through a credential cache for any challenge.
				wr.PreAuthenticate = true;
				string sURI = wr.RequestUri.AbsoluteUri;
				// Cuts after the last slash, so ".../app/subscription/MailAgent.aspx" becomes
				// ".../app/subscription/"; the cached credential applies to that directory prefix.
				string requestDir = sURI.Remove(sURI.LastIndexOf("/") + 1);
				CredentialCache mycache = new CredentialCache();
				mycache.Add(new Uri(requestDir), "Basic", new NetworkCredential(userId, password));
				wr.Credentials = mycache;
			}				
			else if (authType == "Forms") {
				string userId = (def == null) ? authUser : def.UserId;
				string password = (def == null) ? authPassword : RenmeDor.Security.StdInterface.CryptoService.Decrypt(def.Password);
				// Forms authentication gets the credentials in custom request headers instead of
				// an Authorization header.
				wr.Headers["Sender"] = "JobEngine";
				wr.Headers["Username"] = userId;
				wr.Headers["Password"] = password;
			}
			else {	
				wr.Credentials = CredentialCache.DefaultCredentials;
			}
		}

		/// <summary>
		/// Builds "user:password" and Base64-encodes its ASCII bytes. For example, "u:p" becomes
		/// "dTpw". Characters outside ASCII become '?' under ASCII encoding.
		/// </summary>
		private void SetBasicAuthHeader(WebRequest request,string userId, string password) {
			string authInfo = userId + ":" + password;
			 authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(authInfo));
			 request.Headers["Authorization"] = "Basic " + authInfo; 
		}

		private string GetPostData(RenmeDor.DataLayer.Subscription sub) {
			RenmeDor.Subscription.SubscriptionDef def = sub.SubDef;
			RenmeDor.DataLayer.UserProfile user = GOC.GetUserProfile(sub.OwnerId);
			string account = "Analyzer Auto Delivery";	
			if (user != null) {
				// The sender display name is the part after the backslash of a two-part
				// "DOMAIN\name" user name. Otherwise it is the first token, so "a\b\c" gives "a".
				// If the owner profile is missing, the default display name is kept.
				string[] tokens = user.UserName.Split('\\');
				account = (tokens.Length == 2) ? tokens[1] : tokens[0];
			}
			
			// Placeholders 0–13 are URL-encoded, while 14 and 15 are inserted raw. The body is
			// always empty and the attachment name is fixed to "Report". Booleans here become
			// "True" or "False", whereas the appended flags below use "1" or "0".
			string postData = string.Format("username={0}&password={1}&reportid={2}&language={3}&recipients={4}&subject={5}&body={6}&fromDisplay={7}&fromEmail={8}&sheetIndex={9}&attachFileName={10}&isAttachReport={11}&isPartsInLine={12}&isPartsSeparately={13}&attachmentFormat={14}&useSheetId={15}",
				HttpUtility.UrlEncode(def.UserId),
				HttpUtility.UrlEncode(RenmeDor.Security.StdInterface.CryptoService.Decrypt(def.Password)), 
				HttpUtility.UrlEncode(sub.ReportId.ToString()), 
				HttpUtility.UrlEncode((string)Context.Session["CurrentLanguage"]),
                HttpUtility.UrlEncode(string.Join(";", def.EMailRecipients.ToArray())), 
				HttpUtility.UrlEncode(def.Subject), 
				HttpUtility.UrlEncode(string.Empty),
				HttpUtility.UrlEncode(account), 
				HttpUtility.UrlEncode((user != null && (!user.EMail.Equals(string.Empty))) ? user.EMail : "analyzer@delivery.example"), 
				HttpUtility.UrlEncode(def.SheetId.ToString()), 
				HttpUtility.UrlEncode("Report"), 
				HttpUtility.UrlEncode(def.IsAttachReport.ToString()),
				HttpUtility.UrlEncode(def.IsPartsInLine.ToString()),
				HttpUtility.UrlEncode(def.IsPartsSeparately.ToString()),
				def.AttachmentFormat,
				def.UseSheetId);

			// Export settings are appended as short keys, each starting with '&' so they follow
			// the formatted fields directly.
			StringBuilder sb = new StringBuilder();
			// Format definition for export
			sb.Append("&ESI=" + def.SheetId.ToString());
			sb.Append("&Le=" + (def.LeadingSpace ? "1" : "0"));
			sb.Append("&IF=" + (def.IncludeFilter ? "1" : "0"));
			sb.Append("&IsE=" + (def.IsExportExcel2007 ? "1" : "0"));
			sb.Append("&IsL=" + (def.IsExportExcelMHTML ? "1" : "0"));
			sb.Append("&IsN=" + (def.IsExportExcelNoImage ? "1" : "0"));
			sb.Append("&IsP=" + (def.IsExportPPT2007 ? "1" : "0"));
			sb.Append("&DPI=" + def.ImageDPI.ToString());
			sb.Append("&IsC=" + (def.IsCurrentPage ? "1" : "0"));
			sb.Append("&IsH=" + (def.IsHierarchical ? "1" : "0"));
			sb.Append("&IsD=" + (def.IsDashboard ? "1" : "0"));
			// PP is left out when PdfPaper is null, and it is not URL-encoded.
			if(def.PdfPaper != null) {
				sb.Append("&PP=" + def.PdfPaper);
			}
			sb.Append("&PL=" + def.PdfLayout.ToString());
			sb.Append("&PMT=" + def.PdfMarginTop.ToString());
			sb.Append("&PML=" + def.PdfMarginLeft.ToString());
			sb.Append("&PMB=" + def.PdfMarginBottom.ToString());
			sb.Append("&PMR=" + def.PdfMarginRight.ToString());
			sb.Append("&FCN=" + (def.IsFormatCellAsNumber ? "1" : "0"));
			sb.Append("&EF=" + HttpUtility.UrlEncode(def.ExternalFilter));

			// Each loadX flag is inverted: "loadX=1" is appended only when the definition's flag
			// is false.
			if (!def.loadPaper) {
				sb.Append("&loadPaper=1");
			}
			if (!def.loadPdfLayout) {
				sb.Append("&loadPdfLayout=1");
			}
			if (!def.loadPdfMarginTop) {
				sb.Append("&loadPdfMarginTop=1");
			}
			if (!def.loadPdfMarginLeft) {
				sb.Append("&loadPdfMarginLeft=1");
			}
			if (!def.loadPdfMarginRight) {
				sb.Append("&loadPdfMarginRight=1");
			}
			if (!def.loadPdfMarginBottom) {
				sb.Append("&loadPdfMarginBottom=1");
			}
			if (!def.loadAddLeadingSpace) {
				sb.Append("&loadAddLeadingSpace=1");
			}
			if (!def.loadIncludeFilter) {
				sb.Append("&loadIncludeFilter=1");
			}
			if (!def.loadIsHierarchical) {
				sb.Append("&loadIsHierarchical=1");
			}
			if (!def.loadIsDashboard) {
				sb.Append("&loadIsDashboard=1");
			}
			if (!def.loadIsCurrentPage) {
				sb.Append("&loadIsCurrentPage=1");
			}
			if (!def.loadIsExportExcel2007) {
				sb.Append("&loadIsExportExcel2007=1");
			}
			if (!def.loadIsExportPPT2007) {
				sb.Append("&loadIsExportPPT2007=1");
			}
			if (!def.loadImageDPI) {
				sb.Append("&loadImageDPI=1");
			}
			if (!def.loadIsFormatCellAsNumber) {
				sb.Append("&loadIsFormatCellAsNumber=1");
			}
			if (!def.loadExternalFilter) {
				sb.Append("&loadExternalFilter=1");
			}
			if (!def.loadIsExportExcelMHTML) {
				sb.Append("&loadIsExportExcelMHTML=1");
			}
			if (!def.loadIsExportExcelNoImage) {
				sb.Append("&loadIsExportExcelNoImage=1");
			}

			sb.Append("&EAR=" + (def.IsExportExpandAllRow ? "1" : "0"));
			sb.Append("&EAC=" + (def.IsExportExpandAllColumn ? "1" : "0"));
			if (!def.loadIsExportExpandAllRow) {
				sb.Append("&loadIsExportExpandAllRow=1");
			}
			if (!def.loadIsExportExpandAllColumn) {
				sb.Append("&loadIsExportExpandAllColumn=1");
			}

			// Filters are numbered from 0 as f/e pairs, followed by their count. For example, two
			// filters give &f0=…&e0=…&f1=…&e1=…&filterCount=2. Nothing is added when the list is
			// empty.
			if (def.Filters.Count > 0) {
				int i = 0;
				foreach (RenmeDor.Subscription.SubscriptionFilter filter in def.Filters) {
					sb.Append("&f" + i + "=");
					sb.Append(HttpUtility.UrlEncode(filter.Filter)); 
					sb.Append("&e" + i + "=");
					sb.Append(HttpUtility.UrlEncode(filter.Email)); 
					++i;
				}
				sb.Append("&filterCount=" + (def.Filters.Count));
			}

			return postData + sb.ToString();
        }
        #endregion

        #region Temporary definition
        /// <summary>
        /// Starts a buffer in session state under "Definition64:" plus the handle, beginning as an
        /// empty string. The handle is returned for use in AppendDefinition64 calls within the same
        /// session.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public int CreateDefinition64()
        {
            int token = Guid.NewGuid().ToString().GetHashCode();
            Session["Definition64:" + token] = string.Empty;
            return token;
        }

        [WebMethod(EnableSession = true)]
        public BaseState AppendDefinition64(int handle, string definition64)
        {
            try
            {
                // Each call adds to the end of the stored text, so appending "ab" and then "cd"
                // leaves "abcd", and call order matters. An unknown handle reads as null, which
                // concatenates as empty, so the first append creates the entry.
                Session["Definition64:" + handle] = (string)Session["Definition64:" + handle] + definition64;
                return new BaseState(true);
            }
            catch (Exception e)
            {
                return new BaseState(e);
            }
        }
        #endregion
    }
}
