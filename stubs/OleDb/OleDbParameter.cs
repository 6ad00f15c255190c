// Stand-in for System.Data.OleDb (Mono's throws NotImplementedException): this parameter hands on to
// PostgreSQL through Npgsql, which receives it as an NpgsqlParameter.

using System.Data.Common;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.OleDb
{
    /// <summary>
    /// A command parameter. Bound by position to a <c>?</c> placeholder, or by name to <c>@name</c>.
    /// </summary>
    public sealed class OleDbParameter : DbParameter
    {
        private string parameterName = string.Empty;
        private object value;
        private OleDbType oleDbType;
        private bool typeSet;
        private string sourceColumn = string.Empty;

        /// <summary>Creates an unnamed parameter with no value.</summary>
        public OleDbParameter()
        {
            Direction = ParameterDirection.Input;
            SourceVersion = DataRowVersion.Current;
        }

        /// <summary>Creates a parameter whose type follows its value.</summary>
        public OleDbParameter(string name, object value)
            : this()
        {
            ParameterName = name;
            Value = value;
        }

        /// <summary>Creates a parameter of a given type.</summary>
        public OleDbParameter(string name, OleDbType dataType)
            : this()
        {
            ParameterName = name;
            OleDbType = dataType;
        }

        /// <summary>Creates a parameter of a given type and size.</summary>
        public OleDbParameter(string name, OleDbType dataType, int size)
            : this(name, dataType)
        {
            Size = size;
        }

        /// <summary>Creates a parameter of a given type and size, tied to a source column.</summary>
        public OleDbParameter(string name, OleDbType dataType, int size, string srcColumn)
            : this(name, dataType, size)
        {
            SourceColumn = srcColumn;
        }

        /// <summary>The name, for example <c>@id</c>; ignored when the SQL uses <c>?</c>.</summary>
        public override string ParameterName
        {
            get { return parameterName; }
            set { parameterName = value ?? string.Empty; }
        }

        /// <summary>The value; null and DBNull both send SQL NULL.</summary>
        public override object Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>The OleDb type, set explicitly or inferred from the value.</summary>
        public OleDbType OleDbType
        {
            get { return typeSet ? oleDbType : InferType(value); }
            set
            {
                oleDbType = value;
                typeSet = true;
            }
        }

        /// <summary>The DbType matching <see cref="OleDbType"/>.</summary>
        public override DbType DbType
        {
            get { return ToDbType(OleDbType); }
            set { OleDbType = FromDbType(value); }
        }

        /// <inheritdoc/>
        public override ParameterDirection Direction { get; set; }

        /// <inheritdoc/>
        public override bool IsNullable { get; set; }

        /// <summary>The size; kept for callers, not enforced.</summary>
        public override int Size { get; set; }

        /// <inheritdoc/>
        public override string SourceColumn
        {
            get { return sourceColumn; }
            set { sourceColumn = value ?? string.Empty; }
        }

        /// <inheritdoc/>
        public override bool SourceColumnNullMapping { get; set; }

        /// <inheritdoc/>
        public override DataRowVersion SourceVersion { get; set; }

        /// <summary>Digits of a numeric value; kept for callers, not enforced.</summary>
        public override byte Precision { get; set; }

        /// <summary>Decimal places of a numeric value; kept for callers, not enforced.</summary>
        public override byte Scale { get; set; }

        /// <summary>Makes the type follow the value again.</summary>
        public override void ResetDbType()
        {
            typeSet = false;
        }

        /// <summary>Makes the type follow the value again.</summary>
        public void ResetOleDbType()
        {
            typeSet = false;
        }

        /// <summary>Returns the parameter name.</summary>
        public override string ToString()
        {
            return parameterName;
        }

        /// <summary>
        /// Builds the Npgsql parameter sent under <paramref name="name"/>. Strings go as untyped text, so
        /// PostgreSQL takes them as the type the SQL needs there (citext, int, …) as SQL Server would.
        /// </summary>
        internal NpgsqlParameter ToNpgsql(string name)
        {
            NpgsqlParameter target = new NpgsqlParameter();
            target.ParameterName = name;
            target.Direction = Direction;
            object v = value;
            if (v == null || v is DBNull)
            {
                target.Value = DBNull.Value;
                if (typeSet)
                {
                    NpgsqlDbType? nullType = ToNpgsqlDbType(oleDbType);
                    if (nullType.HasValue)
                    {
                        target.NpgsqlDbType = nullType.Value;
                    }
                }
                return target;
            }
            if (typeSet)
            {
                NpgsqlDbType? type = ToNpgsqlDbType(oleDbType);
                if (type.HasValue)
                {
                    target.NpgsqlDbType = type.Value;
                    target.Value = ConvertValue(v, oleDbType);
                    return target;
                }
            }
            v = Normalize(v);
            if (v is string)
            {
                target.NpgsqlDbType = NpgsqlDbType.Unknown;
            }
            target.Value = v;
            return target;
        }

        /// <summary>Turns values Npgsql does not send (unsigned integers, chars, enums) into ones it does.</summary>
        private static object Normalize(object v)
        {
            if (v is Enum)
            {
                v = Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType()), CultureInfo.InvariantCulture);
            }
            switch (Type.GetTypeCode(v.GetType()))
            {
                case TypeCode.Char:
                    return v.ToString();
                case TypeCode.SByte:
                case TypeCode.Byte:
                    return Convert.ToInt16(v, CultureInfo.InvariantCulture);
                case TypeCode.UInt16:
                    return Convert.ToInt32(v, CultureInfo.InvariantCulture);
                case TypeCode.UInt32:
                    return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                case TypeCode.UInt64:
                    return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                default:
                    return v;
            }
        }

        /// <summary>Converts a value to the CLR type Npgsql writes for an explicitly set OleDb type.</summary>
        private static object ConvertValue(object v, OleDbType type)
        {
            if (v is Enum)
            {
                v = Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType()), CultureInfo.InvariantCulture);
            }
            switch (type)
            {
                case OleDbType.SmallInt:
                case OleDbType.TinyInt:
                case OleDbType.UnsignedTinyInt:
                    return Convert.ToInt16(v, CultureInfo.InvariantCulture);
                case OleDbType.Integer:
                case OleDbType.UnsignedSmallInt:
                    return Convert.ToInt32(v, CultureInfo.InvariantCulture);
                case OleDbType.BigInt:
                case OleDbType.UnsignedInt:
                    return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                case OleDbType.Single:
                    return Convert.ToSingle(v, CultureInfo.InvariantCulture);
                case OleDbType.Double:
                    return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case OleDbType.Currency:
                case OleDbType.Decimal:
                case OleDbType.Numeric:
                case OleDbType.VarNumeric:
                case OleDbType.UnsignedBigInt:
                    return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                case OleDbType.Boolean:
                    return Convert.ToBoolean(v, CultureInfo.InvariantCulture);
                case OleDbType.Date:
                case OleDbType.DBDate:
                case OleDbType.DBTimeStamp:
                case OleDbType.Filetime:
                    return Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                case OleDbType.DBTime:
                    if (v is DateTime)
                    {
                        return ((DateTime)v).TimeOfDay;
                    }
                    return v is TimeSpan ? v : TimeSpan.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                case OleDbType.Guid:
                    return v is Guid ? v : new Guid(Convert.ToString(v, CultureInfo.InvariantCulture));
                case OleDbType.BSTR:
                case OleDbType.Char:
                case OleDbType.WChar:
                case OleDbType.VarChar:
                case OleDbType.LongVarChar:
                case OleDbType.VarWChar:
                case OleDbType.LongVarWChar:
                    return Convert.ToString(v, CultureInfo.InvariantCulture);
                default:
                    return v;
            }
        }

        /// <summary>The Npgsql type for an OleDb type, or null to let Npgsql infer it from the value.</summary>
        private static NpgsqlDbType? ToNpgsqlDbType(OleDbType type)
        {
            switch (type)
            {
                case OleDbType.SmallInt:
                case OleDbType.TinyInt:
                case OleDbType.UnsignedTinyInt:
                    return NpgsqlDbType.Smallint;
                case OleDbType.Integer:
                case OleDbType.UnsignedSmallInt:
                    return NpgsqlDbType.Integer;
                case OleDbType.BigInt:
                case OleDbType.UnsignedInt:
                    return NpgsqlDbType.Bigint;
                case OleDbType.Single:
                    return NpgsqlDbType.Real;
                case OleDbType.Double:
                    return NpgsqlDbType.Double;
                case OleDbType.Currency:
                case OleDbType.Decimal:
                case OleDbType.Numeric:
                case OleDbType.VarNumeric:
                case OleDbType.UnsignedBigInt:
                    return NpgsqlDbType.Numeric;
                case OleDbType.Boolean:
                    return NpgsqlDbType.Boolean;
                case OleDbType.Date:
                case OleDbType.DBTimeStamp:
                case OleDbType.Filetime:
                    return NpgsqlDbType.Timestamp;
                case OleDbType.DBDate:
                    return NpgsqlDbType.Date;
                case OleDbType.DBTime:
                    return NpgsqlDbType.Time;
                case OleDbType.Guid:
                    return NpgsqlDbType.Uuid;
                case OleDbType.Binary:
                case OleDbType.VarBinary:
                case OleDbType.LongVarBinary:
                    return NpgsqlDbType.Bytea;
                case OleDbType.BSTR:
                case OleDbType.Char:
                case OleDbType.WChar:
                case OleDbType.VarChar:
                case OleDbType.LongVarChar:
                case OleDbType.VarWChar:
                case OleDbType.LongVarWChar:
                    // Text types that were set explicitly are still sent as Unknown. The real
                    // OleDb binding hands the declared text type to the provider, but this stub
                    // lets PostgreSQL take the parameter's type from where it appears in the SQL.
                    return NpgsqlDbType.Unknown;
                default:
                    return null;
            }
        }

        /// <summary>The OleDb type OleDb itself infers for a value.</summary>
        private static OleDbType InferType(object v)
        {
            if (v == null || v is DBNull)
            {
                return OleDbType.Empty;
            }
            if (v is byte[])
            {
                return OleDbType.VarBinary;
            }
            if (v is Guid)
            {
                return OleDbType.Guid;
            }
            if (v is TimeSpan)
            {
                return OleDbType.DBTime;
            }
            if (v is char[])
            {
                return OleDbType.VarWChar;
            }
            switch (Type.GetTypeCode(v.GetType()))
            {
                case TypeCode.Boolean:
                    return OleDbType.Boolean;
                case TypeCode.Char:
                    return OleDbType.WChar;
                case TypeCode.SByte:
                    return OleDbType.TinyInt;
                case TypeCode.Byte:
                    return OleDbType.UnsignedTinyInt;
                case TypeCode.Int16:
                    return OleDbType.SmallInt;
                case TypeCode.UInt16:
                    return OleDbType.UnsignedSmallInt;
                case TypeCode.Int32:
                    return OleDbType.Integer;
                case TypeCode.UInt32:
                    return OleDbType.UnsignedInt;
                case TypeCode.Int64:
                    return OleDbType.BigInt;
                case TypeCode.UInt64:
                    return OleDbType.UnsignedBigInt;
                case TypeCode.Single:
                    return OleDbType.Single;
                case TypeCode.Double:
                    return OleDbType.Double;
                case TypeCode.Decimal:
                    return OleDbType.Decimal;
                case TypeCode.DateTime:
                    return OleDbType.DBTimeStamp;
                case TypeCode.String:
                    return OleDbType.VarWChar;
                default:
                    return OleDbType.Variant;
            }
        }

        /// <summary>The DbType matching an OleDb type.</summary>
        private static DbType ToDbType(OleDbType type)
        {
            switch (type)
            {
                case OleDbType.SmallInt: return DbType.Int16;
                case OleDbType.Integer: return DbType.Int32;
                case OleDbType.Single: return DbType.Single;
                case OleDbType.Double: return DbType.Double;
                case OleDbType.Currency: return DbType.Currency;
                case OleDbType.Date: return DbType.DateTime;
                case OleDbType.BSTR: return DbType.String;
                case OleDbType.Boolean: return DbType.Boolean;
                case OleDbType.Decimal: return DbType.Decimal;
                case OleDbType.TinyInt: return DbType.SByte;
                case OleDbType.UnsignedTinyInt: return DbType.Byte;
                case OleDbType.UnsignedSmallInt: return DbType.UInt16;
                case OleDbType.UnsignedInt: return DbType.UInt32;
                case OleDbType.BigInt: return DbType.Int64;
                case OleDbType.UnsignedBigInt: return DbType.UInt64;
                case OleDbType.Filetime: return DbType.DateTime;
                case OleDbType.Guid: return DbType.Guid;
                case OleDbType.Binary: return DbType.Binary;
                case OleDbType.Char: return DbType.AnsiStringFixedLength;
                case OleDbType.WChar: return DbType.StringFixedLength;
                case OleDbType.Numeric: return DbType.Decimal;
                case OleDbType.DBDate: return DbType.Date;
                case OleDbType.DBTime: return DbType.Time;
                case OleDbType.DBTimeStamp: return DbType.DateTime;
                case OleDbType.VarNumeric: return DbType.VarNumeric;
                case OleDbType.VarChar: return DbType.AnsiString;
                case OleDbType.LongVarChar: return DbType.AnsiString;
                case OleDbType.VarWChar: return DbType.String;
                case OleDbType.LongVarWChar: return DbType.String;
                case OleDbType.VarBinary: return DbType.Binary;
                case OleDbType.LongVarBinary: return DbType.Binary;
                default: return DbType.Object;
            }
        }

        /// <summary>The OleDb type matching a DbType.</summary>
        private static OleDbType FromDbType(DbType type)
        {
            switch (type)
            {
                case DbType.AnsiString: return OleDbType.VarChar;
                case DbType.AnsiStringFixedLength: return OleDbType.Char;
                case DbType.Binary: return OleDbType.VarBinary;
                case DbType.Byte: return OleDbType.UnsignedTinyInt;
                case DbType.Boolean: return OleDbType.Boolean;
                case DbType.Currency: return OleDbType.Currency;
                case DbType.Date: return OleDbType.DBDate;
                case DbType.DateTime: return OleDbType.DBTimeStamp;
                case DbType.DateTime2: return OleDbType.DBTimeStamp;
                case DbType.Decimal: return OleDbType.Decimal;
                case DbType.Double: return OleDbType.Double;
                case DbType.Guid: return OleDbType.Guid;
                case DbType.Int16: return OleDbType.SmallInt;
                case DbType.Int32: return OleDbType.Integer;
                case DbType.Int64: return OleDbType.BigInt;
                case DbType.SByte: return OleDbType.TinyInt;
                case DbType.Single: return OleDbType.Single;
                case DbType.String: return OleDbType.VarWChar;
                case DbType.StringFixedLength: return OleDbType.WChar;
                case DbType.Time: return OleDbType.DBTime;
                case DbType.UInt16: return OleDbType.UnsignedSmallInt;
                case DbType.UInt32: return OleDbType.UnsignedInt;
                case DbType.UInt64: return OleDbType.UnsignedBigInt;
                case DbType.VarNumeric: return OleDbType.VarNumeric;
                case DbType.Xml: return OleDbType.LongVarWChar;
                // Any DbType not listed above, such as DateTimeOffset, becomes Variant in this
                // stub, whereas the real OleDbParameter throws an ArgumentException for a DbType
                // it cannot map to an OleDb type.
                default: return OleDbType.Variant;
            }
        }
    }
}
