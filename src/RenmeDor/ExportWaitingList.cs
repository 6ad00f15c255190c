using System;
using System.Collections.Generic;
using System.Threading;

namespace RenmeDor
{
    /// <summary>
    /// Lets as many exports run at once as there are export services; the others wait their turn.
    /// </summary>
    public class ExportWaitingList
    {
        private static readonly ExportWaitingList instance = new ExportWaitingList();
        private readonly List<Ticket> running = new List<Ticket>();

        /// <summary>
        /// A place of one export in the list.
        /// </summary>
        public class Ticket
        {
        }

        public static ExportWaitingList GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Waits until the ticket may run; false when no slot is free within the export time limit.
        /// </summary>
        public bool WaitForRun(Ticket ticket)
        {
            ExportDescConfig config = ExportDescConfig.Current;
            DateTime end = DateTime.Now.AddSeconds(config.Timeout);
            lock (running)
            {
                while (running.Count >= Math.Max(1, config.Descriptions.Count))
                {
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(running, left))
                    {
                        return false;
                    }
                }
                running.Add(ticket);
                return true;
            }
        }

        /// <summary>
        /// Frees the ticket's slot for the next export.
        /// </summary>
        public void Complete(Ticket ticket)
        {
            lock (running)
            {
                running.Remove(ticket);
                Monitor.PulseAll(running);
            }
        }
    }
}
