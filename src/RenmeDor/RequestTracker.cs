/*
 * Counts how often each request name is added in one process-wide instance and exports the counts
 * as a JSON array of Name and Count objects. Add and Export lock the same dictionary, so
 * concurrent requests can update and read it. A null name is counted under the empty string.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RenmeDor
{
    /// <summary>
    /// Process-wide tally of the request commands served, for diagnostics.
    /// </summary>
    public class RequestTracker
    {
        private static readonly RequestTracker _instance = new RequestTracker();
        private readonly Dictionary<string, int> _requests = new Dictionary<string, int>();

        private RequestTracker()
        {
        }

        public static RequestTracker GetInstance()
        {
            return _instance;
        }

        public void Add(string name)
        {
            lock (_requests)
            {
                int count;
                // For a name not seen before, TryGetValue leaves count at 0, so the first Add
                // stores 1 and the second stores 2.
                _requests.TryGetValue(name ?? string.Empty, out count);
                _requests[name ?? string.Empty] = count + 1;
            }
        }

        /// <summary>
        /// One entry a command: its name and how often it came.
        /// </summary>
        public JArray Export()
        {
            JArray result = new JArray();
            lock (_requests)
            {
                foreach (KeyValuePair<string, int> request in _requests)
                {
                    result.Add(new JObject { { "Name", request.Key }, { "Count", request.Value } });
                }
            }
            return result;
        }
    }
}
