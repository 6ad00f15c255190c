/*
 * Moves the data-source binding of report components between reports and a repository table.
 * Export creates a new table and writes one row per source of each component, covering each
 * report's own container and each of its bookmarks. Import groups a table's rows by report and
 * bookmark, loads each owner once, rebinds the named components and saves the owner. Both methods
 * report through Success and ErrorMessage instead of throwing, and each uses one open connection
 * for all its steps.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.DataLayer;

namespace RenmeDor.OEMUtils
{
    /// <summary>
    /// Copies the cube schema that reports use (the cube of each component of the reports and their
    /// bookmarks) to a repository table and back: importing sets each listed component to the cube
    /// its row names.
    /// </summary>
    public class SchemaExporter
    {
        /// <summary>
        /// Set by each call: true after a full run, false when any step threw. ErrorMessage then
        /// holds the exception text, and a later success does not clear it.
        /// </summary>
        public bool Success;
        /// <summary>
        /// Name of the table the last export created. It is set before anything else, so it is
        /// filled even when the export fails later.
        /// </summary>
        public string TableName = string.Empty;
        public string ErrorMessage = string.Empty;

        public void ExportSchemaByReportId(int[] reportIds)
        {
            try
            {
                // A timestamp down to milliseconds gives each run its own table name:
                // "ReportSchema_" followed by 17 digits.
                TableName = "ReportSchema_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                using (OleDbConnection cn = GlobalCache.Current.GetConnection())
                {
                    cn.Open();
                    Execute(cn, "CREATE TABLE " + TableName + " (ReportId integer NOT NULL, BookmarkId integer NOT NULL, ComponentId text NOT NULL, DataSourceId integer NOT NULL, DatabaseName text NOT NULL, CubeName text NOT NULL)");
                    foreach (int reportId in reportIds)
                    {
                        Report report = new Report { Id = reportId, Connection = cn, Binder = new DeserializationBinder() };
                        // A report that fails to load stops the whole export; rows already
                        // inserted for earlier reports stay in the table.
                        if (!report.Load())
                        {
                            throw new Exception("Failed to load Report! Report Id: " + reportId);
                        }
                        // -1 marks the report's own container; ImportSchemaByTableName relies on
                        // this value to tell a report from a bookmark.
                        ExportContainer(cn, reportId, -1, report.Container);
                        Bookmark bookmark = new Bookmark { Connection = cn, Binder = new DeserializationBinder() };
                        foreach (Bookmark b in bookmark.FindAll(new[] { "ReportId" }, reportId))
                        {
                            b.Binder = new DeserializationBinder();
                            ExportContainer(cn, reportId, b.BookmarkId, b.Container);
                        }
                    }
                }
                Success = true;
            }
            catch (Exception e)
            {
                Success = false;
                ErrorMessage = e.Message;
            }
        }

        public void ImportSchemaByTableName(string tableName)
        {
            try
            {
                // The name is concatenated into the SELECT, so it must be an identifier: a letter
                // or underscore, then letters, digits or underscores. Null or "Report-1" fails
                // here.
                if (!Regex.IsMatch(tableName ?? string.Empty, "^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    throw new Exception("Not a valid table name: " + tableName);
                }
                using (OleDbConnection cn = GlobalCache.Current.GetConnection())
                {
                    cn.Open();
                    // Keyed by (ReportId, BookmarkId) so that each report or bookmark is loaded
                    // and saved once, however many component rows it has.
                    Dictionary<Tuple<int, int>, List<object[]>> rows = new Dictionary<Tuple<int, int>, List<object[]>>();
                    using (OleDbCommand cmd = new OleDbCommand("SELECT ReportId, BookmarkId, ComponentId, DataSourceId, DatabaseName, CubeName FROM " + tableName, cn))
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The six slots match the six selected columns in order: report,
                            // bookmark, component id, data source id, database and cube.
                            object[] row = new object[6];
                            reader.GetValues(row);
                            Tuple<int, int> key = Tuple.Create(Convert.ToInt32(row[0]), Convert.ToInt32(row[1]));
                            if (!rows.ContainsKey(key))
                            {
                                rows[key] = new List<object[]>();
                            }
                            rows[key].Add(row);
                        }
                    }
                    foreach (KeyValuePair<Tuple<int, int>, List<object[]>> entry in rows)
                    {
                        DataObject owner;
                        DashboardContainer container;
                        // An Item2 of -1 names the report itself; any other value is a bookmark of
                        // report Item1.
                        if (entry.Key.Item2 == -1)
                        {
                            Report report = new Report { Id = entry.Key.Item1, Connection = cn, Binder = new DeserializationBinder() };
                            if (!report.Load())
                            {
                                throw new Exception("Failed to load Report! Report Id: " + entry.Key.Item1);
                            }
                            owner = report;
                            container = report.Container;
                        }
                        else
                        {
                            Bookmark bookmark = new Bookmark { ReportId = entry.Key.Item1, BookmarkId = entry.Key.Item2, Connection = cn, Binder = new DeserializationBinder() };
                            if (!bookmark.Load())
                            {
                                throw new Exception("Failed to load Bookmark! Bookmark Id: " + entry.Key.Item2);
                            }
                            owner = bookmark;
                            container = bookmark.Container;
                        }
                        foreach (object[] row in entry.Value)
                        {
                            // Rows that name a component no longer in the container are skipped
                            // silently.
                            ContainerColumn column = container.FindByInnerComponentClientId((string)row[2]);
                            if (column != null)
                            {
                                // Columns 3 to 5 become the new source. A component with several
                                // rows gets SetSources called once per row, in read order.
                                column.InnerComponent.SetSources(ComponentDataSource.Empty, new ComponentDataSource(Convert.ToInt32(row[3]), (string)row[4], (string)row[5]));
                            }
                        }
                        // Each owner is saved as it is processed. If a later owner fails to load,
                        // owners saved before it keep their new sources while Success becomes
                        // false.
                        owner.Update();
                    }
                }
                Success = true;
            }
            catch (Exception e)
            {
                Success = false;
                ErrorMessage = e.Message;
            }
        }

        private void ExportContainer(OleDbConnection cn, int reportId, int bookmarkId, DashboardContainer container)
        {
            if (container == null)
            {
                return;
            }
            foreach (DashboardComponent component in container.ComponentsInContainer)
            {
                foreach (ComponentDataSource cds in component.GetSources())
                {
                    // One row per source. OleDb binds the ? markers by position, so the value
                    // order must match the table's column order.
                    Execute(cn, "INSERT INTO " + TableName + " VALUES (?, ?, ?, ?, ?, ?)", reportId, bookmarkId, component.ClientId, cds.DataSourceId, cds.CatalogName ?? string.Empty, cds.DataObjectName ?? string.Empty);
                }
            }
        }

        private static void Execute(OleDbConnection cn, string sql, params object[] values)
        {
            using (OleDbCommand cmd = new OleDbCommand(sql, cn))
            {
                foreach (object value in values)
                {
                    cmd.Parameters.AddWithValue("?", value);
                }
                cmd.ExecuteNonQuery();
            }
        }
    }
}
