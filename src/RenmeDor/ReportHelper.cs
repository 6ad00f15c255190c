using System;
using System.Data.OleDb;
using RenmeDor.DataLayer;
using RenmeDor.OEMServices;

namespace RenmeDor
{
    /// <summary>
    /// Catalog checks and report creation for the OEM services.
    /// </summary>
    public static class ReportHelper
    {
        /// <summary>
        /// The folder an OEM caller means: 0 (no folder given) is the public root.
        /// </summary>
        public static int MapFolderId(int folderId)
        {
            return folderId == 0 ? Folder.PublicRootId : folderId;
        }

        public static bool FolderExists(OleDbConnection cn, int folderId)
        {
            Folder folder = new Folder();
            folder.Connection = cn;
            folder.Id = folderId;
            return folder.Load();
        }

        public static bool ObjectExists(OleDbConnection cn, Type objectType, object key, int ownerId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True when the folder parentId holds an object of that data-layer type with the name key
        /// and the owner ownerId.
        /// </summary>
        public static bool ObjectExists(OleDbConnection cn, Type objectType, object key, int parentId, int ownerId)
        {
            DataObject obj = (DataObject)Activator.CreateInstance(objectType);
            obj.Connection = cn;
            return obj.FindAll(new[] { "Name", "ParentId", "OwnerId" }, key, parentId, ownerId).Count > 0;
        }

        /// <summary>
        /// A report item must be of the report type and may not go into the root, the data-source
        /// root or the recycle bin.
        /// </summary>
        public static void ValidateReport(CatalogItem report)
        {
            if (report.ItemType != CatalogItemType.Report)
            {
                throw new Exception("Not a valid type of CatalogItem.");
            }
            if (report.ParentId == Folder.RootId || report.ParentId == Folder.PublicDataSrcRootId || report.ParentId == Folder.RecycleBinId)
            {
                throw new Exception("Not a valid parent for this report.");
            }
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
