/*
 * Lets AJAX handlers read request data as XML and answer in XML. On each request it turns the
 * "requestdata" value into a DynamicObject that subclasses read through ClientObject. Serialize
 * turns a result back into an XML string for the response.
 */
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Text;

using RenmeDor.Essential;

public class AjaxBaseHandler : BaseHandler
{
    /// <summary>
    /// Stays null when the request has no non-empty "requestdata" value, which is what
    /// HasClientObject reports.
    /// </summary>
    private DynamicObject _clientObject;

    public DynamicObject ClientObject
    {
        get
        {
            return _clientObject;
        }
    }

    public bool HasClientObject
    {
        get
        {
            return _clientObject != null;
        }
    }

    public override void ProcessRequest(HttpContext context)
    {
        string xmldata = Request["requestdata"];
        if (!string.IsNullOrEmpty(xmldata))
        {
            _clientObject = DynamicObject.Deserialize(xmldata);
        }
    }

    protected string Serialize(object obj)
    {
        // A DynamicObject list is wrapped in a DynamicObjects root, and each item's own XML is
        // appended in order; an empty list gives "<DynamicObjects></DynamicObjects>".
        if (obj is List<DynamicObject>)
        {
            List<DynamicObject> list = (List<DynamicObject>)obj;
            StringBuilder result = new StringBuilder();
            result.Append("<DynamicObjects>");
            foreach (DynamicObject item in list)
            {
                result.Append(item.Serialize());
            }
            result.Append("</DynamicObjects>");
            return result.ToString();
        }

        MemoryStream ms = new MemoryStream();
        try
        {
            TextWriter tw = new StreamWriter(ms);

            XmlSerializer xs = new XmlSerializer(obj.GetType());
            xs.Serialize(tw, obj);
            // Closing the writer flushes its buffered text into ms. Without it, ToArray could
            // return truncated or empty output.
            tw.Close();

            // StreamWriter writes UTF-8 by default, so decoding as UTF-8 matches. ToArray still
            // works after the writer has closed the stream.
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        finally
        {
            if (ms != null)
            {
                ms.Close();
            }
        }
    }
}
