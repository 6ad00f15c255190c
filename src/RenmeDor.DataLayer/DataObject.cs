/*
 * Maps classes tagged with Table and Column attributes to rows of a database reached through an
 * OleDb connection. Each type's mapped fields and properties are found once by reflection and
 * cached. SELECT, INSERT, UPDATE and DELETE text is then built with positional ? placeholders,
 * whose values are bound in the same order as the columns they stand for. Values pass through ToDb
 * on the way out and FromDb on the way back, which turn booleans into Y/N, enums into integers,
 * streams into byte arrays and the minimum date into NULL. Key columns form the WHERE clause of
 * Load, Update and Delete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// Names the repository table of a data object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public string Name;

        public TableAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Maps a field or property to a column; Key marks the columns that identify a row.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public string Name;
        public bool Key;

        public ColumnAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// A row of a repository table: the members marked with Column are read and written by
    /// Load, Insert, Update and Delete. A closed connection is opened on first use.
    /// </summary>
    public abstract class DataObject
    {
        /// <summary>
        /// One mapped member: its column name, whether it belongs to the key, and the field or
        /// property that is read and written through reflection.
        /// </summary>
        private class Column
        {
            public string Name;
            public bool Key;
            /// <summary>
            /// Always a FieldInfo or a PropertyInfo, because Columns admits no other kind.
            /// </summary>
            public MemberInfo Member;

            public Type Type
            {
                get { return Member is FieldInfo ? ((FieldInfo)Member).FieldType : ((PropertyInfo)Member).PropertyType; }
            }

            /// <summary>
            /// The member's value; a null string is stored as an empty one.
            /// </summary>
            public object Get(object target)
            {
                object value = Member is FieldInfo ? ((FieldInfo)Member).GetValue(target) : ((PropertyInfo)Member).GetValue(target, null);
                // Only strings are replaced, so a null MemoryStream member passes on as null and
                // CreateCommand binds it as DBNull.
                return value == null && Type == typeof(string) ? string.Empty : value;
            }

            public void Set(object target, object value)
            {
                if (Member is FieldInfo)
                {
                    ((FieldInfo)Member).SetValue(target, value);
                }
                else
                {
                    ((PropertyInfo)Member).SetValue(target, value, null);
                }
            }
        }

        /// <summary>
        /// Reflected column lists keyed by concrete type and shared by all instances and threads;
        /// the Columns getter holds the lock for both the lookup and the fill.
        /// </summary>
        private static readonly Dictionary<Type, List<Column>> _columns = new Dictionary<Type, List<Column>>();

        public OleDbConnection Connection;

        /// <summary>
        /// Carries no Column attribute, so no query reads or writes it.
        /// </summary>
        public BatchJobType JobType;

        public string TableName
        {
            // Inherited attributes count too; a class with no Table attribute makes the [0] index
            // throw.
            get { return ((TableAttribute)GetType().GetCustomAttributes(typeof(TableAttribute), true)[0]).Name; }
        }

        private List<Column> Columns
        {
            get
            {
                lock (_columns)
                {
                    List<Column> list;
                    if (!_columns.TryGetValue(GetType(), out list))
                    {
                        list = new List<Column>();
                        // Takes public and private instance members alike, in metadata-token
                        // order, so every call yields the same list. Insert and Load depend only
                        // on names and values being drawn from this one list in step.
                        foreach (MemberInfo m in GetType().GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).OrderBy(m => m.MetadataToken))
                        {
                            ColumnAttribute a = (ColumnAttribute)Attribute.GetCustomAttribute(m, typeof(ColumnAttribute));
                            if (a != null && (m is FieldInfo || m is PropertyInfo))
                            {
                                list.Add(new Column { Name = a.Name, Key = a.Key, Member = m });
                            }
                        }
                        // Built once per type, so attributes are read only on the first use of
                        // each class.
                        _columns[GetType()] = list;
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Opens the connection when it is closed and returns it.
        /// </summary>
        protected OleDbConnection Open()
        {
            // Any state other than Open triggers Open. The connection is never closed here, so
            // whoever set Connection has to dispose it.
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }
            return Connection;
        }

        protected OleDbCommand CreateCommand(string sql, params object[] values)
        {
            OleDbCommand cmd = new OleDbCommand(sql, Open());
            foreach (object value in values)
            {
                // OleDb binds parameters by position, not by name, so values must arrive in the
                // order of the ? marks; a null value becomes DBNull.
                cmd.Parameters.AddWithValue("?", value ?? DBNull.Value);
            }
            return cmd;
        }

        protected int ExecuteNonQuery(string sql, params object[] values)
        {
            using (OleDbCommand cmd = CreateCommand(sql, values))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        protected object ExecuteScalar(string sql, params object[] values)
        {
            using (OleDbCommand cmd = CreateCommand(sql, values))
            {
                return cmd.ExecuteScalar();
            }
        }

        public OleDbDataReader ExecuteReader(string where)
        {
            return ExecuteReader("*", where);
        }

        public OleDbDataReader ExecuteReader(string columns, string where)
        {
            string sql = string.Format("SELECT {0} FROM {1}", columns, TableName);
            if (!string.IsNullOrEmpty(where))
            {
                // The where text is appended as raw SQL, and no parameters are bound for it.
                sql += " WHERE " + where;
            }
            using (OleDbCommand cmd = CreateCommand(sql))
            {
                // The reader is handed back open for the caller to close; with no where text, the
                // whole table is read.
                return cmd.ExecuteReader();
            }
        }

        /// <summary>
        /// The rows of ExecuteReader(columns, where) as a data set of one table.
        /// </summary>
        public DataSet ExecuteDataSet(string columns, string where)
        {
            DataSet ds = new DataSet(TableName);
            using (OleDbDataReader reader = ExecuteReader(columns, where))
            {
                // DataTable.Load consumes the reader, and both the set and its one table carry the
                // table name.
                ds.Tables.Add(TableName).Load(reader);
            }
            return ds;
        }

        public int GetRecordCount()
        {
            return GetRecordCount(string.Empty);
        }

        public int GetRecordCount(string where)
        {
            string sql = "SELECT COUNT(*) FROM " + TableName;
            if (!string.IsNullOrEmpty(where))
            {
                sql += " WHERE " + where;
            }
            // A null or empty where counts every row.
            return Convert.ToInt32(ExecuteScalar(sql));
        }

        private string KeyClause(List<object> values)
        {
            List<string> parts = new List<string>();
            foreach (Column c in Columns.Where(c => c.Key))
            {
                parts.Add(c.Name + " = ?");
                // Key values are appended after whatever the list already holds. This lets
                // UpdateColumns put the SET values first and the key values last, matching the
                // placeholder order of UPDATE ... SET ... WHERE. For Bookmark, the clause is
                // "BookmarkId = ? AND ReportId = ?".
                values.Add(ToDb(c.Get(this)));
            }
            return string.Join(" AND ", parts);
        }

        /// <summary>
        /// Reads the row with this object's key; false when there is none.
        /// </summary>
        public virtual bool Load()
        {
            List<object> values = new List<object>();
            string where = KeyClause(values);
            string sql = string.Format("SELECT {0} FROM {1} WHERE {2}", string.Join(", ", Columns.Select(c => c.Name)), TableName, where);
            using (OleDbCommand cmd = CreateCommand(sql, values.ToArray()))
            using (OleDbDataReader reader = cmd.ExecuteReader())
            {
                // Only the first matching row is read; with no row, the method returns false and
                // every member keeps its value.
                if (!reader.Read())
                {
                    return false;
                }
                Fill(reader);
                return true;
            }
        }

        /// <summary>
        /// The rows whose columns of the named members hold the given values, as loaded objects of
        /// this type.
        /// </summary>
        public ArrayList FindAll(string[] memberNames, params object[] values)
        {
            // The names are member names, not column names, and First throws when none matches.
            // Bookmark.CopyTo's {"ReportId", "OwnerId"} gives "ReportId = ? AND OwnerId = ?",
            // bound to its two values in that order.
            string where = string.Join(" AND ", memberNames.Select(n => Columns.First(c => c.Member.Name == n).Name + " = ?"));
            string sql = string.Format("SELECT {0} FROM {1} WHERE {2}", string.Join(", ", Columns.Select(c => c.Name)), TableName, where);
            ArrayList list = new ArrayList();
            using (OleDbCommand cmd = CreateCommand(sql, values.Select(ToDb).ToArray()))
            using (OleDbDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Needs a public parameterless constructor. Each result shares this object's
                    // connection but none of its other state, such as Bookmark.Binder.
                    DataObject obj = (DataObject)Activator.CreateInstance(GetType());
                    obj.Connection = Connection;
                    obj.Fill(reader);
                    list.Add(obj);
                }
            }
            return list;
        }

        /// <summary>
        /// The value of the mapped member of that name.
        /// </summary>
        protected object this[string memberName]
        {
            get { return Columns.First(c => c.Member.Name == memberName).Get(this); }
            // Set skips FromDb, so the value must already have the member's type.
            set { Columns.First(c => c.Member.Name == memberName).Set(this, value); }
        }

        /// <summary>
        /// Sets the mapped members from a row that holds their columns.
        /// </summary>
        public void Fill(IDataRecord record)
        {
            for (int i = 0; i < record.FieldCount; i++)
            {
                // Record columns are matched to mapped columns ignoring case. Unmapped record
                // columns are skipped, and mapped members missing from the record keep their
                // values.
                Column c = Columns.FirstOrDefault(x => string.Equals(x.Name, record.GetName(i), StringComparison.OrdinalIgnoreCase));
                if (c != null)
                {
                    // Setting a property runs its setter, as when Bookmark.Definition drops the
                    // cached container.
                    c.Set(this, FromDb(record.GetValue(i), c.Type));
                }
            }
        }

        public virtual void Insert()
        {
            List<Column> cols = Columns;
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", TableName,
                string.Join(", ", cols.Select(c => c.Name)), string.Join(", ", cols.Select(c => "?")));
            // Every mapped column is written, key columns included, so the keys must be assigned
            // before Insert.
            ExecuteNonQuery(sql, cols.Select(c => ToDb(c.Get(this))).ToArray());
        }

        public virtual void Update()
        {
            // Key columns appear only in the WHERE clause, so Update never changes a row's key.
            UpdateColumns(Columns.Where(c => !c.Key));
        }

        /// <summary>
        /// Updates only the columns of the named members.
        /// </summary>
        public void UpdatePartial(params string[] propertyNames)
        {
            // Members are picked by member name; a key member named here is set to its own current
            // value.
            UpdateColumns(Columns.Where(c => propertyNames.Contains(c.Member.Name)));
        }

        private void UpdateColumns(IEnumerable<Column> cols)
        {
            // SET values are collected before KeyClause appends the key values, which matches the
            // placeholder order.
            List<object> values = cols.Select(c => ToDb(c.Get(this))).ToList();
            string set = string.Join(", ", cols.Select(c => c.Name + " = ?"));
            string where = KeyClause(values);
            ExecuteNonQuery(string.Format("UPDATE {0} SET {1} WHERE {2}", TableName, set, where), values.ToArray());
        }

        public virtual void Delete()
        {
            List<object> values = new List<object>();
            string where = KeyClause(values);
            ExecuteNonQuery(string.Format("DELETE FROM {0} WHERE {1}", TableName, where), values.ToArray());
        }

        public void CustomDelete(string where)
        {
            // The where text is raw SQL, and no parameters are bound for it.
            ExecuteNonQuery(string.Format("DELETE FROM {0} WHERE {1}", TableName, where));
        }

        public void Truncate()
        {
            // Removes every row of the table.
            ExecuteNonQuery("DELETE FROM " + TableName);
        }

        /// <summary>
        /// Writes a system-log row for an action on a catalog object, when the log policy asks for it.
        /// </summary>
        public void CreateLog(int objectId, string objectName, string objectType, LogActions action, string clientAddress)
        {
            // Nothing is written when no log policy is cached or when the policy rejects this
            // action.
            LogController policy = (LogController)System.Web.HttpRuntime.Cache[LogController.CacheKey];
            if (policy == null || !policy.CheckAction(action))
            {
                return;
            }
            Log log = new Log(objectId, objectName, objectType, action);
            log.Connection = Connection;
            UserSession session = UserSession.Current;
            if (session != null)
            {
                // With no session, the user fields keep the values the Log constructor gave them.
                log.UserId = session.Profile.Id;
                log.UserName = session.Profile.UserName;
            }
            log.UserHost = clientAddress ?? string.Empty;
            log.Insert();
        }

        /// <summary>
        /// As the overload with a client address, for the current user session's client.
        /// </summary>
        public void CreateLog(int objectId, string objectName, string objectType, LogActions action)
        {
            UserSession session = UserSession.Current;
            // When there is no session, an empty client address is passed.
            CreateLog(objectId, objectName, objectType, action, session == null ? string.Empty : session.ClientAddress);
        }

        private static object ToDb(object value)
        {
            if (value is bool)
            {
                // Stored as "Y" for true and "N" for false; FromDb reads "y " back as true after
                // trimming and ignoring case.
                return (bool)value ? "Y" : "N";
            }
            if (value is Enum)
            {
                return Convert.ToInt32(value);
            }
            if (value is MemoryStream)
            {
                // ToArray copies the whole buffer, whatever the stream's position.
                return ((MemoryStream)value).ToArray();
            }
            if (value is DateTime && (DateTime)value == DateTime.MinValue)
            {
                // DateTime.MinValue goes out as NULL and comes back through FromDb as
                // default(DateTime), which is MinValue again, so the value round-trips.
                return DBNull.Value;
            }
            return value;
        }

        private static object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                if (type == typeof(string))
                {
                    return string.Empty;
                }
                // NULL becomes an empty string for strings, the default value for value types (0,
                // false, DateTime.MinValue), and null for other reference types such as
                // MemoryStream.
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (type == typeof(bool))
            {
                // A non-bool value is compared with "Y" after trimming and ignoring case; anything
                // else, "N" included, gives false.
                return value is bool ? value : "Y".Equals(value.ToString().Trim(), StringComparison.OrdinalIgnoreCase);
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, Convert.ToInt32(value));
            }
            if (type == typeof(MemoryStream))
            {
                return new MemoryStream((byte[])value);
            }
            if (type == typeof(string))
            {
                return value.ToString();
            }
            // Any other type goes through Convert.ChangeType; for example, a decimal 42 read for
            // an int member becomes 42.
            return Convert.ChangeType(value, type);
        }
    }

    /// <summary>
    /// Declaration order gives Delete 0, Sync 1, Cleanup 2, Create 3 and Update 4, which are the
    /// integers ToDb would store for these values.
    /// </summary>
    public enum BatchJobType { Delete, Sync, Cleanup, Create, Update }
}
