/*
 * Represents one system log entry for callers: the object acted on, the action name, and the user,
 * host and time. The full constructor copies each argument into its property. The other three set
 * only BaseState's defaults, success flag or exception, leaving ids at zero and strings null.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// One row of the system log.
    /// </summary>
    public class SystemLog : BaseState
    {
        public SystemLog()
        {
        }

        public SystemLog(bool success)
            : base(success)
        {
        }

        public SystemLog(Exception e)
            : base(e)
        {
        }

        public SystemLog(int logId, int objectId, string objectName, string objectType, string action, int userId,
            string userName, string userHost, DateTime logTime)
        {
            LogId = logId;
            ObjectId = objectId;
            ObjectName = objectName;
            ObjectType = objectType;
            Action = action;
            UserId = userId;
            UserName = userName;
            UserHost = userHost;
            LogTime = logTime;
        }

        public int LogId { get; set; }

        public int ObjectId { get; set; }

        public string ObjectName { get; set; }

        public string ObjectType { get; set; }

        /// <summary>
        /// Name of the logged LogActions value.
        /// </summary>
        public string Action { get; set; }

        public int UserId { get; set; }

        public string UserName { get; set; }

        public string UserHost { get; set; }

        /// <summary>
        /// Left at DateTime.MinValue unless the full constructor or the setter supplies a time.
        /// </summary>
        public DateTime LogTime { get; set; }
    }
}
