using System.Text;
using System.Web;

namespace RenmeDor.UIFramework
{
    /// <summary>
    /// The kinds of answer an AJAX handler gives; they set the response's content type.
    /// </summary>
    public enum ContentType
    {
        XML,
        RAW,
        SIMPLE,
        Json,
        PlainText,
        ReturnSuccess,
        ErrorMessage,
        ExceptionMessage,
        json
    }

    /// <summary>
    /// An AJAX handler's answer: its kind and text, written to the response by Render.
    /// </summary>
    public class AjaxResponse
    {
        public static readonly AjaxResponse Empty = new AjaxResponse(ContentType.ReturnSuccess);

        private ContentType _contentType = ContentType.PlainText;
        private string _data = string.Empty;

        public AjaxResponse()
        {
        }

        public AjaxResponse(ContentType contentType)
        {
            _contentType = contentType;
        }

        public AjaxResponse(ContentType contentType, string data)
            : this(contentType)
        {
            _data = data;
        }

        public ContentType ContentType
        {
            get { return _contentType; }
            set { _contentType = value; }
        }

        public string Data
        {
            get { return _data; }
            set { _data = value; }
        }

        /// <summary>
        /// Writes the text uncached, as UTF-8: XML as text/xml, Json as application/json, a success,
        /// error or exception message or template json as &lt;response type="…"&gt;text&lt;/response&gt; (text/xml), the
        /// others as text/plain.
        /// </summary>
        public void Render(HttpResponse response)
        {
            response.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate");
            response.ContentEncoding = Encoding.UTF8;
            if (_contentType >= ContentType.ReturnSuccess)
            {
                string content = (_data ?? string.Empty).StartsWith("<?xml") ? _data.Substring(_data.IndexOf("?>") + 2) : _data ?? string.Empty;
                response.ContentType = "text/xml";
                response.Write(string.Format("<response type=\"{0}\">{1}</response>", _contentType, content.TrimStart().StartsWith("<") ? content : HttpUtility.HtmlEncode(content)));
                return;
            }
            switch (_contentType)
            {
                case ContentType.XML:
                    response.ContentType = "text/xml";
                    break;
                case ContentType.Json:
                    response.ContentType = "application/json";
                    break;
                default:
                    response.ContentType = "text/plain";
                    break;
            }
            if (!string.IsNullOrEmpty(_data))
            {
                response.Write(_data);
            }
        }
    }
}
