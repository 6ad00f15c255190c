// Stand-in for the ADOMD.NET client of Analysis Services: the errors it raises when the server
// cannot be reached and when the server refuses a request.

using System;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// The server or its database cannot be reached.
    /// </summary>
    public class AdomdConnectionException : Exception
    {
        public AdomdConnectionException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The server answered a request with an error (an unknown cube or member, bad MDX).
    /// </summary>
    public class AdomdErrorResponseException : Exception
    {
        public AdomdErrorResponseException(string message)
            : base(message)
        {
        }
    }
}
