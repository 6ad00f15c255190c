using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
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
            Calendar.Enabled = dataType == typeof(DateTime);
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
            EntityColumn c = (EntityColumn)MemberwiseClone();
            c.Calendar = new TimeSetting { Enabled = Calendar != null && Calendar.Enabled };
            c.Fiscal = new TimeSetting { Enabled = Fiscal != null && Fiscal.Enabled };
            c.Accounting = new TimeSetting { Enabled = Accounting != null && Accounting.Enabled };
            c.Lunar = new TimeSetting { Enabled = Lunar != null && Lunar.Enabled };
            c.MultiSelect = new MultiSelectSetting { Name = MultiSelect.Name, Delimiter = MultiSelect.Delimiter };
            c.RelatedColumns = new List<EntityColumn>(RelatedColumns);
            if (ValueMappings != null)
            {
                c.ValueMappings = new ValueMappingCollection();
                c.ValueMappings.AddRange(ValueMappings);
            }
            if (Buckets != null)
            {
                c.Buckets = new BucketCollection { DateType = Buckets.DateType, BaseDate = Buckets.BaseDate, UserDate = Buckets.UserDate };
                c.Buckets.AddRange(Buckets);
            }
            return c;
        }

        /// <summary>Names the statistics of GetStatistics in the caller's language.</summary>
        public delegate string Translation(string key);

        /// <summary>A column computed by Expression (SQL on the staging tables) rather than read.</summary>
        public bool IsUserDefined;
        public string Expression = string.Empty;

        /// <summary>The values the designer's grid keeps of the column (set by the filter dialog); null keeps all.</summary>
        [XmlIgnore]
        public object Filter;

        public ColumnSortOrder UISortOrder;
        public bool Iskey;
        public string DisplayFolder = string.Empty;
        public ColumnAttributeType AttributeType;
        public bool DefaultFormats = true;
        public TimeSetting Calendar = new TimeSetting();
        public TimeSetting Fiscal = new TimeSetting();
        public TimeSetting Accounting = new TimeSetting();
        public TimeSetting Lunar = new TimeSetting();
        public Conversion Conversion;
        public MultiSelectSetting MultiSelect = new MultiSelectSetting();

        [XmlIgnore]
        public ValueMappingCollection ValueMappings;

        [XmlIgnore]
        public BucketCollection Buckets;

        /// <summary>The attribute's key and name columns when they are others of the fact view.</summary>
        [XmlIgnore]
        public EntityColumn KeyColumn;

        [XmlIgnore]
        public EntityColumn NameColumn;

        /// <summary>The attribute's member properties.</summary>
        [XmlIgnore]
        public List<EntityColumn> RelatedColumns = new List<EntityColumn>();

        /// <summary>A user-defined column's expression may be edited.</summary>
        public bool IsEditable
        {
            get { return IsUserDefined; }
        }

        /// <summary>A date column with a time dimension.</summary>
        public bool ContainsTimes
        {
            get { return IsDateTime && new[] { Calendar, Fiscal, Accounting, Lunar }.Any(t => t != null && t.Enabled); }
        }

        public bool IsInteger
        {
            get
            {
                TypeCode code = System.Type.GetTypeCode(DataType);
                return code >= TypeCode.SByte && code <= TypeCode.UInt64;
            }
        }

        public bool IsFloatNumber
        {
            get { return DataType == typeof(float) || DataType == typeof(double); }
        }

        public bool IsCurrencyNumber
        {
            get { return DataType == typeof(decimal); }
        }

        public void DisableTimes()
        {
            Calendar = new TimeSetting();
            Fiscal = new TimeSetting();
            Accounting = new TimeSetting();
            Lunar = new TimeSetting();
        }

        public void InitValueMappings()
        {
            if (ValueMappings == null)
            {
                ValueMappings = new ValueMappingCollection();
            }
        }

        public void InitBuckets()
        {
            if (Buckets == null)
            {
                Buckets = new BucketCollection();
            }
        }

        /// <summary>
        /// Counts of the column's staged values (rows, values, distinct values, empty ones) and, for
        /// numbers and dates, the least, greatest (and average) value, read through its entity's
        /// connection, as &lt;statistics&gt;&lt;statistic name="…"&gt;value&lt;/statistic&gt;…&lt;/statistics&gt;.
        /// </summary>
        public string GetStatistics(Translation translate)
        {
            string x = IsUserDefined ? "(" + Expression + ")" : "t0." + GenericEntity.Quote(Name);
            StringBuilder sql = new StringBuilder("SELECT COUNT(*), COUNT(" + x + "), COUNT(DISTINCT " + x + "), COUNT(*) - COUNT(" + x + ")");
            List<string> names = new List<string> { "Rows", "Values", "Distinct_values", "Empty_values" };
            if (IsNumber || IsDateTime)
            {
                sql.Append(", MIN(" + x + "), MAX(" + x + ")");
                names.AddRange(new[] { "Minimum", "Maximum" });
            }
            if (IsNumber)
            {
                sql.Append(", AVG(CAST(" + x + " AS float))");
                names.Add("Average");
            }
            sql.Append(" FROM " + Entity.FromClause(null));
            SqlConnection cn = Entity.OpenConnection();
            StringBuilder sb = new StringBuilder("<statistics>");
            using (SqlDataReader r = new SqlCommand(sql.ToString(), cn).ExecuteReader())
            {
                r.Read();
                for (int i = 0; i < names.Count; i++)
                {
                    string value = r.IsDBNull(i) ? string.Empty : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
                    sb.AppendFormat("<statistic name=\"{0}\">{1}</statistic>", SecurityElement.Escape(translate(names[i])), SecurityElement.Escape(value));
                }
            }
            return sb.Append("</statistics>").ToString();
        }
    }
}
