using System.IO;
using System.Web;
using System.Xml.Serialization;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// The site's data-package settings (config/datapackage.config): the staging server and the
    /// Analysis Services administration data sources that packages are processed on.
    /// </summary>
    public class DataPackageConfig
    {
        public const string FileName = "datapackage.config";

        public TempDBSetting TempDatabase = new TempDBSetting();
        public AnalysisAdmin AnalysisAdmin = new AnalysisAdmin();
        public AnalysisAdmin TabularAdmin = new AnalysisAdmin();

        public AnalysisAdmin GetSSASAdmin(bool tabular)
        {
            return tabular ? TabularAdmin : AnalysisAdmin;
        }

        /// <summary>
        /// The settings of the config folder; the defaults when the file is missing.
        /// </summary>
        public static DataPackageConfig GetCurrent()
        {
            string path = Path.Combine(HttpRuntime.AppDomainAppPath, "config", FileName);
            if (!File.Exists(path))
            {
                return new DataPackageConfig();
            }
            using (FileStream fs = File.OpenRead(path))
            {
                return (DataPackageConfig)new XmlSerializer(typeof(DataPackageConfig)).Deserialize(fs);
            }
        }
    }

    /// <summary>
    /// The staging server: the repository's server (UseDefault) or this one, with SQL Server sign-in
    /// (SqlPassword encrypted) or Windows sign-in.
    /// </summary>
    public class TempDBSetting
    {
        public bool UseDefault = true;
        public string ServerName = string.Empty;
        public bool SqlAuthentication = true;
        public string SqlAdmin = string.Empty;
        public string SqlPassword = string.Empty;
    }

    /// <summary>
    /// The repository data source of the Analysis Services server that packages are processed on.
    /// </summary>
    public class AnalysisAdmin
    {
        public int DataSourceId = -1;
    }
}
