using System;
using RenmeDor.Subscription;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A scheduled delivery of a report (table Subscriptions); SubDef holds what is sent and how.
    /// </summary>
    [Table("Subscriptions")]
    public class Subscription : DataObject
    {
        [Column("SubscriptionId", Key = true)] public int Id;
        [Column("Description")] public string Description = string.Empty;
        [Column("ReportId")] public int ReportId;
        [Column("LastRun")] public DateTime LastRun;
        [Column("LastStatus")] public string LastStatus = string.Empty;
        [Column("OwnerId")] public int OwnerId;

        public SubscriptionDef SubDef;

        /// <summary>
        /// Writes the subscription with its definition.
        /// </summary>
        public void Save()
        {
            throw new NotImplementedException();
        }
    }
}
