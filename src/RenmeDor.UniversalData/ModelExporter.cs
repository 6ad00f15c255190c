using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using System.Xml.Serialization;
using RenmeDor.DataLayer;
using RenmeDor.Security.StdInterface;
using RenmeDor.UniversalData.Adapter;
using UIControls;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// Exports data packages (their rows and definitions) into a package file,
    /// ~/temporary/{session id}.dpkg, that ModelImporter reads on another site. It runs on a worker
    /// thread; the session's exporter is Current.
    /// </summary>
    public class ModelExporter
    {
        private const string SessionKey = "__ModelExporter";

        public ExportSettings Settings = new ExportSettings();
        public ImporterStatus Status = ImporterStatus.Inititializing;
        public string ErrorMessage;

        /// <summary>
        /// The package file, as a path of the site.
        /// </summary>
        public string FileName;

        /// <summary>
        /// The names of the packages exported so far.
        /// </summary>
        public List<string> Packages = new List<string>();

        private readonly OleDbConnection _connection;
        private readonly int[] _ids;
        private readonly string _path;

        [XmlIgnore]
        public LanguageProcessor2 Language;

        public ModelExporter()
        {
        }

        /// <summary>
        /// Exports the packages of these ids through the repository connection (closed when done),
        /// at once on a worker thread when start is true.
        /// </summary>
        public ModelExporter(OleDbConnection cn, int[] ids, bool start, LanguageProcessor2 language)
        {
            _connection = cn;
            _ids = ids;
            Language = language;
            HttpContext context = HttpContext.Current;
            FileName = string.Format("~/temporary/{0}.dpkg", context.Session.SessionID);
            _path = context.Server.MapPath(FileName);
            context.Session[SessionKey] = this;
            if (start)
            {
                Thread worker = new Thread(Run);
                worker.IsBackground = true;
                worker.Start();
            }
        }

        public static ModelExporter Current
        {
            get { return HttpContext.Current.Session[SessionKey] as ModelExporter; }
        }

        private void Run()
        {
            try
            {
                Status = ImporterStatus.Importing;
                List<DataPackage> packages = new List<DataPackage>();
                foreach (int id in _ids)
                {
                    DataPackage dp = new DataPackage();
                    dp.Connection = _connection;
                    dp.Binder = new DeserializationBinder();
                    dp.Id = id;
                    if (dp.Load())
                    {
                        packages.Add(dp);
                    }
                }
                XElement root = new XElement("DataPackages");
                foreach (DataPackage dp in packages)
                {
                    DataPackageDefV2 def = (DataPackageDefV2)dp.PackageDef;
                    if (Settings.DecryptedPassword)
                    {
                        ModelImporter.ChangePasswords(def, CryptoService.Decrypt);
                    }
                    MemoryStream ms = new MemoryStream();
                    new BinaryFormatter().Serialize(ms, def);
                    root.Add(new XElement("DataPackage", new XAttribute("Name", dp.Name), new XAttribute("Description", dp.Description),
                        new XAttribute("Version", dp.Version), new XAttribute("StorageType", dp.StorageType), new XAttribute("PrimaryAdapter", dp.PrimaryAdapter),
                        new XAttribute("DecryptedPassword", Settings.DecryptedPassword), new XElement("Definition", Convert.ToBase64String(ms.ToArray()))));
                    Packages.Add(dp.Name);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                new XDocument(root).Save(_path);
                Status = ImporterStatus.Finished;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                Status = ImporterStatus.Error;
            }
            finally
            {
                Utility.CloseConnection(_connection);
            }
        }
    }

    public class ExportSettings
    {
        /// <summary>
        /// Whether the file holds the sources' passwords readable (for a site with another key).
        /// </summary>
        public bool DecryptedPassword;
    }
}
