/*
 * Counts outstanding named tasks in one process-wide table and exports the names still running as
 * JSON. Callers get the shared tracker from GetInstance, call Add when a task starts and Remove
 * when it ends. All of these, and Export, take the same static lock, so the dictionary and its
 * counters are only touched while it is held.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace RenmeDor
{
    public class AsyncTaskTracker
    {
        // Private to prevent 'new AsyncTaskTracker'.
        private AsyncTaskTracker() { }

        /// Oh, this is hand written 'singleton' pattern since many realize that Singleton Pattern has a lot of 
        /// drawbacks and this particular solution is not exceptional.. 
        /// See http://hyperpolyglot.org/object-oriented-programming for details.
        private static AsyncTaskTracker Tracker = null;

        /// <summary>
        /// Entries are never removed; a name whose count drops to zero stays in the table and only
        /// Export filters it out.
        /// </summary>
        private static readonly Dictionary<string, Counter> _tasks = new Dictionary<string, Counter>();
        private static readonly object padlock = new object();

        /// <summary>
        /// Non-negative counter with no locking of its own; it relies on the tracker holding
        /// padlock around every call.
        /// </summary>
        public class Counter
        {
            private Int32 count = 0;

            public void Add(Int32 value)
            {
                count += value;
                // Clamps at zero, so a surplus Remove cannot push a later Add below one: count 0,
                // Add(-1) gives 0, then Add(1) gives 1.
                if (count < 0)
                {
                    count = 0;
                }
            }

            public Int32 Value
            {
                get
                {
                    return count;
                }
            }
        }

        public void Add(string name)
        {
            lock (padlock)
            {
                Counter c = null;
                // The first Add for a name creates its counter; repeated Adds for the same name
                // increment it.
                if (!_tasks.TryGetValue(name, out c))
                {
                    c = new Counter();
                    _tasks.Add(name, c);
                }
                c.Add(1);
            }
        }

        public void Remove(string name)
        {
            lock (padlock)
            {
                Counter c = null;
                // Remove for a name that was never added does nothing and creates no entry.
                if (_tasks.TryGetValue(name, out c))
                {
                    c.Add(-1);
                }
            }
        }

        public static AsyncTaskTracker GetInstance()
        {
            lock (padlock)
            {
                // Creating the instance lazily inside the lock means concurrent first callers all
                // get the same object.
                if (Tracker == null)
                {
                    Tracker = new AsyncTaskTracker();
                }
                return Tracker;
            }
        }

        public JArray Export()
        {
            lock (padlock)
            {
                JArray jTasks = new JArray();

                foreach (string key in _tasks.Keys)
                {
                    Counter c = null;
                    // Only tasks with a positive count are exported, each as an object with Name
                    // and Count; an empty table gives an empty array.
                    if (_tasks.TryGetValue(key, out c) && c != null && c.Value > 0)
                    {
                        JObject jTask = new JObject();
                        jTask.Add("Name", key);
                        jTask.Add("Count", c.Value);
                        jTasks.Add(jTask);
                    }
                }

                return jTasks;
            }
        }
    }
}
