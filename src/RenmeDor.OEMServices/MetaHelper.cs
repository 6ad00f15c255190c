using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data.OleDb;
using PermissionState = RenmeDor.DataLayer.PermissionState;

namespace RenmeDor.OEMServices
{
	/// <summary>
	/// Helper methods for metadata.
	/// </summary>
	public class MetaHelper
	{
		private static GlobalCache GOC
		{
			get
			{
				// Returns null when the cache entry is absent, so callers that dereference the
				// result need the cache populated first.
				if (System.Web.HttpContext.Current.Cache == null)
					return null;

				object o = System.Web.HttpContext.Current.Cache[GlobalCache.Key];
				if (o != null)
					return (GlobalCache)o;
				return null;
			}
		}

		private static UserSession CurrentSession
		{
			get
			{
				// The session is cached under its session id string. An expired or evicted entry
				// yields null.
				string sessionId  = Global.GetUserSessionId(
							System.Web.HttpContext.Current.User,
							System.Web.HttpContext.Current.Request);
				object o = System.Web.HttpContext.Current.Cache[sessionId];
				if (o != null) 
					return (UserSession)o;
				return null;
			}
		}

		internal static bool IsUserTimedout
		{
			// This uses UserSession.Current, not the cached CurrentSession lookup used elsewhere
			// in this class.
			get { return UserSession.Current == null; }
		}

		/// <summary>
		/// Maps the folder Id to its repository root if applicable.
		/// </summary>
		public static int MapFolderId(int folderId)
		{
			return ReportHelper.MapFolderId(folderId);
		}

		/// <summary>
		/// Checks if the folder exists.
		/// </summary>
		public static bool FolderExists(OleDbConnection cn, int folderId)
		{
			return ReportHelper.FolderExists(cn, folderId);
		}

		/// <summary>
		/// Checks if the object exists.
		/// </summary>
		public static bool ObjectExists(OleDbConnection cn, Type objectType, object key, int ownerId)
		{
			return ReportHelper.ObjectExists(cn, objectType, key, ownerId);
		}

		/// <summary>
		/// Checks if the object exists.
		/// </summary>
		public static bool ObjectExists(OleDbConnection cn, Type objectType, object key, int parentId, int ownerId)
		{
			return ReportHelper.ObjectExists(cn, objectType, key, parentId, ownerId);
		}

		/// <summary>
		/// Folders in catalog provide a hierarchical directory of items such as
		/// folder, reports, shortcut and datasource. They are hosted on a repository.
		/// Every user has a personal repository that contains all items the
		/// user created with no access restrictions.
		/// </summary>
		public static ArrayList ListFolders(OleDbConnection cn, object key)
		{
			OleDbDataReader reader = null;

			try
			{
				//Find out which actual folderId to query
				DataLayer.Folder folder = new DataLayer.Folder();
				folder.Connection = cn;
				string clause= string.Empty;

				if (key is int)
				{
					int folderId = (int)key;
					// -1 lists folders with no filter at all. The empty clause is passed to
					// ExecuteReader as is.
					if (folderId == -1)		//Get all root
						clause = string.Empty;
					else
					{
						folderId = MapFolderId(folderId);
						clause = string.Format("ParentFolderId = {0}", folderId);
						// The personal root and recycle bin hold every user's items, so the
						// listing is narrowed to the current session's profile. That requires a
						// live session.
						if (folderId == DataLayer.Folder.PersonalRootId ||
							folderId == DataLayer.Folder.RecycleBinId )
							clause += string.Format(" AND OwnerId = {0}",
								MetaHelper.CurrentSession.Profile.Id);
					}
				}
				else
				{
					// A non-int key is treated as a name. Quotes are doubled to stay inside the
					// SQL string literal, for example O'Brien becomes 'O''Brien'. A leading or
					// trailing % switches to LIKE, so "Sales%" gives FolderName LIKE 'Sales%'.
					// Anything else is an exact match.
					string folderName = key.ToString().Trim();
					folderName = folderName.Replace("'", "''");
					if (folderName.StartsWith("%") || folderName.EndsWith("%"))
						clause = string.Format("FolderName LIKE '{0}'", folderName);
					else
						clause = string.Format("FolderName = '{0}'", folderName);
				}

				//Set values
				reader = folder.ExecuteReader(
					"FolderId, FolderName, Description, ParentFolderId, CreateDate, LastModifiedDate, OwnerId, ModifiedId, CompanyId",
					clause);

				//Process results
				ArrayList arrList = new ArrayList();
				while (reader.Read())
				{
					// Folders are checked at level 0, which is Read.
					if (IsGrant(reader, typeof(DataLayer.Folder), 0))
						arrList.Add(new CatalogItem(
							reader.GetInt32(0),										//Folder Id
							reader.GetString(1), 									//Folder Name
							reader.GetString(2),									//Folder Description
							CatalogItemType.Folder,									//Folder Type
							reader.GetInt32(3),										//ParentFolder Id
							string.Empty,											//Path
							reader.GetDateTime(4),									//Create Date
							reader.GetDateTime(5),									//Last Modified Date
							reader.GetInt32(6),										//OwnerId
							reader.GetInt32(7),										//ModifiedId
							reader.GetInt32(8)));									//CompanyId
				}
				//Sort and return
				arrList.Sort(new CatalogItemComparer());
				return arrList;
			}
			finally
			{
				// reader is still null if building the clause or the query threw, so the close
				// helper can receive null.
				Utility.CloseReader(reader);
			}
		}

		/// <summary>
		/// Gets a report by id.
		/// </summary>
		public static CatalogItem  GetReportById(OleDbConnection cn, int reportId)
		{
			OleDbDataReader reader = null;

			try
			{
				//Build sql statement
				DataLayer.Report report = new DataLayer.Report();
				report.Connection = cn;
				reader = report.ExecuteReader(
					"ReportId, ReportName, Description, FolderId, CreateDate, LastModifiedDate, OwnerId, ModifiedId",
					string.Format("ReportId = {0}", reportId));

				//Process results
				while (reader.Read())
				{
					// The first row that passes the permission check is returned. Null means no
					// such report or no Execute right; callers cannot tell the two apart.
					if (IsGrant(reader, typeof(DataLayer.Report), 1))
						return new CatalogItem(
							reader.GetInt32(0),										//Report Id
							reader.GetString(1),									//Report Name
							reader.GetString(2),									//Report Description
							CatalogItemType.Report,									//Report Type
							reader.GetInt32(3),										//Folder Id
							string.Empty,											//Path
							reader.GetDateTime(4),									//Create Date
							reader.GetDateTime(5),									//Last Modified Date
							reader.GetInt32(6),										//OwnerId
							reader.GetInt32(7));
				}
				return null;
			}
			finally
			{
				Utility.CloseReader(reader);
			}
		}

		/// <summary>
		/// Reports in catalog provide a hierarchical directory of items such as
		/// folder, reports, shortcut and datasource. They are hosted on a repository.
		/// Every user has a personal repository that contains all items the
		/// user created with no access restrictions.
		/// </summary>
		public static ArrayList ListReports(OleDbConnection cn, object key)
		{
			return ListReports(cn, key, false, false, false);
		}

		/// <summary>
		/// Reports in catalog provide a hierarchical directory of items such as
		/// folder, reports, shortcut and datasource. They are hosted on a repository.
		/// Every user has a personal repository that contains all items the
		/// user created with no access restrictions.
		/// </summary>
		public static ArrayList ListReports(OleDbConnection cn, object key, 
			bool includesDesc, bool excludesGarbage, bool mobileOnly)
		{
			OleDbDataReader reader = null;

			try
			{
				//Build sql statement
				DataLayer.Report rpt = new DataLayer.Report();
				rpt.Connection = cn;
				
				StringBuilder sb = new StringBuilder();
				if (key is int)
				{
					int folderId = (int)key;
					// -1 selects every row. "1 = 1" keeps the WHERE text valid when " AND ..."
					// filters are appended after it.
					if (folderId == -1)		//Get all root
						sb.Append("1 = 1");
					else
					{
						folderId = MapFolderId(folderId);
						sb.AppendFormat("FolderId = {0}", folderId);
						// The personal root and the recycle bin are shared ids across users, so
						// rows there are limited to the current user's own items.
						if (folderId == DataLayer.Folder.PersonalRootId ||
							folderId == DataLayer.Folder.RecycleBinId )
							sb.AppendFormat(" AND OwnerId = {0}",
								MetaHelper.CurrentSession.Profile.Id);
					}
				}
				else
				{
					// The name condition is wrapped in parentheses so that the AND clauses
					// appended below apply to the whole OR group. Without them, "ReportName = 'x'
					// OR Description LIKE '%x%' AND FolderId <> n" would bind the recycle-bin
					// filter to the description match only.
					sb.Append("(");
					string reportName = key.ToString().Trim();
					// Double quotes are stripped as well as single quotes doubled, so a name
					// containing " can never match exactly.
					reportName = reportName.Replace("'", "''").Replace("\"","");
					if (reportName.StartsWith("%") || reportName.EndsWith("%"))
					{
						sb.Append(string.Format("ReportName LIKE '{0}'", reportName));
						if (includesDesc)
							sb.Append(string.Format(" OR Description LIKE '{0}'", reportName));
					}
					else
					{
						// With an exact name, the description is still searched as a contains
						// match: for "Q1" the condition is ReportName = 'Q1' OR Description LIKE
						// '%Q1%'.
						sb.Append(string.Format("ReportName = '{0}'", reportName));
						if (includesDesc)
							sb.Append(string.Format(" OR Description LIKE '%{0}%'", reportName));
					}
					sb.Append(") ");
				}

				//Exclude items in the recycle bin
				if (excludesGarbage)
					sb.Append(string.Format(" AND FolderId <> {0}", DataLayer.Folder.RecycleBinId));

				//Add Condition if the reports are for mobile access only
				if (mobileOnly)
					sb.Append(" AND MobileAccessible = 'Y'");

				//Set values
				reader = rpt.ExecuteReader(
					"ReportId, ReportName, Description, FolderId, CreateDate, LastModifiedDate, OwnerId, ModifiedId",
					sb.ToString());

				//Process results
				ArrayList arrList = new ArrayList();
				while (reader.Read())
				{
					// Reports are checked at level 1, which is Execute.
					if (IsGrant(reader, typeof(DataLayer.Report), 1))
						arrList.Add(new CatalogItem(
							reader.GetInt32(0),										//Report Id
							reader.GetString(1),									//Report Name
							reader.GetString(2),									//Report Description
							CatalogItemType.Report,									//Report Type
							reader.GetInt32(3),										//Folder Id
							string.Empty,											//Path
							reader.GetDateTime(4),									//Create Date
							reader.GetDateTime(5),									//Last Modified Date
							reader.GetInt32(6),										//OwnerId
							reader.GetInt32(7)));									//ModifiedId
				}

				//Sort and return
				arrList.Sort(new CatalogItemComparer());
				return arrList;
			}
			finally
			{
				Utility.CloseReader(reader);
			}
		}

		/// <summary>
		/// Shortcuts in catalog provide a hierarchical directory of items such as
		/// folder, reports, shortcut and datasource. They are hosted on a repository.
		/// Every user has a personal repository that contains all items the
		/// user created with no access restrictions.
		/// </summary>
		public static ArrayList ListShortcuts(OleDbConnection cn, object key)
		{
			return ListShortcuts(cn, key, false, false, false);
		}

		/// <summary>
		/// Shortcuts in catalog provide a hierarchical directory of items such as
		/// folder, reports, shortcut and datasource. They are hosted on a repository.
		/// Every user has a personal repository that contains all items the
		/// user created with no access restrictions.
		/// </summary>
		public static ArrayList ListShortcuts(OleDbConnection cn, object key,
			bool includesDesc, bool excludesGarbage, bool mobileOnly)
		{
			OleDbDataReader reader = null;

			try
			{
				//Build sql statement
				DataLayer.Shortcut shortcut = new DataLayer.Shortcut();
				shortcut.Connection = cn;
				
				StringBuilder sb = new StringBuilder();
				if (key is int)
				{
					int folderId = (int)key;
					if (folderId == -1)		//Get all root
						sb.Append("1 = 1");
					else
					{
						folderId = MapFolderId(folderId);
						sb.AppendFormat("FolderId = {0}", folderId);
						if (folderId == DataLayer.Folder.PersonalRootId ||
							folderId == DataLayer.Folder.RecycleBinId )
							sb.AppendFormat(" AND OwnerId = {0}",
								MetaHelper.CurrentSession.Profile.Id);
					}
				}
				else
				{
					sb.Append("(");
					string shortcutName = key.ToString().Trim();
					shortcutName = shortcutName.Replace("'","''").Replace("\"","");
					if (shortcutName.StartsWith("%") || shortcutName.EndsWith("%"))
					{
						sb.Append(string.Format("ShortcutName LIKE '{0}'", shortcutName));
						if (includesDesc)
							sb.Append(string.Format(" OR Description LIKE '{0}'", shortcutName));
					}
					else
					{
						sb.Append(string.Format("ShortcutName = '{0}'", shortcutName));
						if (includesDesc)
							sb.Append(string.Format(" OR Description LIKE '%{0}%'", shortcutName));
					}
					sb.Append(") ");
				}

				//Exclude items in the recycle bin
				if (excludesGarbage)
					sb.Append(string.Format(" AND FolderId <> {0}", DataLayer.Folder.RecycleBinId));

				//Add Condition if the shortcuts are for mobile access only
				if (mobileOnly)
					sb.Append(" AND ReportId IN (SELECT ReportId FROM Reports WHERE MobileAccessible = 'Y')");

				//Set values
				reader = shortcut.ExecuteReader(
					"ShortcutId, ShortcutName, Description, FolderId, ReportId, CreateDate, LastModifiedDate, OwnerId, ModifiedId",
					sb.ToString());

				//Process results
				ArrayList arrList = new ArrayList();
				while (reader.Read())
				{
					if (IsGrant(reader, typeof(DataLayer.Shortcut), 1))
						arrList.Add(new Shortcut(
							reader.GetInt32(0),										//Shortcut Id
							reader.GetString(1),									//Shortcut Name
							reader.GetString(2),									//Shortcut Description
							reader.GetInt32(3),										//Folder Id
							string.Empty,											//Path
							reader.GetInt32(4), 									//Report Id
							reader.GetDateTime(5),									//Create Date
							reader.GetDateTime(6),									//Last Modified Date
							reader.GetInt32(7),										//OwnerId
							reader.GetInt32(8)));									//ModifiedId
				}
				//Sort and return
				arrList.Sort(new CatalogItemComparer());
				return arrList;
			}
			finally
			{
				Utility.CloseReader(reader);
			}
		}

		/// <summary>
		/// Folder Shortcuts in catalog provide a hierarchical directory of items such as
		/// folder, reports, shortcut and datasource. They are hosted on a repository.
		/// Every user has a personal repository that contains all items the
		/// user created with no access restrictions.
		/// </summary>
		public static ArrayList ListFolderShortcuts(OleDbConnection cn, object key)
		{
			return ListFolderShortcuts(cn, key, false, false);
		}

		/// <summary>
		/// Folder Shortcuts in catalog provide a hierarchical directory of items such as
		/// folder, reports, shortcut and datasource. They are hosted on a repository.
		/// Every user has a personal repository that contains all items the
		/// user created with no access restrictions.
		/// </summary>
		public static ArrayList ListFolderShortcuts(OleDbConnection cn, object key,
			bool includesDesc, 
			bool excludesGarbage)
		{
			OleDbDataReader reader = null;

			try
			{
				//Build sql statement
				DataLayer.FolderShortcut folderShortcut = new DataLayer.FolderShortcut();
				folderShortcut.Connection = cn;
				
				StringBuilder sb = new StringBuilder();
				if (key is int)
				{
					int folderId = (int)key;
					if (folderId == -1)		//Get all root
						sb.Append( "1 = 1");
					else
					{
						folderId = MapFolderId(folderId);
						sb.AppendFormat( "ParentFolderId = {0}", folderId);
						if (folderId == DataLayer.Folder.PersonalRootId ||
							folderId == DataLayer.Folder.RecycleBinId )
							sb.AppendFormat( " AND OwnerId = {0}",
								MetaHelper.CurrentSession.Profile.Id);
					}
				}
				else
				{
					sb.Append("(");
					string folderShortcutName = key.ToString().Trim();
					folderShortcutName = folderShortcutName.Replace("'","''").Replace("\"","");
					if (folderShortcutName.StartsWith("%") || folderShortcutName.EndsWith("%"))
					{
						sb.Append(string.Format( "FolderShortcutName LIKE '{0}'", folderShortcutName));
						if (includesDesc)
							sb.Append(string.Format(" OR Description LIKE '{0}'", folderShortcutName));
					}
					else
					{
						sb.Append(string.Format( "FolderShortcutName = '{0}'", folderShortcutName));
						if (includesDesc)
							sb.Append(string.Format(" OR Description LIKE '%{0}%'", folderShortcutName));
					}
					sb.Append(") ");
				}

				//Exclude items in the recycle bin
				if (excludesGarbage)
					sb.Append(string.Format( " AND ParentFolderId <> {0}", DataLayer.Folder.RecycleBinId));

				//Set values
				reader = folderShortcut.ExecuteReader(
					"FolderShortcutId, FolderShortcutName, Description, ParentFolderId, FolderId, CreateDate, LastModifiedDate, OwnerId, ModifiedId",
					sb.ToString());

				//Process results
				ArrayList arrList = new ArrayList();
				while (reader.Read())
				{
					if (IsGrant(reader, typeof(DataLayer.FolderShortcut), 0))
						arrList.Add(new FolderShortcut(
							reader.GetInt32(0),										//Folder Shortcut ID
							reader.GetString(1),									//Folder Shortcut Name
							reader.GetString(2),									//Folder Shortcut Description
							reader.GetInt32(3),										//Parent Folder Id
							string.Empty,											//Path
							reader.GetInt32(4), 									//Folder Id
							reader.GetDateTime(5),									//Create Date
							reader.GetDateTime(6),									//Last Modified Date
							reader.GetInt32(7),										//OwnerId
							reader.GetInt32(8)));									//Modified Id
				}
				//Sort and return
				arrList.Sort(new CatalogItemComparer());
				return arrList;
			}
			finally
			{
				Utility.CloseReader(reader);
			}
		}

		/// <summary>
		/// Find datasources by name.
		/// </summary>
		public static ArrayList FindDataSourcesByName(OleDbConnection cn, string name)
		{
			OleDbDataReader reader = null;

			try
			{
				//Build sql statement
				DataLayer.DataSource dataSource = new DataLayer.DataSource();
				dataSource.Connection = cn;

				//Compose conditions
				string condition = string.Empty;
				// The name is neither trimmed nor null-checked here, unlike the name keys in the
				// List methods. A null name throws before any query runs.
				if (name.StartsWith("%") || name.EndsWith("%"))
					condition = string.Format("DataSrcName LIKE '{0}'", name.Replace("'", "''"));
				else
					condition = string.Format("DataSrcName = '{0}'", name.Replace("'", "''"));

				//Set values
				reader = dataSource.ExecuteReader(
					"DataSrcId, DataSrcName, Description, SourceType, ServerName, InitialCatalog, CreateDate, LastModifiedDate, OwnerId, ModifiedId",
					condition);

				//Process results
				ArrayList arrList = new ArrayList();
				while (reader.Read())
				{
					if (IsGrant(reader, typeof(DataLayer.DataSource), 1))
						arrList.Add(new DataSource(
							reader.GetInt32(0),										//Data Source Id
							reader.GetString(1), 									//Data Source Name
							reader.GetString(2),									//Data Source Description
							CatalogItemType.DataSource,								//Data Source Type
							DataLayer.Folder.PublicDataSrcRootId,					//ParentFolder Id
							string.Empty,											//Path
							GetDataSourceType(reader.GetInt32(3)),					//Source Type
							reader.GetString(4),									//Server Name
							reader.GetString(5),									//Initial Catalog
							reader.GetDateTime(6),									//Create Date
							reader.GetDateTime(7),									//Last Modified Date
							reader.GetInt32(8),										//OwnerId
							reader.GetInt32(9)));									//ModifiedId
				}
				//Sort and return
				arrList.Sort(new CatalogItemComparer());
				return arrList;
			}
			finally
			{
				Utility.CloseReader(reader);
			}
		}

        /// <summary>
        /// Check if the user owns the item. If not, check if the user has
        /// permission on item.
        /// </summary>
        private static bool IsGrant(OleDbDataReader reader, Type type, int level)
        {
            // Owners always pass, whatever the level. Anyone else passes only for items that
            // descend from the public root and hold the requested right. An item outside the
            // public tree that the user does not own is always denied. The reader must expose the
            // item id in column 0 and an OwnerId column, which every caller's column list
            // provides.
            DataLayer.UserProfile profile = MetaHelper.CurrentSession.Profile;
            if (profile.Id == (int)reader["OwnerId"])
                return true;

            // A separate connection is taken from the global cache for the permission lookups
            // because cn is still busy with the caller's open reader. It is closed in the finally
            // block whether or not the lookups throw.
            OleDbConnection cn = GOC.GetConnection();
            try
            {
                int itemId = reader.GetInt32(0);
                if (GOC.IsDescendFrom(itemId, type, DataLayer.Folder.PublicRootId, cn))
                {
                    // The level indexes this three-element array: 0 = Read, 1 = Execute, 2 =
                    // Write. Any other level throws IndexOutOfRangeException. Folders and folder
                    // shortcuts ask for Read (0), while reports, shortcuts and data sources ask
                    // for Execute (1).
                    Permission p = GOC.GetUserPermissions(profile, itemId, type, cn);
                    //At this point Read, Execute, and Write are the only possible
                    //permissions (The check with the item owner is already done
                    //at this point)
                    return new DataLayer.PermissionState[] { p.Read, p.Execute, p.Write }[level] 
                        == DataLayer.PermissionState.Yes ? true : false;
                }
            }
            finally
            {
                Utility.CloseConnection(cn);
            }

            return false;
        }

		/// <summary>
		/// Validates the format of the folder (Name and ParentId).
		/// </summary>
		public static void ValidateFolder(CatalogItem folder)
		{
			if (folder.ItemType != CatalogItemType.Folder)
				throw new Exception("Not a valid type of CatalogItem.");

			// New folders may not sit directly under the root, the public data-source root or the
			// recycle bin. Any other parent id passes this check.
			if ( folder.ParentId == DataLayer.Folder.RootId || 
				folder.ParentId == DataLayer.Folder.PublicDataSrcRootId ||	
				folder.ParentId == DataLayer.Folder.RecycleBinId)
				throw new Exception("Not a valid parent for this new folder.");
		}

		/// <summary>
		/// Validates the format of the report (ReportId, ReportName, FolderId).
		/// Used in CreateReport and SetReportProperty.
		/// </summary>
		public static void ValidateReport(CatalogItem report)
		{
			ReportHelper.ValidateReport(report);
		}

        public static Dashboard.StdInterface.DashboardComponent FindComponentByClientId(string instanceId, string clientId)
        {
			//Check instance id
			TempInstance ti = (TempInstance)GlobalCache.Current.TempInstances[instanceId];
			// The instance must still be held in the global cache. Otherwise this throws rather
			// than returning null.
			if (ti == null)
				throw new Exception("Report instance not found.");

			Dashboard.StdInterface.ContainerColumn column = ti.Report.Container.FindByInnerComponentClientId(clientId);
			if (column == null)
				throw new Exception("Component not found.");

			return column.InnerComponent;
		}

        /// <summary>
        /// Determine whether the dashboard container contians
        /// cube-based components.
        /// </summary>
        public static bool ContainsCubeBasedComponent(Dashboard.StdInterface.DashboardContainer container)
        {
            foreach (Dashboard.StdInterface.DashboardComponent component in container.ComponentsInContainer)
            {
                // Returns at the first cube-based component. An empty container gives false.
                if (component is Dashboard.StdInterface.CubeBasedComponent) return true;
            }
            return false;
        }

        internal static DataSourceType GetDataSourceType(int sourceType)
        {
            switch (sourceType)
            {
                case 0:
                    return DataSourceType.sql;
                case 1:
                    return DataSourceType.oracle;
                case 3:
                    return DataSourceType.olap;
                case 4:
                    return DataSourceType.generic;
                // Code 2 and any unknown code read as olap. Writing such a value back through
                // GetSourceTypeValue stores 3, not the original code.
                default:
                    return DataSourceType.olap;
            }
        }

        internal static int GetSourceTypeValue(DataSourceType sourceType)
        {
            switch (sourceType)
            {
                case DataSourceType.sql:
                    return 0;
                case DataSourceType.oracle:
                    return 1;
                case DataSourceType.olap:
                    return 3;
                case DataSourceType.generic:
                    return 4;
                // This is the inverse of GetDataSourceType for 0, 1, 3 and 4. Unknown enum values
                // are stored as 3.
                default:
                    return 3;
            }
        }

        public static List<Subscription> LoadSubscription(string condition, OleDbConnection cn)
        {
            List<Subscription> sl = new List<Subscription>();
            DataLayer.Subscription sub = new RenmeDor.DataLayer.Subscription();
            sub.Connection = cn;
            string cols = "SubscriptionId, Description, SubscriptionType, Enabled, ReportId, LastRun, LastStatus, CreateDate, LastModifiedDate, OwnerId, ModifiedId";
            using (OleDbDataReader reader = sub.ExecuteReader(cols, condition))
            {
                // The reader is disposed by the using block before sorting, so the connection is
                // free again once the list is returned.
                while (reader.Read())
                {
                    // Only an exact "Y" means enabled. "y", "Y " or any other value reads as
                    // false.
                    sl.Add(new Subscription(reader.GetInt32(0), reader.GetString(1).TrimEnd(),
                        (SubscriptionType)reader.GetInt32(2), reader.GetString(3).Equals("Y") ? true : false,
                        reader.GetInt32(4), reader.GetDateTime(5), reader.GetString(6),
                        reader.GetDateTime(7), reader.GetDateTime(8), reader.GetInt32(9), reader.GetInt32(10)));
                }
            }
            // This sort uses the case-sensitive string.Compare, unlike the catalog lists, which
            // ignore case. Null descriptions sort first.
            sl.Sort(delegate(Subscription x, Subscription y) { return string.Compare(x.Description, y.Description); });
            return sl;
        }

        public static List<AnalyticalPattern> LoadAnalyticalPattern(string condition, OleDbConnection cn)
        {
            List<AnalyticalPattern> pl = new List<AnalyticalPattern>();
            DataLayer.AnalyticalPattern ap = new RenmeDor.DataLayer.AnalyticalPattern();
            ap.Connection = cn;
            string cols = "[PatternId],[PatternName],[Description],[DataSourceId],[DatabaseName],[CubeName],[OwnerId],[CompanyId],[Individual],[IsMeasure],[IsPublic],[FolderId]";
            using (OleDbDataReader reader = ap.ExecuteReader(cols, condition))
            {
                while (reader.Read())
                {
                    // Flag columns are true only for an exact "Y"; padding or lower case reads as
                    // false.
                    pl.Add(new AnalyticalPattern(reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                        reader.GetInt32(3), reader.GetString(4), reader.GetString(5),
                        reader.GetInt32(6), reader.GetInt32(7), reader.GetString(8).Equals("Y"),
                        reader.GetString(9).Equals("Y"), reader.GetString(10).Equals("Y"), reader.GetInt32(11)));
                }
            }
            pl.Sort(delegate(AnalyticalPattern x, AnalyticalPattern y) { return string.Compare(x.Name, y.Name); });
            return pl;
        }

        public static List<DisplayFolder> LoadDisplayFolder(string condition, OleDbConnection cn)
        {
            List<DisplayFolder> fl = new List<DisplayFolder>();
            DataLayer.DisplayFolder folder = new RenmeDor.DataLayer.DisplayFolder();
            folder.Connection = cn;
            string cols = "[FolderId],[FolderName],[ParentId],[OwnerId],[CompanyId]";
            using (OleDbDataReader reader = folder.ExecuteReader(cols, condition))
            {
                while (reader.Read())
                {
                    fl.Add(new DisplayFolder(reader.GetInt32(0), reader.GetString(1),
                        reader.GetInt32(2), reader.GetInt32(3), reader.GetInt32(4)));
                }
            }
            fl.Sort(delegate(DisplayFolder x, DisplayFolder y) { return string.Compare(x.Name, y.Name); });
            return fl;
        }

        public static List<Bookmark> LoadBookmark(string condition, OleDbConnection cn)
        {
            List<Bookmark> bl = new List<Bookmark>();
            DataLayer.Bookmark bookmark = new RenmeDor.DataLayer.Bookmark();
            bookmark.Connection = cn;
            string cols = "[BookmarkId],[BookmarkName],[Description],[ReportId],[OwnerId],[IsPublic],[LastExecute]";
            using (OleDbDataReader reader = bookmark.ExecuteReader(cols, condition))
            {
                while (reader.Read())
                {
                    bl.Add(new Bookmark(reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                        reader.GetInt32(3), reader.GetInt32(4), reader.GetString(5).Equals("Y"),
                        reader.GetDateTime(6)));
                }
            }
            bl.Sort(delegate(Bookmark x, Bookmark y) { return string.Compare(x.Name, y.Name); });
            return bl;
        }

        public static List<DataPackage> LoadDataPackage(string condition, OleDbConnection cn)
        {
            List<DataPackage> pl = new List<DataPackage>();
            DataLayer.DataPackage dp = new RenmeDor.DataLayer.DataPackage();
            dp.Connection = cn;
            string cols = "[PackageId],[PackageName],[Description],[PackageType],[StorageType],[RealtimeMode],[LastProcessedDate],[CreateDate],[LastModifiedDate],[OwnerId],[ModifiedId]";
            using (OleDbDataReader reader = dp.ExecuteReader(cols, condition))
            {
                while (reader.Read())
                {
                    pl.Add(new DataPackage(reader.GetInt32(0), reader.GetString(1).TrimEnd(), reader.GetString(2),
                        (DataPackageType)reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5), reader.GetDateTime(6),
                        reader.GetDateTime(7), reader.GetDateTime(8), reader.GetInt32(9), reader.GetInt32(10)));
                }
            }
            pl.Sort(delegate(DataPackage x, DataPackage y) { return string.Compare(x.Name, y.Name); });
            return pl;
        }

        public static List<UserObject> LoadUserObject(string condition, OleDbConnection cn)
        {
            List<UserObject> ol = new List<UserObject>();
            DataLayer.UserObject obj = new RenmeDor.DataLayer.UserObject();
            obj.Connection = cn;
            string cols = "[ObjectId],[ObjectName],[Description],[DataSourceId],[DatabaseName],[CubeName],[ObjectType],[Definition],[OwnerId]";
            using (OleDbDataReader reader = obj.ExecuteReader(cols, condition))
            {
                while (reader.Read())
                {
                    ol.Add(new UserObject(reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                        reader.GetInt32(3), reader.GetString(4), reader.GetString(5),
                        reader.GetInt32(6), reader.GetString(7), reader.GetInt32(8)));
                }
            }
            ol.Sort(delegate(UserObject x, UserObject y) { return string.Compare(x.Name, y.Name); });
            return ol;
        }

        public static List<CatalogItem> LoadCatalogItem(
            CatalogItemType catalogType, string condition, OleDbConnection cn, bool checkPermission)
        {
            List<CatalogItem> arrList = new List<CatalogItem>();
            DataLayer.DataObject obj = null;
            string cols = null;
            Type type = null;
            switch (catalogType)
            {
                case CatalogItemType.Report:
                    obj = new RenmeDor.DataLayer.Report();
                    cols = "ReportId, ReportName, Description, FolderId, CreateDate, LastModifiedDate, OwnerId, ModifiedId";
                    type = typeof(CatalogItem);
                    break;
                case CatalogItemType.DataSource:
                    obj = new RenmeDor.DataLayer.DataSource();
                    cols = "DataSrcId, DataSrcName, Description, FolderId, CreateDate, LastModifiedDate, OwnerId, ModifiedId, SourceType, ServerName, InitialCatalog";
                    type = typeof(DataSource);
                    break;
                case CatalogItemType.Shortcut:
                    obj = new RenmeDor.DataLayer.Shortcut();
                    cols = "ShortcutId, ShortcutName, Description, FolderId, CreateDate, LastModifiedDate, OwnerId, ModifiedId, ReportId";
                    type = typeof(Shortcut);
                    break;
                case CatalogItemType.FolderShortcut:
                    obj = new RenmeDor.DataLayer.FolderShortcut();
                    cols = "FolderShortcutId, FolderShortcutName, Description, ParentFolderId, CreateDate, LastModifiedDate, OwnerId, ModifiedId, FolderId";
                    type = typeof(FolderShortcut);
                    break;
                // Any catalog type not listed above is read from the folder table. Only
                // CatalogItemType.Folder then fills CompanyId.
                default:
                    obj = new RenmeDor.DataLayer.Folder();
                    cols = "FolderId, FolderName, Description, ParentFolderId, CreateDate, LastModifiedDate, OwnerId, ModifiedId, CompanyId";
                    type = typeof(CatalogItem);
                    break;
            }
            obj.Connection = cn;
            using (OleDbDataReader reader = obj.ExecuteReader(cols, condition))
            {
                while (reader.Read())
                {
                    // Permission here is always checked at level 0 (Read), even for reports, which
                    // ListReports checks at Execute. The type passed is the data-layer class, not
                    // the catalog type.
                    if (!checkPermission || IsGrant(reader, obj.GetType(), 0))
                    {
                        // The target type must have a constructor taking exactly these ten
                        // arguments in this order. The first eight columns of every column list
                        // above share the same meaning and position, and columns 8 and later are
                        // type-specific.
                        CatalogItem item = (CatalogItem)Activator.CreateInstance(type, new object[] {
							reader.GetInt32(0),										//Id
							reader.GetString(1).TrimEnd(),							//Name
							reader.GetString(2).TrimEnd(),							//Description
							catalogType,											//Type
							reader.GetInt32(3),										//ParentFolder Id
							string.Empty,											//Path
							reader.GetDateTime(4),									//Create Date
							reader.GetDateTime(5),									//Last Modified Date
							reader.GetInt32(6),										//OwnerId
							reader.GetInt32(7)});									//ModifiedId
                        // The DataSource and Shortcut casts rely on the constructed type, and the
                        // extra columns start at index 8 for every type.
                        if (item is DataSource)
                        {
                            DataSource ds = (DataSource)item;
                            ds.SourceType = GetDataSourceType(reader.GetInt32(8));	//Source Type
                            ds.ServerName = reader.GetString(9).TrimEnd();			//Server Name
                            ds.InitialCatalog = reader.GetString(10).TrimEnd();		//Initial Catalog
                        }
                        else if (item is Shortcut)
                        {
                            Shortcut shortcut = (Shortcut)item;
                            shortcut.ReportId = reader.GetInt32(8);					//Report Id
                        }
                        else if (catalogType == CatalogItemType.Folder)
                            item.CompanyId = reader.GetInt32(8);					//CompanyId
                        else if (item is FolderShortcut)
                            ((FolderShortcut)item).FolderId = reader.GetInt32(8);	//Folder Id
                        arrList.Add(item);
                    }
                }
            }
            //Sort and return
            arrList.Sort(new CatalogItemComparer());
            return arrList;
        }

        public class CatalogItemComparer : IComparer, IComparer<CatalogItem>
        {
            /// <summary>
            /// The non-generic overload casts both arguments, so sorting an ArrayList holding
            /// anything other than CatalogItem throws InvalidCastException.
            /// </summary>
            public int Compare(object x, object y)
            {
                string xname = ((CatalogItem)x).Name;
                string yname = ((CatalogItem)y).Name;
                // Names are compared ignoring case, so "sales" and "Sales" sort together.
                return string.Compare(xname, yname, true);
            }

            #region IComparer<CatalogItem> Members

            public int Compare(CatalogItem x, CatalogItem y)
            {
                return string.Compare(x.Name, y.Name, true);
            }

            #endregion
        }

        public static void ListCatalogItemsForUserByPermission(CatalogItemType itemType, PermissionInfo permission,
            Dictionary<int,CatalogItem> foundItems, OleDbConnection cn,
            Type objectType, RenmeDor.DataLayer.UserProfile profile, int parentId,
            List<int> checkedFolders, bool isOwnerOnly)
        {
            // Each folder is visited at most once per search. This stops the recursion from
            // looping if the same folder is reached twice.
            if (!checkedFolders.Contains(parentId))
                checkedFolders.Add(parentId);
            else return;

            string where = (itemType == CatalogItemType.Folder ? "ParentFolderId=" : "FolderId=") + parentId;
            // The owner filter is recomputed for each level. isOwnerOnly is passed as false to the
            // recursive calls, so it restricts only the starting folder. The personal root and
            // recycle bin are always restricted.
            bool addOwnerId = (parentId == DataLayer.Folder.PersonalRootId ||
                            parentId == DataLayer.Folder.RecycleBinId) || isOwnerOnly;
            if(addOwnerId)
                where += " AND OwnerId=" + profile.Id;
            List<CatalogItem> items = LoadCatalogItem(itemType, where, cn, false);
            foreach (CatalogItem item in items)
            {
                //already checked this item
                //maybe found through shortcut
                if (foundItems.ContainsKey(item.Id)) continue;

                if (item.CreatedBy == profile.Id)
                    foundItems.Add(item.Id, item);
                else if ((objectType == typeof(DataLayer.DataSource) && parentId == DataLayer.Folder.PublicDataSrcRootId) ||
                    GOC.IsDescendFrom(item.Id, objectType, DataLayer.Folder.PublicRootId, cn))
                {
                    Permission p = GOC.GetUserPermissions(profile, item.Id, objectType, cn);

                    // Each requested right is either Any, which accepts anything, or Yes, which
                    // requires the user to hold it. A requested state other than Any or Yes never
                    // matches, so the item is left out.
                    if (permission.Read == PermissionState.Any || 
                        (permission.Read == PermissionState.Yes && p.Read == DataLayer.PermissionState.Yes))
                        if (permission.Execute == PermissionState.Any || 
                            (permission.Execute == PermissionState.Yes && p.Execute == DataLayer.PermissionState.Yes))
                            if (permission.Write == PermissionState.Any || 
                                (permission.Write == PermissionState.Yes && p.Write == DataLayer.PermissionState.Yes))
                                if (permission.Export == PermissionState.Any || 
                                    (permission.Export == PermissionState.Yes && p.Export == DataLayer.PermissionState.Yes))
                                    foundItems.Add(item.Id, item);
                }
            }
            // When searching for folders, the folders just loaded double as the subfolders to
            // descend into, so no second query is needed.
            if (itemType != CatalogItemType.Folder)
            {
                where = "ParentFolderId=" + parentId;
                if(addOwnerId)
                    where += " AND OwnerId=" + profile.Id;
                items = LoadCatalogItem(CatalogItemType.Folder, where, cn, false);
            }
            foreach (CatalogItem item in items)
            {
                // Recursion descends into a subfolder only if the user owns it or has Read on it
                // under the public root, whether or not the subfolder itself was added to
                // foundItems.
                bool isToggleToCheck = false;
                if (item.CreatedBy == profile.Id)
                    isToggleToCheck = true;
                else if (GOC.IsDescendFrom(item.Id, typeof(DataLayer.Folder), DataLayer.Folder.PublicRootId, cn))
                    if (GOC.GetUserPermissions(profile, item.Id, typeof(DataLayer.Folder), cn).Read == DataLayer.PermissionState.Yes)
                        isToggleToCheck = true;
                if (isToggleToCheck)
                    ListCatalogItemsForUserByPermission(itemType, permission, foundItems, cn,
                        objectType, profile, item.Id, checkedFolders, false);
            }
        }
    }
}
