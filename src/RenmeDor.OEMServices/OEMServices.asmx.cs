/*
 * Exposes session-enabled SOAP operations for importing catalog items, configuring mail, querying
 * permissions and roles, serving reports to mobile clients and managing report favorites. Report
 * and bookmark imports read their binary definition from the session entry
 * "Definition64:{handle}", which must be filled before the import call. Report and folder imports
 * can renumber an item whose id already exists, and the session-held DuplicateIdList carries
 * old-to-new id mappings so later imports of child items, through ReviseParentId, point at the new
 * id; parents must therefore be imported before their children, in the same session. The mobile
 * calls share report instances through GOC.TempInstances, keyed by the instance id that
 * OpenReportPackage returns. Most operations call SecurityContext.Validate, PreCheck and a license
 * check inside their try block and return failures as a result object that carries the exception.
 */
namespace RenmeDor.OEMServices
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data.OleDb;
	using System.IO;
	using System.Web.Services; 
	using System.Web.UI;
	using System.Xml;

	using RenmeDor.DataLayer;
	using RenmeDor.Security.StdInterface;
	using RenmeDor.Dashboard.StdInterface;
	using OEMServices = RenmeDor.OEMServices;
	using System.Security.Cryptography;

    public partial class Analyzer2005 : BaseService
    {
		/// <summary>
		/// Inserts a bookmark whose definition is the base64 string staged in session under the
		/// handle. The given id is used as it is: no existing-row lookup is made here, unlike
		/// ImportReport and ImportFolder. Returns BaseState(true) on success, or a BaseState
		/// wrapping the exception.
		/// </summary>
		[WebMethod(true)]
		public BaseState ImportBookmark(SecurityContext context, int id, string name, string description, int ownerId, int reportId, bool isPublic, int handle)
		{
			// Created outside the try so the finally block can reach its Connection.
			DataLayer.Bookmark bookmark = new DataLayer.Bookmark();
			try
			{
				// These checks sit inside the try, so a rejected context or license comes back as
				// a failed BaseState rather than a SOAP fault.
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				bookmark.Connection = GOC.GetConnection();
				bookmark.Binder = new RenmeDor.DeserializationBinder();

				bookmark.BookmarkId = id;
				bookmark.BookmarkName = name;
				bookmark.Description = description;
				// Follows any renumbering of the report during this session, e.g. report 42
				// imported as 9137 leaves {42: 9137} in DuplicateIdList, so the bookmark gets
				// ReportId 9137.
				bookmark.ReportId = ReviseParentId(reportId);
				bookmark.OwnerId = ownerId;
				bookmark.IsPublic = isPublic;

				// If nothing was staged under this handle, base64 is null and
				// Convert.FromBase64String throws ArgumentNullException, which is returned as a
				// failed state.
				string base64 = (string)Session["Definition64:" + handle];
				bookmark.Definition = new MemoryStream(Convert.FromBase64String(base64));
				// Gives the imported container a new identity instead of the one carried in the
				// definition.
				bookmark.Container.Id = Guid.NewGuid();
				bookmark.Insert();

				return new BaseState(true);
			}
			catch (Exception e)
			{
				return new BaseState(e);
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(bookmark.Connection);
			}
		}

		/// <summary>
		/// Passes -1 and empty strings, the values that make ImportReportWithDataSourceInfo skip
		/// the data-source rewrite.
		/// </summary>
		[WebMethod(true)]
		public BaseState ImportReport(SecurityContext context, int id, string name, string description, int ownerId, int parentId, bool inherited, int handle)
		{
			return ImportReportWithDataSourceInfo(context, id, name, description, ownerId, parentId, inherited, handle, -1, string.Empty, string.Empty);
		}

		/// <summary>
		/// Inserts a report from the staged definition and renumbers it if its id is already taken,
		/// recording the change in DuplicateIdList for later child imports. When any data-source
		/// argument differs from its default (-1 or empty), every component in the container has
		/// its sources reset to the supplied database, cube and data-source id.
		/// </summary>
		[WebMethod(true)]
		public BaseState ImportReportWithDataSourceInfo(SecurityContext context, int id, string name, string description, int ownerId, int parentId, bool inherited, int handle, int dataSourceId, string asDatabaseName, string asCubeName)
		{
			OleDbDataReader r = null;
			OleDbConnection connection = GOC.GetConnection();
			Report report = new Report();
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				report.Connection = connection;
				report.Id = id;
				report.ParentId = ReviseParentId(parentId);
				// Looks up an existing row with the incoming id. If one exists, the report takes
				// the hash code of a new Guid string as its id; the block at the end then
				// registers the mapping.
				r = report.ExecuteReader("ReportId=" + id);
				if (r.Read())
				{
					report.Id = Guid.NewGuid().ToString().GetHashCode();
				}
				// Closed here because OleDb does not run further commands on a connection while a
				// reader on it is still open.
				r.Close();

				report.Name = name;
				report.PreventDuplicateName();
				report.Binder = new RenmeDor.DeserializationBinder();
				report.OwnerId = ownerId;
				report.Inherited = inherited;
				report.ModifiedId = 0;
				report.Description = description;
				string base64 = (string)Session["Definition64:" + handle];
				report.Definition = new MemoryStream(Convert.FromBase64String(base64));

				DashboardContainer container = report.Container;
				container.Id = Guid.NewGuid();

				// One non-default argument is enough to trigger the rewrite; the other two are
				// still passed as given.
				if (dataSourceId != -1
					|| asDatabaseName != string.Empty
					|| asCubeName != string.Empty)
				{
					RenmeDor.Dashboard.StdInterface.ComponentDataSource source = new RenmeDor.Dashboard.StdInterface.ComponentDataSource(dataSourceId, asDatabaseName, asCubeName);
					foreach (DashboardComponent component in container.ComponentsInContainer)
					{
						// Passes ComponentDataSource.Empty as the first argument and the supplied
						// source as the second.
						component.SetSources(RenmeDor.Dashboard.StdInterface.ComponentDataSource.Empty, source);
					}
				}

				report.Insert();

				// An unchanged id drops any stale mapping left from an earlier import of the same
				// id in this session. A changed id records old→new, e.g. 42→-1180395, so children
				// whose ParentId is 42 are attached to the new row.
				if (report.Id == id)
				{
					UnregisterDuplicateId(id);
				}
				else
				{
					RegisterDuplicateId(id, report.Id);
				}

				return new BaseState(true);
			}
			catch (Exception e)
			{
				return new BaseState(e);
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(connection);
			}
		}

		/// <summary>
		/// Returns the data-source ids that the report references but that have no row among the
		/// data sources, each as a CatalogItem with an empty name. Returns an empty array when
		/// every referenced id exists; on failure, a one-element array holding the exception.
		/// </summary>
		[WebMethod(true)]
		public CatalogItem[] ListReportNullRefDataSources(SecurityContext context, int reportId)
		{
			OleDbConnection connection = GOC.GetConnection();
			Report report = new Report();
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				report.Connection = connection;
				report.Id = reportId;
				report.Binder = new RenmeDor.DeserializationBinder();
				report.Load();

				ArrayList realIds = new ArrayList();
				DataLayer.DataSource dataSource = new DataLayer.DataSource();
				dataSource.Connection = connection;
				// Collects the DataSrcId values the reader returns into realIds for the membership
				// test below.
				OleDbDataReader r = dataSource.ExecuteReader("DataSrcId", string.Empty);
				while (r.Read())
				{
					// The values are boxed ints, so ArrayList.Contains compares them by value
					// through Equals.
					realIds.Add((int)r["DataSrcId"]);
				}
				r.Close();
				ArrayList resultList = new ArrayList();
				// Each referenced id is searched linearly in realIds, so the cost grows with both
				// list sizes.
				foreach (int id in report.DataSourceIdList)
				{
					if (!realIds.Contains(id))
					{
						resultList.Add(new CatalogItem(id, string.Empty));
					}
				}

				return (CatalogItem[])resultList.ToArray(typeof(CatalogItem));
			}
			catch (Exception e)
			{
				return new CatalogItem[] { new CatalogItem(e) };
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(connection);
			}
		}

		/// <summary>
		/// Imports a folder with the same collision handling as ImportReportWithDataSourceInfo: an
		/// existing id gets a Guid-hash replacement and the old→new mapping is registered, so
		/// reports and folders imported beneath it later are re-parented.
		/// </summary>
		[WebMethod(true)]
		public BaseState ImportFolder(SecurityContext context, int id, string name, string description, int ownerId, int parentId, bool inherited)
		{
			Folder folder = new Folder();
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				folder.Connection = GOC.GetConnection();
				folder.Id = id;
				folder.ParentId = ReviseParentId(parentId);
				OleDbDataReader r = folder.ExecuteReader("FolderId=" + id);
				if (r.Read())
				{
					folder.Id = Guid.NewGuid().ToString().GetHashCode();
				}
				r.Close();

				folder.Name = name;
				folder.PreventDuplicateName();
				folder.OwnerId = ownerId;
				folder.Inherited = inherited;
				folder.ModifiedId = 0;
				folder.Description = description;

				folder.Insert();

				if (folder.Id == id)
				{
					UnregisterDuplicateId(id);
				}
				else
				{
					RegisterDuplicateId(id, folder.Id);
				}

				return new BaseState(true);
			}
			catch (Exception e)
			{
				return new BaseState(e);
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(folder.Connection);
			}
		}

		/// <summary>
		/// Inserts a data source unless a row with the same id already exists, in which case it
		/// returns success without inserting and without registering a mapping, so later items that
		/// reference this id use the existing row.
		/// </summary>
		[WebMethod(true)]
		public BaseState ImportDataSource(SecurityContext context, int id, string name, string description, int dataSourceType, string serverName, string initialCatalog, int certType, int ownerId, int parentId, bool inherited)
		{
			DataLayer.DataSource dataSource = new DataLayer.DataSource();
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				dataSource.Connection = GOC.GetConnection();
				dataSource.Id = id;
				OleDbDataReader r = dataSource.ExecuteReader("DataSrcId=" + id);
				if (r.Read())
				{
					// Closed before the early return; the finally block still closes the
					// connection.
					r.Close();
					return new BaseState(true);
				}
				dataSource.Name = name;
				dataSource.Description = description;
				dataSource.SourceType = dataSourceType;
				dataSource.ServerName = serverName;
				dataSource.InitialCatalog = initialCatalog;
				dataSource.CertType = (CertificationType)certType;
				// The login name and password are left empty, so no credentials are carried by the
				// import.
				dataSource.UserId = "";
				dataSource.Password = "";
				dataSource.ParentId = ReviseParentId(parentId);
				dataSource.Inherited = inherited;
				dataSource.OwnerId = ownerId;
				dataSource.ModifiedId = 0;

				dataSource.Insert();

				return new BaseState(true);
			}
			catch (Exception e)
			{
				return new BaseState(e);
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(dataSource.Connection);
			}
		}

		/// <summary>
		/// Returns the id that an earlier import in this session gave to parentId, or parentId
		/// itself when no mapping exists.
		/// </summary>
		private int ReviseParentId(int parentId)
		{
			if (DuplicateIdList.ContainsKey(parentId))
			{
				return (int)DuplicateIdList[parentId];
			}
			return parentId;
		}

		/// <summary>
		/// Records or overwrites the new id for oldId, so the latest import of an id wins.
		/// </summary>
		private void RegisterDuplicateId(int oldId, int newId)
		{
			if (DuplicateIdList.ContainsKey(oldId))
			{
				DuplicateIdList[oldId] = newId;
				return;
			}
			DuplicateIdList.Add(oldId, newId);
		}

		/// <summary>
		/// Removes the mapping for oldId if there is one; an absent key is ignored.
		/// </summary>
		private void UnregisterDuplicateId(int oldId)
		{
			if (DuplicateIdList.ContainsKey(oldId))
			{
				DuplicateIdList.Remove(oldId);
			}
		}

		/// <summary>
		/// Created lazily and stored in Session, so the mappings last for the whole session and are
		/// shared by every import call made with the same session cookie; the WebMethod(true)
		/// attribute is what enables Session here.
		/// </summary>
		private Hashtable DuplicateIdList
		{
			get
			{
				if (Session["DuplicateIdList"] == null)
				{
					Session["DuplicateIdList"] = new Hashtable();
				}
				return (Hashtable)Session["DuplicateIdList"];
			}
		}

		/// <summary>
		/// Writes the SMTP settings to ~/config/mailconfig.config as attributes of a single
		/// MailConfig element, replacing the file, and applies the same values to the in-memory
		/// MailConfig so they take effect without a reload. The file stores the output of
		/// CryptoService.Encrypt for the password, while the in-memory entry receives the password
		/// as passed.
		/// </summary>
		[WebMethod(true)]
		public BaseState ConfigMailServer(SecurityContext context, string serverName, int port, string userId, string password, string defaultSender, int authenticate, int sendUsing, int useSSL)
		{
			XmlTextWriter writer = null;
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				writer = new XmlTextWriter(Server.MapPath("~/config/mailconfig.config"), System.Text.Encoding.UTF8);
				writer.WriteStartDocument();
				writer.WriteStartElement("MailConfig");
				writer.WriteAttributeString("ServerName", serverName);
				writer.WriteAttributeString("Port", port.ToString());
				writer.WriteAttributeString("UserId", userId);
				writer.WriteAttributeString("Password", CryptoService.Encrypt(password));
				writer.WriteAttributeString("DefaultSender", defaultSender);
				// The timeout is fixed at 15 in the file and is not set in memory.
				writer.WriteAttributeString("ConnectionTimeOut", "15");
				writer.WriteAttributeString("SmtpAuthenticate", authenticate.ToString());
				writer.WriteAttributeString("SendUsing", sendUsing.ToString());
				writer.WriteAttributeString("StmpAccountName", userId);
				writer.WriteAttributeString("UseSSL", useSSL.ToString());

				GOC.SiteConfiguration.MailConfig["ServerName"] = serverName;
				GOC.SiteConfiguration.MailConfig["Port"] = port;
				GOC.SiteConfiguration.MailConfig["UserId"] = userId;
				GOC.SiteConfiguration.MailConfig["Password"] = password;
				GOC.SiteConfiguration.MailConfig["DefaultSender"] = defaultSender;
				GOC.SiteConfiguration.MailConfig["SmtpAuthenticate"] = authenticate;
				GOC.SiteConfiguration.MailConfig["SendUsing"] = sendUsing;
				// Only useSSL == 1 maps to true in memory; the file keeps the raw number.
				GOC.SiteConfiguration.MailConfig["UseSSL"] = useSSL == 1;

				// The element is closed after the in-memory updates, and writer.Close in finally
				// flushes the file.
				writer.WriteEndElement();
				writer.WriteEndDocument();

				return new BaseState(true);
			}
			catch (Exception e)
			{
				return new BaseState(e);
			}
			finally
			{
				if (writer != null)
				{
					writer.Close();
				}
			}
		}

		[WebMethod(true)]
		public BaseState UpdateUserProfileCache(SecurityContext context)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				int token = -1;
				// Passes -1 by reference as the token, along with -1 and true; the reload result
				// is not checked, and only an exception reports a failure.
				GOC.LoadUserProfilesIntoCache(ref token, -1, true);
				return new BaseState(true);
			}
			catch (Exception e)
			{
				return new BaseState(e);
			}
		}

		[WebMethod(true)]
		public BaseState ClearUserProfileCache(SecurityContext context)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				// Empties the cached profiles.
				GOC.Profiles.Clear();
				return new BaseState(true);
			}
			catch (Exception e)
			{
				return new BaseState(e);
			}
		}
		
		/// <summary>
		/// Maps a catalog item type to the data-layer class used for loading and permission checks.
		/// Any type that is not listed, folders included, falls through to Folder.
		/// </summary>
		private Type GetDataLayerType(CatalogItemType itemType)
		{
			Type t;
			switch (itemType)
			{
				case CatalogItemType.Report:
					t = typeof(Report);
					break;
				case CatalogItemType.DataSource:
					t = typeof(DataLayer.DataSource);
					break;
				case CatalogItemType.Shortcut:
					t = typeof(DataLayer.Shortcut);
					break;
				case CatalogItemType.FolderShortcut:
					t = typeof(DataLayer.FolderShortcut);
					break;
				default:
					t = typeof(Folder);
					break;
			}
			return t;
		}

		/// <summary>
		/// Loads the item through its data-layer class with blobs ignored and converts each
		/// permission Triplet (member id, member type, permission value) into an ObjectPermission.
		/// Returns an empty array when Load returns false; on failure, a one-element array holding
		/// the exception, which callers must tell apart from a real entry.
		/// </summary>
		[WebMethod(true)]
		public ObjectPermission[] GetObjectPermissions(SecurityContext context, CatalogItem item)
		{
			OleDbConnection connection = GOC.GetConnection();
			ArrayList list = new ArrayList();
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				// The cast throws InvalidCastException if the mapped class does not derive from
				// SecurityObject; that exception is returned as the error element.
				SecurityObject so = (SecurityObject)Activator.CreateInstance(GetDataLayerType(item.ItemType));
				if (so != null)
				{
					so.ObjectId = item.Id;
					so.Connection = connection;
					so.BlobIgnored = true;
					if (so.Load())
					{
						foreach (Triplet t in so.GetPermissions())
						{
							ObjectPermission permission = new ObjectPermission(item.Id, (int)t.First, (SecurityMemberType)t.Second);
							permission.Permission = (int)t.Third;
							list.Add(permission);
						}
					}
					return (ObjectPermission[])list.ToArray(typeof(ObjectPermission));
				}
				throw new Exception("Cannot create SecurityObject for " + item.Name);
			}
			catch (Exception e)
			{
				return new ObjectPermission[] { new ObjectPermission(e) };
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(connection);
			}
		}

		/// <summary>
		/// Loads the named user's profile and asks GOC for that user's effective permission on the
		/// item, copying only the Read, Write, Execute and Export flags. An unknown user name
		/// becomes an exception returned inside PermissionInfo.
		/// </summary>
		[WebMethod(true)]
		public OEMServices.PermissionInfo GetUserPermission(SecurityContext context, string userName, CatalogItem item)
		{
			OleDbConnection connection = null;
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				Type smType = GetDataLayerType(item.ItemType);

				connection = GOC.GetConnection();
				UserProfile profile = new UserProfile();
				profile.Connection = connection;
				profile.UserName = userName;
				if (!profile.LoadByUserName())
				{
					throw new Exception("Can not load UserProfile for " + userName);
				}
				RenmeDor.Permission permission = GOC.GetUserPermissions(profile, item.Id, smType, connection);
				return new OEMServices.PermissionInfo() { Read = permission.Read, Write = permission.Write, Execute = permission.Execute, Export = permission.Export };
			}
			catch (Exception e)
			{
				return new OEMServices.PermissionInfo(e);
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(connection);
			}
		}

		/// <summary>
		/// Returns the roles of the named user, loaded one at a time; role ids for which LoadRole
		/// returns null are left out of the result.
		/// </summary>
		[WebMethod(true)]
		public OEMServices.Role[] GetUserRoles(SecurityContext context, string userName)
		{
			OleDbConnection connection = null;
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				connection = GOC.GetConnection();
				UserProfile profile = new UserProfile();
				profile.Connection = connection;
				// The security adapter is attached before LoadByUserName and GetRoles are called.
				profile.SecurityAdapter = GOC.GetSecurityAdapter();
				profile.UserName = userName;
				if (!profile.LoadByUserName())
				{
					throw new Exception("Cannot load UserProfile for " + userName);
				}
				ArrayList roles = new ArrayList();
				foreach (int roleId in profile.GetRoles())
				{
					OEMServices.Role r = LoadRole(connection, roleId);
					if (r != null)
					{
						roles.Add(r);
					}
				}
				return (OEMServices.Role[])roles.ToArray(typeof(OEMServices.Role));
			}
			catch (Exception e)
			{
				return new OEMServices.Role[] { new OEMServices.Role(e) };
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(connection);
			}
		}

		/// <summary>
		/// Answers whether the item lies under ascendantId. Any failure, including a rejected
		/// context or license, also returns false, so a caller cannot tell a denial from a negative
		/// answer.
		/// </summary>
		[WebMethod(true)]
		public bool IsDescendFrom(SecurityContext context, CatalogItem item, int ascendantId)
		{
			OleDbConnection connection = null;
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				connection = GOC.GetConnection();
				Type smType = GetDataLayerType(item.ItemType);
				return GOC.IsDescendFrom(item.Id, smType, ascendantId, connection);
			}
			catch
			{
				return false;
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(connection);
			}
		}

		/// <summary>
		/// Reads the e-mail, language, number format and messaging flag of the user signed in to
		/// the current session. When no row matches, only Mob is filled and the other fields keep
		/// their defaults.
		/// </summary>
		[WebMethod(true)]
		public UserInfo GetUserInfo(SecurityContext context)
		{
			OleDbConnection connection = null;
			OleDbDataReader r = null;
			try
			{
				SecurityContext.Validate(context);

				PreCheck();
				CheckMobileLicense();
				CheckUserSession();
				connection = GOC.GetConnection();
				UserProfile profile = new UserProfile();
				profile.Connection = connection;
				// Single quotes are doubled for the SQL literal, e.g. O'Brien becomes 'O''Brien';
				// a null user name is queried as ''.
				r = profile.ExecuteReader("EMailAddr, PerferedLanguage, CurrentFormat, SendMessage",
					String.Format("UserName = '{0}'", (UserSession.CurrentUserName ?? string.Empty).Replace("'", "''")));
				UserInfo info = new UserInfo();
				info.Mob = GOC.SiteConfiguration.Mob;
				if (r.Read())
				{
					// The ordinals 0-3 follow the order of the column list above, so that list and
					// these reads must change together.
					info.EmailAddress = r.GetString(0);
					info.Language = r.GetInt32(1);
					info.NumberFormat = r.GetInt32(2);
					// Only the exact string "Y" enables messaging.
					info.CanSendMessage = (r.GetString(3) == "Y");
				}
				return info;
			}
			catch (Exception e)
			{
				return new UserInfo(e);
			}
			finally
			{
				RenmeDor.Utility.CloseReaderAndConnection(r, connection);
			}
		}

		/// <summary>
		/// Needs no context and makes no checks; the result has the form
		/// "Version.Build.ServicePack", e.g. "5.2.1". Any exception reaches the client as a SOAP
		/// fault.
		/// </summary>
		[WebMethod(true)]
		public string GetVersion()
		{
			return String.Format("{0}.{1}.{2}", GOC.SiteConfiguration.Version, GOC.SiteConfiguration.Build, GOC.SiteConfiguration.ServicePack);
		}

		/// <summary>
		/// Releases every report instance opened through this user session and logs the session
		/// out. With no try block, a failed validation or license check reaches the client as a
		/// SOAP fault.
		/// </summary>
		[WebMethod(true)]
		public void SignOut(SecurityContext context)
		{
			SecurityContext.Validate(context);
			PreCheck();
			CheckMobileLicense();

			UserSession session = UserSession.Current;
			if (session != null)
			{
				foreach (string instanceId in session.TempInstances)
				{

					// Ids whose instance has already left GOC.TempInstances are skipped.
					TempInstance instance = (TempInstance)GOC.TempInstances[instanceId];
					if (instance == null)
					{
						continue;
					}
					CurrentSession.Designers.Remove(instance.Report.Container.Id);
					CurrentSession.Reports.Remove(instance.Report.Id);
					GOC.TempInstances.Remove(instanceId);
				}
				// Cleared after the loop, since changing the collection during the foreach would
				// throw.
				session.TempInstances.Clear();
				session.Logout();
			}
		}

		[WebMethod(true)]
		public CatalogItem[] ListMobileChildren(SecurityContext context, int parentId)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				CheckUserSession();
				// The true argument is what sets this listing apart from the non-mobile one.
				return InternalListChildren(parentId, true);
			}
			catch (Exception e)
			{
				return new CatalogItem[] { new CatalogItem(e) };
			}
		}

		[WebMethod(true)]
		public CatalogItem[] SearchReports(SecurityContext context, string name)
		{
			OleDbConnection c = null;
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				CheckUserSession();
				c = GOC.GetConnection();

				// Search hits are returned in the order MetaHelper produces them.
				ArrayList list = MetaHelper.ListReports(c, name, true, true, true);
				return (CatalogItem[])list.ToArray(typeof(CatalogItem));

			}
			catch (Exception e)
			{
				return new CatalogItem[] { new CatalogItem(e) };
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(c);
			}
		}

		/// <summary>
		/// Opens the report, registers its temporary instance with the user session and returns the
		/// instance id, sheet list, active sheet and description that GetReportHTML and
		/// ConsumeClientRequest need. If no temporary instance is found for the opened report, an
		/// empty package is returned without an error.
		/// </summary>
		[WebMethod(true)]
		public ReportPackage OpenReportPackage(SecurityContext context, int reportId, string clientUserAgent)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				CheckUserSession();
				ReportInstance r = InternalOpenReport(reportId, null);
				TempInstance ti = (TempInstance)GOC.TempInstances[r.Id];
				ReportPackage package = new ReportPackage();
				if (ti != null)
				{
					// Ties the instance to this user session so SignOut can release it.
					UserSession.Current.TempInstances.Add(ti.Id);
					package.ReportName = ti.Report.Name;
					package.InstanceId = r.Id;
					package.IsFavorite = ti.IsFavorite;

					DashboardContainer container = ti.Report.Container;
					package.ActiveSheetId = container.CurrentSheetId;
					package.Description = ti.Report.Description;

					// The client's user agent is set on the device before ReloadData is called.
					container.Device.UserAgent = clientUserAgent;
					container.ReloadData();

					foreach (Sheet sheet in container.Sheets)
					{
						package.Sheets.Add(new ReportSheet(sheet.Id, sheet.Name));
					}

					// Logs the open with the client IP that was stored in session; the value is
					// null if it was never stored.
					ti.Report.CreateLog(
						reportId,
						ti.Report.Name,
						typeof(Report).Name,
						LogActions.Open,
						(string)Session["___OEMWebClientIP"]);
				}
				return package;
			}
			catch (Exception e)
			{
				return new ReportPackage(e);
			}
		}

		/// <summary>
		/// Renders one sheet of an opened instance at the client's size and collects its binary
		/// data and image maps into the package. An unknown or released instance id produces a
		/// "session expired" error package.
		/// </summary>
		[WebMethod(true)]
		public ReportPackage GetReportHTML(SecurityContext context, string instanceId, int sheetId, int clientWidth, int clientHeight)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				CheckUserSession();
				TempInstance ti = (TempInstance)GOC.TempInstances[instanceId];
				ReportPackage package = new ReportPackage();
				if (ti == null)
				{
					throw new Exception("session expired");
				}
				DashboardContainer container = ti.Report.Container;
				package.InstanceId = instanceId;
				package.HTML = container.RenderMobileReport(sheetId, clientWidth, clientHeight);
				DashboardHelper.CollectBinaryData(container, package.BinaryData);
				DashboardHelper.CollectImageMaps(container, package.ImageMaps);

				return package;
			}
			catch (Exception e)
			{
				return new ReportPackage(e);
			}
		}

		/// <summary>
		/// Forwards a component action from a mobile client. The parameters take the form
		/// instanceId:componentId:returnHTML followed by optional extra segments; fewer than three
		/// segments throw IndexOutOfRangeException, which is returned as an error package.
		/// </summary>
		[WebMethod(true)]
		public ComponentPackage ConsumeClientRequest(SecurityContext context, string command, string parameters)
		{
			ComponentPackage package = new ComponentPackage();
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				CheckUserSession();
				string[] segs = parameters.Split(':');
				string instanceId = segs[0];
				string componentId = segs[1];
				// Boolean.Parse accepts only "true" or "false", in any case; anything else is
				// returned as an error.
				bool returnHTML = Boolean.Parse(segs[2]);
				TempInstance instance = (TempInstance)GOC.TempInstances[instanceId];
				if (instance == null)
				{
					throw new Exception("session expired");
				}
				DashboardContainer container = instance.Report.Container;
				if (container != null)
				{
					try
					{
						// These three modes hold only while the command runs. The finally block
						// turns them off in reverse order even if a component throws, and the
						// exception still reaches the outer catch.
						container.SnapshotMode = true;
						container.PrintMode = true;
						container.MobileView = true;
						if (command.Equals("zoom") || command.Equals("directzoom"))
						{
							// The zoom commands take their index and factor from the last two
							// segments, e.g. "i1:c3:false:2:1.5" gives index 2 and value 1.5;
							// double.Parse uses the server's current culture for the decimal
							// separator.
							int index = int.Parse(segs[segs.Length - 2]);
							double value = double.Parse(segs[segs.Length - 1]);
							if (command.Equals("zoom"))
							{
								container.ZoomPart(componentId, index, value);
							}
							else
							{
								container.ZoomPartDirectly(componentId, index, value);
							}
						}
						else
						{
							// The sender is the component chosen from componentId, and it receives
							// the full parameters string.
							DashboardComponent sender = DashboardHelper.RedirectToComponent(container, componentId, command, parameters);
							if (command.Equals("redraw"))
							{
								// After a redraw, a component whose Zoom is zero or more is
								// resized to its zoomed size.
								if (sender != null && sender.Zoom >= 0)
								{
									sender.AdjustToZoomedSize();
								}
							}
							// With returnHTML the component's overridden output is sent with
							// trailing semicolons trimmed; otherwise its full render is sent. A
							// null sender leaves HTML unset.
							if (sender != null && returnHTML)
							{
								package.HTML = sender.GetOverridenOutput().TrimEnd(new char[] { ';' });
							}
							else if (sender != null)
							{
								package.HTML = sender.Render();
							}
						}
						// Runs for zoom commands as well, so the package always carries the
						// container's current binary data.
						DashboardHelper.CollectBinaryData(container, package.BinaryData);
					}
					finally
					{

						container.MobileView = false;
						container.PrintMode = false;
						container.SnapshotMode = false;
					}
				}
				return package;
			}
			catch (Exception e)
			{
				return new ComponentPackage(e);
			}
		}

		/// <summary>
		/// Adds the report to the favorites of the profile in the current session. No
		/// CheckUserSession is made here, so a missing session surfaces as an exception returned
		/// inside UserFavorite.
		/// </summary>
		[WebMethod(true)]
		public UserFavorite AddCurrentUserFavorite(SecurityContext context, int reportId)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				UserFavorite favorite = new UserFavorite();
				favorite.OwnerId = CurrentSession.Profile.Id;
				favorite.ReportId = reportId;
				return InternalAddUserFavorite(favorite);
			}
			catch (Exception e)
			{
				return new UserFavorite(e);
			}
		}

		/// <summary>
		/// On failure the caller's own object is returned, with the exception recorded through
		/// InformException, rather than a new one.
		/// </summary>
		[WebMethod(true)]
		public UserFavorite AddUserFavorite(SecurityContext context, UserFavorite favorite)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				return InternalAddUserFavorite(favorite);
			}
			catch (Exception e)
			{
				favorite.InformException(e);
				return favorite;
			}
		}

		/// <summary>
		/// Inserts the favorite and sets Success only after Insert returns. It catches nothing, so
		/// errors reach the caller's catch block.
		/// </summary>
		private UserFavorite InternalAddUserFavorite(UserFavorite favorite)
		{
			OleDbConnection connection = null;
			try
			{
				connection = GOC.GetConnection();
				RenmeDor.DataLayer.UserFavorite obj = new RenmeDor.DataLayer.UserFavorite()
					{
						OwnerId = favorite.OwnerId,
						ReportId = favorite.ReportId,
					};
				obj.Connection = connection;
				obj.Insert();
				favorite.Success = true;
				return favorite;
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(connection);
			}
		}

		[WebMethod(true)]
		public UserFavorite DeleteCurrentUserFavorite(SecurityContext context, int reportId)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				UserFavorite favorite = new UserFavorite();
				favorite.OwnerId = CurrentSession.Profile.Id;
				favorite.ReportId = reportId;
				return InternalDeleteUserFavorite(favorite);
			}
			catch (Exception e)
			{
				return new UserFavorite(e);
			}
		}

		[WebMethod(true)]
		public UserFavorite DeleteUserFavorite(SecurityContext context, UserFavorite favorite)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				return InternalDeleteUserFavorite(favorite);
			}
			catch (Exception e)
			{
				favorite.InformException(e);
				return favorite;
			}
		}

		/// <summary>
		/// Deletes by owner and report id, mirroring InternalAddUserFavorite; Success is set only
		/// after Delete returns.
		/// </summary>
		private UserFavorite InternalDeleteUserFavorite(UserFavorite favorite)
		{
			OleDbConnection connection = null;
			try
			{
				connection = GOC.GetConnection();
				RenmeDor.DataLayer.UserFavorite obj = new RenmeDor.DataLayer.UserFavorite()
				{
					OwnerId = favorite.OwnerId,
					ReportId = favorite.ReportId,
				};
				obj.Connection = connection;
				obj.Delete();
				favorite.Success = true;
				return favorite;
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(connection);
			}
		}

		/// <summary>
		/// Queues one delete per report id for the current user and runs them in a single batch
		/// with TransactionEnabled set. An empty list runs an empty batch and a null list returns
		/// an error. The result carries no report ids, only the success flag.
		/// </summary>
		[WebMethod(true)]
		public UserFavorite DeleteUserFavorites(SecurityContext context, List<int> reportIds)
		{
			OleDbConnection connection = null;
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				int id = CurrentSession.Profile.Id;

				connection = GOC.GetConnection();
				BatchRunner runner = new BatchRunner(BatchJobType.Delete, connection);
				runner.TransactionEnabled = true;
				foreach (int reportId in reportIds)
				{
					DataObject favorite = new RenmeDor.DataLayer.UserFavorite()
					{
						OwnerId = id,
						ReportId = reportId,
					};
					runner.Add(favorite);
				}
				runner.Execute();

				return new OEMServices.UserFavorite(true);
			}
			catch (Exception e)
			{
				return new OEMServices.UserFavorite(e);
			}
			finally
			{
				RenmeDor.Utility.CloseConnection(connection);
			}
		}

		[WebMethod(true)]
		public List<OEMServices.UserFavorite> ListCurrentUserFavorites(SecurityContext context)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckMobileLicense();
				// Delegates with the current profile's id; a failure is returned as a one-element
				// list holding the exception.
				return ListUserFavorites(context, CurrentSession.Profile.Id);
			}
			catch (Exception e)
			{
				return new List<OEMServices.UserFavorite>() { new UserFavorite(e) };
			}
		}
	}
}
