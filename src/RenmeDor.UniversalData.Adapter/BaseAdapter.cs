using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using RenmeDor.UniversalData.Common;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// A kind of data source of packages (a file, a database): it lists its tables, previews them and
    /// reads their rows for the import.
    /// </summary>
    [Serializable]
    public abstract class BaseAdapter
    {
        public StorageType StorageType;

        /// <summary>
        /// Whether the package's data may be kept that way: imported (InMemory) or read from the
        /// source (External). Both by default.
        /// </summary>
        public virtual bool SupportsStorageType(StorageType type)
        {
            return true;
        }

        /// <summary>
        /// Takes the connection details of an adapter of the same source (a new upload, new
        /// credentials) before its tables are imported through this one.
        /// </summary>
        public abstract void CopyRuntimeInfo(BaseAdapter adapter);

        public virtual string PreviewSqlStatement(string sql)
        {
            throw new NotSupportedException(string.Format("{0} takes no SQL.", GetType().Name));
        }

        /// <summary>
        /// True when the other adapter reads the same source (server and database, or file).
        /// </summary>
        internal abstract bool IsSameSource(BaseAdapter adapter);

        internal abstract List<EntityColumn> RetrieveColumns(DbEntity entity);

        /// <summary>
        /// All rows of the entity, its columns in order.
        /// </summary>
        internal abstract IDataReader GetReader(DbEntity entity);

        /// <summary>
        /// The entity's first rows as ReaderSerializer XML.
        /// </summary>
        internal const int PreviewRows = 100;

        /// <summary>
        /// A name of a table as [part].[part], each part quoted again; the name may be given quoted.
        /// </summary>
        internal static string QuoteName(string name)
        {
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            bool inBrackets = false;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (inBrackets)
                {
                    if (c == ']' && i + 1 < name.Length && name[i + 1] == ']')
                    {
                        part.Append(']');
                        i++;
                    }
                    else if (c == ']')
                    {
                        inBrackets = false;
                    }
                    else
                    {
                        part.Append(c);
                    }
                }
                else if (c == '[')
                {
                    inBrackets = true;
                }
                else if (c == '.')
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else
                {
                    part.Append(c);
                }
            }
            parts.Add(part.ToString());
            return string.Join(".", parts.ConvertAll(p => "[" + p.Trim().Replace("]", "]]") + "]"));
        }
    }
}
