using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// Runs a list of data-object jobs of one kind on one connection.
    /// </summary>
    public class BatchRunner
    {
        public BatchJobType JobType;
        public OleDbConnection Connection;
        public bool TransactionEnabled;

        public BatchRunner(BatchJobType jobType, OleDbConnection connection)
        {
            JobType = jobType;
            Connection = connection;
        }

        private readonly List<DataObject> jobs = new List<DataObject>();

        public void Add(DataObject job)
        {
            jobs.Add(job);
        }

        /// <summary>
        /// Runs the jobs in order on the connection: each one as the runner's job type, or as its
        /// own JobType when the runner's is Sync; in one transaction when TransactionEnabled.
        /// </summary>
        public void Execute()
        {
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }
            OleDbTransaction transaction = TransactionEnabled ? Connection.BeginTransaction() : null;
            try
            {
                foreach (DataObject job in jobs)
                {
                    job.Connection = Connection;
                    switch (JobType == BatchJobType.Sync ? job.JobType : JobType)
                    {
                        case BatchJobType.Create:
                            job.Insert();
                            break;
                        case BatchJobType.Update:
                            job.Update();
                            break;
                        default:
                            job.Delete();
                            break;
                    }
                }
                if (transaction != null)
                {
                    transaction.Commit();
                }
            }
            catch
            {
                if (transaction != null)
                {
                    transaction.Rollback();
                }
                throw;
            }
        }
    }
}
