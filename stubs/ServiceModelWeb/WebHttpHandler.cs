// Stands in for WCF's ASP.NET hosting of a webHttp endpoint (a .svc with WebServiceHostFactory), which
// Mono cannot give the JSON user service (see WebInvokeAttribute.cs). It serves "<name>.svc/<operation>"
// in the ASP.NET request and session (as aspNetCompatibilityEnabled does): the .svc names the
// [ServiceContract] class, the path names an [OperationContract] method, and its [WebInvoke] gives the
// verb and the formats. Parameters come from the query string, or for a POST, one from the body.

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Compilation;
using System.Web.SessionState;

namespace RenmeDor
{
    public class WebHttpHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string directive = File.ReadAllText(context.Request.PhysicalPath);
            // Only the Service attribute of the .svc directive is read here. The Factory it names
            // is ignored, whereas WCF's ASP.NET hosting builds the service host through that
            // factory.
            Type service = BuildManager.GetType(Regex.Match(directive, "Service=\"([^\"]+)\"").Groups[1].Value, true);
            if (!service.IsDefined(typeof(ServiceContractAttribute), true))
            {
                throw new InvalidOperationException(service.FullName + " is not a service contract.");
            }
            string name = context.Request.PathInfo.Trim('/');
            MethodInfo operation = service.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.IsDefined(typeof(OperationContractAttribute), true) && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (operation == null)
            {
                Reply(context, HttpStatusCode.NotFound, "Endpoint not found.");
                return;
            }
            WebInvokeAttribute web = (WebInvokeAttribute)operation.GetCustomAttributes(typeof(WebInvokeAttribute), true).FirstOrDefault() ?? new WebInvokeAttribute();
            if (!string.Equals(web.Method, context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
            {
                Reply(context, HttpStatusCode.MethodNotAllowed, "Method not allowed.");
                return;
            }

            object[] args;
            try
            {
                args = Bind(context.Request, operation, web);
            }
            catch (Exception)
            {
                Reply(context, HttpStatusCode.BadRequest, "The request is not valid for the operation " + operation.Name + ".");
                return;
            }

            WebOperationContext.Current = new WebOperationContext();
            object result;
            try
            {
                result = operation.Invoke(Activator.CreateInstance(service), args);
            }
            catch (TargetInvocationException)
            {
                Reply(context, HttpStatusCode.InternalServerError, "The server encountered an error processing the request.");
                return;
            }

            context.Response.StatusCode = (int)WebOperationContext.Current.OutgoingResponse.StatusCode;
            TextResponseMessage text = result as TextResponseMessage;
            if (text != null)
            {
                Write(context.Response, text.ContentType, text.Text);
            }
            else if (operation.ReturnType != typeof(void))
            {
                MemoryStream body = new MemoryStream();
                Serializer(operation.ReturnType, web.ResponseFormat).WriteObject(body, result);
                Write(context.Response, web.ResponseFormat == WebMessageFormat.Json ? "application/json; charset=utf-8" : "application/xml; charset=utf-8",
                    Encoding.UTF8.GetString(body.ToArray()));
            }
        }

        /// <summary>
        /// The operation's arguments: each from the query value of its name (missing: its default);
        /// for a POST, the last one without a query value is the body.
        /// </summary>
        private static object[] Bind(HttpRequest request, MethodInfo operation, WebInvokeAttribute web)
        {
            ParameterInfo[] parameters = operation.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                string value = request.QueryString[p.Name];
                if (value != null)
                {
                    args[i] = TypeDescriptor.GetConverter(p.ParameterType).ConvertFromInvariantString(value);
                }
                else if (request.HttpMethod == "POST" && i == parameters.Length - 1)
                {
                    // A body is read only for a POST, and only into the last parameter. WCF's
                    // webHttp also reads the body of a PUT or of any other verb that WebInvoke
                    // gives.
                    args[i] = Serializer(p.ParameterType, web.RequestFormat).ReadObject(request.InputStream);
                }
                else
                {
                    args[i] = p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);
                }
            }
            return args;
        }

        private static XmlObjectSerializer Serializer(Type type, WebMessageFormat format)
        {
            return format == WebMessageFormat.Json ? (XmlObjectSerializer)new DataContractJsonSerializer(type) : new DataContractSerializer(type);
        }

        private static void Reply(HttpContext context, HttpStatusCode status, string message)
        {
            context.Response.StatusCode = (int)status;
            Write(context.Response, "text/plain; charset=utf-8", message);
        }

        private static void Write(HttpResponse response, string contentType, string body)
        {
            string[] parts = contentType.Split(';');
            response.ContentType = parts[0].Trim();
            Match charset = Regex.Match(contentType, "charset=([^;]+)");
            if (charset.Success)
            {
                response.Charset = charset.Groups[1].Value.Trim();
            }
            response.Write(body);
        }
    }
}
