using System;
using System.Collections.Generic;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// The cubes each report and bookmark reads (table ReportCDSInfos).
    /// </summary>
    public static class ReportCDSInfo
    {
        public static List<int> FindReportsNotSavedCDS(OleDbConnection cn)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each entry holds the report id followed by the bookmark id.
        /// </summary>
        public static List<int[]> FindBookmarksNotSavedCDS(OleDbConnection cn)
        {
            throw new NotImplementedException();
        }
    }
}
