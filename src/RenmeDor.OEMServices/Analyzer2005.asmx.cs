/*
 * Serves a SOAP web service over a catalog of folders, reports, data sources, shortcuts and folder
 * shortcuts held in an OLE DB store. A client first calls one of the logon methods, which calls
 * Impersonate with the supplied credentials, caches the result under a random int key and returns
 * a SecurityContext that the catalog methods later pass to SecurityContext.Validate. Each catalog
 * method then runs PreCheck and CheckLicense, opens a connection from GOC, works through DataLayer
 * objects and MetaHelper, and closes the connection in a finally block or a using statement. The
 * web methods report failure by returning a result object built from the exception or marked with
 * InformException, rather than by throwing. Default owners and permission checks read the current
 * user's profile from CurrentSession.
 */
using System;
using System.Data.OleDb;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;

using RenmeDor;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Adapter.Common;
using RenmeDor.DataLayer;
using RenmeDor.UIFramework.StdInterface.Util;
using System.Web.Services;

namespace RenmeDor.OEMServices
{
	/// <summary>
	/// Summary description for Analyzer2005
	/// </summary>
	[WebService(Namespace = "http://vendor.example/webservices/")]
	[System.Web.Services.Protocols.SoapDocumentService(RoutingStyle = System.Web.Services.Protocols.SoapServiceRoutingStyle.RequestElement)]
	public partial class Analyzer2005 : BaseService
	{
		/// <summary>
		/// Container for designer components; InitializeComponent adds nothing, so it stays null
		/// and Dispose skips it.
		/// </summary>
		private IContainer components = null;

		public Analyzer2005()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Disposes the component container only on an explicit dispose and only when it exists,
		/// then always lets the base service release its own resources.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}

		#region Login/Logoff
		/// <summary>
		/// Log on the User
		/// <returns>SecurityContext object which should be set on each web method unless the target web method is decorated with [WebMethod(true)]</returns>
		/// </summary>
		[WebMethod(true)]
		public SecurityContext LogonUser( string domainName, string userName, string password, int expiration )
		{
			try
			{
				PreCheck();
			}
			catch
			{ }

			// Any failure from here on, including a failed license check or a rejected logon,
			// comes back as a SecurityContext built from the exception instead of a SOAP fault.
			try
			{
                CheckLicense();
                RenmeDor.Adapter.StdInterface.ImpersonationContext impersonation = new RenmeDor.Adapter.StdInterface.ImpersonationContext(userName, password);
                bool successful = impersonation.Impersonate();
                if (!successful)
                {
                    impersonation = new RenmeDor.Adapter.StdInterface.ImpersonationContext(userName, domainName, password);
                    successful = impersonation.Impersonate();
                }
                if (!successful)
                {
                    impersonation = new RenmeDor.Adapter.StdInterface.ImpersonationContext(string.Format(@"{0}\{1}", domainName, userName), password);
                    successful = impersonation.Impersonate();
                }


                if (successful)
                {
                    // The cache key is the hash of a fresh GUID string, so it is an arbitrary int
                    // that can be negative; the same value goes into the returned context and the
                    // cache entry, and this is how the two are tied together.
                    int hashCode = System.Guid.NewGuid().ToString().GetHashCode();

                    SecurityContext context = new SecurityContext(hashCode);
                    // An expiration of -1 maps to Cache.NoSlidingExpiration; any other value is
                    // read as minutes, so 30 becomes a 30-minute TimeSpan.
                    SecurityContext.CacheContext(hashCode, impersonation, expiration == -1 ? System.Web.Caching.Cache.NoSlidingExpiration : TimeSpan.FromMinutes(expiration));

                    // Session set-up runs only after the impersonation has been cached, and only
                    // on the success path.
                    Global.InitUserSession(Context.User, Context.Request, Context.Session, Context.Cache);

                    impersonation.Domain = domainName;

                    return context;
                }
                else
                {
                    // The three attempts have all failed; the exception is caught below and turned
                    // into the returned context.
                    throw new Exception("Logon failed.");
                }
			}
			catch( Exception ex )
			{
				return new SecurityContext( ex );
			}
		}

        /// <summary>
        /// Log on the User
        /// <param name="roles">Comma seperated Roles. Only SSAS does not need roles.</param>
        /// <returns>SecurityContext object which should be set on each web method unless the target web method is decorated with [WebMethod(true)]</returns>
        /// </summary>
        [WebMethod(true)]
        public SecurityContext LogonUserWithRoles(string domainName, string userName, string password, string roles, int expiration)
        {
            // The roles string is stored only when the logon succeeds, so a failed logon leaves
            // any roles already in the session unchanged.
            SecurityContext context = LogonUser(domainName, userName, password, expiration);
            if (context.Success)
            {
                this.Session["___SSASRoles"] = roles;
            }

            return context;
        }

		/// <summary>
		/// Log on the User
		/// The given company id is kept in the session
		/// </summary>
		/// <returns>SecurityContext object which should be set on each web method unless the target web method is decorated with [WebMethod(true)]</returns>
		[WebMethod( true )]
		public SecurityContext LogonUserWithCompanyId( string domainName, string userName, string password, int companyId, int expiration )
		{
			// On success the company id is stored in the session under the key that
			// DataLayer.Image defines; a failed logon leaves the session value unchanged.
			SecurityContext context = LogonUser( domainName, userName, password, expiration );
			if( context.Success )
			{
				Session[DataLayer.Image.SessionKey] = companyId;
			}
			return context;
		}

		/// <summary>
		/// Logoff the User
		/// </summary>
		/// <returns>new SecurityContext object</returns>
		[WebMethod( true )]
		public SecurityContext LogoffUser( SecurityContext context )
		{
			try
			{
				PreCheck();
			}
			catch
			{ }

			// No SecurityContext.Validate call comes first, so an expired or unknown context is
			// still passed to Undo.
			try
			{
				CheckLicense();

				// A null context cannot be undone, so the method returns a fresh context built
				// with false instead.
				if( context != null )
				{
					context.Undo();
					context.Success = true;
				}
				else
				{
					context = new SecurityContext( false );
				}
                return context;
			}
			catch( Exception ex )
			{
				// A null context has nothing to record the error on, so a new context is built
				// from the exception; otherwise the caller's own context carries the error back.
				if( context == null )
					return new SecurityContext( ex );
				context.InformException( ex );
				return context;
			}
		}
		#endregion

		#region Listing
		/// <summary>
		/// List the immediate children of the specified parent id
		/// </summary>
		/// <returns>a list of CatalogItems</returns>
		[WebMethod( true )]
		public CatalogItem[] ListChildren( SecurityContext context, int parentId )
		{
			// The outer catch covers validation, PreCheck and license failures. Errors while
			// reading the catalog are caught inside InternalListChildren, and both produce the
			// same shape: a single-element array that holds the error item.
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();
				// The mobileOnly filter is always off on this path.
				return InternalListChildren( parentId, false );
			}
			catch( Exception ex )
			{
				return new CatalogItem[] { new CatalogItem( ex ) };
			}
		}

		/// <summary>
		/// List the immediate children of the specified parent id
		/// </summary>
		/// <returns>a list of CatalogItems</returns>
		private CatalogItem[] InternalListChildren( int parentId, bool mobileOnly )
		{
			OleDbConnection cn = null;

			try
			{
				cn = GOC.GetConnection();

				// When the public root is requested and company folders are skipped, the listing
				// starts from the current user's company folder instead. A lookup result of -1
				// means that no such folder exists.
				if( parentId == Folder.PublicRootId && IsSkipCompanyFolder )
				{
					parentId = Folder.GetCompanyFolderId( CurrentSession.Profile.CompanyId, cn );
					if( parentId == -1 )
					{
						throw new Exception( "Cannot find Company Folder!" );
					}
				}

				// The result order is fixed: folders first, then reports, then shortcuts, then
				// folder shortcuts. The first list is returned as an ArrayList and the others are
				// appended to it.
				ArrayList items = MetaHelper.ListFolders( cn, parentId );
				items.AddRange( MetaHelper.ListReports( cn, parentId, false, false, mobileOnly ) );
				items.AddRange( MetaHelper.ListShortcuts( cn, parentId, false, false, mobileOnly ) );
				items.AddRange( MetaHelper.ListFolderShortcuts( cn, parentId ) );
				return ( CatalogItem[] )items.ToArray( typeof( CatalogItem ) );
			}
			catch( Exception ex )
			{
				return new CatalogItem[] { new CatalogItem( ex ) };
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}

		/// <summary>
		/// Find & Return a CatalogItem by Id
		/// </summary>
		[WebMethod( true )]
		public CatalogItem FindCatalogItemById( SecurityContext context, int id )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				cn = GOC.GetConnection();

				// Only the folder lookup uses the id passed through MetaHelper.MapFolderId; the
				// report, data source, shortcut and folder-shortcut lookups below use the raw id.
				Folder folder = new Folder();
				folder.Id = MetaHelper.MapFolderId( id );
				folder.Connection = cn;
				if( folder.Load() )
				{
					return new CatalogItem( folder.Id, folder.Name, folder.Description, CatalogItemType.Folder, folder.ParentId, string.Empty, folder.CreateDate,
						folder.LastModifiedDate, folder.OwnerId, folder.ModifiedId, folder.CompanyId );
				}

				// Lookups run in a fixed order, and the first record type that loads is the one
				// returned, so an id that matches a folder is never looked up as a report or
				// anything after it.
				CatalogItem catalogItem = MetaHelper.GetReportById( cn, id );
				if( catalogItem != null )
				{
					return catalogItem;
				}

				DataLayer.DataSource dataSource = new DataLayer.DataSource();
				dataSource.Id = id;
				dataSource.Connection = cn;
				if( dataSource.Load() )
				{
					return new DataSource( dataSource.Id, dataSource.Name, dataSource.Description, CatalogItemType.DataSource, dataSource.ParentId, string.Empty,
						MetaHelper.GetDataSourceType( dataSource.SourceType ), dataSource.ServerName, dataSource.InitialCatalog, dataSource.CreateDate,
						dataSource.LastModifiedDate, dataSource.OwnerId, dataSource.ModifiedId );
				}

				DataLayer.Shortcut shortcut = new DataLayer.Shortcut();
				shortcut.Id = id;
				shortcut.Connection = cn;
				if( shortcut.Load() )
				{
					return new Shortcut( shortcut.Id, shortcut.Name, shortcut.Description, shortcut.ParentId, string.Empty, shortcut.ReportId, shortcut.CreateDate,
						shortcut.LastModifiedDate, shortcut.OwnerId, shortcut.ModifiedId );
				}

				DataLayer.FolderShortcut folderShortcut = new DataLayer.FolderShortcut();
				folderShortcut.Id = id;
				folderShortcut.Connection = cn;
				if( folderShortcut.Load() )
				{
					return new FolderShortcut( folderShortcut.Id, folderShortcut.Name, folderShortcut.Description, folderShortcut.ParentId, string.Empty,
						folderShortcut.FolderId, folderShortcut.CreateDate, folderShortcut.LastModifiedDate, folderShortcut.OwnerId, folderShortcut.ModifiedId );
				}

				// No record type matched, so the result is null rather than an error item.
				return null;
			}
			catch( Exception ex )
			{
				return new CatalogItem( ex );
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}
        
		/// <summary>
		/// Find & Return CatalogItems by Name
		/// </summary>
		[WebMethod( true )]
		public CatalogItem[] FindCatalogItemByName( SecurityContext context, string name )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				cn = GOC.GetConnection();

				// Matches from all five record types are concatenated in the order folders,
				// reports, data sources, shortcuts, folder shortcuts; an empty array means nothing
				// matched.
				ArrayList items = MetaHelper.ListFolders( cn, name );
				items.AddRange( MetaHelper.ListReports( cn, name ) );
				items.AddRange( MetaHelper.FindDataSourcesByName( cn, name ) );
				items.AddRange( MetaHelper.ListShortcuts( cn, name ) );
				items.AddRange( MetaHelper.ListFolderShortcuts( cn, name ) );
				return ( CatalogItem[] )items.ToArray( typeof( CatalogItem ) );
			}
			catch( Exception ex )
			{
				return new CatalogItem[] { new CatalogItem( ex ) };
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}
		#endregion

		#region Shortcut
		/// <summary>
		/// Remove the shortcut
		/// </summary>
		/// <param name="shortcutId">id of the shortcut to remove</param>
		[WebMethod( true )]
		public Shortcut DeleteShortcut( SecurityContext context, int shortcutId )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				cn = GOC.GetConnection();
				DataLayer.Shortcut shortcut = new DataLayer.Shortcut();
				shortcut.Id = shortcutId;
				shortcut.Connection = cn;
				// Success is reported whenever Delete returns without throwing; nothing here
				// checks that the shortcut existed first.
				shortcut.Delete();

				return new Shortcut( true );
			}
			catch( Exception ex )
			{
				return new Shortcut( ex );
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}

		/// <summary>
		/// Remove a FolderShortcut
		/// </summary>
		/// <param name="folderShortcutId">id of the FolderShortcut to be removed</param>
		[WebMethod( true )]
		public FolderShortcut DeleteFolderShortcut( SecurityContext context, int folderShortcutId )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				cn = GOC.GetConnection();
				DataLayer.FolderShortcut folderShortcut = new DataLayer.FolderShortcut();
				folderShortcut.Id = folderShortcutId;
				folderShortcut.Connection = cn;
				folderShortcut.Delete();

				return new FolderShortcut( true );
			}
			catch( Exception ex )
			{
				return new FolderShortcut( ex );
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}

		/// <summary>
		/// Enforces two rules for creating or changing a shortcut: the mapped parent folder must
		/// exist, and no other shortcut with the same name may sit under that parent for the same
		/// owner.
		/// </summary>
		private void CheckShortcutConstraint( OleDbConnection cn, Shortcut shortcut )
		{
			int parentId = MetaHelper.MapFolderId( shortcut.ParentId );
			if( !MetaHelper.FolderExists( cn, parentId ) )
			{
				throw new Exception( "Specified parent folder does not exist." );
			}

			// A CreatedBy of 0 or -1 means that no owner was given, so the current user's profile
			// id is used for the duplicate check.
			int ownerId = ( shortcut.CreatedBy == 0 || shortcut.CreatedBy == -1 ) ? CurrentSession.Profile.Id : shortcut.CreatedBy;
			if( MetaHelper.ObjectExists( cn, typeof( DataLayer.Shortcut ), shortcut.Name, parentId, ownerId ) )
			{
				throw new Exception( "Shortcut already exists under the same parent." );
			}
		}

		/// <summary>
		/// Applies the same parent-exists and no-duplicate rules as the shortcut check, but for
		/// folder shortcuts.
		/// </summary>
		private void CheckFolderShortcutConstraint( OleDbConnection cn, FolderShortcut folderShortcut )
		{
			int parentId = MetaHelper.MapFolderId( folderShortcut.ParentId );
			if( !MetaHelper.FolderExists( cn, parentId ) )
			{
				throw new Exception( "Specified parent folder does not exist." );
			}

			int ownerId = ( folderShortcut.CreatedBy == 0 || folderShortcut.CreatedBy == -1 ) ? CurrentSession.Profile.Id : folderShortcut.CreatedBy;

			if( MetaHelper.ObjectExists( cn, typeof( DataLayer.FolderShortcut ), folderShortcut.Name, parentId, ownerId ) )
			{
				throw new Exception( "FolderShortcut already exists under the same parent." );
			}
		}

		/// <summary>
		/// Create a shortcut
		/// </summary>
		/// <param name="shortcut">Shortcut object, Id is ignored. Server will allocate a new Id.</param>
		[WebMethod( true )]
		public Shortcut CreateShortcut( SecurityContext context, Shortcut shortcut )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				cn = GOC.GetConnection();
				DataLayer.Shortcut newObj = new DataLayer.Shortcut();
				newObj.Connection = cn;

				// Any client-supplied id is discarded; the new id is the hash of a fresh GUID
				// string, written to both the record and the returned object.
				newObj.Id = shortcut.Id = System.Guid.NewGuid().ToString().GetHashCode();

				// The parent id is mapped before the constraint check, which maps it again, and
				// the mapped value is what gets stored.
				shortcut.ParentId = MetaHelper.MapFolderId( shortcut.ParentId );

				if( shortcut.CreatedBy == 0 || shortcut.CreatedBy == -1 )
				{
					shortcut.CreatedBy = CurrentSession.Profile.Id;
				}
				// This check runs after the owner default is applied, so the duplicate test uses
				// the owner that will actually be stored.
				CheckShortcutConstraint( cn, shortcut );

				newObj.Name = shortcut.Name;
				newObj.Description = shortcut.Description;
				newObj.ParentId = shortcut.ParentId;
				newObj.Inherited = GOC.SiteConfiguration.DefaultInherited;
				newObj.OwnerId = shortcut.CreatedBy;
				newObj.ReportId = shortcut.ReportId;
				newObj.Insert();

				// The dates set by Insert are copied back so the caller receives the stored values
				// along with the new id.
				shortcut.CreationDate = newObj.CreateDate;
				shortcut.ModifiedDate = newObj.LastModifiedDate;
				shortcut.Success = true;
				return shortcut;
			}
			catch( Exception ex )
			{
				// The caller's own object is returned with the error recorded on it, so its id may
				// already hold the new value even though nothing was inserted.
				shortcut.InformException( ex );
				return shortcut;
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}

		/// <summary>
		/// Create a FolderShortcut
		/// </summary>
		[WebMethod( true )]
		public FolderShortcut CreateFolderShortcut( SecurityContext context, FolderShortcut folderShortcut )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				cn = GOC.GetConnection();
				DataLayer.FolderShortcut newObj = new DataLayer.FolderShortcut();
				newObj.Connection = cn;

				// Any client-supplied id is replaced by the hash of a fresh GUID string, stored on
				// both the record and the returned object.
				newObj.Id = folderShortcut.Id = System.Guid.NewGuid().ToString().GetHashCode();

				folderShortcut.ParentId = MetaHelper.MapFolderId( folderShortcut.ParentId );

				if( folderShortcut.CreatedBy == 0 || folderShortcut.CreatedBy == -1 )
				{
					folderShortcut.CreatedBy = CurrentSession.Profile.Id;
				}
				// Runs after the CreatedBy default is applied, so the duplicate test uses the
				// owner that will actually be stored.
				CheckFolderShortcutConstraint( cn, folderShortcut );

				newObj.Name = folderShortcut.Name;
				newObj.Description = folderShortcut.Description;
				newObj.ParentId = folderShortcut.ParentId;
				newObj.Inherited = GOC.SiteConfiguration.DefaultInherited;
				newObj.OwnerId = folderShortcut.CreatedBy;
				newObj.FolderId = folderShortcut.FolderId;
				newObj.Insert();

				folderShortcut.CreationDate = newObj.CreateDate;
				folderShortcut.ModifiedDate = newObj.LastModifiedDate;
				folderShortcut.Success = true;
				return folderShortcut;
			}
			catch( Exception ex )
			{
				folderShortcut.InformException( ex );
				return folderShortcut;
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}

		/// <summary>
		/// Update the Shortcut.
		/// </summary>
		/// <param name="shortcut">
		/// if shortcut.CreatedBy is not specified, existing owner will be retained
		/// </param>
		[WebMethod( true )]
		public Shortcut UpdateShortcut( SecurityContext context, Shortcut shortcut )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				cn = GOC.GetConnection();
				DataLayer.Shortcut obj = new DataLayer.Shortcut();
				obj.Connection = cn;
				obj.Id = shortcut.Id;
				// A missing shortcut is reported as Success false rather than as an exception.
				if( obj.Load() )
				{
					shortcut.ParentId = MetaHelper.MapFolderId( shortcut.ParentId );

					// On update, an unspecified owner (0 or -1) keeps the stored owner rather than
					// defaulting to the current user as it does on create.
					if( shortcut.CreatedBy == 0 || shortcut.CreatedBy == -1 )
					{
						shortcut.CreatedBy = obj.OwnerId;
					}
					// The constraint check runs only when name, parent or owner changes, so an
					// update that changes only the description or report is not tested against the
					// duplicate rule.
					if( ( obj.Name != shortcut.Name ) || ( obj.ParentId != shortcut.ParentId ) || ( obj.OwnerId != shortcut.CreatedBy ) )
					{
						CheckShortcutConstraint( cn, shortcut );
					}

					obj.Name = shortcut.Name;
					obj.Description = shortcut.Description;
					obj.ParentId = shortcut.ParentId;
					obj.OwnerId = shortcut.CreatedBy;
					obj.ReportId = shortcut.ReportId;
					// Only the modified date is copied back, because the creation date does not
					// change on update.
					obj.Update();

					shortcut.ModifiedDate = obj.LastModifiedDate;
					shortcut.Success = true;
				}
				else
				{
					shortcut.Success = false;
				}

				return shortcut;
			}
			catch( Exception ex )
			{
				shortcut.InformException( ex );
				return shortcut;
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}

		/// <summary>
		/// Update the FolderShortcut.
		/// </summary>
		/// <param name="folderShortcut">
		/// if folderShortcut.CreatedBy is not specified, existing owner will be retained
		/// </param>
		[WebMethod( true )]
		public FolderShortcut UpdateFolderShortcut( SecurityContext context, FolderShortcut folderShortcut )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				cn = GOC.GetConnection();
				DataLayer.FolderShortcut obj = new DataLayer.FolderShortcut();
				obj.Connection = cn;
				obj.Id = folderShortcut.Id;
				// A missing folder shortcut is reported as Success false rather than as an
				// exception.
				if( obj.Load() )
				{
					folderShortcut.ParentId = MetaHelper.MapFolderId( folderShortcut.ParentId );

					if( folderShortcut.CreatedBy == 0 || folderShortcut.CreatedBy == -1 )
					{
						folderShortcut.CreatedBy = obj.OwnerId;
					}
					// The check runs only when name, parent or owner differs from the stored
					// record; description or target folder changes skip it.
					if( ( obj.Name != folderShortcut.Name ) || ( obj.ParentId != folderShortcut.ParentId ) || ( obj.OwnerId != folderShortcut.CreatedBy ) )
					{
						CheckFolderShortcutConstraint( cn, folderShortcut );
					}

					obj.Name = folderShortcut.Name;
					obj.Description = folderShortcut.Description;
					obj.ParentId = folderShortcut.ParentId;
					obj.OwnerId = folderShortcut.CreatedBy;
					obj.FolderId = folderShortcut.FolderId;
					obj.Update();

					folderShortcut.ModifiedDate = obj.LastModifiedDate;
					folderShortcut.Success = true;
				}
				else
				{
					folderShortcut.Success = false;
				}

				return folderShortcut;
			}
			catch( Exception ex )
			{
				folderShortcut.InformException( ex );
				return folderShortcut;
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}

		/// <summary>
		/// Copy a shortcut
		/// </summary>
		/// <param name="shortcutId">id of the source shortcut to be copied</param>
		/// <param name="destFolderId">id of the destination folder</param>
		/// <param name="newOwnerId">user Id of the new owner; if set to -1, user default id will be used</param>
		[WebMethod( true )]
		public Shortcut CopyShortcut( SecurityContext context, int shortcutId, int destFolderId, int newOwnerId )
		{
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				using( OleDbConnection cn = GOC.GetConnection() )
				{
					DataLayer.Shortcut shortcut = new DataLayer.Shortcut();
					shortcut.Id = shortcutId;
					shortcut.Connection = cn;
					// The returned item is built from the shortcut object's fields as they stand
					// after CopyTo.
					shortcut.CopyTo( destFolderId, newOwnerId, false );
					return new Shortcut( shortcut.Id, shortcut.Name, shortcut.Description, shortcut.ParentId, string.Empty, shortcut.ReportId,
						shortcut.CreateDate, shortcut.LastModifiedDate, shortcut.OwnerId, shortcut.ModifiedId );
				}
			}
			catch( Exception ex )
			{
				return new Shortcut( ex );
			}
		}

		/// <summary>
		/// Copy a FolderShortcut
		/// </summary>
		[WebMethod( true )]
		public FolderShortcut CopyFolderShortcut( SecurityContext context, int folderShortcutId, int destFolderId, int newOwnerId )
		{
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				// Here the connection is released by the using block instead of
				// Utility.CloseConnection.
				using( OleDbConnection cn = GOC.GetConnection() )
				{
					DataLayer.FolderShortcut folderShortcut = new DataLayer.FolderShortcut();
					folderShortcut.Id = folderShortcutId;
					folderShortcut.Connection = cn;
					folderShortcut.CopyTo( destFolderId, newOwnerId, false );
					return new FolderShortcut( folderShortcut.Id, folderShortcut.Name, folderShortcut.Description, folderShortcut.ParentId,
						string.Empty, folderShortcut.FolderId, folderShortcut.CreateDate, folderShortcut.LastModifiedDate, folderShortcut.OwnerId, folderShortcut.ModifiedId );
				}
			}
			catch( Exception ex )
			{
				return new FolderShortcut( ex );
			}
		}
		#endregion

		#region Folder
		/// <summary>
		/// Rejects a folder whose mapped parent does not exist, or whose name is already used under
		/// that parent by the same owner; a CreatedBy of 0 or -1 stands for the current user.
		/// </summary>
		private void CheckFolderConstraint( OleDbConnection cn, CatalogItem folder )
		{
			int parentId = MetaHelper.MapFolderId( folder.ParentId );
			if( !MetaHelper.FolderExists( cn, parentId ) )
			{
				throw new Exception( "Specified parent folder does not exist." );
			}

			int ownerId = ( folder.CreatedBy == 0 || folder.CreatedBy == -1 ) ? CurrentSession.Profile.Id : folder.CreatedBy;
			if( MetaHelper.ObjectExists( cn, typeof( Folder ), folder.Name, parentId, ownerId ) )
			{
				throw new Exception( "Folder already exists under the same parent." );
			}
		}

		/// <summary>
		/// Create a folder
		/// </summary>
		/// <param name="folder">folder.CompanyId should be set if the root folder is "Public"</param>
		[WebMethod( true )]
		public CatalogItem CreateFolder( SecurityContext context, CatalogItem folder )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();
				// The folder is validated before any connection is opened.
				MetaHelper.ValidateFolder( folder );

				cn = GOC.GetConnection();

				CheckFolderConstraint( cn, folder );

				Folder newObj = new Folder();

				// The new id is the hash of a fresh GUID string; unlike the shortcut methods, any
				// id the caller sent is not overwritten until the insert succeeds.
				newObj.Id = System.Guid.NewGuid().ToString().GetHashCode();
				newObj.Name = folder.Name;
				newObj.Description = folder.Description;
				newObj.ParentId = MetaHelper.MapFolderId( folder.ParentId );
				newObj.Inherited = GOC.SiteConfiguration.DefaultInherited;

				newObj.OwnerId = ( folder.CreatedBy == 0 || folder.CreatedBy == -1 ) ? CurrentSession.Profile.Id : folder.CreatedBy;

				// With multiple companies enabled, the new folder inherits its company from the
				// parent when the parent loads, and falls back to the caller's CompanyId
				// otherwise, for example under a root that has no stored record.
				if( GOC.SiteConfiguration.IsMultiComp )
				{
					Folder parentFolder = new Folder();
					parentFolder.Connection = cn;
					parentFolder.Id = newObj.ParentId;
					if( parentFolder.Load() )
					{
						newObj.CompanyId = parentFolder.CompanyId;
					}
					else
					{
						newObj.CompanyId = folder.CompanyId;
					}
				}

				// The connection is assigned only now because the parent lookup above used its own
				// Folder object.
				newObj.Connection = cn;
				newObj.Insert();

				// The stored parent, company and id are copied back so the caller sees the values
				// that were saved.
				folder.ParentId = newObj.ParentId;
				folder.CompanyId = newObj.CompanyId;
				folder.Id = newObj.Id;
				folder.Success = true;
				return folder;
			}
			catch( Exception ex )
			{
				folder.InformException( ex );
				return folder;
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}

		/// <summary>
		/// Update the folder.
		/// </summary>
		/// <param name="folder">
		/// If CreatedBy is not specified, old ownership information will be retained.
		/// </param>
		[WebMethod( true )]
		public CatalogItem UpdateFolder( SecurityContext context, CatalogItem folder )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();
				MetaHelper.ValidateFolder( folder );

				cn = GOC.GetConnection();

				Folder obj = new Folder();
				obj.Id = folder.Id;
				obj.Connection = cn;
				if( obj.Load() )
				{
					// The update is allowed for the owner, for the configured report
					// administrator, or for a user whose Write permission on this folder is Yes;
					// anyone else is rejected.
					if( CurrentSession.Profile.Id != obj.OwnerId && CurrentSession.Profile.Id != GOC.SiteConfiguration.ReportAdmin &&
						PermissionState.Yes != GOC.GetUserPermissions( CurrentSession.Profile, folder.Id, typeof( Folder ), cn ).Write )
					{
						throw new Exception( "Current User has no Write permission on this object." );
					}

					// A CreatedBy of 0 or -1 keeps the stored owner; any other value becomes the
					// new owner.
					int ownerId = ( folder.CreatedBy != 0 && folder.CreatedBy != -1 ) ? folder.CreatedBy : obj.OwnerId;
					// The constraint check runs only for a name or owner change, and it tests the
					// requested parent.
					if( ( obj.Name != folder.Name || obj.OwnerId != ownerId ) )
					{
						CheckFolderConstraint( cn, folder );
					}

					obj.Name = folder.Name;
					obj.Description = folder.Description;
					obj.OwnerId = ownerId;
					obj.Update();

					// Moving is a separate step after Update: the folder is moved only when the
					// mapped requested parent differs from the stored one.
					int parentId = MetaHelper.MapFolderId( folder.ParentId );

					if( obj.ParentId != parentId )
					{
						obj.MoveTo( parentId );
					}

					// The parent and company are read back from the record after any move, so the
					// caller sees the values that were stored.
					folder.ParentId = obj.ParentId;
					folder.CompanyId = obj.CompanyId;
					folder.Success = true;
				}
				else
				{
					folder.Success = false;
				}

				return folder;
			}
			catch( Exception ex )
			{
				folder.InformException( ex );
				return folder;
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}

		/// <summary>
		/// Delete the specified folder cascade
		/// </summary>
		/// <param name="folderId">id of the folder to be deleted</param>
		[WebMethod( true )]
		public CatalogItem DeleteFolderCascade( SecurityContext context, int folderId )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();

				// The four system roots are refused before any connection is opened.
				if( folderId == Folder.RootId || folderId == Folder.PublicDataSrcRootId || folderId == Folder.PublicRootId || folderId == Folder.PersonalRootId )
				{
					throw new Exception( "System folder can not be deleted." );
				}

				cn = GOC.GetConnection();

				Folder obj = new Folder();
				obj.Id = folderId;
				obj.Connection = cn;
				if( obj.Load() )
				{
					// Only the owner or the configured report administrator may delete; write
					// permission alone is not enough here, unlike in UpdateFolder.
					if( obj.OwnerId != CurrentSession.Profile.Id && GOC.SiteConfiguration.ReportAdmin != CurrentSession.Profile.Id )
					{
						throw new Exception( "Only the owner of this object can delete it." );
					}

					// Deletes the folder together with its contents.
					obj.DeleteCascade();

					return new CatalogItem( true );
				}
				else
				{
					// An id that does not load returns a plain unsuccessful item instead of an
					// error.
					return new CatalogItem( false );
				}
			}
			catch( Exception ex )
			{
				return new CatalogItem( ex );
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}

		/// <summary>
		/// Delete the specified folder.
		/// </summary>
		/// <param name="folderId">id of the folder to be deleted</param>
		[WebMethod( true )]
		public CatalogItem DeleteFolder( SecurityContext context, int folderId )
		{
			OleDbConnection cn = null;
			try
			{
                SecurityContext.Validate(context);
				PreCheck();

				CheckLicense();
				// The same four system roots are protected as in DeleteFolderCascade.
				if( folderId == Folder.RootId || folderId == Folder.PublicDataSrcRootId || folderId == Folder.PublicRootId || folderId == Folder.PersonalRootId )
				{
					throw new Exception( "System folder can not be deleted." );
				}

				cn = GOC.GetConnection();

				Folder obj = new Folder();
				obj.Id = folderId;
				obj.Connection = cn;
				if( obj.Load() )
				{
					if( obj.OwnerId != CurrentSession.Profile.Id && GOC.SiteConfiguration.ReportAdmin != CurrentSession.Profile.Id )
					{
						throw new Exception( "Only the owner of this object can delete it." );
					}

					// Calls the non-cascading Delete, unlike DeleteFolderCascade.
					obj.Delete();

					return new CatalogItem( true );
				}
				else
				{
					// An unknown folder id gives an unsuccessful item rather than an exception.
					return new CatalogItem( false );
				}
			}
			catch( Exception ex )
			{
				return new CatalogItem( ex );
			}
			finally
			{
				Utility.CloseConnection( cn );
			}
		}
		#endregion
	}
}
