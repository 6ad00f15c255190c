/*
 * Holds named properties in the order they were first set, and converts them to and from XML.
 * Deserialize turns each child element of the root into a property. Its value is the element's
 * text, or an object[] when the element holds elements; each item in that array is text or a
 * nested object read the same way. The typed getters convert stored values with the invariant
 * culture, and GetArray turns a lone value or any enumerable into an object[]. Serialize writes
 * the properties back in _order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace RenmeDor.Essential
{
    /// <summary>
    /// The object that AJAX callers post as the requestdata XML, and that handlers answer with.
    /// Its XML is an element named by the type whose child elements are the properties:
    /// <c>&lt;request&gt;&lt;command&gt;rename&lt;/command&gt;&lt;ids&gt;&lt;item&gt;1&lt;/item&gt;&lt;/ids&gt;&lt;/request&gt;</c>.
    /// A property element holding elements is an array; an array item holding elements is an object.
    /// </summary>
    public class DynamicObject
    {
        private readonly string _typeName;
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        /// <summary>
        /// Setting a property again keeps its first position, so Serialize's order does not change.
        /// </summary>
        private readonly List<string> _order = new List<string>();

        public DynamicObject(string typeName)
        {
            // Null or empty falls back to "DynamicObject", so Write always has a root element
            // name.
            _typeName = string.IsNullOrEmpty(typeName) ? "DynamicObject" : typeName;
        }

        public string TypeName
        {
            get { return _typeName; }
        }

        /// <summary>
        /// The property's value (a string, an object[] or what was set); null when it is absent.
        /// </summary>
        public object this[string name]
        {
            get
            {
                object value;
                // An absent property and one set to null both give null; HasProperty tells them
                // apart.
                return _properties.TryGetValue(name, out value) ? value : null;
            }
            set
            {
                if (!_properties.ContainsKey(name))
                {
                    _order.Add(name);
                }
                _properties[name] = value;
            }
        }

        public bool HasProperty(string name)
        {
            return _properties.ContainsKey(name);
        }

        public string GetString(string name)
        {
            object value = this[name];
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 0 when the property is absent or empty.
        /// </summary>
        public int GetInt(string name)
        {
            string value = GetString(name);
            // Null or "" give 0. Text such as "abc" throws FormatException.
            return string.IsNullOrEmpty(value) ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public double GetDouble(string name)
        {
            string value = GetString(name);
            return string.IsNullOrEmpty(value) ? 0 : double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "true" or "1" (any case) is true; anything else, or an absent property, is false.
        /// </summary>
        public bool GetBool(string name)
        {
            string value = GetString(name);
            // The value is trimmed first, so " TRUE " is true and "yes" is false.
            return value != null && (value.Trim() == "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The items of an array property; empty for an empty one, null when it is absent.
        /// </summary>
        public string[] GetStringArray(string name)
        {
            object[] items = GetArray(name);
            // Absent gives null, unlike Split, which gives an empty array.
            return items == null ? null : Array.ConvertAll(items, i => Convert.ToString(i, CultureInfo.InvariantCulture));
        }

        public int[] GetIntArray(string name)
        {
            string[] items = GetStringArray(name);
            // Any item that is not an integer throws FormatException.
            return items == null ? null : Array.ConvertAll(items, i => int.Parse(i, CultureInfo.InvariantCulture));
        }

        public DynamicObject[] GetObjectArray(string name)
        {
            object[] items = GetArray(name);
            // Items that are not objects become null entries: ["a", obj] gives [null, obj].
            return items == null ? null : Array.ConvertAll(items, i => i as DynamicObject);
        }

        /// <summary>
        /// The string property cut at the separator; empty entries are dropped.
        /// </summary>
        public string[] Split(string name, char separator)
        {
            string value = GetString(name);
            // "1,,2" with ',' gives ["1", "2"].
            return value == null ? new string[0] : value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        private object[] GetArray(string name)
        {
            object value = this[name];
            if (value == null)
            {
                return null;
            }
            if (value is string)
            {
                // An empty array element is read as "", so it yields no items. A plain "5" yields
                // ["5"].
                return ((string)value).Length == 0 ? new object[0] : new object[] { value };
            }
            if (value is IEnumerable)
            {
                List<object> items = new List<object>();
                foreach (object item in (IEnumerable)value)
                {
                    items.Add(item);
                }
                return items.ToArray();
            }
            // A non-enumerable value, such as an int or one DynamicObject, becomes a single item.
            return new object[] { value };
        }

        public static DynamicObject Deserialize(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // Without a resolver, the XML cannot pull in external DTDs or entities.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return Read(doc.DocumentElement);
        }

        private static DynamicObject Read(XmlElement element)
        {
            DynamicObject obj = new DynamicObject(element.Name);
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement property = node as XmlElement;
                if (property != null)
                {
                    // Holding even one child element makes the property an array. An empty element
                    // gives "". Text mixed in with child elements is dropped. A repeated element
                    // name overwrites the earlier value but keeps its first position.
                    obj[property.Name] = HasElements(property) ? (object)ReadItems(property) : property.InnerText;
                }
            }
            return obj;
        }

        private static object[] ReadItems(XmlElement array)
        {
            List<object> items = new List<object>();
            foreach (XmlNode node in array.ChildNodes)
            {
                XmlElement item = node as XmlElement;
                if (item != null)
                {
                    // Item element names are ignored; an item with child elements becomes an
                    // object whose TypeName is that item's element name.
                    items.Add(HasElements(item) ? (object)Read(item) : item.InnerText);
                }
            }
            return items.ToArray();
        }

        private static bool HasElements(XmlElement element)
        {
            // Only element children count; text, comments and whitespace do not.
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement)
                {
                    return true;
                }
            }
            return false;
        }

        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            // The declaration is left out so the output is the bare root element. Disposing the
            // writer flushes it before sb is read.
            using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                Write(writer);
            }
            return sb.ToString();
        }

        private void Write(XmlWriter writer)
        {
            // Characters not allowed in names are escaped, for example a space becomes _x0020_.
            // Read takes names as they stand, so such a name comes back in its escaped form.
            writer.WriteStartElement(XmlConvert.EncodeLocalName(_typeName));
            foreach (string name in _order)
            {
                object value = _properties[name];
                writer.WriteStartElement(XmlConvert.EncodeLocalName(name));
                // Strings are enumerable (of chars), so they are excluded here to be written as
                // text.
                if (value is IEnumerable && !(value is string))
                {
                    foreach (object item in (IEnumerable)value)
                    {
                        if (item is DynamicObject)
                        {
                            ((DynamicObject)item).Write(writer);
                        }
                        else
                        {
                            // A scalar item goes into an "item" element and is read back as a
                            // string, so int 3 returns as "3".
                            writer.WriteElementString("item", Convert.ToString(item, CultureInfo.InvariantCulture));
                        }
                    }
                }
                else if (value is DynamicObject)
                {
                    ((DynamicObject)value).Write(writer);
                }
                else if (value != null)
                {
                    // A property holding one DynamicObject is written inside its property element,
                    // so Deserialize reads it back as an object[] with that one object. A null
                    // value writes an empty element, which is read back as "", not null.
                    writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
