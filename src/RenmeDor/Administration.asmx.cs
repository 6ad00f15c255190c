/*
 * Exposes session-enabled web methods that list the folders and reports the current user may see,
 * each returned as an XML document. Each web method calls PreCheck first, so the application-wide
 * cache and the per-user session exist before CurrentSession or GOC are read. It then reads rows
 * through a pooled connection and passes every row to IsGrant, which opens its own second
 * connection. Rows that pass are turned into elements by CreateFolderElement or
 * CreateReportElement and appended under a single root.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Xml;
using RenmeDor.DataLayer;
using RenmeDor.Security.StdInterface;

namespace RenmeDor
{
	/// <summary>
	/// Administration 的摘要说明。
	/// </summary>
	public class Administration : System.Web.Services.WebService
	{
		public Administration()
		{
			//CODEGEN: 该调用是 ASP.NET Web 服务设计器所必需的
			InitializeComponent();
		}

		#region 组件设计器生成的代码
		private IContainer components = null;
				
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		#endregion
        
        /// <summary>
        /// Looks the user's session object up in the ASP.NET cache under the id that Global derives
        /// from the user and request; it returns null when nothing is cached under that id.
        /// </summary>
        public UserSession CurrentSession
        {
            get
            {
                string userName = Global.GetUserSessionId(User, Context.Request);
                Object obj = Context.Cache[userName];
                if (obj != null)
                    return (UserSession)obj;
                else
                    return null;
            }
        }

        /// <summary>
        /// Returns the shared GlobalCache from the ASP.NET cache, or null when no cache or entry
        /// exists yet; PreCheck uses the null result to trigger system startup.
        /// </summary>
        private GlobalCache GOC
        {	// Global Object Cache
            get
            {
                if (Context.Cache == null)
                    return null;
                Object obj = Context.Cache[GlobalCache.Key];
                if ( obj != null )
                    return (GlobalCache) obj;
                else
                    return null;
            }
        }

        /// <summary>
        /// Starts the system when the global cache is missing, and initializes the user session
        /// when Session has no "CurrentLanguage" entry; both web methods depend on this running
        /// before GOC or CurrentSession is used.
        /// </summary>
        private void PreCheck()
        {
            if (GOC==null) 
                Global.StartupSystem(Context.Session, Context.Cache, "../config");
            if (Session["CurrentLanguage"]==null)
                Global.InitUserSession(Context.User, Context.Request, Context.Session, Context.Cache);
        }

        /// <summary>
        /// FolderId and FolderName are cast directly, so both must be non-null; Description and
        /// ParentFolderId go through ToString, so a DBNull becomes an empty attribute.
        /// </summary>
        private XmlElement CreateFolderElement(XmlDocument doc, OleDbDataReader reader)
        {
            int folderId = (int)reader["FolderId"];
            string folderName = (string)reader["FolderName"];
            // 系统文件夹名称做特殊本地化处理
            folderName = Folder.LocalizeFolderName(folderId, folderName);

            XmlElement elem = doc.CreateElement("Folder");
            XmlAttribute attr = doc.CreateAttribute("Id");
            attr.Value = folderId.ToString();
            elem.Attributes.Append(attr);
            attr = doc.CreateAttribute("Name");
            attr.Value = folderName;
            elem.Attributes.Append(attr);
            attr = doc.CreateAttribute("Description");
            attr.Value = reader["Description"].ToString();
            elem.Attributes.Append(attr);
            attr = doc.CreateAttribute("ParentId");
            attr.Value = reader["ParentFolderId"].ToString();
            elem.Attributes.Append(attr);
            return elem;
        }

        /// <summary>
        /// All four values go through ToString, so a DBNull column yields an empty attribute rather
        /// than an exception.
        /// </summary>
        private XmlElement CreateReportElement(XmlDocument doc, OleDbDataReader reader)
        {
            XmlElement elem = doc.CreateElement("Report");
            XmlAttribute attr = doc.CreateAttribute("Id");
            attr.Value = reader["ReportId"].ToString();
            elem.Attributes.Append(attr);
            attr = doc.CreateAttribute("Name");
            attr.Value = reader["ReportName"].ToString();
            elem.Attributes.Append(attr);
            attr = doc.CreateAttribute("Description");
            attr.Value = reader["Description"].ToString();;
            elem.Attributes.Append(attr);
            attr = doc.CreateAttribute("FolderId");
            attr.Value = reader["FolderId"].ToString();
            elem.Attributes.Append(attr);
            return elem;
        }
        
		/// <summary>
		/// WebMethod(true) enables session state, which PreCheck needs in order to read Session.
		/// </summary>
		[WebMethod(true)]
		public XmlDocument EnumFolders() 
        { 
            this.PreCheck();

            XmlDocument doc = new XmlDocument();
            OleDbDataReader reader = null;
            OleDbConnection conn = GOC.GetConnection();
            try
            {
                Folder folder = new Folder();
                folder.Connection = conn;
                // The column order matters: IsGrant reads column 0 as the object id and the
                // "OwnerId" column by name.
                reader = folder.ExecuteReader("FolderId, FolderName, Description, ParentFolderId, OwnerId", string.Empty);

                XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "utf-8", "yes");
                doc.AppendChild(dec);
                XmlElement root = doc.CreateElement("Folders");
                doc.AppendChild(root);
                while (reader.Read())
                {
                    // Level 0 selects the Read permission in IsGrant.
                    if (this.IsGrant(reader, typeof(Folder), 0))
                    {
                        XmlElement elem = CreateFolderElement(doc, reader);
                        root.AppendChild(elem);
                    }
                }
            }
            finally
            {
                Utility.CloseConnection(conn);
            }

            return doc;
		}

        /// <summary>
        /// Owners are granted at once. Otherwise, an object is granted only when it descends from
        /// the public root and its permission at the given index is Yes. The index maps 0 to Read,
        /// 1 to Execute and 2 to Write; for example, level 1 checks p.Execute. Objects outside the
        /// public root return false.
        /// </summary>
        private bool IsGrant(OleDbDataReader reader, Type type, int level)
        {
            UserProfile profile = this.CurrentSession.Profile;
            if (profile.Id == (int)reader["OwnerId"])
                return true;

            OleDbConnection conn = GOC.GetConnection();
            try
            {
                // Column 0 is the id of the object itself: FolderId for folders and ReportId for
                // reports.
                int id = reader.GetInt32(0);
                bool ifdesc = GOC.IsDescendFrom(
                    id,
                    type,
                    Folder.PublicRootId,
                    conn);
                if (ifdesc)
                {
                    Permission p = GOC.GetUserPermissions(
                        profile,
                        id,
                        type,
                        conn);
                    PermissionState[] ps = { p.Read, p.Execute, p.Write };
                    return (ps[level] == PermissionState.Yes);
                }
            }
            finally
            {
                Utility.CloseConnection(conn);
            }
            return false;
        }
        
		[WebMethod(true)]
		public XmlDocument EnumReports() 
        {
            this.PreCheck();

            XmlDocument doc = new XmlDocument();
            OleDbDataReader reader = null;
            OleDbConnection conn = GOC.GetConnection();
            try
            {
                Report r = new Report();
                r.Connection = conn;
                reader = r.ExecuteReader(
                    "ReportId, ReportName, Description, FolderId, OwnerId",
                    string.Empty);

                XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "utf-8", "yes");
                doc.AppendChild(dec);
                XmlElement root = doc.CreateElement("Reports");
                doc.AppendChild(root);
                // The root carries a Token attribute produced by CryptoService.Encrypt from a
                // fixed string.
                XmlAttribute att = doc.CreateAttribute("Token");
                att.Value = RenmeDor.Security.StdInterface.CryptoService.Encrypt("OUT");
                root.Attributes.Append(att);
                while (reader.Read())
                {
                    // Reports require the Execute permission (level 1), not Read.
                    if (this.IsGrant(reader, typeof(Report), 1))
                    {
                        XmlElement elem = CreateReportElement(doc, reader);
                        root.AppendChild(elem);
                    }
                }
            }
            finally
            {
                Utility.CloseConnection(conn);
            }

            return doc;
		}        
	}
}
