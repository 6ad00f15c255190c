using System;
using System.Xml.Serialization;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// What a column becomes in the cube: an attribute (a dimension) or a measure.
    /// </summary>
    public enum EntityColumnType
    {
        Attribute,
        Measure
    }

    /// <summary>
    /// How a measure's values add up.
    /// </summary>
    public enum ColumnAggregation
    {
        Sum,
        Count,
        Min,
        Max,
        Average
    }

    /// <summary>
    /// A column of a source table or query, or of the package's fact view (there Source is the
    /// column of the table it comes from and Entity that table).
    /// </summary>
    [Serializable]
    public class EntityColumn
    {
        public string Name;
        private string _alias;

        [XmlIgnore]
        public Type DataType;

        [XmlIgnore]
        public GenericEntity Entity;

        [XmlIgnore]
        public object Source;

        public EntityColumnType Type;
        public ColumnAggregation Aggregation;
        public bool Visible = true;
        public bool MarkedForDelete;
        public bool IsSystemObject;
        public string FormatString = string.Empty;

        public EntityColumn()
        {
        }

        public EntityColumn(string name, Type dataType)
        {
            Name = name;
            DataType = dataType;
        }

        /// <summary>
        /// The name shown for the column; its Name until one is set.
        /// </summary>
        public string Alias
        {
            get { return string.IsNullOrEmpty(_alias) ? Name : _alias; }
            set { _alias = value; }
        }

        /// <summary>
        /// The data type's name (Int32, Decimal, DateTime, String …), for callers that read the XML.
        /// </summary>
        public string DataTypeName
        {
            get { return DataType == null ? null : DataType.Name; }
            set { }
        }

        public bool IsNumber
        {
            get
            {
                TypeCode code = System.Type.GetTypeCode(DataType);
                return code >= TypeCode.SByte && code <= TypeCode.Decimal;
            }
        }

        public bool IsDateTime
        {
            get { return DataType == typeof(DateTime); }
        }

        public EntityColumn Clone()
        {
            return (EntityColumn)MemberwiseClone();
        }
    }
}
