using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Threading;
using System.Web;
using RenmeDor.DataLayer;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// Package processing as the application tracks it.
    /// </summary>
    public class DataPackageProcessor
    {
        /// <summary>
        /// The Application key of the ids (a List&lt;int&gt;) of the packages being processed.
        /// </summary>
        public const string ProcessingListKey = "__DataPackagesInProcess";

        private readonly HttpContext _context;

        public DataPackageProcessor(HttpContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The name of a repository role.
        /// </summary>
        public string LookupRoleName(int roleId)
        {
            OleDbConnection cn = GlobalCache.Current.GetConnection();
            try
            {
                return Role.GetName(cn, roleId);
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        /// <summary>
        /// Processes the package's cube on a worker thread, on the server of the Analysis Services
        /// administration data source, then saves the package. Its id is in the processing list
        /// meanwhile; an error is left in the definition's LastErrorMessage.
        /// </summary>
        public void Process(DataPackage dp)
        {
            DataPackageDefV2 def = (DataPackageDefV2)dp.PackageDef;
            List<int> processing = ProcessingList(_context.Application);
            lock (processing)
            {
                processing.Add(dp.Id);
            }
            Thread worker = new Thread(() =>
            {
                OleDbConnection cn = null;
                try
                {
                    cn = GlobalCache.Current.GetConnection();
                    DataPackageConfig cfg = DataPackageHandler.GetLocalSqlInfo(def);
                    def.Database.ServerName = DataPackageWorker.GetServerName(cn, cfg.GetSSASAdmin(def.IsTabularMode).DataSourceId);
                    def.ProcessData(cfg, false, false);
                    dp.Connection = cn;
                    dp.Save();
                }
                catch (Exception ex)
                {
                    def.LastErrorMessage = ex.Message;
                }
                finally
                {
                    Utility.CloseConnection(cn);
                    lock (processing)
                    {
                        processing.Remove(dp.Id);
                    }
                }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// The application's list of the packages being processed.
        /// </summary>
        internal static List<int> ProcessingList(HttpApplicationState app)
        {
            app.Lock();
            try
            {
                List<int> list = (List<int>)app[ProcessingListKey];
                if (list == null)
                {
                    app[ProcessingListKey] = list = new List<int>();
                }
                return list;
            }
            finally
            {
                app.UnLock();
            }
        }
    }
}
