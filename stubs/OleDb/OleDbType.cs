// Stand-in for System.Data.OleDb (Mono's throws NotImplementedException), handing on to PostgreSQL
// through Npgsql: the OleDb parameter types, with the values of the real enum.

namespace System.Data.OleDb
{
    /// <summary>The data type of an <see cref="OleDbParameter"/>.</summary>
    public enum OleDbType
    {
        /// <summary>No value.</summary>
        Empty = 0,
        /// <summary>16-bit signed integer.</summary>
        SmallInt = 2,
        /// <summary>32-bit signed integer.</summary>
        Integer = 3,
        /// <summary>Single-precision floating point.</summary>
        Single = 4,
        /// <summary>Double-precision floating point.</summary>
        Double = 5,
        /// <summary>Currency.</summary>
        Currency = 6,
        /// <summary>Date and time (OLE automation date).</summary>
        Date = 7,
        /// <summary>Unicode string.</summary>
        BSTR = 8,
        /// <summary>IDispatch pointer.</summary>
        IDispatch = 9,
        /// <summary>Error code.</summary>
        Error = 10,
        /// <summary>Boolean.</summary>
        Boolean = 11,
        /// <summary>Any type.</summary>
        Variant = 12,
        /// <summary>IUnknown pointer.</summary>
        IUnknown = 13,
        /// <summary>Decimal.</summary>
        Decimal = 14,
        /// <summary>8-bit signed integer.</summary>
        TinyInt = 16,
        /// <summary>8-bit unsigned integer.</summary>
        UnsignedTinyInt = 17,
        /// <summary>16-bit unsigned integer.</summary>
        UnsignedSmallInt = 18,
        /// <summary>32-bit unsigned integer.</summary>
        UnsignedInt = 19,
        /// <summary>64-bit signed integer.</summary>
        BigInt = 20,
        /// <summary>64-bit unsigned integer.</summary>
        UnsignedBigInt = 21,
        /// <summary>File time.</summary>
        Filetime = 64,
        /// <summary>Globally unique identifier.</summary>
        Guid = 72,
        /// <summary>Binary data.</summary>
        Binary = 128,
        /// <summary>Non-Unicode character string.</summary>
        Char = 129,
        /// <summary>Unicode character string.</summary>
        WChar = 130,
        /// <summary>Exact numeric value.</summary>
        Numeric = 131,
        /// <summary>Date (yyyymmdd).</summary>
        DBDate = 133,
        /// <summary>Time (hhmmss).</summary>
        DBTime = 134,
        /// <summary>Date and time (yyyymmddhhmmss plus fraction).</summary>
        DBTimeStamp = 135,
        /// <summary>PROPVARIANT.</summary>
        PropVariant = 138,
        /// <summary>Variable-length numeric value.</summary>
        VarNumeric = 139,
        /// <summary>Variable-length non-Unicode string.</summary>
        VarChar = 200,
        /// <summary>Long non-Unicode string.</summary>
        LongVarChar = 201,
        /// <summary>Variable-length Unicode string.</summary>
        VarWChar = 202,
        /// <summary>Long Unicode string.</summary>
        LongVarWChar = 203,
        /// <summary>Variable-length binary data.</summary>
        VarBinary = 204,
        /// <summary>Long binary data.</summary>
        LongVarBinary = 205,
    }
}
