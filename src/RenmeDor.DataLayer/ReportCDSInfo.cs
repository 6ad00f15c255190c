/*
 * Records which cubes each report and bookmark reads, as rows in ReportCDSInfos. The two Find
 * methods list the reports and bookmarks that have no rows yet, and Save fills them in. Save
 * deletes the pair's rows and then inserts one row per data source. Every statement goes through
 * Command, which opens the shared connection when needed and binds values to the ? markers in the
 * order given. Query reads all rows into object arrays before its reader closes.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// The cubes each report and bookmark reads (table ReportCDSInfos; BookmarkId -1 for the
    /// report itself).
    /// </summary>
    public static class ReportCDSInfo
    {
        /// <summary>
        /// Report ids in ascending order. A report is listed when it lacks its own row (BookmarkId
        /// -1), even if its bookmarks have rows.
        /// </summary>
        public static List<int> FindReportsNotSavedCDS(OleDbConnection cn)
        {
            List<int> ids = new List<int>();
            foreach (object[] row in Query(cn, "SELECT ReportId FROM Reports r WHERE NOT EXISTS (SELECT 1 FROM ReportCDSInfos i WHERE i.ReportId = r.ReportId AND i.BookmarkId = -1) ORDER BY ReportId"))
            {
                ids.Add(Convert.ToInt32(row[0]));
            }
            return ids;
        }

        /// <summary>
        /// Each entry holds the report id followed by the bookmark id.
        /// </summary>
        public static List<int[]> FindBookmarksNotSavedCDS(OleDbConnection cn)
        {
            List<int[]> ids = new List<int[]>();
            // Each bookmark is matched on its own (ReportId, BookmarkId) pair, so the report's -1
            // row does not count for it.
            foreach (object[] row in Query(cn, "SELECT ReportId, BookmarkId FROM Bookmarks b WHERE NOT EXISTS (SELECT 1 FROM ReportCDSInfos i WHERE i.ReportId = b.ReportId AND i.BookmarkId = b.BookmarkId) ORDER BY ReportId, BookmarkId"))
            {
                ids.Add(new[] { Convert.ToInt32(row[0]), Convert.ToInt32(row[1]) });
            }
            return ids;
        }

        /// <summary>
        /// Replaces the rows of that report or bookmark by one row a cube.
        /// </summary>
        public static void Save(OleDbConnection cn, int reportId, int bookmarkId, IEnumerable<ComponentDataSource> sources)
        {
            // Deleting first means a second Save leaves only the new rows. With no sources, no
            // rows remain and the pair shows up again in the Find lists.
            Delete(cn, reportId, bookmarkId);
            foreach (ComponentDataSource cds in sources)
            {
                // Null catalog or cube names are stored as empty strings. The values must stay in
                // the same order as the column list.
                Execute(cn, "INSERT INTO ReportCDSInfos (ReportId, BookmarkId, DataSourceId, DatabaseName, CubeName) VALUES (?, ?, ?, ?, ?)",
                    reportId, bookmarkId, cds.DataSourceId, cds.CatalogName ?? string.Empty, cds.DataObjectName ?? string.Empty);
            }
        }

        public static void Delete(OleDbConnection cn, int reportId, int bookmarkId)
        {
            Execute(cn, "DELETE FROM ReportCDSInfos WHERE ReportId = ? AND BookmarkId = ?", reportId, bookmarkId);
        }

        /// <summary>
        /// The connection is opened here if it is not already open, and left open for the caller.
        /// </summary>
        private static OleDbCommand Command(OleDbConnection cn, string sql, object[] values)
        {
            if (cn.State != System.Data.ConnectionState.Open)
            {
                cn.Open();
            }
            OleDbCommand cmd = new OleDbCommand(sql, cn);
            foreach (object value in values)
            {
                // OleDb binds ? markers by position, not by name, so the values must come in
                // marker order.
                cmd.Parameters.AddWithValue("?", value);
            }
            return cmd;
        }

        private static void Execute(OleDbConnection cn, string sql, params object[] values)
        {
            using (OleDbCommand cmd = Command(cn, sql, values))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static List<object[]> Query(OleDbConnection cn, string sql)
        {
            List<object[]> rows = new List<object[]>();
            // Buffering every row lets callers loop over the results after the reader and command
            // are disposed.
            using (OleDbCommand cmd = Command(cn, sql, new object[0]))
            using (OleDbDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
