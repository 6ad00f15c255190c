/*
 * Calls two operations of a remote SOAP web service over HTTP. Each method sends its arguments
 * through Invoke as a document/literal wrapped request and unboxes the first element of the reply
 * as a bool.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace RenmeDor.AnalyzerServices
{
    /// <summary>
    /// The web-reference client of services/services.asmx (RenmeDor.Services) on another server;
    /// the caller sets Url.
    /// </summary>
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "ServicesSoap", Namespace = "http://tempuri.org/")]
    public class Services : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/Recalculate", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool Recalculate()
        {
            // The operation takes no parameters, so an empty argument array is sent.
            object[] results = this.Invoke("Recalculate", new object[0]);
            return (bool)results[0];
        }

        [SoapDocumentMethod("http://tempuri.org/NotifyObjectChange", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool NotifyObjectChange(int[] objIds)
        {
            // The whole id array travels as one parameter, and the reply's bool is returned
            // unchanged.
            object[] results = this.Invoke("NotifyObjectChange", new object[] { objIds });
            return (bool)results[0];
        }
    }
}
