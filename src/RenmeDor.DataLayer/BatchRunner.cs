using System;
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

        public void Add(DataObject job)
        {
            throw new NotImplementedException();
        }

        public void Execute()
        {
            throw new NotImplementedException();
        }
    }
}
