using System.Web;

namespace RenmeDor.UIFramework
{
    /// <summary>
    /// The answer of an AJAX handler: &lt;response type="kind"&gt;content&lt;/response&gt;; content that is
    /// markup (a &lt;json&gt; CDATA block, a serialized ServerException) goes in as it is, text is encoded.
    /// </summary>
    public class AjaxResponse
    {
        public static readonly AjaxResponse Empty = new AjaxResponse(ContentType.ReturnSuccess);

        private readonly ContentType _type;
        private readonly string _content;

        public AjaxResponse(ContentType type) : this(type, string.Empty)
        {
        }

        public AjaxResponse(ContentType type, string content)
        {
            _type = type;
            _content = content ?? string.Empty;
        }

        public void Render(HttpResponse response)
        {
            string content = _content.StartsWith("<?xml") ? _content.Substring(_content.IndexOf("?>") + 2) : _content;
            response.ContentType = "text/xml";
            response.Write(string.Format("<response type=\"{0}\">{1}</response>", _type,
                content.TrimStart().StartsWith("<") ? content : HttpUtility.HtmlEncode(content)));
        }
    }
}
