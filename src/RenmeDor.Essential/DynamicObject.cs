using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace RenmeDor.Essential
{
    /// <summary>
    /// The object that AJAX callers post as the requestdata XML, and that handlers answer with:
    /// an element whose child elements are its properties (&lt;request&gt;&lt;command&gt;listtemplates&lt;/command&gt;…).
    /// </summary>
    public class DynamicObject
    {
        private string _name = "DynamicObject";
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DynamicObject Deserialize(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            DynamicObject obj = new DynamicObject();
            obj._name = doc.DocumentElement.Name;
            foreach (XmlElement property in doc.DocumentElement.SelectNodes("*"))
            {
                obj._properties[property.Name] = property.InnerText;
            }
            return obj;
        }

        public string Serialize()
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(_name);
                foreach (KeyValuePair<string, object> property in _properties)
                {
                    writer.WriteElementString(property.Key, Convert.ToString(property.Value));
                }
                writer.WriteEndElement();
            }
            return xml.ToString();
        }

        public bool HasProperty(string name)
        {
            return _properties.ContainsKey(name);
        }

        /// <summary>
        /// The property's value; null when the object has no such property.
        /// </summary>
        public object this[string name]
        {
            get
            {
                object value;
                return _properties.TryGetValue(name, out value) ? value : null;
            }
            set { _properties[name] = value; }
        }

        public string GetString(string name)
        {
            return Convert.ToString(this[name]);
        }

        /// <summary>
        /// True when the property reads "true" (in any case).
        /// </summary>
        public bool GetBool(string name)
        {
            bool value;
            return bool.TryParse(GetString(name), out value) && value;
        }
    }
}
