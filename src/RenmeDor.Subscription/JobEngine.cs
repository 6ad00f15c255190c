using System;
using System.Threading;
using System.Web;
using RenmeDor.OEMServices;

namespace RenmeDor.Subscription
{
    /// <summary>
    /// Runs the standard subscriptions by their schedule: every quarter minute, each enabled one whose
    /// Interval has passed since its last run is run through TriggerSubscription.
    /// </summary>
    public class JobEngine
    {
        public static readonly TimeSpan Period = TimeSpan.FromSeconds(15);
        private readonly string site;

        public JobEngine(HttpContext context)
        {
            site = SubscriptionClient.SiteUrl(context);
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "JobEngine" }.Start();
        }

        private void Run()
        {
            while (true)
            {
                Thread.Sleep(Period);
                try
                {
                    foreach (DataLayer.Subscription subscription in SubscriptionClient.Load(SubscriptionType.Standard))
                    {
                        if (subscription.SubDef.Interval > 0 && subscription.LastRun.AddMinutes(subscription.SubDef.Interval) <= DateTime.Now)
                        {
                            SubscriptionClient.Run(site, subscription);
                        }
                    }
                }
                catch (Exception)
                {
                    // The next round tries again.
                }
            }
        }
    }
}
