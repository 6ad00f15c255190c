// Stand-in for the ADOMD.NET client of Analysis Services: an MDX statement run on a connection to
// the stand-in server; MdxEvaluator computes its cell set from the cube data file.

using System;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// An MDX statement and the connection it runs on.
    /// </summary>
    public sealed class AdomdCommand : IDisposable
    {
        public AdomdCommand()
        {
        }

        public AdomdCommand(string commandText, AdomdConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public AdomdConnection Connection { get; set; }

        /// <summary>
        /// Runs the statement on the connection's catalog (which must be open).
        /// </summary>
        public CellSet ExecuteCellSet()
        {
            if (Connection == null)
            {
                throw new InvalidOperationException("The command has no connection.");
            }
            Connection.CheckOpen();
            return MdxEvaluator.Execute(AdomdConnection.FindDatabase(Connection.Database), CommandText ?? string.Empty);
        }

        /// <summary>
        /// Runs a DAX query (EVALUATE) on the connection's catalog (which must be open): its rows.
        /// </summary>
        public System.Data.IDataReader ExecuteReader()
        {
            if (Connection == null)
            {
                throw new InvalidOperationException("The command has no connection.");
            }
            Connection.CheckOpen();
            return DaxEvaluator.Execute(AdomdConnection.FindDatabase(Connection.Database), CommandText ?? string.Empty);
        }

        public void Dispose()
        {
        }
    }
}
