using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Caching;
using RenmeDor.DataLayer;
using RenmeDor.Security.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The application's one cache of site settings and catalog objects, kept in the ASP.NET
    /// cache under Key. It owns the repository connection string and the schema.
    /// </summary>
    public class GlobalCache
    {
        public const string Key = "___GlobalCache";

        /// <summary>
        /// The schema version that web/config/schema.sql creates.
        /// </summary>
        public const int SchemaVersion = 5;

        private readonly string _configFolder;

        public string BOCConnectionStringExt;
        public SiteConfig SiteConfiguration;
        public Hashtable DataSources = Hashtable.Synchronized(new Hashtable());
        public Hashtable Profiles = Hashtable.Synchronized(new Hashtable());
        public Hashtable Folders = Hashtable.Synchronized(new Hashtable());
        public Hashtable TempInstances = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// The power users counted by RecalculatePowerUsers; -1 before the first count.
        /// </summary>
        public int PowerUserCount = -1;

        public static GlobalCache Current
        {
            get { return HttpRuntime.Cache[Key] as GlobalCache; }
        }

        /// <summary>
        /// Loads the site settings. The config path ("config", "../config") always names the
        /// config folder of the application root.
        /// </summary>
        public GlobalCache(Cache cache, string configPath)
        {
            _configFolder = Path.Combine(HttpRuntime.AppDomainAppPath, "config");
            SiteConfiguration = new SiteConfig(_configFolder);
        }

        public static void Create(GlobalCache goc)
        {
            HttpRuntime.Cache.Insert(Key, goc, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
        }

        public string GetConnectionString()
        {
            return SiteConfiguration.ConnectionString + (string.IsNullOrEmpty(BOCConnectionStringExt) ? string.Empty : ";" + BOCConnectionStringExt);
        }

        /// <summary>
        /// A new, closed connection to the repository.
        /// </summary>
        public OleDbConnection GetConnection()
        {
            return new OleDbConnection(GetConnectionString());
        }

        /// <summary>
        /// Loads the cached catalog; throws when the repository schema is missing or older than
        /// SchemaVersion.
        /// </summary>
        public void InitCache()
        {
            OleDbConnection cn = GetConnection();
            try
            {
                cn.Open();
                int version;
                using (OleDbCommand cmd = new OleDbCommand("SELECT MAX(Version) FROM SchemaInfo", cn))
                {
                    version = Convert.ToInt32(cmd.ExecuteScalar());
                }
                if (version < SchemaVersion)
                {
                    throw new Exception("The repository schema is out of date.");
                }

                Hashtable languages = new Hashtable();
                using (OleDbCommand cmd = new OleDbCommand("SELECT LangId, Code, LocaleId, LangName FROM Languages", cn))
                using (OleDbDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        languages[r.GetInt32(0)] = new SupportedLanguage { Id = r.GetInt32(0), Code = r.GetString(1), LocaleId = r.GetInt32(2), Name = r.GetString(3) };
                    }
                }
                SiteConfiguration.SupportedLanguages = languages;
                Profiles.Clear();
                Folders.Clear();
                DataSources.Clear();
                HttpRuntime.Cache.Insert(LogController.CacheKey, SiteConfiguration.LogPolicy);
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        public void Upgrade()
        {
            Upgrade("config");
        }

        /// <summary>
        /// Applies the schema script of the config folder (it creates what is missing and adds
        /// the built-in rows) and records the outcome in UpgradeFlag and ExceptionMsg.
        /// </summary>
        public void Upgrade(string configPath)
        {
            OleDbConnection cn = GetConnection();
            try
            {
                cn.Open();
                string script = File.ReadAllText(Path.Combine(_configFolder, "schema.sql"));
                using (OleDbCommand cmd = new OleDbCommand(script, cn))
                {
                    cmd.ExecuteNonQuery();
                }
                SiteConfiguration.UpgradeFlag = true;
                SiteConfiguration.ExceptionMsg = string.Empty;
            }
            catch (Exception exc)
            {
                SiteConfiguration.UpgradeFlag = false;
                SiteConfiguration.ExceptionMsg = exc.Message;
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        /// <summary>
        /// Registers this server in the licence rows when it is not there yet.
        /// </summary>
        public void CheckLicenseDatabase()
        {
            OleDbConnection cn = GetConnection();
            try
            {
                cn.Open();
                string server = Environment.MachineName;
                using (OleDbCommand cmd = new OleDbCommand("SELECT COUNT(*) FROM Licenses WHERE ServerName = ?", cn))
                {
                    cmd.Parameters.AddWithValue("?", server);
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    {
                        return;
                    }
                }
                HttpContext context = HttpContext.Current;
                string port = context == null ? string.Empty : context.Request.Url.Port.ToString();
                using (OleDbCommand cmd = new OleDbCommand("INSERT INTO Licenses (ServerName, Port, VirtualDir) VALUES (?, ?, ?)", cn))
                {
                    cmd.Parameters.AddWithValue("?", server);
                    cmd.Parameters.AddWithValue("?", port);
                    cmd.Parameters.AddWithValue("?", HttpRuntime.AppDomainAppVirtualPath ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        /// <summary>
        /// Reads the licence rows (the servers of the site) into SiteConfiguration.LicensesDb.
        /// </summary>
        public void LoadLicenseDatabase()
        {
            List<LicenseInfoDb> licenses = new List<LicenseInfoDb>();
            OleDbConnection cn = GetConnection();
            try
            {
                cn.Open();
                using (OleDbCommand cmd = new OleDbCommand("SELECT ServerName, Port, VirtualDir FROM Licenses", cn))
                using (OleDbDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        licenses.Add(new LicenseInfoDb { ServerName = r.GetString(0), Port = r.GetString(1), VirtualDir = r.GetString(2) });
                    }
                }
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
            SiteConfiguration.LicensesDb = licenses;
        }

        /// <summary>
        /// Counts the power users again; unless forced, only when not yet counted.
        /// </summary>
        public void RecalculatePowerUsers(bool forced)
        {
            if (!forced && PowerUserCount >= 0)
            {
                return;
            }
            OleDbConnection cn = GetConnection();
            try
            {
                Role r = new Role();
                r.Connection = cn;
                r.Id = Role.PowerUserId;
                PowerUserCount = r.GetUserCount(GetSecurityAdapter());
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        /// <summary>
        /// The number of IT users that a power-user licence permits.
        /// </summary>
        public int BaseNumber
        {
            get { return SiteConfiguration.BaseNumber; }
        }

        /// <summary>
        /// The servers named by the licence rows may not outnumber the licensed instances.
        /// </summary>
        public bool CheckInstances()
        {
            HashSet<string> servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (LicenseInfoDb info in SiteConfiguration.LicensesDb)
            {
                servers.Add(info.ServerName);
            }
            return servers.Count <= SiteConfiguration.InstanceNumber;
        }

        public ISecurityAdapter GetSecurityAdapter()
        {
            return new AccountSecurityAdapter();
        }

        /// <summary>
        /// Drops the cached copies of the object with that id, so they are read again.
        /// </summary>
        public void NotifyObjectChange(int objId)
        {
            DataSources.Remove(objId);
            Folders.Remove(objId);
            Profiles.Remove(objId);
        }

        /// <summary>
        /// True when the object of that catalog type (a folder: itself) lies in the folder
        /// ancestorFolderId or below it.
        /// </summary>
        public bool IsDescendFrom(int id, Type type, int ancestorFolderId, OleDbConnection cn)
        {
            int folderId = id;
            if (type.Name != "Folder")
            {
                SecurityObject obj = SecurityObject.Create(type.Name, id, cn);
                if (!obj.Load())
                {
                    return false;
                }
                folderId = obj.ParentFolderId;
            }
            HashSet<int> seen = new HashSet<int>();
            while (seen.Add(folderId))
            {
                if (folderId == ancestorFolderId)
                {
                    return true;
                }
                Folder folder = (Folder)SecurityObject.Create("Folder", folderId, cn);
                if (!folder.Load())
                {
                    return false;
                }
                folderId = folder.ParentId;
            }
            return false;
        }

        /// <summary>
        /// The user's rights on the object: those its policies give the user and the user's roles
        /// (with the roles those are members of); an inherited object has its folder's rights.
        /// </summary>
        public Permission GetUserPermissions(UserProfile profile, int id, Type type, OleDbConnection cn)
        {
            profile.Connection = cn;
            ArrayList roles = profile.GetRoles(true);
            SecurityObject obj = SecurityObject.Create(type.Name, id, cn);
            HashSet<int> seen = new HashSet<int>();
            Permission p = Permission.Empty;
            while (obj.Load())
            {
                if (!obj.IsInherited || !seen.Add(obj.ParentFolderId))
                {
                    ObjectPolicy.DecodePermission(obj.GetPermissionBits(profile.Id, roles), out p.Read, out p.Execute, out p.Export, out p.Write, out p.Write2, out p.Delete);
                    break;
                }
                obj = SecurityObject.Create("Folder", obj.ParentFolderId, cn);
            }
            return p;
        }

        /// <summary>
        /// The profile with that id, cached in Profiles; null when there is none.
        /// </summary>
        public UserProfile GetUserProfile(int id)
        {
            OleDbConnection cn = GetConnection();
            try
            {
                return GetUserProfile(id, cn);
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        public UserProfile GetUserProfile(int id, OleDbConnection cn)
        {
            UserProfile profile = (UserProfile)Profiles[id];
            if (profile == null)
            {
                profile = new UserProfile();
                profile.Id = id;
                profile.Connection = cn;
                if (!profile.Load())
                {
                    return null;
                }
                profile.SecurityAdapter = GetSecurityAdapter();
                Profiles[id] = profile;
            }
            profile.Connection = cn;
            return profile;
        }

        /// <summary>
        /// The profile with that user name, from the cache or the repository.
        /// </summary>
        public UserProfile FindProfileByUsername(string userName, bool loadFromDb)
        {
            foreach (UserProfile cached in Profiles.Values.Cast<UserProfile>().ToList())
            {
                if (string.Equals(cached.UserName.Trim(), userName, StringComparison.OrdinalIgnoreCase))
                {
                    return cached;
                }
            }
            if (!loadFromDb)
            {
                return null;
            }
            OleDbConnection cn = GetConnection();
            try
            {
                UserProfile profile = new UserProfile();
                profile.Connection = cn;
                ArrayList found = profile.FindAll(new[] { "UserName" }, userName);
                return found.Count == 0 ? null : GetUserProfile(((UserProfile)found[0]).Id, cn);
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        /// <summary>
        /// Drops the cached profiles after a change to roles or memberships, so they are read again.
        /// </summary>
        public void NotifyUserChange()
        {
            Profiles.Clear();
        }

        /// <summary>
        /// Loads up to wantedAmount profiles (all when it is negative) into Profiles afresh, in id
        /// order after lastUserId (from the first when it is -1), and moves lastUserId to the last
        /// one loaded; returns how many were loaded. Each batch loads alike, single or not.
        /// </summary>
        public int LoadUserProfilesIntoCache(ref int lastUserId, int wantedAmount, bool single)
        {
            OleDbConnection cn = GetConnection();
            try
            {
                List<int> ids = new List<int>();
                string sql = "SELECT UserId FROM Profiles" + (lastUserId == -1 ? string.Empty : " WHERE UserId > ?") + " ORDER BY UserId";
                cn.Open();
                using (OleDbCommand cmd = new OleDbCommand(sql, cn))
                {
                    if (lastUserId != -1)
                    {
                        cmd.Parameters.AddWithValue("?", lastUserId);
                    }
                    using (OleDbDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read() && (wantedAmount < 0 || ids.Count < wantedAmount))
                        {
                            ids.Add(r.GetInt32(0));
                        }
                    }
                }
                foreach (int id in ids)
                {
                    Profiles.Remove(id);
                    GetUserProfile(id, cn);
                    lastUserId = id;
                }
                return ids.Count;
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        /// <summary>
        /// The folder with that id, read from the repository (Load finds nothing for a missing one);
        /// its connection is closed again.
        /// </summary>
        public Folder GetFolder(int id)
        {
            Folder folder = new Folder();
            folder.Id = id;
            folder.Connection = GetConnection();
            try
            {
                folder.Load();
            }
            finally
            {
                folder.Connection.Close();
            }
            return folder;
        }

        /// <summary>
        /// The schema reader of a data source's adapter and the connection information of the
        /// source's initial catalog.
        /// </summary>
        public RenmeDor.Adapter.StdInterface.ISchemaReader GetSchemaReader(int dataSourceId, out RenmeDor.Adapter.StdInterface.ConnectionInfo ci)
        {
            RenmeDor.Dashboard.StdInterface.SharedConnection sc = new RenmeDor.Dashboard.StdInterface.SharedConnection(dataSourceId, string.Empty);
            ci = sc.ConnectionInfo;
            return sc.SchemaReader;
        }

        /// <summary>
        /// The statement runner of a data source's adapter (null when the adapter has none) and, in
        /// ci, where it connects.
        /// </summary>
        public RenmeDor.Adapter.StdInterface.IMdxQuery GetMdxQuery(int dataSourceId, out RenmeDor.Adapter.StdInterface.ConnectionInfo ci)
        {
            RenmeDor.Dashboard.StdInterface.SharedConnection sc = new RenmeDor.Dashboard.StdInterface.SharedConnection(dataSourceId, null);
            ci = sc.ConnectionInfo;
            return sc.SchemaReader as RenmeDor.Adapter.StdInterface.IMdxQuery;
        }
    }
}
