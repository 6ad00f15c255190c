using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace RenmeDor
{
    /// <summary>
    /// Figures of the server's memory: the managed heap and what the ASP.NET cache holds.
    /// </summary>
    public class MemoryProfiler
    {
        /// <summary>
        /// CSV "Type,Count": the managed heap in bytes, then the cache entries counted by the type
        /// of their values, most first; count limits those rows (-1: all).
        /// </summary>
        public string GetCSV(int count)
        {
            Dictionary<string, int> types = new Dictionary<string, int>();
            foreach (DictionaryEntry entry in MemoryDumpTool.GetCache() ?? new List<DictionaryEntry>())
            {
                string type = entry.Value == null ? "null" : entry.Value.GetType().Name;
                types.TryGetValue(type, out int n);
                types[type] = n + 1;
            }
            StringBuilder csv = new StringBuilder("Type,Count\r\n");
            csv.AppendFormat("TotalMemory,{0}\r\n", GC.GetTotalMemory(false));
            foreach (KeyValuePair<string, int> type in types.OrderByDescending(t => t.Value).Take(count < 0 ? int.MaxValue : count))
            {
                csv.AppendFormat("{0},{1}\r\n", type.Key, type.Value);
            }
            return csv.ToString();
        }
    }
}
