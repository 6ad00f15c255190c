/*
 * Holds one flag for each group of logged actions, plus retention settings. CheckAction maps a
 * LogActions value onto its flag, so callers can decide whether to write a Log row. BackupLog
 * dumps the whole Logs table to an XML file under the web application's log folder. It needs a
 * current HTTP request.
 */
using System;
using System.Data;
using System.IO;
using System.Web;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// The system-log policy: which actions are logged. It is cached under CacheKey.
    /// </summary>
    public class LogController
    {
        public static string CacheKey = "___LogController";

        public bool Login;
        public bool CreateObject;
        public bool OpenObject;
        public bool ModifyObject;
        public bool DeleteObject;
        public bool ExecuteObject;
        public bool CopyObject;
        public bool SendObject;
        public bool ToExcel;
        public bool Export;
        public bool Import;
        public bool BackupBeforeTruncate;
        public int MaxRecords;

        /// <summary>
        /// Each bookmark action shares a flag with its plain counterpart: loading uses OpenObject,
        /// updating uses ModifyObject, and deleting uses DeleteObject.
        /// </summary>
        public bool CheckAction(LogActions action)
        {
            switch (action)
            {
                case LogActions.Login:
                    return Login;
                case LogActions.Create:
                    return CreateObject;
                case LogActions.Open:
                case LogActions.LoadFromBookmark:
                    return OpenObject;
                case LogActions.Modify:
                case LogActions.UpdateToBookmark:
                    return ModifyObject;
                case LogActions.Delete:
                case LogActions.DeleteBookmark:
                    return DeleteObject;
                case LogActions.Execute:
                    return ExecuteObject;
                case LogActions.Copy:
                    return CopyObject;
                case LogActions.Send:
                    return SendObject;
                case LogActions.ExportToExcel:
                    return ToExcel;
                case LogActions.Export:
                    return Export;
                // Import and any value not listed above fall through to the Import flag.
                default:
                    return Import;
            }
        }

        /// <summary>
        /// Writes the system-log rows out to an XML file ~/log/Log{time}.log.
        /// </summary>
        public void BackupLog(Log log)
        {
            // The columns "*" with an empty where clause select every row of the Logs table.
            DataSet ds = log.ExecuteDataSet("*", string.Empty);
            // HttpContext.Current is null outside a request, so this line then throws.
            HttpRequest request = HttpContext.Current.Request;
            // TrimEnd keeps a site at the root "/" from producing "//log"; the file name carries a
            // 14-digit timestamp from year to second.
            string path = request.MapPath(string.Format("{0}/log/Log{1}.log", request.ApplicationPath.TrimEnd('/'), DateTime.Now.ToString("yyyyMMddHHmmss")));
            // The log folder is created when it is missing, and nothing fails if it exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            ds.WriteXml(path);
        }
    }
}
