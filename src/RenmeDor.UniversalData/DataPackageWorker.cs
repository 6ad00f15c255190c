using System;
using System.Data.OleDb;
using RenmeDor.DataLayer;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// Helpers of package processing.
    /// </summary>
    public static class DataPackageWorker
    {
        /// <summary>
        /// The server of a repository data source.
        /// </summary>
        public static string GetServerName(OleDbConnection cn, int dataSourceId)
        {
            DataSource ds = new DataSource();
            ds.Connection = cn;
            ds.Id = dataSourceId;
            if (ds.Load())
            {
                return ds.ServerName;
            }
            throw new Exception("Unable to load Data Source.");
        }
    }
}
