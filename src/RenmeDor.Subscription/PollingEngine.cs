/*
 * Runs a background loop that pauses for JobEngine.Period, loads the enabled data-driven
 * subscriptions, and checks each one against the Reports table. A subscription whose report has a
 * LastModifiedDate later than its LastRun goes to ProcessEngine.Enqueue. That queue skips ids
 * already queued or running, so a report that stays changed over several rounds is not queued
 * twice.
 */
using System;
using System.Data.OleDb;
using System.Threading;
using System.Web;
using RenmeDor.OEMServices;

namespace RenmeDor.Subscription
{
    /// <summary>
    /// Watches the data-driven subscriptions: every quarter minute, each enabled one whose report was
    /// saved after its last run is queued for the ProcessEngine.
    /// </summary>
    public class PollingEngine
    {
        public PollingEngine(HttpContext context)
        {
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "PollingEngine" }.Start();
        }

        private void Run()
        {
            while (true)
            {
                // The pause comes before the check, so the first check happens one period after
                // Start.
                Thread.Sleep(JobEngine.Period);
                try
                {
                    foreach (DataLayer.Subscription subscription in SubscriptionClient.Load(SubscriptionType.DataDriven))
                    {
                        using (OleDbConnection cn = GlobalCache.Current.GetConnection())
                        using (OleDbCommand cmd = new OleDbCommand("SELECT COUNT(*) FROM Reports WHERE ReportId = ? AND LastModifiedDate > ?", cn))
                        {
                            cn.Open();
                            // OleDb binds ? placeholders by position, not by name, so ReportId
                            // must be added before LastRun.
                            cmd.Parameters.AddWithValue("?", subscription.ReportId);
                            cmd.Parameters.AddWithValue("?", subscription.LastRun);
                            if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                            {
                                ProcessEngine.Enqueue(subscription);
                            }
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
