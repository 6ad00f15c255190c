// Stand-in for System.Data.OleDb (Mono's throws NotImplementedException): this transaction hands on to
// PostgreSQL through Npgsql.

using System.Data.Common;
using Npgsql;

namespace System.Data.OleDb
{
    /// <summary>
    /// A transaction begun by <see cref="OleDbConnection.BeginTransaction()"/>, wrapping an Npgsql one.
    /// </summary>
    public sealed class OleDbTransaction : DbTransaction
    {
        private OleDbConnection connection;
        private NpgsqlTransaction inner;
        private readonly IsolationLevel isolationLevel;

        internal OleDbTransaction(OleDbConnection connection, NpgsqlTransaction inner, IsolationLevel isolationLevel)
        {
            this.connection = connection;
            this.inner = inner;
            this.isolationLevel = isolationLevel;
        }

        /// <summary>The connection, or null once the transaction has been committed or rolled back.</summary>
        public new OleDbConnection Connection
        {
            get { return connection; }
        }

        /// <summary>The isolation level the transaction was begun with.</summary>
        public override IsolationLevel IsolationLevel
        {
            get { return isolationLevel; }
        }

        /// <inheritdoc/>
        protected override DbConnection DbConnection
        {
            get { return connection; }
        }

        /// <summary>The Npgsql transaction, or null once it is over.</summary>
        internal NpgsqlTransaction Inner
        {
            get { return inner; }
        }

        /// <summary>Commits the transaction.</summary>
        public override void Commit()
        {
            NpgsqlTransaction transaction = Take();
            transaction.Commit();
            transaction.Dispose();
        }

        /// <summary>Rolls the transaction back.</summary>
        public override void Rollback()
        {
            NpgsqlTransaction transaction = Take();
            transaction.Rollback();
            transaction.Dispose();
        }

        /// <summary>Rolls back the transaction if it is still pending.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && inner != null)
            {
                Abandon();
            }
            base.Dispose(disposing);
        }

        /// <summary>Ends the transaction without raising errors (used when the connection closes).</summary>
        internal void Abandon()
        {
            NpgsqlTransaction transaction = inner;
            if (transaction == null)
            {
                return;
            }
            Detach();
            try
            {
                if (!transaction.IsCompleted)
                {
                    transaction.Rollback();
                }
            }
            catch (Exception)
            {
                // The connection is going away; PostgreSQL rolls back what is left.
            }
            transaction.Dispose();
        }

        /// <summary>Hands back the pending Npgsql transaction and detaches this one from its connection.</summary>
        private NpgsqlTransaction Take()
        {
            NpgsqlTransaction transaction = inner;
            if (transaction == null)
            {
                throw new InvalidOperationException("This OleDbTransaction has completed; it is no longer usable.");
            }
            Detach();
            return transaction;
        }

        /// <summary>Forgets the connection and the Npgsql transaction.</summary>
        private void Detach()
        {
            if (connection != null && connection.ActiveTransaction == this)
            {
                connection.ActiveTransaction = null;
            }
            connection = null;
            inner = null;
        }
    }
}
