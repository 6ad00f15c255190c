/*
 * Adds an optional client object, read from the "requestdata" request field, and a helper that
 * turns results into XML text. ParseClientObject must run before ClientObject or HasClientObject
 * reflect the request; until then they give null and false. Serialize wraps a List of
 * DynamicObject in a DynamicObjects element by joining each item's own Serialize output; any other
 * object goes through XmlSerializer for its runtime type.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using RenmeDor.Essential;
using System.Xml.Serialization;

public class AjaxBaseAsyncHandler : BaseAsyncHandler
{
	private DynamicObject _clientObject = null;

	public DynamicObject ClientObject
	{
		get { return (_clientObject); }
	}

	public bool HasClientObject
	{
		get { return (_clientObject != null); }
	}

	/// <summary>
	/// An instance holds one request's client object, so it serves one request only.
	/// </summary>
	public override bool IsReusable
	{
		get { return false; }
	}

	/// <summary>
	/// Load client object when the request is Ajax request
	/// </summary>
	protected void ParseClientObject()
	{
		string requestData = Request["requestdata"];

		if (!string.IsNullOrEmpty(requestData))
		{
			// A missing or empty field leaves the client object null.
			_clientObject = DynamicObject.Deserialize(requestData);
		}
	}

	protected string Serialize(object obj)
	{
		if (obj is List<DynamicObject>)
		{
			List<DynamicObject> list = (List<DynamicObject>)obj;
			StringBuilder sb = new StringBuilder();
			sb.Append("<DynamicObjects>");
			foreach(DynamicObject o in list)
			{
				sb.Append(o.Serialize());
			}
			sb.Append("</DynamicObjects>");
			return (sb.ToString());
		}
		else
		{
			XmlSerializer x = null;
			MemoryStream ms = new MemoryStream();
			TextWriter sw = new StreamWriter(ms);

			try
			{
				// A null obj throws here on GetType; the finally block still closes the stream.
				x = new XmlSerializer(obj.GetType());
				x.Serialize(sw, obj);
				// Closing the writer flushes its buffered text into ms; ToArray still works on the
				// closed MemoryStream.
				sw.Close();

				return (Encoding.UTF8.GetString(ms.ToArray()));
			}
			finally
			{
				if (ms != null)
					ms.Close();
			}
		}
	}
}
