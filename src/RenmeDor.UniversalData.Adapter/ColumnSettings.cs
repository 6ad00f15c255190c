using System;
using System.Collections.Generic;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// How the designer's grid sorts a column.
    /// </summary>
    public enum ColumnSortOrder
    {
        None,
        Asc,
        Desc
    }

    /// <summary>
    /// What an attribute's members stand for in the cube (its Analysis Services attribute type).
    /// </summary>
    public enum ColumnAttributeType
    {
        Regular,
        Address,
        City,
        County,
        StateOrProvince,
        Country,
        PostalCode,
        Date
    }

    /// <summary>
    /// The type a column's values are converted to.
    /// </summary>
    public enum ConversionTargetType
    {
        None,
        Integer,
        Decimal,
        DateTime,
        String
    }

    /// <summary>
    /// How a table's rows are refreshed from its source: all replaced, the new rows appended, or the
    /// rows of the same keys replaced and the others appended.
    /// </summary>
    public enum RefreshMode
    {
        Replace,
        Append,
        Merge
    }

    /// <summary>
    /// What a table's refresh command is: a SELECT statement run on its source.
    /// </summary>
    public enum RefreshCommandType
    {
        Select
    }

    /// <summary>
    /// What a date column's buckets count the days from: today, another date column of the row, or a
    /// date the user gives.
    /// </summary>
    public enum DateDiscretion
    {
        Today,
        Beginning,
        Reference
    }

    /// <summary>
    /// A type conversion of a column's values.
    /// </summary>
    [Serializable]
    public class Conversion
    {
        public ConversionTargetType TargetDataType;
    }

    /// <summary>
    /// A time dimension (calendar, fiscal, accounting, lunar) built on a date column.
    /// </summary>
    [Serializable]
    public class TimeSetting
    {
        public bool Enabled;
    }

    /// <summary>
    /// A column whose values hold several members cut by Delimiter, as the attribute Name.
    /// </summary>
    [Serializable]
    public class MultiSelectSetting
    {
        public string Name = string.Empty;
        public string Delimiter = string.Empty;
    }

    /// <summary>
    /// A column value (as text) shown as another.
    /// </summary>
    [Serializable]
    public class ValueMapping
    {
        public string Origin;
        public string Target;

        public ValueMapping()
        {
        }

        public ValueMapping(string origin, string target)
        {
            Origin = origin;
            Target = target;
        }
    }

    /// <summary>
    /// The value mappings of a column ("null" maps the missing value).
    /// </summary>
    [Serializable]
    public class ValueMappingCollection : List<ValueMapping>
    {
        /// <summary>
        /// The value the origin is mapped to; the origin itself when it is not mapped.
        /// </summary>
        public string GetMappedValue(string origin)
        {
            ValueMapping m = Find(v => v.Origin == origin);
            return m == null ? origin : m.Target;
        }
    }

    /// <summary>
    /// A range [Begin, End) of a number column's values (of a date column's days) shown as Description.
    /// </summary>
    [Serializable]
    public class Bucket
    {
        public double Begin;
        public double End;
        public string Description = string.Empty;
    }

    /// <summary>
    /// The buckets of a column; for a date column what its days count from.
    /// </summary>
    [Serializable]
    public class BucketCollection : List<Bucket>
    {
        public DateDiscretion DateType;
        public EntityColumn BaseDate;
        public DateTime UserDate;
    }

    /// <summary>
    /// Which columns of the designer's schema grid an entity shows.
    /// </summary>
    [Serializable]
    public class ColumnsVisibility
    {
        public bool Entity = true;
        public bool DataType = true;
        public bool DisplayFolder = true;
    }
}
