/*
 * Plain settings holder for the system log with no logic of its own: one bool per loggable action,
 * a record cap, and a flag for backing up before truncation. All of them stay false or zero until
 * a caller sets them.
 */
namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Which actions the system log records, and its size limit.
    /// </summary>
    public class LogPolicy
    {
        public bool Login { get; set; }

        public bool CreateObject { get; set; }

        public bool OpenObject { get; set; }

        public bool ModifyObject { get; set; }

        public bool DeleteObject { get; set; }

        public bool ExecuteObject { get; set; }

        public bool CopyObject { get; set; }

        public bool SendObject { get; set; }

        public bool ExportToExcel { get; set; }

        public bool ExportReport { get; set; }

        public bool ImportReport { get; set; }

        public int MaxRecords { get; set; }

        public bool BackupBeforeTruncate { get; set; }
    }
}
