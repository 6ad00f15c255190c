// Stands in for System.ServiceModel.Web (WCF's webHttp programming model): Mono's WCF cannot host
// the JSON user service (its ServiceHostFactory is not implemented, its contract builder
// overflows the stack on a service class deriving from WebService, and its WebOperationContext has
// no CreateTextResponse). Compiled into RenmeDor.dll, these types carry the first commit's attributes
// to WebHttpHandler, which serves the .svc through ASP.NET.

namespace System.ServiceModel.Web
{
    /// <summary>
    /// Marks an operation as reached by HTTP: its verb and the formats of the request body and
    /// the reply (WebMessageFormat.Xml when not given).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class WebInvokeAttribute : Attribute
    {
        public string Method { get; set; } = "POST";

        public WebMessageFormat RequestFormat { get; set; }

        public WebMessageFormat ResponseFormat { get; set; }
    }

    public enum WebMessageFormat
    {
        Xml,
        Json
    }
}
