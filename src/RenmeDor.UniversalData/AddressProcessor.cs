using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using RenmeDor.UniversalData.Adapter;
using UIControls;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// Makes geography hierarchies of a package's address columns. Without geocoding, the levels are
    /// columns of the fact view (country, state, city …); the places they hold, with their rows, go
    /// into the folder {Config["Directory"]}/{database}__{hierarchy} of the site, where the maps read
    /// them. Geocoding an address column takes a geocoding service, which this site has not.
    /// </summary>
    public class AddressProcessor
    {
        /// <summary>
        /// Settings: Directory, the site folder (virtual path) of the geography folders.
        /// </summary>
        public static readonly NameValueCollection Config = new NameValueCollection { { "Directory", "~/geography" } };

        private static readonly Dictionary<int, string> Statuses = new Dictionary<int, string>();

        private readonly HttpContext _context;

        public DataPackageDefV2 DPDef;
        public FactView CurrentFactView;
        public GenericEntity FactEntity;
        public LanguageProcessor2 Language;

        public AddressProcessor(HttpContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Geocodes the address column into the parts asked for (find); refused, for the site has no
        /// geocoding service.
        /// </summary>
        public void Run(string name, string sourceColumn, string language, Dictionary<string, bool> find, bool reprocess)
        {
            throw new NotSupportedException("No geocoding service is set for this site: make the geography of columns that hold its levels.");
        }

        /// <summary>
        /// Makes (or remakes) the geography hierarchy of the level columns, top first, and writes its
        /// places (the level values of the fact rows and their row counts) as places.csv of its folder.
        /// The package counts as being processed meanwhile.
        /// </summary>
        public void RunWithoutGeocode(string name, string[] levels)
        {
            int id = DPDef.PackageId;
            List<int> processing = Processing();
            lock (processing)
            {
                processing.Add(id);
            }
            try
            {
                List<EntityColumn> columns = new List<EntityColumn>();
                foreach (string level in levels)
                {
                    EntityColumn c = CurrentFactView.FindColumn(level);
                    if (c == null)
                    {
                        throw new Exception(string.Format(Language.GetResource("Column_{0}_does_not_exist."), level));
                    }
                    columns.Add(c);
                }
                StringBuilder csv = new StringBuilder(string.Join(",", columns.Select(c => Csv(c.Alias))) + ",Rows\r\n");
                int places = 0;
                using (SqlConnection cn = DPDef.GetConnection())
                {
                    cn.Open();
                    Dictionary<GenericEntity, string> aliases = new Dictionary<GenericEntity, string>();
                    string from = CurrentFactView.FromClause(aliases);
                    string keys = string.Join(", ", columns.Select(c => CurrentFactView.ColumnSql(c, aliases, true)));
                    using (SqlDataReader r = new SqlCommand("SELECT " + keys + ", COUNT(*) FROM " + from + " GROUP BY " + keys + " ORDER BY " + keys, cn).ExecuteReader())
                    {
                        while (r.Read())
                        {
                            csv.Append(string.Join(",", Enumerable.Range(0, r.FieldCount).Select(i => Csv(Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture))))).Append("\r\n");
                            places++;
                        }
                    }
                }
                string folder = Path.Combine(_context.Server.MapPath(Config["Directory"]), DPDef.Database.DatabaseName + "__" + name);
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "places.csv"), csv.ToString(), new UTF8Encoding(false));
                HierarchySetting h = CurrentFactView.FindHierarchy(name);
                if (h == null)
                {
                    h = new HierarchySetting { Name = name };
                    CurrentFactView.Hierarchies.Add(h);
                }
                h.IsGeography = true;
                h.LevelColumns = columns;
                SetStatus(id, string.Format("{0}: {1} places of {2}.", name, places, string.Join(" > ", columns.Select(c => c.Alias))));
            }
            catch (Exception ex)
            {
                SetStatus(id, ex.Message);
                throw;
            }
            finally
            {
                lock (processing)
                {
                    processing.Remove(id);
                }
            }
        }

        /// <summary>
        /// What the package's last geography processing did.
        /// </summary>
        public string GetProcessingStatus(int packageId)
        {
            lock (Statuses)
            {
                string status;
                return Statuses.TryGetValue(packageId, out status) ? status : string.Empty;
            }
        }

        private static void SetStatus(int id, string status)
        {
            lock (Statuses)
            {
                Statuses[id] = status;
            }
        }

        /// <summary>
        /// The application's list of the packages being processed.
        /// </summary>
        private List<int> Processing()
        {
            return DataPackageProcessor.ProcessingList(_context.Application);
        }

        private static string Csv(string value)
        {
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
