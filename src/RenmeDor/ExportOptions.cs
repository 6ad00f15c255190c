using System;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The options of a report export, sent to the exporter page as query fields.
    /// </summary>
    public class ExportOptions
    {
        public bool UseReportOption;
        public string EffectiveUserName = string.Empty;

        public ExportOptions()
        {
        }

        public ExportOptions(DashboardContainer container)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The options as query fields (name=value of each field).
        /// </summary>
        public string toURL()
        {
            return string.Join("&", Array.ConvertAll(GetType().GetFields(), f => f.Name + "=" + System.Web.HttpUtility.UrlEncode(Convert.ToString(f.GetValue(this), System.Globalization.CultureInfo.InvariantCulture))));
        }

        public bool IsCurrentPage;
        public bool IsExportExpandAllRow;
        public bool IsExportExpandAllColumn;

        /// <summary>
        /// PDF page orientation: -1 as the report fits, 0 portrait, 1 landscape.
        /// </summary>
        public int PdfLayout = -1;

        /// <summary>
        /// PDF paper: a4, letter or legal.
        /// </summary>
        public string PdfPaper = "a4";

        /// <summary>
        /// The site's default options.
        /// </summary>
        public ExportOptions(ExportDescConfig config)
        {
        }

        /// <summary>
        /// The options that toURL wrote (fields by name); the others keep their defaults.
        /// </summary>
        public ExportOptions(System.Collections.Specialized.NameValueCollection values)
        {
            foreach (System.Reflection.FieldInfo field in GetType().GetFields())
            {
                if (values[field.Name] != null)
                {
                    field.SetValue(this, Convert.ChangeType(values[field.Name], field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
