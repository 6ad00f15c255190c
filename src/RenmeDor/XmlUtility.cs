/*
 * Reads XML attributes with defaults, returning the default when the node or attribute is missing.
 */
using System.Xml;

public class XmlUtility
{
    public static string GetStringAttr(XmlNode node, string name, string defaultValue)
    {
        if (node != null)
        {
            XmlAttribute attr = node.Attributes[name];
            if (attr != null)
                return attr.Value;
        }

        return defaultValue;
    }

    public static int GetIntAttr(XmlNode node, string name, int defaultValue)
    {
        string value = GetStringAttr(node, name, string.Empty);

        int ret = 0;
        // A missing or unparsable value, such as abc, returns defaultValue.
        if (int.TryParse(value, out ret))
            return ret;

        return defaultValue;
    }
}
