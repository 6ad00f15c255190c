// Stand-in for System.Data.SqlClient (SQL Server): the error a command or connection raises.

using System.Data.Common;
using System.Runtime.Serialization;

namespace System.Data.SqlClient
{
    /// <summary>
    /// An error of the server (or of reaching it), with SQL Server's message where the stand-in knows it.
    /// </summary>
    [Serializable]
    public sealed class SqlException : DbException
    {
        internal SqlException(string message)
            : base(message)
        {
        }

        internal SqlException(string message, Exception inner)
            : base(message, inner)
        {
        }

        private SqlException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
