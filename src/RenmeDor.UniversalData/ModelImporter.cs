using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using System.Xml.Serialization;
using RenmeDor.DataLayer;
using RenmeDor.Essential;
using RenmeDor.Security.StdInterface;
using RenmeDor.UniversalData.Adapter;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// Imports the packages of a package file (ModelExporter's) uploaded to the session as
    /// ~/temporary/{session id}.dpkg: each becomes a package of the owner, its sources renamed by the
    /// find/replace mappings, its rows imported again from them. It runs on a worker thread; the
    /// session's importer of its uploaded file is Current.
    /// </summary>
    public class ModelImporter
    {
        private const string SessionKey = "__ModelImporter";

        public ImportSettings Settings = new ImportSettings();
        public ImporterStatus Status = ImporterStatus.Finished;
        public string ErrorMessage;

        /// <summary>
        /// The indices of the packages picked for find/replace.
        /// </summary>
        public int[] TempIDs;

        /// <summary>
        /// Text of server and database names to replace (find, replace).
        /// </summary>
        [XmlIgnore]
        public IDictionary<string, string> Mappings = new Dictionary<string, string>();

        public List<ImportingPackage> Items = new List<ImportingPackage>();

        private XDocument _file;
        private DateTime _stamp;
        private UserSession _session;

        public ModelImporter()
        {
        }

        /// <summary>
        /// The importer of the session's uploaded package file (read again when a new one is
        /// uploaded); null when there is none.
        /// </summary>
        public static ModelImporter Current
        {
            get
            {
                HttpContext context = HttpContext.Current;
                string path = context.Server.MapPath(string.Format("~/temporary/{0}.dpkg", context.Session.SessionID));
                ModelImporter mi = context.Session[SessionKey] as ModelImporter;
                if (!File.Exists(path))
                {
                    return mi;
                }
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                if (mi == null || mi._stamp != stamp)
                {
                    mi = new ModelImporter();
                    mi._stamp = stamp;
                    mi._file = XDocument.Load(path);
                    int index = 0;
                    foreach (XElement p in mi._file.Root.Elements("DataPackage"))
                    {
                        mi.Items.Add(new ImportingPackage { Index = index++, Name = (string)p.Attribute("Name"), Description = (string)p.Attribute("Description"), Status = string.Empty });
                    }
                    context.Session[SessionKey] = mi;
                }
                return mi;
            }
        }

        /// <summary>
        /// The packages of the file, each marked when a package of its name exists on this site.
        /// </summary>
        public List<ImportingPackage> GetImportingList()
        {
            OleDbConnection cn = GlobalCache.Current.GetConnection();
            try
            {
                DataPackage dp = new DataPackage();
                dp.Connection = cn;
                Items.ForEach(i => i.Exists = dp.IsNameExists(i.Name));
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
            return Items;
        }

        /// <summary>
        /// Imports the packages of these indices on a worker thread.
        /// </summary>
        public void Import(int[] ids)
        {
            _session = UserSession.Current;
            Status = ImporterStatus.Inititializing;
            ErrorMessage = null;
            Thread worker = new Thread(() => Run(ids));
            worker.IsBackground = true;
            worker.Start();
        }

        private void Run(int[] ids)
        {
            Status = ImporterStatus.Importing;
            List<XElement> packages = _file.Root.Elements("DataPackage").ToList();
            foreach (int id in ids)
            {
                ImportingPackage item = null;
                try
                {
                    item = Items[id];
                    item.Status = ImportPackage(packages[id]);
                }
                catch (Exception ex)
                {
                    if (item != null)
                    {
                        item.Status = ex.Message;
                    }
                    ErrorMessage = ex.Message;
                }
            }
            Status = ImporterStatus.Finished;
        }

        private string ImportPackage(XElement p)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new DeserializationBinder();
            DataPackageDefV2 def = (DataPackageDefV2)formatter.Deserialize(new MemoryStream(Convert.FromBase64String((string)p.Element("Definition"))));
            if ((bool)p.Attribute("DecryptedPassword"))
            {
                ChangePasswords(def, CryptoService.Encrypt);
            }
            foreach (RelationalAdapter adapter in def.Adapters.Select(g => g.Adapter).OfType<RelationalAdapter>())
            {
                adapter.ServerInfo.ServerName = Map(adapter.ServerInfo.ServerName);
                adapter.ServerInfo.DatabaseName = Map(adapter.ServerInfo.DatabaseName);
            }
            foreach (DbEntity entity in def.Adapters.SelectMany(g => g.Entities))
            {
                entity.Database = Map(entity.Database);
            }

            string status = "Imported";
            OleDbConnection cn = GlobalCache.Current.GetConnection();
            try
            {
                DataPackage dp = new DataPackage();
                dp.Connection = cn;
                dp.Name = (string)p.Attribute("Name");
                if (dp.IsNameExists(dp.Name))
                {
                    if (Settings.DuplicateIgnored)
                    {
                        return "Ignored";
                    }
                    Replace(cn, dp.Name);
                    status = "Replaced";
                }
                dp.Id = Guid.NewGuid().ToString().GetHashCode();
                dp.Description = (string)p.Attribute("Description");
                dp.Version = (int)p.Attribute("Version");
                dp.StorageType = (int)p.Attribute("StorageType");
                dp.PrimaryAdapter = (int)p.Attribute("PrimaryAdapter");
                dp.OwnerId = Settings.Owner > 0 ? Settings.Owner : Settings.CurrentUserId;
                def.LocalDbName = SSASString.GetSafeName(string.Format("{0}_{1}", _session.Profile.UserName, dp.Name), "_").Replace(" ", "_").Replace("-", "_");
                def.Processed = false;
                def.NewCopied = false;
                dp.PackageDef = def;
                DataPackageHandler.GetLocalSqlInfo(def);
                dp.Insert();
                _session.UsedPkgName[dp.Name] = null;

                foreach (AdapterGroup group in def.Adapters)
                {
                    DataImporter importer = def.GetImporter(group, null);
                    if (importer != null)
                    {
                        importer.Run();
                        if (importer.ErrorOCcurred)
                        {
                            status = importer.ErrorMessage;
                        }
                    }
                }
                dp.Update();
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
            return status;
        }

        /// <summary>
        /// Deletes the package of that name and its staging database.
        /// </summary>
        private void Replace(OleDbConnection cn, string name)
        {
            DataPackage old = (DataPackage)new DataPackage { Connection = cn }.FindAll(new[] { "Name" }, name)[0];
            DataPackageDefV2 oldDef = (DataPackageDefV2)old.PackageDef;
            DataPackageHandler.GetLocalSqlInfo(oldDef);
            oldDef.DeleteTempDatabase();
            old.Delete();
        }

        private string Map(string value)
        {
            foreach (KeyValuePair<string, string> m in Mappings)
            {
                if (!string.IsNullOrEmpty(m.Key) && value != null)
                {
                    value = Regex.Replace(value, Regex.Escape(m.Key), (m.Value ?? string.Empty).Replace("$", "$$"), RegexOptions.IgnoreCase);
                }
            }
            return value;
        }

        /// <summary>
        /// Turns the passwords of the package's database sources (encrypted or readable).
        /// </summary>
        internal static void ChangePasswords(DataPackageDefV2 def, Func<string, string> change)
        {
            foreach (RelationalAdapter adapter in def.Adapters.Select(g => g.Adapter).OfType<RelationalAdapter>())
            {
                adapter.ServerInfo.Password = change(adapter.ServerInfo.Password);
            }
        }
    }

    public class ImportSettings
    {
        public int Owner;
        public int CurrentUserId;

        /// <summary>
        /// Whether the file's passwords are readable (as the exporting site was told).
        /// </summary>
        public bool DecryptedPassword;

        /// <summary>
        /// Whether a package whose name is taken is left out (else it replaces the one there).
        /// </summary>
        public bool DuplicateIgnored;
    }

    /// <summary>
    /// A package of the uploaded file and what its import did.
    /// </summary>
    public class ImportingPackage
    {
        public int Index;
        public string Name;
        public string Description;
        public bool Exists;
        public string Status;
    }
}
