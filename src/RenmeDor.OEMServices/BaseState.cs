using System;
using System.Xml.Serialization;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Outcome of an OEM web method; errors are returned in it instead of as SOAP faults.
    /// A new state is successful until an exception is recorded.
    /// </summary>
    [XmlInclude(typeof(CatalogItem))]
    [XmlInclude(typeof(Subscription))]
    [XmlInclude(typeof(AnalyticalPattern))]
    [XmlInclude(typeof(DisplayFolder))]
    [XmlInclude(typeof(Bookmark))]
    [XmlInclude(typeof(DataPackage))]
    [XmlInclude(typeof(UserObject))]
    public class BaseState
    {
        public BaseState()
        {
            Success = true;
        }

        public BaseState(bool success)
        {
            Success = success;
        }

        public BaseState(Exception e)
        {
            InformException(e);
        }

        public bool Success { get; set; }

        public string Message { get; set; }

        public string Source { get; set; }

        public string StackTrace { get; set; }

        /// <summary>
        /// Marks the state as failed and copies the message, source and stack trace of the exception.
        /// </summary>
        public void InformException(Exception e)
        {
            Success = false;
            Message = e.Message;
            Source = e.Source;
            StackTrace = e.StackTrace;
        }
    }
}
