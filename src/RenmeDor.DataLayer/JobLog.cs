/*
 * Maps one row of JobLogs, recording a subscription run; no column is marked as a key.
 */
using System;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// One run of a subscription (table JobLogs).
    /// </summary>
    [Table("JobLogs")]
    public class JobLog : DataObject
    {
        [Column("SubscriptionId")] public int SubscriptionId;
        [Column("Description")] public string Description = string.Empty;
        [Column("ReportId")] public int ReportId;
        [Column("OwnerId")] public int OwnerId;
        [Column("ReportName")] public string ReportName = string.Empty;
        [Column("OwnerName")] public string OwnerName = string.Empty;
        [Column("LogDate")] public DateTime Date;
        /// <summary>
        /// Elapsed time of the run, stored as a double.
        /// </summary>
        [Column("Duration")] public double Duration;
        [Column("Message")] public string Message = string.Empty;
    }
}
