using System;

namespace RenmeDor.UIFramework
{
    /// <summary>
    /// An exception as the AJAX client shows it (XML-serialized by the handlers).
    /// </summary>
    public class ServerException
    {
        public string Message;
        public string Type;
        public string StackTrace;

        public ServerException()
        {
        }

        public ServerException(Exception ex)
        {
            Message = ex.Message;
            Type = ex.GetType().FullName;
            StackTrace = ex.StackTrace;
        }
    }
}
