using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using RenmeDor.DataLayer;

namespace RenmeDor
{
    /// <summary>
    /// A signed-in user's state, cached under CurrentUserKey for as long as the ASP.NET session
    /// lives: the profile, where the requests come from, and the open reports and designers.
    /// </summary>
    public class UserSession
    {
        public UserProfile Profile;
        public string SessionId;
        public bool FromThisAnalyzer;
        public bool FromMobileDevice;
        public bool FromOEMClient;
        public string ClientAddress = string.Empty;
        public string ClientBrowser = string.Empty;
        public DateTime LogonTime = DateTime.Now;
        public Hashtable Reports = Hashtable.Synchronized(new Hashtable());
        public Hashtable Designers = Hashtable.Synchronized(new Hashtable());
        public Hashtable AdditionalCubes = Hashtable.Synchronized(new Hashtable());
        public Hashtable DesignerUIState = Hashtable.Synchronized(new Hashtable());
        public List<string> TempInstances = new List<string>();
        public List<string> UsedNames = new List<string>();
        public Hashtable TempSnapshots = Hashtable.Synchronized(new Hashtable());

        public UserSession(UserProfile profile, string sessionId)
        {
            Profile = profile;
            SessionId = sessionId;
        }

        /// <summary>
        /// The signed-in name of the current request.
        /// </summary>
        public static string CurrentUserName
        {
            get
            {
                HttpContext context = HttpContext.Current;
                return context.User == null ? string.Empty : context.User.Identity.Name;
            }
        }

        /// <summary>
        /// The cache key of the current request's user session: the user name and the ASP.NET
        /// session id.
        /// </summary>
        public static string CurrentUserKey
        {
            get
            {
                HttpContext context = HttpContext.Current;
                string sessionId = context.Session == null ? string.Empty : context.Session.SessionID;
                return CurrentUserName + "@" + sessionId;
            }
        }

        public static UserSession Current
        {
            get { return HttpRuntime.Cache[CurrentUserKey] as UserSession; }
        }

        /// <summary>
        /// Hands a changed profile to the sessions of its user.
        /// </summary>
        public static void NotifyProfileChange(UserProfile profile)
        {
            foreach (DictionaryEntry entry in HttpRuntime.Cache)
            {
                UserSession session = entry.Value as UserSession;
                if (session != null && session.Profile != null && session.Profile.Id == profile.Id)
                {
                    session.Profile = profile;
                }
            }
        }

        /// <summary>
        /// Ends the session: it lets go of its open reports and designers and leaves the cache.
        /// </summary>
        public void Logout()
        {
            Reports.Clear();
            Designers.Clear();
            TempInstances.Clear();
            UsedNames.Clear();
            List<string> keys = new List<string>();
            foreach (DictionaryEntry entry in HttpRuntime.Cache)
            {
                if (entry.Value == this)
                {
                    keys.Add((string)entry.Key);
                }
            }
            keys.ForEach(key => HttpRuntime.Cache.Remove(key));
        }

        /// <summary>
        /// Keeps a dashboard snapshot for the session under its hash.
        /// </summary>
        public void AddSnapshotToTempCache(int hash, RenmeDor.Dashboard.Snapshot.DashboardSnapshot snapshot)
        {
            TempSnapshots[hash] = snapshot;
        }

        /// <summary>
        /// Package names (any case). Adding a name already held keeps it: the list may be read after the
        /// session inserted the package, or still hold a name that another session has freed.
        /// </summary>
        public class PackageNames : Dictionary<string, object>
        {
            public PackageNames() : base(StringComparer.OrdinalIgnoreCase) { }

            public new void Add(string name, object value)
            {
                this[name] = value;
            }
        }

        private PackageNames _usedPkgName;

        /// <summary>
        /// The names of the site's data packages, read from the repository on first use;
        /// the session adds the names it gives and removes the ones it deletes.
        /// </summary>
        public PackageNames UsedPkgName
        {
            get
            {
                if (_usedPkgName == null)
                {
                    PackageNames names = new PackageNames();
                    System.Data.OleDb.OleDbConnection cn = GlobalCache.Current.GetConnection();
                    try
                    {
                        DataPackage dp = new DataPackage();
                        dp.Connection = cn;
                        using (System.Data.OleDb.OleDbDataReader r = dp.ExecuteReader("PackageName", null))
                        {
                            while (r.Read())
                            {
                                names[r.GetString(0).Trim()] = null;
                            }
                        }
                    }
                    finally
                    {
                        Utility.CloseConnection(cn);
                    }
                    _usedPkgName = names;
                }
                return _usedPkgName;
            }
        }

        /// <summary>
        /// A package name not taken yet ("DataPackage" and a number), kept as taken.
        /// </summary>
        public string AllocPkgName()
        {
            int n = 1;
            while (UsedPkgName.ContainsKey("DataPackage" + n))
            {
                n++;
            }
            UsedPkgName.Add("DataPackage" + n, null);
            return "DataPackage" + n;
        }

        private int currentLocaleId;

        /// <summary>
        /// The locale of the session's language: the one set when the user changed it, else that
        /// of the user's preferred language.
        /// </summary>
        public int CurrentLocaleId
        {
            get { return currentLocaleId != 0 ? currentLocaleId : ((SupportedLanguage)GlobalCache.Current.SiteConfiguration.SupportedLanguages[Profile.PreferedLanguage]).LocaleId; }
            set { currentLocaleId = value; }
        }
    }
}
