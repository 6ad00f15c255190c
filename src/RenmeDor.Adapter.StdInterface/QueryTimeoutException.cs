using System;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A cube query ran longer than its connection allows.
    /// </summary>
    public class QueryTimeoutException : Exception
    {
        public QueryTimeoutException(string message)
            : base(message)
        {
        }
    }
}
