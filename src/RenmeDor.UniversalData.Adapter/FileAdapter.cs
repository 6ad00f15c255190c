using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// A comma-separated text file uploaded to the site: one table named after the uploaded file, its
    /// first line the column names; each column's type is the narrowest that all its values take
    /// (integer, decimal, date, else text).
    /// </summary>
    [Serializable]
    public class FileAdapter : BaseAdapter
    {
        /// <summary>
        /// The uploaded file on the server.
        /// </summary>
        public string FileName;

        /// <summary>
        /// The names of the files the user uploaded, in lower case; the last one is read.
        /// </summary>
        public List<string> Uploads = new List<string>();

        /// <summary>
        /// Whether a new upload holding several tables can be checked against one table of the
        /// package: a text file holds one table.
        /// </summary>
        public bool SupportsDiffSourceValidation
        {
            get { return false; }
        }

        private string TableName
        {
            get { return Path.GetFileNameWithoutExtension(Uploads.Count > 0 ? Uploads[Uploads.Count - 1] : FileName); }
        }

        public DbEntity[] ListTable()
        {
            DbEntity table = new DbEntity();
            table.Adapter = this;
            table.Name = table.QualifiedName = TableName;
            table.RetrieveColumns();
            return new[] { table };
        }

        public string PreviewTable(string table)
        {
            DbEntity entity = ListTable()[0];
            using (IDataReader reader = GetReader(entity))
            {
                return new ReaderSerializer { MaxRows = PreviewRows }.Serialize(reader);
            }
        }

        public override void CopyRuntimeInfo(BaseAdapter adapter)
        {
            FileAdapter other = (FileAdapter)adapter;
            FileName = other.FileName;
            Uploads.AddRange(other.Uploads.Except(Uploads));
        }

        internal override bool IsSameSource(BaseAdapter adapter)
        {
            FileAdapter other = adapter as FileAdapter;
            return other != null && string.Equals(TableName, other.TableName, StringComparison.OrdinalIgnoreCase);
        }

        internal override List<EntityColumn> RetrieveColumns(DbEntity entity)
        {
            List<string[]> rows = ReadRows();
            List<EntityColumn> columns = new List<EntityColumn>();
            for (int i = 0; i < rows[0].Length; i++)
            {
                IEnumerable<string> values = rows.Skip(1).Select(r => i < r.Length ? r[i] : string.Empty).Where(v => v.Length > 0);
                columns.Add(new EntityColumn(rows[0][i].Trim(), InferType(values)));
            }
            return columns;
        }

        internal override IDataReader GetReader(DbEntity entity)
        {
            DataTable table = new DataTable(entity.Name);
            foreach (EntityColumn c in entity.Columns)
            {
                table.Columns.Add(c.Name, c.DataType);
            }
            foreach (string[] row in ReadRows().Skip(1))
            {
                object[] values = new object[table.Columns.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    string v = i < row.Length ? row[i] : string.Empty;
                    values[i] = v.Length == 0 ? DBNull.Value : Parse(v, table.Columns[i].DataType);
                }
                table.Rows.Add(values);
            }
            return table.CreateDataReader();
        }

        private static Type InferType(IEnumerable<string> values)
        {
            List<string> list = values.ToList();
            if (list.Count == 0)
            {
                return typeof(string);
            }
            foreach (Type t in new[] { typeof(int), typeof(decimal), typeof(DateTime) })
            {
                if (list.All(v => TryParse(v, t) != null))
                {
                    return t;
                }
            }
            return typeof(string);
        }

        private static object Parse(string value, Type type)
        {
            object result = TryParse(value, type);
            if (result == null)
            {
                throw new FormatException(string.Format("'{0}' is not a {1}.", value, type.Name));
            }
            return result;
        }

        private static object TryParse(string value, Type type)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            int i;
            decimal d;
            DateTime dt;
            if (type == typeof(int))
            {
                return int.TryParse(value, NumberStyles.Integer, inv, out i) ? (object)i : null;
            }
            if (type == typeof(decimal))
            {
                return decimal.TryParse(value, NumberStyles.Number, inv, out d) ? (object)d : null;
            }
            if (type == typeof(DateTime))
            {
                return DateTime.TryParse(value, inv, DateTimeStyles.None, out dt) ? (object)dt : null;
            }
            return value;
        }

        /// <summary>
        /// The lines of the file cut into fields; a field in double quotes may hold commas, line breaks
        /// and doubled quotes. Blank lines are skipped.
        /// </summary>
        private List<string[]> ReadRows()
        {
            string text = File.ReadAllText(FileName, Encoding.UTF8);
            List<string[]> rows = new List<string[]>();
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : '\n';
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n')
                {
                    fields.Add(field.ToString().TrimEnd('\r'));
                    field.Clear();
                    if (fields.Count > 1 || fields[0].Length > 0)
                    {
                        rows.Add(fields.ToArray());
                    }
                    fields.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            if (rows.Count == 0)
            {
                throw new InvalidDataException("The file holds no column names.");
            }
            return rows;
        }
    }
}
