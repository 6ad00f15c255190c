/*
 * Web service methods for reading and exporting catalog content. GetObjectsByOwnerId and
 * ListCatalogItemsForUserByPermission read catalog items through one OleDb connection.
 * GetExportOptions, the snapshot and CSV exports, ListReportComponentsCsv and
 * ReloadComponentObjectNames load or export reports. Each method runs SecurityContext.Validate,
 * PreCheck and CheckLicense before doing any work. Most methods catch failures and return a result
 * object built from the exception instead of throwing. The export wrappers read impersonation
 * credentials from the HttpContext cache, keyed by the security context id, and pass them to
 * Services. Methods that load a report remove its container and report entries from CurrentSession
 * afterwards, so a call leaves no designer state behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Linq;

using RenmeDor;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.DataLayer;
using RenmeDor.Dashboard;
using RenmeDor.Globalization;
using RenmeDor.Dashboard.StdInterface;
using System.Runtime.Serialization;
using SortOrder = RenmeDor.DataLayer.SortOrder;
using System.Data;
using System.Text;
/// <summary>
/// Analyzer2005 Web Services
/// </summary>
namespace RenmeDor.OEMServices
{
	/// <summary>
	/// ExportReportSnapshot sends the member name in lower case, so Excel becomes "excel", PDF
	/// becomes "pdf" and PowerPoint becomes "powerpoint".
	/// </summary>
	public enum ExportSnapshotFormat { Excel, PDF, PowerPoint }
	public enum ReportViewState { Design, Runtime, Presentation }
	public enum PresentationViewMenuItem { ExportToExcel, ExportToPDF, ExportToPowerPoint, RefreshReport };

	public partial class Analyzer2005 : BaseService
	{
		public enum ExportReportType { Binary, JSON, Trace }

		/// <summary>
		/// Session state is enabled for each of these web methods. This one also requires
		/// CheckAdmin. Any failure comes back as a one-element array holding a BaseState built from
		/// the exception, so callers must inspect the elements rather than rely on a SOAP fault.
		/// </summary>
		[global::System.Web.Services.WebMethod(true)]
		public BaseState[] GetObjectsByOwnerId(SecurityContext context, int userId)
		{
			ArrayList objList = new ArrayList();
			try {
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				CheckAdmin();

				// Every loader below receives this filter fragment; userId is an int, so 42 gives
				// "OwnerId = 42".
				string clause = "OwnerId = " + userId;
				using(OleDbConnection conn = GOC.GetConnection())
				{
					// The connection is opened only if it is not already open; the using block
					// disposes it either way.
					if(conn.State != ConnectionState.Open)
					{
						conn.Open();
					}

					foreach (CatalogItemType catalogItemType in Enum.GetValues(typeof(CatalogItemType))) 
					{
						if (catalogItemType == CatalogItemType.Bookmark) continue; // LoadBookmark below lists them; LoadCatalogItem would list the folders again
						objList.AddRange( MetaHelper.LoadCatalogItem(catalogItemType, clause, conn, false) );
					}

					objList.AddRange( MetaHelper.LoadSubscription(clause, conn) );
					objList.AddRange( MetaHelper.LoadAnalyticalPattern(clause, conn) );
					objList.AddRange( MetaHelper.LoadDisplayFolder(clause, conn) );
					objList.AddRange( MetaHelper.LoadBookmark(clause, conn) );
					objList.AddRange( MetaHelper.LoadDataPackage(clause, conn) );
					objList.AddRange( MetaHelper.LoadUserObject(clause, conn) );
				}

				// ArrayList.ToArray(Type) throws InvalidCastException if any loader returned an
				// element that is not a BaseState; that lands in the catch below.
				return (BaseState[])objList.ToArray(typeof(BaseState));
			} catch (Exception ex) {
				return new BaseState[] { new BaseState(ex) };
			} 
		}

		/// <summary>
		/// Loads the report, checks that the caller may run it, and builds ExportOptions from its
		/// container. There is no catch here, so any exception reaches the SOAP caller as a fault.
		/// The finally block still closes the connection.
		/// </summary>
		[global::System.Web.Services.WebMethod(true)]
		public RenmeDor.ExportOptions GetExportOptions(SecurityContext context, int reportId)
		{
			OleDbConnection conn = null;

			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				conn = GOC.GetConnection();

				Report report = new Report();
				report.Connection = conn;
				report.Id = reportId;
				report.Binder = new DeserializationBinder();

				if (!report.Load())
				{
					throw new Exception("Report not found.");
				}

				// For a caller who does not own the report, a report under the personal root is
				// refused outright; any other report needs Execute set to Yes for the caller.
				if (report.OwnerId != CurrentSession.Profile.Id)
				{
					if (GOC.IsDescendFrom(reportId, typeof(Report), Folder.PersonalRootId, conn))
					{
						throw new Exception("Access denied: Incorrect permission.");
					}
					else
					{
						Permission up = GOC.GetUserPermissions(CurrentSession.Profile, reportId, typeof(Report), conn);
						if (up.Execute != PermissionState.Yes)
						{
							throw new Exception("Access denied: Incorrect permission.");
						}
					}
				}

				// If the report has no container, the method returns null.
				var dc = report.Container;
				RenmeDor.ExportOptions result = null;

				if (dc != null)
				{
					result = new ExportOptions(dc);					
					// The container is closed and dropped from the session designers only after
					// the options have been read from it.
					dc.Close();
					CurrentSession.Designers.Remove(dc.Id);
				}

				CurrentSession.Reports.Remove(reportId);

				// Loading a newly created report reserves its name in the session, so the name is
				// released again here.
				if(report.NewCreated)
				{
					CurrentSession.UsedNames.Remove(report.Name);
				}

				return result;
			}
			finally
			{
				if (conn != null)
				{
					RenmeDor.Utility.CloseConnection(conn);
				}
			}
		}

		/// <summary>
		/// With null options, a default object with UseReportOption set to true is used.
		/// EffectiveUserName is applied in both cases. When no impersonation context is cached for
		/// this security context, empty credentials are passed on.
		/// </summary>
		[global::System.Web.Services.WebMethod(true)]
		public BinaryResult ExportReportSnapshotEffective(SecurityContext context, int reportId, SystemLanguages language, ExportSnapshotFormat format, RenmeDor.ExportOptions options, string effectiveUserName)
		{
			if (options == null)
			{
				options = new RenmeDor.ExportOptions();
				options.UseReportOption = true;
			}
			options.EffectiveUserName = effectiveUserName;

			string username = string.Empty;
			string password = string.Empty;

			ImpersonationContext impersonationContext = (ImpersonationContext)HttpContext.Current.Cache[SecurityContext.GetCacheKey(context.Id)];
			if (impersonationContext != null)
			{
				if (impersonationContext.Domain != null && impersonationContext.Domain.Length > 0)
				{
					username = string.Format("{0}\\{1}", impersonationContext.Domain, impersonationContext.Username);
				}
				else
				{
					username = impersonationContext.Username;
				}
				password = impersonationContext.Password;
			}

			return ExportReportSnapshot(context, username, password, reportId, language, format, options);
		}

		/// <summary>
		/// The language is sent as its enum name and the format in lower case. The bytes come from
		/// Services.ExportReport, and any exception is wrapped in the BinaryResult instead.
		/// </summary>
		[global::System.Web.Services.WebMethod(true)]
		public BinaryResult ExportReportSnapshot(SecurityContext context, string username, string password, int reportId, SystemLanguages language, ExportSnapshotFormat format, RenmeDor.ExportOptions options )
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				Services services = new Services();
				return (new BinaryResult(services.ExportReport(username, password, reportId, language.ToString(), format.ToString().ToLower(), options)));
			}
			catch (Exception ex)
			{
				return (new BinaryResult(ex));
			}
		}


		/// <summary>
		/// Normal entries carry PartId "part" followed by the container column id. The error
		/// constructor sets PartId to "error" and puts the message in Name.
		/// </summary>
		public class ReportComponent
		{
			public string PartId;
			public string Name="";
			public ReportComponent() { 
			}
			public ReportComponent(string error) {
				PartId = "error";
				Name = error;
			}
			public ReportComponent(string partId, string name) {
				PartId = partId;
				Name = name;
			}
		}

		/// <summary>
		/// Only components whose runtime type name is exactly Analyzer, GroupTable or Scorecard are
		/// listed; a subclass with any other name is left out.
		/// </summary>
		[global::System.Web.Services.WebMethod(true)]
		public ReportComponent[] ListReportComponentsCsv(SecurityContext context, int reportId)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				Report report = new Report();
				report.Binder = new DeserializationBinder();
				report.Id = reportId;
				
				using (OleDbConnection conn = GOC.GetConnection()) 
				{
					conn.Open();
					report.Connection = conn;										
					report.Load();

					try
					{
						var dc = report.Container;

						var ret = new List<ReportComponent>();						
							
						foreach ( ContainerColumn col in dc.ColumnsInContainer ) {
							DashboardComponent comp = col.InnerComponent;
							if (comp != null)
							{
								string ctype = comp.GetType().Name;
								if (ctype == "Analyzer" ||ctype =="GroupTable" || ctype == "Scorecard")
								{

									ret.Add( new ReportComponent("part" + col.Id, comp.Name));
								}
							}							
						}

						return ret.ToArray();
					}
					finally
					{
						// This finally block runs even when the enumeration throws, so the session
						// entries are always removed before the connection is disposed.
						CurrentSession.Designers.Remove(report.Container.Id);
						CurrentSession.Reports.Remove(report.Id);
					}
				}
			}
			catch (Exception ex)
			{
				// On failure the caller gets a single entry whose PartId is "error".
				return new ReportComponent[] { new ReportComponent(ex.Message) };
			}
		}

		/// <summary>
		/// Resolves credentials the same way ExportReportSnapshotEffective does. Null options
		/// become a fresh ExportCSVOptions without UseReportOption being set. partId selects which
		/// component Services.ExportCSV writes.
		/// </summary>
		[global::System.Web.Services.WebMethod(true)]
		public BinaryResult ExportReportCSV(SecurityContext context, int reportId, string partId, SystemLanguages language, RenmeDor.ExportCSVOptions options) 
		{
			if (options == null)
			{
				options = new RenmeDor.ExportCSVOptions();
			}

			string username = string.Empty;
			string password = string.Empty;

			ImpersonationContext impersonationContext = (ImpersonationContext)HttpContext.Current.Cache[SecurityContext.GetCacheKey(context.Id)];
			if (impersonationContext != null)
			{
				if (impersonationContext.Domain != null && impersonationContext.Domain.Length > 0)
				{
					username = string.Format("{0}\\{1}", impersonationContext.Domain, impersonationContext.Username);
				}
				else
				{
					username = impersonationContext.Username;
				}
				password = impersonationContext.Password;
			}


			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				Services services = new Services();
				return (new BinaryResult(services.ExportCSV(username, password, reportId, partId, language.ToString(), options)));
			}
			catch (Exception ex) 
			{
				return (new BinaryResult(ex));
			}
		}


		/// <summary>
		/// Asks for items that are both readable and executable. The user's personal reports are
		/// included and the recycle bin is not.
		/// </summary>
		[global::System.Web.Services.WebMethod(true)]
		public CatalogItem[] ListAccessibleReportsForUser(SecurityContext context, int userId) {
			PermissionInfo permission = new PermissionInfo();
			permission.Read = PermissionState.Yes;
			permission.Execute = PermissionState.Yes;

			return ListCatalogItemsForUserByPermission(context, CatalogItemType.Report, userId, permission, true, false);
		}

		[global::System.Web.Services.WebMethod(true)]
		public Shortcut[] ListAccessibleShortcutsForUser(SecurityContext context, int userId)
		{
			PermissionInfo permission = new PermissionInfo();
			permission.Read = PermissionState.Yes;
			permission.Execute = PermissionState.Yes;

			// ConvertAll casts each element and builds a new Shortcut[]. Casting the returned
			// array directly would fail, because its runtime type is CatalogItem[].
			return Array.ConvertAll<CatalogItem, Shortcut>(ListCatalogItemsForUserByPermission(context, CatalogItemType.Shortcut, userId, permission, true, false),
				(CatalogItem item) => (Shortcut)item); // If use as in here, can't rely "(Shortcut[])"!!! Because of null object!
		}

		/// <summary>
		/// Data sources are scanned from the public data source root only. For other item types,
		/// the permission entries of the user and of each of the user's roles are read. Items of
		/// the requested type that pass the filter are added directly, and folders that pass are
		/// recorded for a later scan. Items and folders under the personal root or the recycle bin
		/// are then dropped. After that the recorded folders, the company or public root and
		/// optionally the personal root are scanned. The result is sorted with CatalogItemComparer.
		/// </summary>
		[global::System.Web.Services.WebMethod(true)]
		public CatalogItem[] ListCatalogItemsForUserByPermission(SecurityContext context, CatalogItemType itemType, int userId, PermissionInfo permission, bool includeMyReports, bool includeRecycleBin)
		{
			// Results are keyed by object id, so an item reached through several members or
			// folders appears only once.
			Dictionary<int, CatalogItem> itemsWithPermission = new Dictionary<int, CatalogItem>();
			List<int> noPermissionFolderIds = new List<int>();
			OleDbConnection conn = null;
			OleDbDataReader reader = null;

			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				CheckQueryUser(userId);

				Type type = GetDataLayerType(itemType);

				conn = GOC.GetConnection();

				// Load user object.
				UserProfile user = GOC.GetUserProfile(userId, conn);
				if (user == null)
				{
					throw new Exception("Cannot load UserProfile for " + userId);
				}

				// Get role ids for user.
				ArrayList roleIds = user.GetRoles(true);

				if (itemType == CatalogItemType.DataSource)
				{
					MetaHelper.ListCatalogItemsForUserByPermission(itemType, permission, itemsWithPermission, conn, type, user, Folder.PublicDataSrcRootId, noPermissionFolderIds, false);
				}
				else
				{
					ArrayList memberIds = new ArrayList();
					memberIds.Add(userId);
					memberIds.AddRange(roleIds);

					int companyFolderId = Folder.GetCompanyFolderId(user.CompanyId, conn);
					List<int> folderIds = new List<int>();
					ObjectPolicy op = new ObjectPolicy();
					op.Connection = conn;
					string objType = string.Empty;
					int objId = -1;

					foreach (int memberId in memberIds)
					{
						reader = op.GetMemberPermissionsByType(memberId, type);
						while (reader.Read())
						{
							objType = (string)reader["ObjectType"];
							objId = (int)reader["ObjectId"];
							// An entry is skipped only once its object has been accepted. An entry
							// that fails the filter for one member does not stop another member's
							// entry for the same object.
							if (objType == itemType.ToString() && itemsWithPermission.ContainsKey(objId))
							{
								continue;
							}

							if (objType == "Folder" && folderIds.Contains(objId))
							{
								continue;
							}

							if (!(objType == "Folder" || objType == itemType.ToString()))
							{
								continue;
							}

							Permission p = Permission.Empty;
							ObjectPolicy.DecodePermission((int)reader["Permission"], out p.Read, out p.Execute, out p.Export, out p.Write, out p.Write2, out p.Delete);

							// For each requested right, Any matches everything, Yes needs a
							// decoded Yes, and No needs a decoded No. For example, Read=Yes
							// against a decoded Read=No skips the entry. Write2 and Delete are
							// decoded but not filtered.
							if (permission.Read != PermissionState.Any && (permission.Read == PermissionState.No && p.Read != PermissionState.No || permission.Read == PermissionState.Yes && p.Read != PermissionState.Yes))
							{
								continue;
							}

							if (permission.Execute != PermissionState.Any && (permission.Execute == PermissionState.No && p.Execute != PermissionState.No || permission.Execute == PermissionState.Yes && p.Execute != PermissionState.Yes))
							{
								continue;
							}

							if (permission.Write != PermissionState.Any && (permission.Write == PermissionState.No && p.Write != PermissionState.No || permission.Write == PermissionState.Yes && p.Write != PermissionState.Yes))
							{
								continue;
							}

							if (permission.Export != PermissionState.Any && (permission.Export == PermissionState.No && p.Export != PermissionState.No || permission.Export == PermissionState.Yes && p.Export != PermissionState.Yes))
							{
								continue;
							}

							if (objType == itemType.ToString())
							{
								CatalogItem item = FindCatalogItemById(context, objId);
								if (item != null)
								{
									itemsWithPermission.Add(objId, item);
								}
							}

							if (objType == "Folder")
							{
								// Key folders other than the root and the public root are ignored.
								// A grant on either of those two is scanned as the company folder
								// when IsSkipCompanyFolderForUser is true, or as the public root
								// otherwise.
								if (Folder.IsKeyFolder(objId))
								{
									if (objId != Folder.RootId && objId != Folder.PublicRootId)
									{
										continue;
									}

									if (IsSkipCompanyFolderForUser(user))
									{
										objId = companyFolderId;
									}
									else
									{
										objId = Folder.PublicRootId;
									}
								}

								folderIds.Add(objId);
							}
						}
						reader.Close();
					}

					// Ids are collected first and removed afterwards, because removing from a
					// Dictionary while enumerating its Keys throws InvalidOperationException.
					List<int> rmIds = new List<int>();

					foreach (int tmpObjId in itemsWithPermission.Keys)
					{
						if (GOC.IsDescendFrom(tmpObjId, type, Folder.PersonalRootId, conn))
						{
							rmIds.Add(tmpObjId);
						}
					}

					foreach (int rmId in rmIds)
					{
						itemsWithPermission.Remove(rmId);
					}

					// The loop runs backwards so that RemoveAt does not shift entries that have
					// not been visited yet.
					for (int i = folderIds.Count - 1; i >= 0; i--)
					{
						if (GOC.IsDescendFrom(folderIds[i], typeof(Folder), Folder.PersonalRootId, conn))
						{
							folderIds.RemoveAt(i);
						}
					}

					rmIds.Clear();

					foreach (int tmpObjId in itemsWithPermission.Keys)
					{
						if (GOC.IsDescendFrom(tmpObjId, type, Folder.RecycleBinId, conn))
						{
							rmIds.Add(tmpObjId);
						}
					}

					foreach (int rmId in rmIds)
					{
						itemsWithPermission.Remove(rmId);
					}

					for (int i = folderIds.Count - 1; i >= 0; i--)
					{
						if (GOC.IsDescendFrom(folderIds[i], typeof(Folder), Folder.RecycleBinId, conn))
						{
							folderIds.RemoveAt(i);
						}
					}

					foreach (int folderId in folderIds)
					{
						MetaHelper.ListCatalogItemsForUserByPermission(itemType, permission, itemsWithPermission, conn, type, user, folderId, noPermissionFolderIds, false);
					}

					// This picks the same folder as the key-folder substitution above. It is the
					// only scan that passes true as the last argument.
					int skipFolderId = IsSkipCompanyFolderForUser(user) ? Folder.GetCompanyFolderId(user.CompanyId, conn) : Folder.PublicRootId;
					MetaHelper.ListCatalogItemsForUserByPermission(itemType, permission, itemsWithPermission, conn, type, user, skipFolderId, noPermissionFolderIds, true);

					if (includeMyReports)
					{
						MetaHelper.ListCatalogItemsForUserByPermission(itemType, permission, itemsWithPermission, conn, type, user, Folder.PersonalRootId, noPermissionFolderIds, false);
					}
				}

				// This sits outside the else branch, so the recycle bin scan also applies to data
				// sources.
				if (includeRecycleBin)
				{
					MetaHelper.ListCatalogItemsForUserByPermission(itemType, permission, itemsWithPermission, conn, type, user, Folder.RecycleBinId, noPermissionFolderIds, false);
				}

				List<CatalogItem> result = new List<CatalogItem>();
				foreach (CatalogItem item in itemsWithPermission.Values)
				{
					result.Add(item);
				}

				result.Sort(new MetaHelper.CatalogItemComparer());

				return result.ToArray();
			}
			catch (Exception ex)
			{
				return new CatalogItem[] { new CatalogItem(ex) };
			}
			finally
			{
				RenmeDor.Utility.CloseReaderAndConnection(reader, conn);
			}
		}

		/// <summary>
		/// Refreshes every component of the report and its bookmarks, reloads their object names
		/// and saves each one. A failure inside one component is appended to msg and the work
		/// carries on. A report or bookmark that fails to load aborts the call with a failed
		/// BaseState. On success, Message holds the collected errors, or is empty if there were
		/// none.
		/// </summary>
		[global::System.Web.Services.WebMethod(true)]
		public BaseState ReloadComponentObjectNames(SecurityContext context, int reportId)
		{
			try
			{				
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				Report report = new Report();
				report.Binder = new DeserializationBinder();
				report.Id = reportId;
				DataLayer.Bookmark bookmark = new DataLayer.Bookmark();
				bookmark.Binder = new DeserializationBinder();
				bookmark.ReportId = reportId;

				string msg = string.Empty;
				using (OleDbConnection conn = GOC.GetConnection())
				{
					conn.Open();
					report.Connection = conn;					
					if (!report.Load())
					{
						throw new Exception("Failed to load Report! Report Id: " + reportId);
					}
					DashboardContainer sdcReport = report.Container;
					sdcReport.Report = report;
					sdcReport.Initialize();

					foreach (DashboardComponent component in sdcReport.ComponentsInContainer)
					{
						component.Refresh();

						try
						{
							component.ReloadObjectNames();
						}
						catch (Exception ex)
						{
							msg += (ex.Message + "\r\n" + report.Id + " " + report.Name + " " + component.Name + " " + component.GetType().Name + " " + component.Caption + "\r\n");
						}
					}
					// The report is saved before the bookmarks are processed, so a later bookmark
					// failure still leaves the report changes stored.
					report.Update();



					bookmark.Connection = conn;

					// All ids are read and the reader is disposed before any bookmark is loaded,
					// so no reader is left open while those loads use the same connection.
					List<int> bookmarkIds = new List<int>();
					using (OleDbDataReader reader = bookmark.ExecuteReader("BookmarkId", "ReportId=" + reportId))
					{
						while (reader.Read())
						{
							bookmarkIds.Add(reader.GetInt32(0));
						}
					}

					foreach (int bookmarkId in bookmarkIds)
					{
						// One Bookmark object is reused, and only BookmarkId changes on each pass.
						bookmark.BookmarkId = bookmarkId;
						if (!bookmark.Load())
						{
							throw new Exception(string.Format("Failed to load Report Bookmark! Report Id: {0}, Bookmark Id: {1}.", reportId, bookmarkId));
						}
						DashboardContainer sdc = bookmark.Container;
						// As with the report container, OpenAsBookmark and Report are set before
						// Initialize runs.
						sdc.OpenAsBookmark = true;
						sdc.Report = report;
						sdc.Initialize();

						foreach (DashboardComponent component in sdc.ComponentsInContainer)
						{
							component.Refresh();

							try
							{
								component.ReloadObjectNames();
							}
							catch (Exception ex)
							{
								msg += ex.Message + " " + component.Name + " " + component.GetType().Name + " " + component.Caption + "\r\n";
							}
						}
						bookmark.Update();
					}
				}

				return new BaseState(true) { Message = msg };
			}
			catch (Exception ex)
			{
				return new BaseState(ex);
			}
		}
	}
}

namespace RenmeDor
{
	public enum AttachmentFormat { All, Excel, PDF }
	public enum AttachmentType { MHT, Excel, PDF, ExcelPDF }
	public enum GeneralStatus { Unknown, Ok, Failed, NeedUpgrade }
}

namespace RenmeDor.Mobile
{
	public enum ContentType { HTML, XML, Exception, Empty }
}
