using System;
using System.Data.OleDb;
using RenmeDor.OEMServices;

namespace RenmeDor
{
    /// <summary>
    /// Catalog checks and report creation for the OEM services.
    /// </summary>
    public static class ReportHelper
    {
        public static int MapFolderId(int folderId)
        {
            throw new NotImplementedException();
        }

        public static bool FolderExists(OleDbConnection cn, int folderId)
        {
            throw new NotImplementedException();
        }

        public static bool ObjectExists(OleDbConnection cn, Type objectType, object key, int ownerId)
        {
            throw new NotImplementedException();
        }

        public static bool ObjectExists(OleDbConnection cn, Type objectType, object key, int parentId, int ownerId)
        {
            throw new NotImplementedException();
        }

        public static void ValidateReport(CatalogItem report)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A new report with one cube component, opened as a temp instance (and saved when asked).
        /// </summary>
        public static ReportInstance InternalCreateReport(CatalogItem report, bool save, bool allowDuplicated)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The URL of the page that shows an open temp instance.
        /// </summary>
        public static string GetInstanceUrl(ReportInstance instance, int contextId, string serverPath, bool secured)
        {
            throw new NotImplementedException();
        }

        public static ReportInstance CloseReport(ReportInstance instance, bool saveBeforeClose)
        {
            throw new NotImplementedException();
        }
    }
}
