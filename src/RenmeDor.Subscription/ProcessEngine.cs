using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Web;

namespace RenmeDor.Subscription
{
    /// <summary>
    /// Runs the subscriptions that the PollingEngine queues, one after the other, through TriggerSubscription.
    /// </summary>
    public class ProcessEngine
    {
        private static readonly BlockingCollection<DataLayer.Subscription> queue = new BlockingCollection<DataLayer.Subscription>();
        private static readonly HashSet<int> queued = new HashSet<int>();
        private readonly string site;

        public ProcessEngine(HttpContext context)
        {
            site = SubscriptionClient.SiteUrl(context);
        }

        /// <summary>
        /// Queues the subscription unless it waits in the queue already.
        /// </summary>
        public static void Enqueue(DataLayer.Subscription subscription)
        {
            lock (queued)
            {
                if (queued.Add(subscription.Id))
                {
                    queue.Add(subscription);
                }
            }
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "ProcessEngine" }.Start();
        }

        private void Run()
        {
            foreach (DataLayer.Subscription subscription in queue.GetConsumingEnumerable())
            {
                try
                {
                    SubscriptionClient.Run(site, subscription);
                }
                catch (Exception)
                {
                    // The subscription is queued again when it is still due.
                }
                finally
                {
                    lock (queued)
                    {
                        queued.Remove(subscription.Id);
                    }
                }
            }
        }
    }
}
