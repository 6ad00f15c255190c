using System.Data.OleDb;

namespace RenmeDor
{
    /// <summary>
    /// Closing helpers that accept null.
    /// </summary>
    public static class Utility
    {
        public static void CloseConnection(OleDbConnection cn)
        {
            if (cn != null)
            {
                cn.Close();
            }
        }

        public static void CloseReader(OleDbDataReader reader)
        {
            if (reader != null)
            {
                reader.Close();
            }
        }

        public static void CloseReaderAndConnection(OleDbDataReader reader, OleDbConnection cn)
        {
            CloseReader(reader);
            CloseConnection(cn);
        }

        /// <summary>
        /// Closes the session's open report of that id: its dashboard is closed and leaves the session.
        /// </summary>
        public static void CloseReport(UserSession session, int reportId)
        {
            DataLayer.Report report = (DataLayer.Report)session.Reports[reportId];
            if (report != null)
            {
                Dashboard.StdInterface.DashboardContainer container = report.Container;
                container.Close();
                session.Designers.Remove(container.Id);
                session.Reports.Remove(reportId);
            }
        }
    }
}
