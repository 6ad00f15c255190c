using System;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// One export of a report (table ExportLogs): when, how long, by whom, to which type and service.
    /// </summary>
    [Table("ExportLogs")]
    public class ExportLog : DataObject
    {
        [Column("LogDate")] public DateTime Date;
        /// <summary>Seconds.</summary>
        [Column("Duration")] public double Duration;
        [Column("ReportId")] public int ReportId;
        [Column("ReportName")] public string ReportName = string.Empty;
        [Column("OwnerId")] public int OwnerId;
        [Column("OwnerName")] public string OwnerName = string.Empty;
        /// <summary>PDF, XLS, PPT or JPG.</summary>
        [Column("Type")] public string Type = string.Empty;
        /// <summary>The export service and the file's size: "host:port (N bytes)".</summary>
        [Column("Server")] public string Server = string.Empty;
        [Column("Message")] public string Message = string.Empty;

        /// <summary>
        /// The row is written on its own connection, outside any transaction, so there is no
        /// transaction error to ignore.
        /// </summary>
        public bool IgnoreTransactionError;
    }
}
