using System;
using System.Collections.Generic;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// The reports a user opened (table ReportHistory: a row an opening).
    /// </summary>
    [Table("ReportHistory")]
    public class ReportHistory : DataObject
    {
        /// <summary>
        /// How many reports GetRecents and GetFrequents list.
        /// </summary>
        public const int ListSize = 10;

        [Column("ReportId")] public int ReportId;
        [Column("UserId")] public int UserId;
        [Column("AccessDate")] public DateTime AccessDate = DateTime.Now;

        /// <summary>
        /// Records that the user opened the report now.
        /// </summary>
        public void Log(int reportId, int userId)
        {
            ReportId = reportId;
            UserId = userId;
            AccessDate = DateTime.Now;
            Insert();
        }

        /// <summary>
        /// The reports the user opened last, latest first.
        /// </summary>
        public IEnumerable<Report> GetRecents(int userId)
        {
            return Reports("SELECT ReportId FROM ReportHistory WHERE UserId = ? GROUP BY ReportId ORDER BY MAX(AccessDate) DESC", userId);
        }

        /// <summary>
        /// The reports the user opened most often, most often first (the latest first among equals).
        /// </summary>
        public IEnumerable<Report> GetFrequents(int userId)
        {
            return Reports("SELECT ReportId FROM ReportHistory WHERE UserId = ? GROUP BY ReportId ORDER BY COUNT(*) DESC, MAX(AccessDate) DESC", userId);
        }

        private List<Report> Reports(string sql, int userId)
        {
            List<int> ids = new List<int>();
            using (OleDbCommand cmd = CreateCommand(sql, userId))
            using (OleDbDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    ids.Add(r.GetInt32(0));
                }
            }
            List<Report> reports = new List<Report>();
            foreach (int id in ids)
            {
                Report report = new Report();
                report.Id = id;
                report.Connection = Connection;
                if (reports.Count < ListSize && report.Load())
                {
                    reports.Add(report);
                }
            }
            return reports;
        }
    }
}
