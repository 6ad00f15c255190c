/*
 * Exposes web methods that open, create, configure, save, copy and delete reports, and that list
 * data sources. Each public method validates the SecurityContext, runs PreCheck and a license
 * check, either directly or through the method it delegates to. Each one then catches any
 * exception and returns it inside its result object rather than throwing. Opening or creating a
 * report registers a TempInstance in GOC.TempInstances, keyed by the returned ReportInstance.Id.
 * Later calls such as hiding buttons, assigning filters, saving or adding cubes look that entry up
 * by id, and fail with "Report instance not found." when it is absent. SSAS connection settings go
 * into the session through ReceiveConnectionParams, and InternalOpenReport copies them onto the
 * TempInstance it creates, so they must be received before the report is opened.
 */
using System;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using RenmeDor;
using RenmeDor.DataLayer;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.Snapshot;
using System.Data.OleDb;
using System.Text;
using System.Collections;
using RenmeDor.Security.StdInterface;
using RenmeDor.Subscription;
using ReportFiltersInternal = RenmeDor.Dashboard.StdInterface.ReportFilters;

namespace RenmeDor.OEMServices
{
	public partial class Analyzer2005 : BaseService
	{
		/// <summary>
		/// Deletes each direct child of the folder by calling the delete web method that matches
		/// the child's item type. It stops at the first child whose result reports failure, and the
		/// folder itself is kept. Children deleted before a failure stay deleted.
		/// </summary>
		[WebMethod(true)]
		public CatalogItem EmptyFolder(SecurityContext context, int folderId)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				CatalogItem catalogItem;
				foreach(CatalogItem ci in InternalListChildren(folderId, false))
				{
					// A new item is made for each child, so a type the switch does not match is
					// judged on a fresh item and not on the previous child's result.
					catalogItem = new CatalogItem();
					switch(ci.ItemType)
					{
						case CatalogItemType.Folder:
							catalogItem = DeleteFolderCascade(context, ci.Id);
							break;
						case CatalogItemType.Report:
							catalogItem = DeleteReport(context, ci.Id);
							break;
						case CatalogItemType.Shortcut:
							catalogItem = DeleteShortcut(context, ci.Id);
							break;
						case CatalogItemType.FolderShortcut:
							catalogItem = DeleteFolderShortcut(context, ci.Id);
							break;
					}
					// A failed child delete becomes an exception, which stops the loop and returns
					// that child's message through the catch below.
					if(!catalogItem.Success)
						throw new Exception(catalogItem.Message);
				}
				return new CatalogItem(true);
			}
			catch(Exception e)
			{
				return new CatalogItem(e);
			}
		}

		/// <summary>
		/// Shorthand used by CreateReport and CreateReportWithOptions3; it passes allowDuplicated
		/// as false to ReportHelper.
		/// </summary>
		private ReportInstance InternalCreateReport(CatalogItem report, bool save)
		{
			return InternalCreateReport(report, save, false);
		}

		private ReportInstance InternalCreateReport(CatalogItem report, bool save, bool allowDuplicated)
		{
			return ReportHelper.InternalCreateReport(report, save, allowDuplicated);
		}

		/// <summary>
		/// Loads the stored report, checks the caller may run it, prepares its container and
		/// registers a TempInstance whose id becomes the returned ReportInstance's id. Exceptions
		/// propagate to the calling web method, and the connection is closed in every case.
		/// </summary>
		private ReportInstance InternalOpenReport(int reportId, string[] reportFilter)
		{
			OleDbConnection cn = null;
			try 
			{
				cn = GOC.GetConnection();
				Report r = new Report();
				r.Connection = cn;
				r.Id = reportId;
				r.Binder = new DeserializationBinder();
				if(!r.Load())
					throw new Exception("Report not found.");

				// A report owned by someone else is refused if it lies under the personal root, or
				// if the caller's Execute permission on it is anything but Yes.
				if(r.OwnerId != CurrentSession.Profile.Id)
				{
					if(GOC.IsDescendFrom(reportId, typeof(Report), Folder.PersonalRootId, cn))
						throw new Exception("Access denied: Incorrect permission.");

					if(GOC.GetUserPermissions(CurrentSession.Profile, reportId, typeof(Report), cn).Execute != PermissionState.Yes)
						throw new Exception("Access denied: Incorrect permission.");
				}

				DashboardContainer container = r.Container;
				container.Report = r;

				// assign report filter
				if(reportFilter != null && reportFilter.Length > 0 && MetaHelper.ContainsCubeBasedComponent(container))
					container.ReportFilter = reportFilter;

				// Initialize runs after ReportFilter is set, so a filter is in place before the
				// container initializes. The filter is applied only when it is non-empty and the
				// container holds a cube-based component. The raw filter is still stored on the
				// TempInstance below in either case.
				container.Initialize();
				r.CheckConsistencies();

				// create temp instance
				TempInstance ti = new TempInstance(r);
				ti.ReportFilter = reportFilter;
				ti.IsFavorite = IsFavorite(cn, reportId);
				// Adding the instance to the shared GOC.TempInstances is what lets later calls on
				// this service find it by id.
				GOC.TempInstances.Add(ti.Id, ti);
				ti.OriginalSessionId = this.Session.SessionID;

				// copy SSAS-related session entries to the temp instance
				string[] sessKeys = new string[]
				{
					"___SSASRoles",
					"___SSASTimeout",
					"___SSASConnectTimeout",
					"___SSASCustomData"
				};
				// Only keys present in the session are copied, so a setting never received is
				// absent from the instance's parameters rather than stored as null.
				foreach(string key in sessKeys)
					if(this.Session[key] != null)
						ti.Parameters.Add(key, this.Session[key]);

				r.UpdateLastAccessDate();

				// return report instance
				return new ReportInstance(ti.Id, reportId);
			} 
			finally 
			{
				Utility.CloseConnection(cn);
			}
		}

		/// <summary>
		/// Any exception during the lookup yields false, so the favorite check never aborts opening
		/// a report.
		/// </summary>
		private bool IsFavorite(OleDbConnection cn, int reportId)
		{
			try 
			{
				DataLayer.UserFavorite uf = new DataLayer.UserFavorite();
				uf.OwnerId = CurrentSession.Profile.Id;
				uf.ReportId = reportId;
				uf.Connection = cn;
				return uf.IsExists();
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Finds the component by client id within the instance and calls its InitializeCube method
		/// by name through ObjectProxy. A false result becomes an exception, which callers turn
		/// into a failed instance.
		/// </summary>
		private ReportInstance InternalInitializeCube(ReportInstance instance, string componentName, int dataSourceId, string databaseName, string cubeName)
		{
			DashboardComponent component = MetaHelper.FindComponentByClientId(instance.Id, componentName);
			ObjectProxy p = new ObjectProxy(component);
			if(!(bool)p.Invoke("InitializeCube", new object[]{dataSourceId, databaseName, cubeName}))
				throw new Exception("Can not assign cube.");

			instance.Success = true;
			return instance;
		}

		/// <summary>
		/// Uses the same lookup as InternalInitializeCube, but the result of InitializeAxes is
		/// ignored; only an exception stops it.
		/// </summary>
		private ReportInstance InternalInitializePivotTable(ReportInstance instance, string componentName, PivotTable pivotTable)
		{
			DashboardComponent component = MetaHelper.FindComponentByClientId(instance.Id, componentName);
			ObjectProxy p = new ObjectProxy(component);
			p.Invoke("InitializeAxes", pivotTable.ToParameter());
			instance.Success = true;
			return instance;
		}

		/// <summary>
		/// Replaces the instance's cube list rather than adding to it.
		/// </summary>
		private void InternalAddAdditionalCubes(ReportInstance instance, AdditionalCube[] cubes)
		{
			TempInstance tempInstance = (TempInstance)GOC.TempInstances[instance.Id];
			if(tempInstance == null)
				throw new Exception("Report instance not found.");

			tempInstance.Cubes = cubes;
		}

		private void InternalHideToolbarButtons(ReportInstance instance, ToolbarButton[] buttons)
		{
			TempInstance tempInstance = (TempInstance)GOC.TempInstances[instance.Id];
			if(tempInstance == null)
				throw new Exception("Report instance not found.");

			// Clearing first makes each call replace the whole hidden set; a null array leaves
			// nothing hidden.
			tempInstance.HiddenButtons.Clear();
			foreach(ToolbarButton button in buttons ?? new ToolbarButton[0])
			{
				if(button == ToolbarButton.All)
				{
					// hide all buttons, including these not listed in the enumerable
					tempInstance.HiddenButtons.Clear();
					// -1 stands for all buttons, and entries later in the same array are still
					// added after it. For example, [All, X] gives {-1, X}, while [X, All] gives
					// {-1}.
					tempInstance.HiddenButtons.Add(-1);
				}
				else
					tempInstance.HiddenButtons.Add((int)button);
			}
		}

		/// <summary>
		/// dataSourceOnly true sets First to false and Second to true; false sets both to false.
		/// </summary>
		private void InternalHideSchemaTreePanel(ReportInstance instance, bool dataSourceOnly)
		{
			TempInstance tempInstance = (TempInstance)GOC.TempInstances[instance.Id];
			if(tempInstance == null)
				throw new Exception("Report instance not found.");

			DashboardContainer container = tempInstance.Report.Container;
			if(dataSourceOnly)
			{
				tempInstance.Visibilities.First = false;
				tempInstance.Visibilities.Second = true;
			}
			else
			{
				tempInstance.Visibilities.First = false;
				tempInstance.Visibilities.Second = false;
			}
		}


		#region add in 8.1.2

		/// <summary>
		/// Stores the mode on the registered temp instance and echoes the passed ReportInstance
		/// back, either with Success set or with the exception recorded.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance SetPPSMode(SecurityContext context, ReportInstance instance, PPSModes mode)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				TempInstance tempInstance = (TempInstance)GOC.TempInstances[instance.Id];
				if(tempInstance == null)
					throw new Exception("Report instance not found.");

				tempInstance.PPSMode = mode;

				instance.Success = true;
				return instance;
			}
			catch (Exception e)
			{
				instance.InformException(e);
				return instance;
			}
		}

		#endregion


		#region add in 8.1

		/// <summary>
		/// Uses CheckOEMLicense instead of CheckLicense, as the other create and open entry points
		/// do.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance CreateReport(SecurityContext context, CatalogItem report, bool save)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckOEMLicense();
				return InternalCreateReport(report, save);
			}
			catch(Exception e) 
			{
				return new ReportInstance(e);
			}
		}

		[WebMethod(true)]
		public ReportInstance CreateReportAllowDuplicated(SecurityContext context, CatalogItem report, bool save)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckOEMLicense();
				return InternalCreateReport(report, save, true);
			}
			catch(Exception e) 
			{
				return new ReportInstance(e);
			}
		}

		/// <summary>
		/// Delegates to CreateReportWithOptions3 with no additional cubes and no connection
		/// parameters.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance CreateReportWithOptions(SecurityContext context, CatalogItem report, int dataSourceId, string databaseName, string cubeName, PivotTable pivotTable, ToolbarButton[] hiddenButtons, bool schemaVisible, bool dataSourceVisible)
		{
			return CreateReportWithOptions3(context, report, dataSourceId, databaseName, cubeName, pivotTable, null, hiddenButtons, schemaVisible, dataSourceVisible, null);
		}

		/// <summary>
		/// Delegates to CreateReportWithOptions3 without connection parameters.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance CreateReportWithOptions2(SecurityContext context, CatalogItem report, int dataSourceId, string databaseName, string cubeName, PivotTable pivotTable, AdditionalCube[] cubes, ToolbarButton[] hiddenButtons, bool schemaVisible, bool dataSourceVisible)
		{
			return CreateReportWithOptions3(context, report, dataSourceId, databaseName, cubeName, pivotTable, cubes, hiddenButtons, schemaVisible, dataSourceVisible, null);
		}

		/// <summary>
		/// Creates an unsaved report, then configures its first component and its temp instance in
		/// a fixed order. Connection parameters are stored in the session before creation. A
		/// creation result without Success is returned unchanged. Any later exception, such as a
		/// cube that cannot be assigned, returns a new ReportInstance that carries the exception.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance CreateReportWithOptions3(SecurityContext context, CatalogItem report, int dataSourceId, string databaseName, string cubeName, PivotTable pivotTable, AdditionalCube[] cubes, ToolbarButton[] hiddenButtons, bool schemaVisible, bool dataSourceVisible, ConnectionParameters connectionParams)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckOEMLicense();
				if(connectionParams != null)
					ReceiveConnectionParams(connectionParams);

				ReportInstance ri = InternalCreateReport(report, false);
				if(!ri.Success)
					return ri;

				// Only the first component is configured, and an empty ComponentNames array throws
				// here. The schema panel step passes schemaVisible as dataSourceOnly.
				// schemaVisible true with dataSourceVisible false gives First false and Second
				// true; schemaVisible false gives both false; both true skip the call.
				string widgetName = ri.ComponentNames[0];
				
				// 1. Initialize Data Source and Cube
				InternalInitializeCube(ri, widgetName, dataSourceId, databaseName, cubeName);

				// 2. Initialize Pivot Table
				InternalInitializePivotTable(ri, widgetName, pivotTable);

				// 3. Initialize Toolbar
				InternalHideToolbarButtons(ri, hiddenButtons);

				// 4. Initialize Schema Tree Panel
				if(!schemaVisible || !dataSourceVisible)
					InternalHideSchemaTreePanel(ri, schemaVisible);

				// 5. Additional cubes
				if(cubes != null)
					InternalAddAdditionalCubes(ri, cubes);

				return ri;
			}
			catch(Exception e) 
			{
				return new ReportInstance(e);
			}
		}

		#endregion

		/// <summary>
		/// Changes only name, description, parent folder and owner, through UpdatePartial. The
		/// parent id is mapped through MetaHelper.MapFolderId and must name an existing folder. An
		/// id that does not load returns Success false with no exception message.
		/// </summary>
		[WebMethod(true)]
		public CatalogItem UpdateReport(SecurityContext context, CatalogItem report)
		{
			OleDbConnection cn = null;
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				MetaHelper.ValidateReport(report);
				cn = GOC.GetConnection();
				int parentId = MetaHelper.MapFolderId(report.ParentId);
				if(!MetaHelper.FolderExists(cn, parentId))
					throw new Exception("Specified parent folder does not exist.");

				// update report
				Report r = new Report();
				r.Id = report.Id;
				r.Connection = cn;
				if(r.Load())
				{
					r.Name = report.Name;
					r.Description = report.Description;
					r.ParentId = MetaHelper.MapFolderId(report.ParentId);
					// A CreatedBy of 0 or -1 keeps the current owner; any other value transfers
					// ownership, so CreatedBy 42 sets OwnerId to 42.
					r.OwnerId = report.CreatedBy != 0 && report.CreatedBy != -1 ? report.CreatedBy : r.OwnerId;
					r.UpdatePartial("Name", "Description", "ParentId", "OwnerId");

					report.Success = true;
				}
				else
					report.Success = false;

				return report;
			}
			catch(Exception e)
			{
				report.InformException(e);
				return report;
			}
			finally
			{
				Utility.CloseConnection(cn);
			}
		}

		/// <summary>
		/// Deletes by id without first loading the report; any failure from Delete comes back as a
		/// CatalogItem built from the exception.
		/// </summary>
		[WebMethod(true)]
		public CatalogItem DeleteReport(SecurityContext context, int reportId)
		{
			OleDbConnection cn = null;
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				cn = GOC.GetConnection();
				Report r = new Report();
				r.Id = reportId;
				r.Connection = cn;
				r.Delete();

				return new CatalogItem(true);
			}
			catch(Exception e)
			{
				return new CatalogItem(e);
			}
			finally
			{
				Utility.CloseConnection(cn);
			}
		}

		/// <summary>
		/// Builds a designer link from the report id, folder id 0, tab index 0 and a token
		/// encrypted by CryptoService. serverPath is placed right after the scheme. Any error
		/// yields an empty string instead of a message.
		/// </summary>
		[WebMethod(true)]
		public string GetReportLinkUrl(SecurityContext context, int reportId, string serverPath)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				return string.Format("http://{0}/dashboard/designer.aspx?action=open&reportid={1}&folderid=0&tabindex=0&token={2}", serverPath, reportId, CryptoService.Encrypt("OUT"));
			}
			catch
			{
				return string.Empty;
			}
		}

		[WebMethod(true)]
		public TextResult GetReportLinkUrlWithOptions(SecurityContext context, int reportId, string serverPath, ReportViewState reportViewState, bool hideToolbar, PresentationViewMenuItem[] menuItems)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				string ret = string.Format("http://{0}/dashboard/designer.aspx?action=open&reportid={1}&folderid=0&tabindex=0&token={2}", serverPath, reportId, CryptoService.Encrypt("OUT"));
				// Runtime adds rt=1, Presentation adds pv=1, and Design adds neither.
				if(reportViewState == ReportViewState.Runtime)
					ret += "&rt=1";
				else if(reportViewState == ReportViewState.Presentation)
					ret += "&pv=1";

				// tb=0 applies only to Design or Runtime, so hideToolbar has no effect in
				// Presentation.
				if((reportViewState == ReportViewState.Design || reportViewState == ReportViewState.Runtime) && hideToolbar)
					ret += "&tb=0";

				if(reportViewState == ReportViewState.Presentation)
				{
					// append menu item parameters to the url
					if(menuItems != null && menuItems.Length > 0)
					{
						// Each recognized item adds its flag, and pt=1 is added once after the
						// loop. For example, [ExportToPDF, RefreshReport] appends pdf=1,
						// refresh=1, then pt=1. With no items, neither flags nor pt are added.
						foreach(PresentationViewMenuItem item in menuItems)
						{
							if(item == PresentationViewMenuItem.ExportToExcel)
								ret += "&excel=1";
							else if(item == PresentationViewMenuItem.ExportToPDF)
								ret += "&pdf=1";
							else if(item == PresentationViewMenuItem.ExportToPowerPoint)
								ret += "&ppt=1";
							else if(item == PresentationViewMenuItem.RefreshReport)
								ret += "&refresh=1";
						}
						// use the customized toolbar for Presentation View
						ret += "&pt=1";
					}
				}

				return new TextResult(ret);
			}
			catch(Exception e)
			{
				return new TextResult(e);
			}
		}

		[WebMethod(true)]
		public string GetReportInstanceUrl(SecurityContext context, ReportInstance instance, string serverPath)
		{
			return InternalGetInstanceUrl(context, instance, serverPath, false);
		}

		[WebMethod(true)]
		public string GetSecureReportInstanceUrl(SecurityContext context, ReportInstance instance, string serverPath)
		{
			return InternalGetInstanceUrl(context, instance, serverPath, true);
		}

		/// <summary>
		/// Passes -1 as the context id when context is null. Any exception, including one from
		/// validation, returns an empty string.
		/// </summary>
		private string InternalGetInstanceUrl(SecurityContext context, ReportInstance instance, string serverPath, bool secured)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				return ReportHelper.GetInstanceUrl(instance, context == null ? -1 : context.Id, serverPath, secured);
			}
			catch
			{
				return string.Empty;
			}
		}

		[WebMethod(true)]
		public BaseState LimitReportInstanceScope(SecurityContext context, ReportInstance ri)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				// Replaces the instance's ValidSessionId with a fixed marker string. An unknown id
				// leaves tempInstance null, and the resulting exception returns as a failed
				// BaseState.
				TempInstance tempInstance = (TempInstance)GOC.TempInstances[ri.Id];
				tempInstance.ValidSessionId = "__will_be_assigned_on_first_call";
				return new BaseState(true);
			}
			catch(Exception e)
			{
				return new BaseState(e);
			}
		}

		/// <summary>
		/// Opens with no filter, toolbar or panel options; the returned instance id is the key for
		/// later calls on this service.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance OpenReport(SecurityContext context, int reportId)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckOEMLicense();

				return InternalOpenReport(reportId, null);
			}
			catch(Exception e) 
			{
				return new ReportInstance(e);
			}
		}

		/// <summary>
		/// Delegates to OpenReportWithOptions3 with no filter and no connection parameters.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance OpenReportWithOptions(SecurityContext context, int reportId, ToolbarButton[] hiddenButtons, bool schemaVisible, bool dataSourceVisible)
		{
			return OpenReportWithOptions3(context, reportId, hiddenButtons, schemaVisible, dataSourceVisible, null, null);
		}

		/// <summary>
		/// Delegates to OpenReportWithOptions3 without connection parameters.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance OpenReportWithOptions2(SecurityContext context, int reportId, ToolbarButton[] hiddenButtons, bool schemaVisible, bool dataSourceVisible, string[] reportFilter)
		{
			return OpenReportWithOptions3(context, reportId, hiddenButtons, schemaVisible, dataSourceVisible, reportFilter, null);
		}

		/// <summary>
		/// Connection parameters are stored in the session before opening, because
		/// InternalOpenReport copies those session keys onto the new temp instance. Receiving them
		/// afterwards would not reach this instance.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance OpenReportWithOptions3(SecurityContext context, int reportId, ToolbarButton[] hiddenButtons, bool schemaVisible, bool dataSourceVisible, string[] reportFilter, ConnectionParameters connectionParams)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckOEMLicense();
				if(connectionParams != null)
					ReceiveConnectionParams(connectionParams);

				// The toolbar and schema panel steps below match those in
				// CreateReportWithOptions3, with the same mapping of schemaVisible; a null
				// hiddenButtons array clears the hidden set.
				ReportInstance ri = InternalOpenReport(reportId, reportFilter);
				if(!ri.Success)
					return ri;

				// 1. Initialize Toolbar
				InternalHideToolbarButtons(ri, hiddenButtons);

				// 2. Initialize Schema Tree Panel
				if(!schemaVisible || !dataSourceVisible)
					InternalHideSchemaTreePanel(ri, schemaVisible);

				return ri;
			}
			catch(Exception e) 
			{
				return new ReportInstance(e);
			}
		}

		/// <summary>
		/// Zero timeouts and null or empty custom data are skipped, so any value stored earlier in
		/// the session is kept. For example, Timeout 0 with ConnectTimeout 30 updates only the
		/// connect timeout.
		/// </summary>
		private void ReceiveConnectionParams(ConnectionParameters connectionParams)
		{
			if(connectionParams.Timeout != 0)
				this.Session["___SSASTimeout"] = connectionParams.Timeout;
			if(connectionParams.ConnectTimeout != 0)
				this.Session["___SSASConnectTimeout"] = connectionParams.ConnectTimeout;
			if(!string.IsNullOrEmpty(connectionParams.CustomData))
				this.Session["___SSASCustomData"] = connectionParams.CustomData;
		}

		#region add in 6.1, SP1, SSAS classic support: primary function

		/// <summary>
		/// Public wrapper that replaces the cube list of the registered instance and reports
		/// success on the passed instance.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance AddAdditionalCubes(SecurityContext context, ReportInstance instance, AdditionalCube[] cubes)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				InternalAddAdditionalCubes(instance, cubes);

				instance.Success = true;
				return instance;
			}
			catch (Exception e)
			{
				instance.InformException(e);
				return instance;
			}
		}

		/// <summary>
		/// Sets the instance's cube list to null; the passed instance is echoed back with Success
		/// or with the exception.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance ClearAdditionalCubes(SecurityContext context, ReportInstance instance)
		{
			try
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				TempInstance tempInstance = (TempInstance)GOC.TempInstances[instance.Id];
				if(tempInstance == null)
					throw new Exception("Report instance not found.");

				tempInstance.Cubes = null;
				
				instance.Success = true;
				return instance;
			}
			catch (Exception e)
			{
				instance.InformException(e);
				return instance;
			}
		}

		/// <summary>
		/// Public wrapper; failure is recorded on the passed instance through InformException
		/// rather than returned as a new one.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance InitializeCube(SecurityContext context, ReportInstance instance, string componentName, int dataSourceId, string databaseName, string cubeName)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				return InternalInitializeCube(instance, componentName, dataSourceId, databaseName, cubeName);
			}
			catch(Exception e)
			{
				instance.InformException(e);
				return instance;
			}
		}

		/// <summary>
		/// Public wrapper; a null pivotTable fails inside InternalInitializePivotTable and is
		/// reported through InformException.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance InitializePivotTable(SecurityContext context, ReportInstance instance, string componentName, PivotTable pivotTable)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();
				return InternalInitializePivotTable(instance, componentName, pivotTable);
			}
			catch(Exception e)
			{
				instance.InformException(e);
				return instance;
			}
		}

		/// <summary>
		/// Public wrapper around InternalHideToolbarButtons, so each call replaces the whole hidden
		/// set.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance HideToolbarButtons(SecurityContext context, ReportInstance instance, ToolbarButton[] buttons)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				InternalHideToolbarButtons(instance, buttons);

				instance.Success = true;
				return instance;
			}
			catch(Exception e)
			{
				instance.InformException(e);
				return instance;
			}
		}

		/// <summary>
		/// Stores the given array as it is, replacing any earlier custom buttons;
		/// ClearCustomToolbarButtons sets it back to null.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance AddCustomToolbarButtons(SecurityContext context, ReportInstance instance, CustomButton[] buttons)
		{
			try 
			{

				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				TempInstance tempInstance = (TempInstance)GOC.TempInstances[instance.Id];
				if(tempInstance == null)
					throw new Exception("Report instance not found.");

				tempInstance.CustomButtons = buttons;

				instance.Success = true;
				return instance;
			}
			catch(Exception e)
			{
				instance.InformException(e);
				return instance;
			}
		}

		[WebMethod(true)]
		public ReportInstance ClearCustomToolbarButtons(SecurityContext context, ReportInstance instance)
		{
			try 
			{

				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				TempInstance tempInstance = (TempInstance)GOC.TempInstances[instance.Id];
				if(tempInstance == null)
					throw new Exception("Report instance not found.");

				tempInstance.CustomButtons = null;

				instance.Success = true;
				return instance;
			}
			catch(Exception e)
			{
				instance.InformException(e);
				return instance;
			}
		}

		/// <summary>
		/// Public wrapper around InternalHideSchemaTreePanel; dataSourceOnly picks which of the two
		/// visibility switches stays on.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance HideSchemaTreePanel(SecurityContext context, ReportInstance instance, bool dataSourceOnly)
		{
			try 
			{

				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				InternalHideSchemaTreePanel(instance, dataSourceOnly);

				instance.Success = true;
				return instance;
			}
			catch(Exception e)
			{
				instance.InformException(e);
				return instance;
			}
		}

		/// <summary>
		/// Always stores the members on the temp instance. They are pushed to the container and
		/// data is reloaded only when a report and container exist and the container holds a
		/// cube-based component. Unlike InternalOpenReport, a null or empty array is still pushed
		/// to such a container.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance AssignReportFilter(SecurityContext context, ReportInstance instance, string[] members)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				TempInstance tempInstance = (TempInstance)GOC.TempInstances[instance.Id];
				if(tempInstance == null)
					throw new Exception("Report instance not found.");

				tempInstance.ReportFilter = members;
				if(tempInstance.Report != null && tempInstance.Report.Container != null)
				{
					DashboardContainer container = tempInstance.Report.Container;
					if(MetaHelper.ContainsCubeBasedComponent(container))
					{
						container.ReportFilter = members;
						container.ReloadData();
					}
				}

				instance.Success = true;
				return instance;
			}
			catch(Exception e)
			{
				instance.InformException(e);
				return instance;
			}
		}

		/// <summary>
		/// Saves the temp instance's report over its stored record, using a new connection that is
		/// closed in finally.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance SaveReport(SecurityContext context, ReportInstance instance)
		{
			OleDbConnection cn = null;
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				TempInstance tempInstance = (TempInstance)GOC.TempInstances[instance.Id];
				if(tempInstance == null)
					throw new Exception("Report instance not found.");

				cn = GOC.GetConnection();
				tempInstance.Report.Connection = cn;
				tempInstance.Report.Save();

				instance.Success = true;
				return instance;
			}
			catch(Exception e)
			{
				instance.InformException(e);
				return instance;
			}
			finally
			{
				Utility.CloseConnection(cn);
			}
		}

		/// <summary>
		/// Inserts the open report as a new catalog item while the temp instance keeps representing
		/// the original report. Id, name, parent, owner and container id are swapped in for the
		/// insert and restored in finally, whether or not it succeeds. The returned instance
		/// carries the new ReportId.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance SaveReportAs(SecurityContext context, ReportInstance instance, int parentId, string newName)
		{
			// variables here are to record what will be modified in the code block and 
			// if an exception occurred, these variables will be used to recover the original informations
			int orgRid				= -1;
			int orgOwnerId			= -1;
			int orgParentId			= -1;
			Guid orgGuid			= Guid.Empty;
			string orgName			= string.Empty;
			Report rep				= null;
			OleDbConnection cn		= null;
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				cn = GOC.GetConnection();

				// if the destination folder id is specified, check it
				if(parentId != -1)
				{
					// A parentId of -1 means the report stays in its current folder; any other id
					// is mapped and must exist.
					parentId = MetaHelper.MapFolderId(parentId);
					if(!MetaHelper.FolderExists(cn, parentId))
						throw new Exception("Specified folder does not exist.");
				}
		
                // When parentId is -1 this check looks in folder -1; the check after the original
                // settings are recorded covers the report's current folder.
                if (MetaHelper.ObjectExists(cn, typeof(Report), newName, parentId, CurrentSession.Profile.Id))
					throw new Exception("Duplicated object already exists in the specified folder.");

				// find relative temp instance
				TempInstance tempInstance = (TempInstance)GOC.TempInstances[instance.Id];
				if(tempInstance == null)
					throw new Exception("Report instance not found.");

				// retrieve relative report instance
				rep = tempInstance.Report;
				DashboardContainer dc = rep.Container;
		
				// record original settings
				orgRid		= rep.Id;
				orgName		= rep.Name;
				orgOwnerId	= rep.OwnerId;
				orgParentId	= rep.ParentId;
				orgGuid		= dc.Id;
				if(parentId == -1 && MetaHelper.ObjectExists(cn, typeof(Report), newName, orgParentId, CurrentSession.Profile.Id))
					throw new Exception("Duplicated object already exists in the specified folder.");

				// modify and save
				rep.Id = System.Guid.NewGuid().ToString().GetHashCode();
				rep.Name = newName;
				if(parentId != -1)
					rep.ParentId = parentId;
				rep.OwnerId = CurrentSession.Profile.Id;
				dc.Id = Guid.NewGuid();
				rep.Connection = cn;
				rep.Insert();
				// (keep security settings if power user created it)
				if(CurrentSession.Profile.IsPowerUser)
					rep.ClonePermissions(rep.Id);

				// The bookmark copy runs on cn, so the connection is reopened if an earlier step
				// left it closed.
				if(cn != null && cn.State == System.Data.ConnectionState.Closed)
					cn.Open();

				RenmeDor.DataLayer.Bookmark bookmark = new RenmeDor.DataLayer.Bookmark();
				bookmark.Connection = cn;
				// Copies the caller's bookmarks from the original report id to the new one.
				bookmark.CopyTo(orgRid, rep.Id, CurrentSession.Profile.Id);

				instance.ReportId = rep.Id;
				instance.Success = true;
				return instance;
			}
			catch(Exception e)
			{
				instance.InformException(e);
				return instance;
			}
			finally
			{
				Utility.CloseConnection(cn);

				// recover report instance's settings
				if(rep != null)
				{
					// Restoring in finally keeps the temp instance tied to the original report's
					// id, name, folder, owner and container id after the save.
					rep.Id = orgRid;
					rep.Name = orgName;
					rep.ParentId = orgParentId;
					rep.OwnerId = orgOwnerId;
					rep.Container.Id = orgGuid;
				}
			}
		}

		/// <summary>
		/// Delegates to ReportHelper; only validation and exception wrapping happen here.
		/// </summary>
		[WebMethod(true)]
		public ReportInstance CloseReport(SecurityContext context, ReportInstance instance, bool saveBeforeClose)
		{
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				return ReportHelper.CloseReport(instance, saveBeforeClose);
			}
			catch(Exception e) 
			{
				return new ReportInstance(e);
			}
		}

		/// <summary>
		/// The returned item is read from r after CopyTo, so it reflects the id, name, folder and
		/// dates that CopyTo leaves on r. The using block disposes the connection.
		/// </summary>
		[WebMethod(true)]
		public CatalogItem CopyReport(SecurityContext context, int reportId, int destFolderId, int newOwnerId)
		{
			try
			{

				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				using(OleDbConnection cn = GOC.GetConnection())
				{
					Report r = new Report();
					r.Binder = new DeserializationBinder();
					r.Connection = cn;
					r.Id = reportId;
					r.CopyTo(destFolderId, newOwnerId, false);

					return new CatalogItem(r.Id, r.Name, r.Description, CatalogItemType.Report, r.ParentId, string.Empty, r.CreateDate, r.LastModifiedDate, r.OwnerId, r.ModifiedId);
				}
			}
			catch (Exception e)
			{
				return new CatalogItem(e);
			}
		}

		#endregion

		#region add in 7.3: data source listing

		/// <summary>
		/// Reads every row returned by ExecuteReader with an empty argument and maps columns by
		/// position. Column 0 is an int id, 1 and 2 are strings, 3 is a type code passed through
		/// GetDataSourceType, 4 and 5 are strings, 11 and 13 are dates, and 12 and 14 are ints. The
		/// query's column order is therefore part of this mapping.
		/// </summary>
		[WebMethod(true)]
		public DataSource[] ListDataSources(SecurityContext context)
		{
			OleDbDataReader reader = null;
			OleDbConnection cn = null;
			try 
			{
				SecurityContext.Validate(context);
				PreCheck();
				CheckLicense();

				cn = GOC.GetConnection();
				RenmeDor.DataLayer.DataSource ds = new RenmeDor.DataLayer.DataSource();
				ds.Connection = cn;
				ArrayList list = new ArrayList();
				reader = ds.ExecuteReader(string.Empty);
				while(reader.Read())
				{
					list.Add(new DataSource(
						reader.GetInt32(0),
						reader.GetString(1),
						reader.GetString(2),
						CatalogItemType.DataSource,
						Folder.PublicDataSrcRootId,
						string.Empty,
						MetaHelper.GetDataSourceType(reader.GetInt32(3)),
						reader.GetString(4),
						reader.GetString(5),
						reader.GetDateTime(11),
						reader.GetDateTime(13),
						reader.GetInt32(12), 
						reader.GetInt32(14)));
				}
				return (DataSource[])list.ToArray(typeof(DataSource));
			}
			catch (Exception e)
			{
				// On error the array holds one DataSource built from the exception, so callers
				// must inspect the first element rather than expect an empty array.
				return new DataSource[]{new DataSource(e)};
			}
			finally
			{
				// Runs after success or failure, closing both the reader and the connection.
				Utility.CloseReaderAndConnection(reader, cn);
			}
		}

		#endregion
	}
}
