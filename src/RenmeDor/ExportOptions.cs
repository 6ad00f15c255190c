using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Web;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The options of a report export, sent to the exporter page as query fields.
    /// </summary>
    [Serializable]
    public class ExportOptions
    {
        public bool UseReportOption;
        public string EffectiveUserName = string.Empty;
        /// <summary>The sheet to export; -1 for all sheets.</summary>
        public int ExportSheetId = -1;
        public bool IsDashboard;
        public bool IsCurrentPage;
        public bool IncludeFilter = true;
        /// <summary>A report filter member that replaces the report's filter while exporting.</summary>
        public string ExternalFilter = string.Empty;
        public bool LeadingSpace;
        public bool IsHierarchical = true;
        public bool IsFormatCellAsNumber;
        public bool IsExportExcelMHTML;
        public bool IsExportExcelNoImage;
        public bool IsExportExpandAllRow;
        public bool IsExportExpandAllColumn;
        public int ImageDPI = 96;
        /// <summary>a4, legal or letter.</summary>
        public string PdfPaper = "A4";
        /// <summary>-1 by the page's shape, 0 portrait, 1 landscape.</summary>
        public int PdfLayout = -1;
        public float PdfMarginTop = 0.75f;
        public float PdfMarginLeft = 0.5f;
        public float PdfMarginBottom = 0.5f;
        public float PdfMarginRight = 0.5f;

        public ExportOptions()
        {
        }

        /// <summary>
        /// The site's default options, as the export settings file gives them.
        /// </summary>
        public ExportOptions(ExportDescConfig config)
            : this(config.DefaultOptions)
        {
        }

        public ExportOptions(ExportOptions copy)
        {
            foreach (FieldInfo field in typeof(ExportOptions).GetFields())
            {
                field.SetValue(this, field.GetValue(copy));
            }
        }

        /// <summary>
        /// The options the report stores, or the defaults when it stores none.
        /// </summary>
        public ExportOptions(DashboardContainer container)
            : this(container.ExportSettings ?? new ExportOptions())
        {
        }

        /// <summary>
        /// The options of the query fields that toURL writes; a field that is absent keeps its default.
        /// </summary>
        public ExportOptions(NameValueCollection q)
        {
            UseReportOption = Flag(q["UR"], UseReportOption);
            EffectiveUserName = q["eu"] ?? EffectiveUserName;
            ExportSheetId = (int)Number(q["ESI"], ExportSheetId);
            IsDashboard = Flag(q["IsD"], IsDashboard);
            IsCurrentPage = Flag(q["IsC"], IsCurrentPage);
            IncludeFilter = Flag(q["IF"], IncludeFilter);
            ExternalFilter = q["EF"] ?? ExternalFilter;
            LeadingSpace = Flag(q["Le"], LeadingSpace);
            IsHierarchical = Flag(q["IsH"], IsHierarchical);
            IsFormatCellAsNumber = Flag(q["FCN"], IsFormatCellAsNumber);
            IsExportExcelMHTML = Flag(q["IsL"], IsExportExcelMHTML);
            IsExportExcelNoImage = Flag(q["IsN"], IsExportExcelNoImage);
            IsExportExpandAllRow = Flag(q["EAR"], IsExportExpandAllRow);
            IsExportExpandAllColumn = Flag(q["EAC"], IsExportExpandAllColumn);
            ImageDPI = (int)Number(q["DPI"], ImageDPI);
            PdfPaper = q["PP"] ?? PdfPaper;
            PdfLayout = (int)Number(q["PL"], PdfLayout);
            PdfMarginTop = Number(q["PMT"], PdfMarginTop);
            PdfMarginLeft = Number(q["PML"], PdfMarginLeft);
            PdfMarginBottom = Number(q["PMB"], PdfMarginBottom);
            PdfMarginRight = Number(q["PMR"], PdfMarginRight);
        }

        private static bool Flag(string value, bool fallback)
        {
            return value == null ? fallback : value == "1";
        }

        private static float Number(string value, float fallback)
        {
            float number;
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : fallback;
        }

        public string toURL()
        {
            StringBuilder url = new StringBuilder();
            url.Append("UR=" + (UseReportOption ? "1" : "0"));
            url.Append("&eu=" + HttpUtility.UrlEncode(EffectiveUserName));
            url.Append("&ESI=" + ExportSheetId);
            url.Append("&IsD=" + (IsDashboard ? "1" : "0"));
            url.Append("&IsC=" + (IsCurrentPage ? "1" : "0"));
            url.Append("&IF=" + (IncludeFilter ? "1" : "0"));
            url.Append("&EF=" + HttpUtility.UrlEncode(ExternalFilter));
            url.Append("&Le=" + (LeadingSpace ? "1" : "0"));
            url.Append("&IsH=" + (IsHierarchical ? "1" : "0"));
            url.Append("&FCN=" + (IsFormatCellAsNumber ? "1" : "0"));
            url.Append("&IsL=" + (IsExportExcelMHTML ? "1" : "0"));
            url.Append("&IsN=" + (IsExportExcelNoImage ? "1" : "0"));
            url.Append("&EAR=" + (IsExportExpandAllRow ? "1" : "0"));
            url.Append("&EAC=" + (IsExportExpandAllColumn ? "1" : "0"));
            url.Append("&DPI=" + ImageDPI);
            url.Append("&PP=" + HttpUtility.UrlEncode(PdfPaper));
            url.Append("&PL=" + PdfLayout);
            url.Append(string.Format(CultureInfo.InvariantCulture, "&PMT={0}&PML={1}&PMB={2}&PMR={3}", PdfMarginTop, PdfMarginLeft, PdfMarginBottom, PdfMarginRight));
            return url.ToString();
        }

        /// <summary>
        /// Takes the sheet's own export settings, when it has them, for everything but the sheet
        /// chosen, the report-option flag and the effective user.
        /// </summary>
        public void OverrideFromSheet(Sheet sheet)
        {
            if (sheet == null || sheet.ExportSettings == null)
            {
                return;
            }
            foreach (FieldInfo field in typeof(ExportOptions).GetFields())
            {
                if (field.Name != "ExportSheetId" && field.Name != "UseReportOption" && field.Name != "EffectiveUserName")
                {
                    field.SetValue(this, field.GetValue(sheet.ExportSettings));
                }
            }
        }
    }
}
