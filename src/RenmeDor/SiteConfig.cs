using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RenmeDor.DataLayer;
using RenmeDor.Security.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The site settings read from the config folder (system.config), and the licence state.
    /// No licence key is registered on this site: it is an expired evaluation, and only a
    /// registered licence changes the licence fields.
    /// </summary>
    public class SiteConfig
    {
        public const string FileName = "system.config";

        private string _configFolder;

        public string ConnectionString = string.Empty;
        public bool UpgradeFlag;
        public string ExceptionMsg = string.Empty;
        public string LicenseErrMsg = string.Empty;
        public string Version = "5.0";
        public string Build = "0";
        public string ServicePack = string.Empty;

        // Licence state.
        public int SL;
        public int PWS = int.MaxValue;
        public int BaseNumber = int.MaxValue;
        public int EUL = int.MaxValue;
        public int MobileLicense = int.MaxValue;
        public int TotalConcurrentNumber = int.MaxValue;
        public int ReportLimit;
        public int SNBuildNum;
        public int InstanceNumber = 1;
        public bool IsValidSNBuildNum = true;
        public bool IsPPSVersion;
        public bool IsEvalVersion = true;
        public bool IsBundleEval;
        public bool IsPOCLicense;
        public bool IsNamedUserLicense;
        public bool IsBlockUnknownUser;
        public bool IsSNIndPUEU;
        public bool Expired = true;
        public bool YearExpired;
        public bool IsAllActivationCodeValid = true;
        public List<LicenseInfoDb> LicensesDb = new List<LicenseInfoDb>();

        // Deployment mode.
        public bool IsSaaS;
        public bool IsSaaSSSO;
        public bool IsLDAP;
        public bool IsExtAuth;
        public bool IsMultiComp;
        public bool IsDataPackage;
        public bool Mob;

        // Profile defaults.
        public int PreferedLanguage;
        public int DefaultCurrentFormat;
        public int RowsPerPage = 15;
        public int DefaultHomePage;
        public bool DefaultInherited = true;
        public int ReportAdmin = -1;

        public Hashtable SupportedLanguages = new Hashtable();
        public LogController LogPolicy = new LogController();
        public IDictionary RegisteredAdapters = new Hashtable { { "3", new RenmeDor.Adapter.StdInterface.AdapterRegistry("yukon", typeof(RenmeDor.Adapter.StdInterface.AdomdSchemaReader)) } };
        public Hashtable MailConfig = new Hashtable();
        public bool IsOneDataSource;
        public string FixedASDBName = string.Empty;
        public string FixedCubeName = string.Empty;
        public bool IsConfigFullControl;

        public bool Configured
        {
            get { return !string.IsNullOrEmpty(ConnectionString); }
        }

        /// <summary>
        /// Reads the settings of the config folder; a missing file leaves the site unconfigured.
        /// </summary>
        public SiteConfig(string configFolder)
        {
            _configFolder = configFolder;
            string path = Path.Combine(configFolder, FileName);
            if (!File.Exists(path))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement root = doc.DocumentElement;
            ConnectionString = Read(root, "ConnectionString", ConnectionString);
            PreferedLanguage = int.Parse(Read(root, "PreferedLanguage", "0"));
            DefaultCurrentFormat = int.Parse(Read(root, "DefaultCurrentFormat", "0"));
            RowsPerPage = int.Parse(Read(root, "RowsPerPage", "15"));
            DefaultHomePage = int.Parse(Read(root, "DefaultHomePage", "0"));
            IsMultiComp = bool.Parse(Read(root, "IsMultiComp", "false"));
            IsOneDataSource = bool.Parse(Read(root, "IsOneDataSource", "false"));
            FixedASDBName = Read(root, "FixedASDBName", string.Empty);
            FixedCubeName = Read(root, "FixedCubeName", string.Empty);
            Beta = bool.Parse(Read(root, "Beta", "false"));
            RuntimeBehaviors.AutoSaveRepeat = int.Parse(Read(root, "AutoSaveRepeat", "0"));
            XmlElement policy = root["LogPolicy"];
            foreach (FieldInfo field in LogPolicyFields)
            {
                if (policy != null && policy.HasAttribute(field.Name))
                {
                    field.SetValue(LogPolicy, Convert.ChangeType(policy.GetAttribute(field.Name), field.FieldType));
                }
            }
            LoadMailConfig(Path.Combine(configFolder, "mailconfig.config"));
        }

        /// <summary>
        /// Reads the mail server settings that ConfigMailServer writes, under the same keys.
        /// </summary>
        private void LoadMailConfig(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement mail = doc.DocumentElement;
            MailConfig["ServerName"] = mail.GetAttribute("ServerName");
            MailConfig["Port"] = int.Parse(mail.GetAttribute("Port"));
            MailConfig["UserId"] = mail.GetAttribute("UserId");
            MailConfig["Password"] = CryptoService.Decrypt(mail.GetAttribute("Password"));
            MailConfig["DefaultSender"] = mail.GetAttribute("DefaultSender");
            MailConfig["SmtpAuthenticate"] = int.Parse(mail.GetAttribute("SmtpAuthenticate"));
            MailConfig["SendUsing"] = int.Parse(mail.GetAttribute("SendUsing"));
            MailConfig["UseSSL"] = mail.GetAttribute("UseSSL") == "1";
        }

        private static FieldInfo[] LogPolicyFields
        {
            get { return typeof(LogController).GetFields(BindingFlags.Public | BindingFlags.Instance); }
        }

        private static string Read(XmlElement root, string name, string defaultValue)
        {
            XmlNode node = root.SelectSingleNode(name);
            return node == null ? defaultValue : node.InnerText.Trim();
        }

        /// <summary>
        /// Reloads the registered adapters and components of the config folder.
        /// </summary>
        public void LoadRegisteredComponents(string configPath)
        {
            RegisteredAdapters = new Hashtable { { "3", new RenmeDor.Adapter.StdInterface.AdapterRegistry("yukon", typeof(RenmeDor.Adapter.StdInterface.AdomdSchemaReader)) } };
        }

        /// <summary>
        /// Writes the system parameters (the log policy) into system.config of the config folder;
        /// like the GlobalCache's, the config path always names the config folder of the
        /// application root.
        /// </summary>
        public void SaveSystemParameters(string configPath)
        {
            string path = Path.Combine(_configFolder, FileName);
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement policy = doc.DocumentElement["LogPolicy"] ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("LogPolicy"));
            foreach (FieldInfo field in LogPolicyFields)
            {
                policy.SetAttribute(field.Name, Convert.ToString(field.GetValue(LogPolicy)).ToLower());
            }
            doc.Save(path);
        }

        /// <summary>
        /// The registry of the dashboard component type of that name; null when there is no such type.
        /// </summary>
        public RenmeDor.Dashboard.StdInterface.ComponentRegistry FindComponentRegistryByName(string name)
        {
            return RenmeDor.Dashboard.StdInterface.ComponentRegistry.Find(name);
        }

        /// <summary>
        /// The kinds of data-package source offered, by id: uploaded text files and SQL Server databases.
        /// </summary>
        public IDictionary RegisteredUniversalDataAdapters = new SortedList
        {
            { "1", new UniversalDataRegistry("1", "Text File", "file", "file.svg", typeof(RenmeDor.UniversalData.Adapter.FileAdapter)) },
            { "2", new UniversalDataRegistry("2", "SQL Server", "relational", "sqlserver.svg", typeof(RenmeDor.UniversalData.Adapter.RelationalAdapter)) }
        };

        public UniversalDataRegistry FindUniversalDataRegistryByTypeName(string adapterClassName)
        {
            foreach (UniversalDataRegistry registry in RegisteredUniversalDataAdapters.Values)
            {
                if (registry.AdapterType.Name == adapterClassName)
                {
                    return registry;
                }
            }
            return null;
        }

        public UniversalDataRegistry GetUniversalDataRegistry(int id)
        {
            return (UniversalDataRegistry)RegisteredUniversalDataAdapters[id.ToString()];
        }

        /// <summary>
        /// The repository database's server and sign-in.
        /// </summary>
        public DBConfig CurrentDatabaseConfig
        {
            get { return new DBConfig(ConnectionString); }
        }

        /// The features of the next version are on (Beta in system.config).
        /// </summary>
        public bool Beta;

        /// <summary>
        /// The number formats users may choose: the specific cultures, one a locale id.
        /// </summary>
        public static System.Globalization.CultureInfo[] GetCultures()
        {
            return System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures)
                .Where(c => c.LCID != 4096).GroupBy(c => c.LCID).Select(g => g.First()).OrderBy(c => c.DisplayName).ToArray();
        }

        /// <summary>
        /// How the site behaves at run time: AutoSaveRepeat in system.config, the minutes between the
        /// prompts to save an open report (0: no prompt).
        /// </summary>
        public RuntimeBehaviorSettings RuntimeBehaviors = new RuntimeBehaviorSettings();

        public class RuntimeBehaviorSettings
        {
            public int AutoSaveRepeat;
        }
    }
}
