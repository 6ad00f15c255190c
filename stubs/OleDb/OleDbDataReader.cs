// Stand-in for System.Data.OleDb (Mono's throws NotImplementedException): this reader hands on to
// PostgreSQL through Npgsql. It buffers every row of every result set when the command runs, so several
// readers can be open on one connection at once, as the program expects.

using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Npgsql;

namespace System.Data.OleDb
{
    /// <summary>
    /// A forward-only reader over rows already fetched from PostgreSQL. Column names are looked up
    /// without regard to case, since PostgreSQL folds unquoted names to lower case.
    /// </summary>
    public sealed class OleDbDataReader : DbDataReader
    {
        private readonly List<ResultSet> results;
        private readonly int recordsAffected;
        private OleDbConnection connectionToClose;
        private int resultIndex;
        private int rowIndex = -1;
        private bool closed;

        private OleDbDataReader(List<ResultSet> results, int recordsAffected, OleDbConnection connectionToClose)
        {
            this.results = results;
            this.recordsAffected = recordsAffected;
            this.connectionToClose = connectionToClose;
        }

        /// <summary>Always 0: results are not nested.</summary>
        public override int Depth
        {
            get { return 0; }
        }

        /// <summary>The number of columns in the current result set.</summary>
        public override int FieldCount
        {
            get { return Current.Names.Length; }
        }

        /// <summary>Whether the current result set has any rows.</summary>
        public override bool HasRows
        {
            get { return Current.Rows.Count > 0; }
        }

        /// <summary>Whether the reader has been closed.</summary>
        public override bool IsClosed
        {
            get { return closed; }
        }

        /// <summary>Rows inserted, updated or deleted by the command's statements; -1 for queries only.</summary>
        public override int RecordsAffected
        {
            get { return recordsAffected; }
        }

        /// <summary>The value of a column of the current row, by position.</summary>
        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        /// <summary>The value of a column of the current row, by name (without regard to case).</summary>
        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        private ResultSet Current
        {
            get { return results[resultIndex]; }
        }

        /// <summary>Moves to the next row; false after the last one.</summary>
        public override bool Read()
        {
            CheckOpen();
            if (rowIndex < Current.Rows.Count)
            {
                rowIndex++;
            }
            return rowIndex < Current.Rows.Count;
        }

        /// <summary>Moves to the next result set; false after the last one.</summary>
        public override bool NextResult()
        {
            CheckOpen();
            if (resultIndex + 1 >= results.Count)
            {
                rowIndex = Current.Rows.Count;
                return false;
            }
            resultIndex++;
            rowIndex = -1;
            return true;
        }

        /// <summary>Closes the reader, and the connection when the command asked for CloseConnection.</summary>
        public override void Close()
        {
            closed = true;
            OleDbConnection connection = connectionToClose;
            connectionToClose = null;
            if (connection != null)
            {
                connection.Close();
            }
        }

        /// <summary>The name of a column.</summary>
        public override string GetName(int ordinal)
        {
            return Current.Names[ordinal];
        }

        /// <summary>The position of a column: an exact match first, then one without regard to case.</summary>
        public override int GetOrdinal(string name)
        {
            ResultSet current = Current;
            for (int i = 0; i < current.Names.Length; i++)
            {
                if (string.Equals(current.Names[i], name, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            for (int i = 0; i < current.Names.Length; i++)
            {
                if (string.Equals(current.Names[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException(name);
        }

        /// <summary>The CLR type of a column.</summary>
        public override Type GetFieldType(int ordinal)
        {
            return Current.Types[ordinal];
        }

        /// <summary>The PostgreSQL type name of a column.</summary>
        public override string GetDataTypeName(int ordinal)
        {
            return Current.TypeNames[ordinal];
        }

        /// <summary>The value of a column, DBNull.Value for NULL.</summary>
        public override object GetValue(int ordinal)
        {
            return Row[ordinal];
        }

        /// <summary>Copies the current row's values; returns how many were copied.</summary>
        public override int GetValues(object[] values)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }
            object[] row = Row;
            int count = Math.Min(values.Length, row.Length);
            Array.Copy(row, values, count);
            return count;
        }

        /// <summary>Whether a column is NULL.</summary>
        public override bool IsDBNull(int ordinal)
        {
            return Row[ordinal] is DBNull;
        }

        /// <summary>A boolean column (an integer column reads as non-zero).</summary>
        public override bool GetBoolean(int ordinal)
        {
            object value = NotNull(ordinal);
            if (value is bool)
            {
                return (bool)value;
            }
            if (IsNumber(value))
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0;
            }
            throw WrongType(ordinal, value, "Boolean");
        }

        /// <summary>An integer column as a byte.</summary>
        public override byte GetByte(int ordinal)
        {
            return Convert.ToByte(Integral(ordinal, "Byte"), CultureInfo.InvariantCulture);
        }

        /// <summary>A 16-bit integer column; other integer types are converted.</summary>
        public override short GetInt16(int ordinal)
        {
            return Convert.ToInt16(Integral(ordinal, "Int16"), CultureInfo.InvariantCulture);
        }

        /// <summary>A 32-bit integer column; other integer types (such as a bigint count) are converted.</summary>
        public override int GetInt32(int ordinal)
        {
            object value = Integral(ordinal, "Int32");
            return value is int ? (int)value : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>A 64-bit integer column; other integer types are converted.</summary>
        public override long GetInt64(int ordinal)
        {
            return Convert.ToInt64(Integral(ordinal, "Int64"), CultureInfo.InvariantCulture);
        }

        /// <summary>A numeric column as a decimal.</summary>
        public override decimal GetDecimal(int ordinal)
        {
            return Convert.ToDecimal(Number(ordinal, "Decimal"), CultureInfo.InvariantCulture);
        }

        /// <summary>A numeric column as a double.</summary>
        public override double GetDouble(int ordinal)
        {
            return Convert.ToDouble(Number(ordinal, "Double"), CultureInfo.InvariantCulture);
        }

        /// <summary>A numeric column as a float.</summary>
        public override float GetFloat(int ordinal)
        {
            return Convert.ToSingle(Number(ordinal, "Single"), CultureInfo.InvariantCulture);
        }

        /// <summary>A text column.</summary>
        public override string GetString(int ordinal)
        {
            object value = NotNull(ordinal);
            if (value is string)
            {
                return (string)value;
            }
            if (value is char)
            {
                return value.ToString();
            }
            if (value is char[])
            {
                return new string((char[])value);
            }
            throw WrongType(ordinal, value, "String");
        }

        /// <summary>A one-character text column.</summary>
        public override char GetChar(int ordinal)
        {
            object value = NotNull(ordinal);
            if (value is char)
            {
                return (char)value;
            }
            string text = value as string;
            if (text != null && text.Length > 0)
            {
                return text[0];
            }
            throw WrongType(ordinal, value, "Char");
        }

        /// <summary>A date or timestamp column.</summary>
        public override DateTime GetDateTime(int ordinal)
        {
            object value = NotNull(ordinal);
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            if (value is DateTimeOffset)
            {
                return ((DateTimeOffset)value).LocalDateTime;
            }
            throw WrongType(ordinal, value, "DateTime");
        }

        /// <summary>A uuid column (a text column holding a Guid is parsed).</summary>
        public override Guid GetGuid(int ordinal)
        {
            object value = NotNull(ordinal);
            if (value is Guid)
            {
                return (Guid)value;
            }
            if (value is string)
            {
                return new Guid((string)value);
            }
            throw WrongType(ordinal, value, "Guid");
        }

        /// <summary>
        /// Copies bytes of a bytea column into <paramref name="buffer"/>; with a null buffer, returns the
        /// column's length.
        /// </summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            object value = NotNull(ordinal);
            byte[] data = value as byte[];
            if (data == null)
            {
                throw WrongType(ordinal, value, "Byte[]");
            }
            return CopyPart(data, dataOffset, buffer, bufferOffset, length);
        }

        /// <summary>
        /// Copies characters of a text column into <paramref name="buffer"/>; with a null buffer, returns the
        /// column's length.
        /// </summary>
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            char[] data = GetString(ordinal).ToCharArray();
            return CopyPart(data, dataOffset, buffer, bufferOffset, length);
        }

        /// <summary>Enumerates the rows as data records.</summary>
        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this);
        }

        /// <summary>Describes the current result set's columns (names, positions, types; no key information).</summary>
        public override DataTable GetSchemaTable()
        {
            ResultSet current = Current;
            DataTable table = new DataTable("SchemaTable");
            table.Locale = CultureInfo.InvariantCulture;
            table.Columns.Add("ColumnName", typeof(string));
            table.Columns.Add("ColumnOrdinal", typeof(int));
            table.Columns.Add("ColumnSize", typeof(int));
            table.Columns.Add("NumericPrecision", typeof(short));
            table.Columns.Add("NumericScale", typeof(short));
            table.Columns.Add("DataType", typeof(Type));
            table.Columns.Add("ProviderType", typeof(int));
            table.Columns.Add("IsLong", typeof(bool));
            table.Columns.Add("AllowDBNull", typeof(bool));
            table.Columns.Add("IsReadOnly", typeof(bool));
            table.Columns.Add("IsRowVersion", typeof(bool));
            table.Columns.Add("IsUnique", typeof(bool));
            table.Columns.Add("IsKey", typeof(bool));
            table.Columns.Add("IsAutoIncrement", typeof(bool));
            table.Columns.Add("BaseSchemaName", typeof(string));
            table.Columns.Add("BaseCatalogName", typeof(string));
            table.Columns.Add("BaseTableName", typeof(string));
            table.Columns.Add("BaseColumnName", typeof(string));
            for (int i = 0; i < current.Names.Length; i++)
            {
                DataRow row = table.NewRow();
                row["ColumnName"] = current.Names[i];
                row["ColumnOrdinal"] = i;
                row["ColumnSize"] = -1;
                row["DataType"] = current.Types[i];
                row["ProviderType"] = 0;
                row["IsLong"] = false;
                row["AllowDBNull"] = true;
                row["IsReadOnly"] = false;
                row["IsRowVersion"] = false;
                row["IsUnique"] = false;
                row["IsKey"] = false;
                row["IsAutoIncrement"] = false;
                row["BaseColumnName"] = current.Names[i];
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// Reads every row of every result set from <paramref name="source"/> and closes it. When
        /// <paramref name="connectionToClose"/> is given, closing the reader closes that connection.
        /// </summary>
        internal static OleDbDataReader Buffer(NpgsqlDataReader source, OleDbConnection connectionToClose)
        {
            List<ResultSet> results = new List<ResultSet>();
            int affected;
            using (source)
            {
                do
                {
                    int count = source.FieldCount;
                    if (count == 0)
                    {
                        continue;
                    }
                    ResultSet set = new ResultSet(count);
                    for (int i = 0; i < count; i++)
                    {
                        set.Names[i] = source.GetName(i);
                        set.Types[i] = source.GetFieldType(i);
                        set.TypeNames[i] = source.GetDataTypeName(i);
                    }
                    while (source.Read())
                    {
                        object[] row = new object[count];
                        source.GetValues(row);
                        set.Rows.Add(row);
                    }
                    results.Add(set);
                }
                while (source.NextResult());
                source.Close();
                affected = source.RecordsAffected;
            }
            if (results.Count == 0)
            {
                results.Add(new ResultSet(0));
            }
            return new OleDbDataReader(results, affected, connectionToClose);
        }

        private object[] Row
        {
            get
            {
                CheckOpen();
                ResultSet current = Current;
                if (rowIndex < 0 || rowIndex >= current.Rows.Count)
                {
                    throw new InvalidOperationException("No data exists for the row/column.");
                }
                return current.Rows[rowIndex];
            }
        }

        private void CheckOpen()
        {
            if (closed)
            {
                throw new InvalidOperationException("Invalid attempt to read when the reader is closed.");
            }
        }

        private object NotNull(int ordinal)
        {
            object value = Row[ordinal];
            if (value is DBNull)
            {
                throw new InvalidCastException("Column '" + GetName(ordinal) + "' is NULL.");
            }
            return value;
        }

        private object Integral(int ordinal, string wanted)
        {
            object value = NotNull(ordinal);
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return value;
                case TypeCode.Decimal:
                    if (decimal.Truncate((decimal)value) == (decimal)value)
                    {
                        return value;
                    }
                    break;
            }
            throw WrongType(ordinal, value, wanted);
        }

        private object Number(int ordinal, string wanted)
        {
            object value = NotNull(ordinal);
            if (IsNumber(value))
            {
                return value;
            }
            throw WrongType(ordinal, value, wanted);
        }

        private static bool IsNumber(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        private InvalidCastException WrongType(int ordinal, object value, string wanted)
        {
            return new InvalidCastException("Column '" + GetName(ordinal) + "' holds " + value.GetType().Name + ", not " + wanted + ".");
        }

        private static long CopyPart<T>(T[] data, long dataOffset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null)
            {
                return data.Length;
            }
            if (dataOffset >= data.Length)
            {
                return 0;
            }
            int count = (int)Math.Min(length, data.Length - dataOffset);
            Array.Copy(data, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        /// <summary>One buffered result set: column names and types, and the rows.</summary>
        private sealed class ResultSet
        {
            public ResultSet(int columns)
            {
                Names = new string[columns];
                Types = new Type[columns];
                TypeNames = new string[columns];
                Rows = new List<object[]>();
            }

            public string[] Names { get; private set; }

            public Type[] Types { get; private set; }

            public string[] TypeNames { get; private set; }

            public List<object[]> Rows { get; private set; }
        }
    }
}
