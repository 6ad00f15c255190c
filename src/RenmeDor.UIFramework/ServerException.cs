using System;

namespace RenmeDor.UIFramework
{
    /// <summary>
    /// An error as AJAX handlers send it back (XML-serialized): its message and the type of the
    /// exception behind it.
    /// </summary>
    public class ServerException
    {
        public string Message;
        public string Type;
        public string StackTrace;

        public ServerException()
        {
        }

        public ServerException(string message)
        {
            Message = message;
        }

        public ServerException(Exception ex)
        {
            Message = ex.Message;
            Type = ex.GetType().FullName;
            StackTrace = ex.StackTrace;
        }
    }
}
