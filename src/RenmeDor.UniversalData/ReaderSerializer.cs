using System;
using System.Data;
using System.Globalization;
using System.Security;
using System.Text;

namespace RenmeDor.UniversalData
{
    /// <summary>Writes the whole column list of the schema instead of ReaderSerializer.</summary>
    public delegate void SerializeColumns(StringBuilder sb);

    /// <summary>Writes one column of the schema instead of ReaderSerializer.</summary>
    public delegate void SerializeColumn(StringBuilder sb, int columnIndex, string columnName);

    /// <summary>The text of one value; null leaves it to ReaderSerializer.</summary>
    public delegate string SerializeValue(IDataReader reader, int fieldIndex);

    /// <summary>Writes the start tag of a row instead of ReaderSerializer.</summary>
    public delegate void RenderRowHeader(StringBuilder sb, IDataReader reader);

    /// <summary>
    /// The rows of a reader as the XML the client grids read:
    /// &lt;dataset&gt;&lt;schema&gt;&lt;column name="…"/&gt;…&lt;/schema&gt;&lt;data&gt;&lt;row&gt;&lt;cell&gt;&lt;![CDATA[…]]&gt;&lt;/cell&gt;…&lt;/row&gt;…&lt;/data&gt;&lt;/dataset&gt;.
    /// </summary>
    public class ReaderSerializer
    {
        public SerializeColumns OnSerializeColumns;
        public SerializeColumn OnSerializeColumn;
        public SerializeValue OnSerializeValue;
        public RenderRowHeader OnRenderRowHeader;

        /// <summary>
        /// The most rows written; all when negative.
        /// </summary>
        internal int MaxRows = -1;

        public string Serialize(IDataReader reader)
        {
            StringBuilder sb = new StringBuilder("<dataset><schema>");
            if (OnSerializeColumns != null)
            {
                OnSerializeColumns(sb);
            }
            else
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (OnSerializeColumn != null)
                    {
                        OnSerializeColumn(sb, i, reader.GetName(i));
                    }
                    else
                    {
                        sb.AppendFormat("<column name=\"{0}\" />", SecurityElement.Escape(reader.GetName(i)));
                    }
                }
            }
            sb.Append("</schema><data>");
            for (int rows = 0; (MaxRows < 0 || rows < MaxRows) && reader.Read(); rows++)
            {
                if (OnRenderRowHeader != null)
                {
                    OnRenderRowHeader(sb, reader);
                }
                else
                {
                    sb.Append("<row>");
                }
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string value = OnSerializeValue != null ? OnSerializeValue(reader, i) : null;
                    if (value == null)
                    {
                        value = reader.IsDBNull(i) ? string.Empty : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                    }
                    sb.Append("<cell><![CDATA[").Append(value.Replace("]]>", "]]]]><![CDATA[>")).Append("]]></cell>");
                }
                sb.Append("</row>");
            }
            sb.Append("</data></dataset>");
            return sb.ToString();
        }
    }
}
