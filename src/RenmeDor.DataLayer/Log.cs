/*
 * Maps one row of the Logs table, and gives each inserted row an id one past the largest stored
 * before the base insert writes it.
 */
using System;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A system-log row (table Logs).
    /// </summary>
    [Table("Logs")]
    public class Log : DataObject
    {
        [Column("LogId", Key = true)] public int LogId;
        [Column("ObjectId")] public int ObjectId;
        [Column("ObjectName")] public string ObjectName = string.Empty;
        [Column("ObjectType")] public string ObjectType = string.Empty;
        [Column("Action")] public LogActions Action;
        [Column("UserId")] public int UserId;
        [Column("UserName")] public string UserName = string.Empty;
        [Column("UserHost")] public string UserHost = string.Empty;
        [Column("LogTime")] public DateTime LogTime = DateTime.Now;

        public Log()
        {
        }

        /// <summary>
        /// User fields stay empty here, and LogTime keeps its default of the current time.
        /// </summary>
        public Log(int objectId, string objectName, string objectType, LogActions action)
        {
            ObjectId = objectId;
            ObjectName = objectName;
            ObjectType = objectType;
            Action = action;
        }

        /// <summary>
        /// Inserts the row with the next log id.
        /// </summary>
        public override void Insert()
        {
            // COALESCE covers the empty table: with no rows the id is 1, and with ids 1 to 7
            // stored it is 8.
            LogId = Convert.ToInt32(ExecuteScalar("SELECT COALESCE(MAX(LogId), 0) + 1 FROM Logs"));
            base.Insert();
        }
    }
}
