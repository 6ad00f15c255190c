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
    }
}
