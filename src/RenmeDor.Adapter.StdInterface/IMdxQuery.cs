using System.Data;
using Microsoft.AnalysisServices.AdomdClient;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// Runs statements on a data source's server: MDX into a cell set, other statements (DAX) into rows.
    /// </summary>
    public interface IMdxQuery
    {
        /// <summary>
        /// A new, closed connection to the server and catalog of ci.
        /// </summary>
        IDbConnection GetConnection(ConnectionInfo ci);

        CellSet ExecuteCellSet(string statement, IDbConnection cn);

        IDataReader ExecuteReader(string statement, IDbConnection cn);
    }
}
