using System.Collections.Generic;
using System.Web.SessionState;
using Newtonsoft.Json.Linq;

namespace RenmeDor
{
    /// <summary>
    /// Process-wide list of the ASP.NET sessions that have started, for diagnostics.
    /// </summary>
    public class SessionTracker
    {
        private static readonly SessionTracker _instance = new SessionTracker();
        private readonly List<HttpSessionState> _sessions = new List<HttpSessionState>();

        private SessionTracker()
        {
        }

        public static SessionTracker GetInstance()
        {
            return _instance;
        }

        public void AddSession(HttpSessionState session)
        {
            lock (_sessions)
            {
                _sessions.Add(session);
            }
        }

        /// <summary>
        /// One entry a session: its id, the keys it holds and its timeout.
        /// </summary>
        public JArray Export()
        {
            JArray result = new JArray();
            lock (_sessions)
            {
                foreach (HttpSessionState session in _sessions)
                {
                    JArray keys = new JArray();
                    foreach (string key in session.Keys)
                    {
                        keys.Add(key);
                    }
                    result.Add(new JObject { { "SessionId", session.SessionID }, { "Timeout", session.Timeout }, { "Keys", keys } });
                }
            }
            return result;
        }
    }
}
