// Stands in for System.ServiceModel.Web's WebOperationContext (see WebInvokeAttribute.cs): the reply
// of the current web operation, kept with the ASP.NET request that WebHttpHandler serves.

using System.Net;
using System.ServiceModel.Channels;
using System.Web;
using System.Xml;

namespace System.ServiceModel.Web
{
    /// <summary>
    /// The context of the web operation of the current request.
    /// </summary>
    public class WebOperationContext
    {
        private const string ItemName = "System.ServiceModel.Web.WebOperationContext";

        public WebOperationContext()
        {
            OutgoingResponse = new OutgoingWebResponseContext();
        }

        /// <summary>
        /// The context of the request WebHttpHandler serves, or null.
        /// </summary>
        public static WebOperationContext Current
        {
            get { return HttpContext.Current == null ? null : HttpContext.Current.Items[ItemName] as WebOperationContext; }
            internal set { HttpContext.Current.Items[ItemName] = value; }
        }

        public OutgoingWebResponseContext OutgoingResponse { get; private set; }

        /// <summary>
        /// A reply that is the text as it is, sent with that content type.
        /// </summary>
        public Message CreateTextResponse(string text, string contentType)
        {
            return new TextResponseMessage(text, contentType);
        }
    }

    /// <summary>
    /// The HTTP status of the reply (200 unless an operation sets it).
    /// </summary>
    public class OutgoingWebResponseContext
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
    }

    /// <summary>
    /// A reply whose body is plain text.
    /// </summary>
    internal sealed class TextResponseMessage : Message
    {
        private readonly MessageHeaders _headers = new MessageHeaders(MessageVersion.None);
        private readonly MessageProperties _properties = new MessageProperties();

        public TextResponseMessage(string text, string contentType)
        {
            Text = text;
            ContentType = contentType;
        }

        public string Text { get; private set; }

        public string ContentType { get; private set; }

        public override MessageHeaders Headers
        {
            get { return _headers; }
        }

        public override MessageProperties Properties
        {
            get { return _properties; }
        }

        public override MessageVersion Version
        {
            get { return MessageVersion.None; }
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            writer.WriteString(Text);
        }
    }
}
