using System.Collections;
using System.Collections.Generic;

namespace RenmeDor.Essential
{
    /// <summary>
    /// A list of items unique by the value of one property: adding an item whose key is listed
    /// already leaves the list as it is. Enumerates in the order the items were added.
    /// </summary>
    public class HashList<T> : IEnumerable<T>
    {
        private readonly string keyPropertyName;
        private readonly List<T> items = new List<T>();
        private readonly HashSet<object> keys = new HashSet<object>();

        public HashList(string keyPropertyName)
        {
            this.keyPropertyName = keyPropertyName;
        }

        public void Add(T item)
        {
            if (keys.Add(typeof(T).GetProperty(keyPropertyName).GetValue(item, null)))
            {
                items.Add(item);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
