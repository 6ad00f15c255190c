/*
 * Builds an XML reply for asynchronous requests and writes it to an ASP.NET response. A caller
 * sets a content type, optional text data and, for HTML replies, attributes, then calls Render,
 * which writes the document that GetResponseXml builds. That document is a result element. The
 * HTML, Exception and XML types add an html, error or xmldata child that holds the data as CDATA;
 * any other type, such as Empty, leaves result with no child. SessionExpired and Empty build a new
 * instance on each read, so a caller can change the one it gets without affecting others.
 */
using System;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace RenmeDor.Mobile
{
    public class AjaxResponse
    {
        ContentType _contentType;
        /// <summary>
        /// A list of pairs keeps attributes in the order they were added. They are written only on
        /// the html element, so attributes on other content types are ignored.
        /// </summary>
        List<KeyValuePair<string, string>> _attributes = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Starts as an empty string because GetResponseXml calls Replace on it for HTML, Exception
        /// and XML replies, so Data must not be null when those are rendered.
        /// </summary>
        string _data = String.Empty;

        public AjaxResponse()
        {
        }

        public AjaxResponse(ContentType contentType)
            : this()
        {
            _contentType = contentType;
        }

        public AjaxResponse(ContentType contentType, string data)
            : this(contentType)
        {
            _data = data;
        }

        public List<KeyValuePair<string, string>> Attributes
        {
            get { return _attributes; }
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

        public static AjaxResponse SessionExpired
        {
            // Sent as an Exception reply, so the text arrives inside an error element.
            get { return new AjaxResponse(ContentType.Exception, "session expired"); }
        }

        public static AjaxResponse Empty
        {
            get { return new AjaxResponse(ContentType.Empty); }
        }

        public void AddAttribute(string name, string value)
        {
            _attributes.Add(new KeyValuePair<string, string>(name, value));
        }

        public void Render(HttpResponse resp)
        {
            // Stops clients and proxies from caching the reply, so each request gets fresh output.
            resp.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate");
            resp.ContentType = "text/xml";
            resp.ContentEncoding = Encoding.UTF8;
            resp.Write(GetResponseXml());
        }

        string GetResponseXml()
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // UTF8Encoding(false) writes no byte-order mark, so the string decoded at the end
                // starts with the XML declaration and not a BOM character.
                XmlTextWriter writer = new XmlTextWriter(memoryStream, new UTF8Encoding(false));
                writer.Formatting = Formatting.None;
                writer.WriteStartDocument();
                writer.WriteStartElement("result");

                if (_contentType == ContentType.HTML)
                {
                    writer.WriteStartElement("html");
                    if (_attributes.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> pair in _attributes)
                            writer.WriteAttributeString(pair.Key, pair.Value);
                    }

                    // A CDATA section cannot hold "]]>": it is split over two sections, which read
                    // back as the same text.
                    writer.WriteRaw("<![CDATA[" + _data.Replace("]]>", "]]]]><![CDATA[>") + "]]>");
                    writer.WriteEndElement();
                }
                else if (_contentType == ContentType.Exception)
                {
                    writer.WriteStartElement("error");
                    // Uses the same escaping as the html branch: for example, "a]]>b" is written
                    // as "<![CDATA[a]]]]><![CDATA[>b]]>", which reads back as "a]]>b".
                    writer.WriteRaw("<![CDATA[" + _data.Replace("]]>", "]]]]><![CDATA[>") + "]]>");
                    writer.WriteEndElement();
                }
                else if (_contentType == ContentType.XML)
                {
                    writer.WriteStartElement("xmldata");
                    writer.WriteRaw("<![CDATA[" + _data.Replace("]]>", "]]]]><![CDATA[>") + "]]>");
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                // Flushing puts every buffered byte into memoryStream. MemoryStream.ToArray still
                // works after Close has closed the stream.
                writer.Flush();
                writer.Close();

                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }
    }
}
