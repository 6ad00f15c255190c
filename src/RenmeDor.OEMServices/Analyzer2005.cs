using System;
using System.Xml;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Members of Analyzer2005 that its files call but none of them holds.
    /// </summary>
    public partial class Analyzer2005
    {
        /// <summary>
        /// Appends the report (and its bookmarks when asked) to the export document in that form.
        /// </summary>
        private void ExportReportToFile(int reportId, bool includeBookmark, XmlDocument doc, ExportReportType type)
        {
            throw new NotImplementedException();
        }
    }
}
