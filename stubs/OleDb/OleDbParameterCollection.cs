// Stand-in for System.Data.OleDb (Mono's throws NotImplementedException), handing on to PostgreSQL
// through Npgsql: the parameters of an OleDbCommand, in the order they bind to ? placeholders.

using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.OleDb
{
    /// <summary>The parameters of an <see cref="OleDbCommand"/>, kept in the order they were added.</summary>
    public sealed class OleDbParameterCollection : DbParameterCollection
    {
        private readonly List<OleDbParameter> items = new List<OleDbParameter>();
        private readonly object syncRoot = new object();

        internal OleDbParameterCollection()
        {
        }

        /// <summary>The number of parameters.</summary>
        public override int Count
        {
            get { return items.Count; }
        }

        /// <inheritdoc/>
        public override object SyncRoot
        {
            get { return syncRoot; }
        }

        /// <inheritdoc/>
        public override bool IsFixedSize
        {
            get { return false; }
        }

        /// <inheritdoc/>
        public override bool IsReadOnly
        {
            get { return false; }
        }

        /// <inheritdoc/>
        public override bool IsSynchronized
        {
            get { return false; }
        }

        /// <summary>The parameter at a position.</summary>
        public new OleDbParameter this[int index]
        {
            get { return items[index]; }
            set { items[index] = Check(value); }
        }

        /// <summary>The parameter with a name; throws IndexOutOfRangeException when there is none.</summary>
        public new OleDbParameter this[string parameterName]
        {
            get { return items[CheckIndex(parameterName)]; }
            set { items[CheckIndex(parameterName)] = Check(value); }
        }

        /// <summary>Adds a parameter and returns it.</summary>
        public OleDbParameter Add(OleDbParameter value)
        {
            items.Add(Check(value));
            return value;
        }

        /// <summary>Adds a parameter of a given type and returns it.</summary>
        public OleDbParameter Add(string parameterName, OleDbType oleDbType)
        {
            return Add(new OleDbParameter(parameterName, oleDbType));
        }

        /// <summary>Adds a parameter of a given type and size and returns it.</summary>
        public OleDbParameter Add(string parameterName, OleDbType oleDbType, int size)
        {
            return Add(new OleDbParameter(parameterName, oleDbType, size));
        }

        /// <summary>Adds a parameter of a given type and size tied to a source column, and returns it.</summary>
        public OleDbParameter Add(string parameterName, OleDbType oleDbType, int size, string sourceColumn)
        {
            return Add(new OleDbParameter(parameterName, oleDbType, size, sourceColumn));
        }

        /// <summary>Adds a parameter whose type follows its value, and returns it.</summary>
        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            return Add(new OleDbParameter(parameterName, value));
        }

        /// <summary>Adds an <see cref="OleDbParameter"/> and returns its position.</summary>
        public override int Add(object value)
        {
            items.Add(Check(value));
            return items.Count - 1;
        }

        /// <summary>Adds several parameters.</summary>
        public override void AddRange(Array values)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }
            foreach (object value in values)
            {
                Check(value);
            }
            foreach (object value in values)
            {
                items.Add((OleDbParameter)value);
            }
        }

        /// <summary>Removes every parameter.</summary>
        public override void Clear()
        {
            items.Clear();
        }

        /// <inheritdoc/>
        public override bool Contains(object value)
        {
            return IndexOf(value) >= 0;
        }

        /// <inheritdoc/>
        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        /// <inheritdoc/>
        public override void CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        /// <inheritdoc/>
        public override IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <inheritdoc/>
        public override int IndexOf(object value)
        {
            OleDbParameter parameter = value as OleDbParameter;
            return parameter == null ? -1 : items.IndexOf(parameter);
        }

        /// <summary>The position of the parameter with a name (compared without case), or -1.</summary>
        public override int IndexOf(string parameterName)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (string.Equals(items[i].ParameterName, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <inheritdoc/>
        public override void Insert(int index, object value)
        {
            items.Insert(index, Check(value));
        }

        /// <inheritdoc/>
        public override void Remove(object value)
        {
            int index = IndexOf(value);
            if (index < 0)
            {
                throw new ArgumentException("The parameter is not contained by this OleDbParameterCollection.");
            }
            items.RemoveAt(index);
        }

        /// <inheritdoc/>
        public override void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        /// <inheritdoc/>
        public override void RemoveAt(string parameterName)
        {
            items.RemoveAt(CheckIndex(parameterName));
        }

        /// <inheritdoc/>
        protected override DbParameter GetParameter(int index)
        {
            return items[index];
        }

        /// <inheritdoc/>
        protected override DbParameter GetParameter(string parameterName)
        {
            return items[CheckIndex(parameterName)];
        }

        /// <inheritdoc/>
        protected override void SetParameter(int index, DbParameter value)
        {
            items[index] = Check(value);
        }

        /// <inheritdoc/>
        protected override void SetParameter(string parameterName, DbParameter value)
        {
            items[CheckIndex(parameterName)] = Check(value);
        }

        /// <summary>Checks that a value is a non-null <see cref="OleDbParameter"/>.</summary>
        private static OleDbParameter Check(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            OleDbParameter parameter = value as OleDbParameter;
            if (parameter == null)
            {
                throw new InvalidCastException("The OleDbParameterCollection only accepts non-null OleDbParameter type objects, not " + value.GetType().Name + " objects.");
            }
            return parameter;
        }

        /// <summary>The position of a named parameter; throws IndexOutOfRangeException when absent.</summary>
        private int CheckIndex(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
            {
                throw new IndexOutOfRangeException("An OleDbParameter with ParameterName '" + parameterName + "' is not contained by this OleDbParameterCollection.");
            }
            return index;
        }
    }
}
