/*
 * Describes one report subscription to callers: its kind (standard or data-driven), whether it is
 * enabled, the report it runs, its last run and status, and who created and last changed it and
 * when. The full constructor copies each argument into its property; the others leave values at
 * their defaults.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A report subscription.
    /// </summary>
    public class Subscription : BaseState
    {
        public Subscription()
        {
        }

        public Subscription(Exception e)
            : base(e)
        {
        }

        public Subscription(int id, string description, SubscriptionType subscriptionType, bool enabled, int reportId,
            DateTime lastRun, string lastStatus, DateTime creationDate, DateTime modifiedDate, int createdBy, int modifiedBy)
        {
            Id = id;
            Description = description;
            SubscriptionType = subscriptionType;
            Enabled = enabled;
            ReportId = reportId;
            LastRun = lastRun;
            LastStatus = lastStatus;
            CreationDate = creationDate;
            ModifiedDate = modifiedDate;
            CreatedBy = createdBy;
            ModifiedBy = modifiedBy;
        }

        public int Id { get; set; }

        public string Description { get; set; }

        public SubscriptionType SubscriptionType { get; set; }

        public bool Enabled { get; set; }

        public int ReportId { get; set; }

        /// <summary>
        /// A DateTime, so a subscription built without the full constructor shows DateTime.MinValue
        /// here rather than an empty value.
        /// </summary>
        public DateTime LastRun { get; set; }

        public string LastStatus { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Owner's user id.
        /// </summary>
        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }
    }
}
