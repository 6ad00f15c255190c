/*
 * Wraps the site's SOAP service as a client proxy. The constructor points it at the site and keeps
 * cookies, and three SoapDocumentMethod wrappers map LogonUser, TriggerSubscription and LogoffUser
 * onto Invoke. The static Run chains them as log on, trigger, log off, using the address that
 * SiteUrl builds for ProcessEngine. Load reads the enabled subscriptions of one type, which
 * PollingEngine checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.OleDb;
using System.Net;
using System.Web;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using RenmeDor.OEMServices;
using RenmeDor.Security.StdInterface;

namespace RenmeDor.Subscription
{
    /// <summary>
    /// The site's OEM service (OEMServices/Analyzer2005.asmx) as the subscription engines call it: they
    /// sign in as the subscription's account and run it with TriggerSubscription.
    /// </summary>
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "Analyzer2005Soap", Namespace = Ns)]
    public class SubscriptionClient : SoapHttpClientProtocol
    {
        /// <summary>
        /// Shared by the binding and by every method's action and request and response elements, so
        /// it must match the service's namespace for the calls to be understood.
        /// </summary>
        private const string Ns = "http://vendor.example/webservices/";

        public SubscriptionClient(string siteUrl)
        {
            Url = siteUrl + "/OEMServices/Analyzer2005.asmx";
            // Without a CookieContainer the proxy keeps no cookies. With it, any cookie the
            // service sets at LogonUser goes back with the later calls on this client.
            CookieContainer = new CookieContainer();
        }

        [SoapDocumentMethod(Ns + "LogonUser", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public SecurityContext LogonUser(string domainName, string userName, string password, int expiration)
        {
            return (SecurityContext)Invoke("LogonUser", new object[] { domainName, userName, password, expiration })[0];
        }

        [SoapDocumentMethod(Ns + "TriggerSubscription", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public BaseState TriggerSubscription(SecurityContext context, int subscriptionId)
        {
            return (BaseState)Invoke("TriggerSubscription", new object[] { context, subscriptionId })[0];
        }

        [SoapDocumentMethod(Ns + "LogoffUser", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public SecurityContext LogoffUser(SecurityContext context)
        {
            return (SecurityContext)Invoke("LogoffUser", new object[] { context })[0];
        }

        /// <summary>
        /// The address of the site that the request was made to, e.g. http://host:8080/app.
        /// </summary>
        public static string SiteUrl(HttpContext context)
        {
            return context.Request.Url.GetLeftPart(UriPartial.Authority) + context.Request.ApplicationPath.TrimEnd('/');
        }

        /// <summary>
        /// Runs the subscription as its account; "OK" or why it did not run.
        /// </summary>
        public static string Run(string siteUrl, DataLayer.Subscription subscription)
        {
            using (SubscriptionClient client = new SubscriptionClient(siteUrl))
            {
                // Logs on with an empty domain name and the stored password decrypted; the last
                // argument goes to the service as its expiration. A failed logon returns the
                // service's message without a logoff, and an exception thrown by a call passes to
                // Run's caller.
                SecurityContext context = client.LogonUser(string.Empty, subscription.SubDef.UserId, CryptoService.Decrypt(subscription.SubDef.Password), 5);
                if (!context.Success)
                {
                    return context.Message;
                }
                try
                {
                    BaseState state = client.TriggerSubscription(context, subscription.Id);
                    return state.Success ? "OK" : state.Message;
                }
                finally
                {
                    // Placed in finally so the session is closed even when TriggerSubscription
                    // throws or reports failure.
                    client.LogoffUser(context);
                }
            }
        }

        /// <summary>
        /// The enabled subscriptions of that type (SubscriptionType), loaded.
        /// </summary>
        public static List<DataLayer.Subscription> Load(SubscriptionType type)
        {
            List<DataLayer.Subscription> list = new List<DataLayer.Subscription>();
            using (OleDbConnection cn = GlobalCache.Current.GetConnection())
            {
                List<int> ids = new List<int>();
                cn.Open();
                using (OleDbCommand cmd = new OleDbCommand("SELECT SubscriptionId FROM Subscriptions WHERE Enabled = 'Y' AND SubscriptionType = ?", cn))
                {
                    cmd.Parameters.AddWithValue("?", (int)type);
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ids.Add(reader.GetInt32(0));
                        }
                    }
                }
                // The ids are read into a list first so the reader is closed before each
                // Subscription.Load uses the same open connection. A subscription whose Load
                // returns false is left out.
                foreach (int id in ids)
                {
                    DataLayer.Subscription subscription = new DataLayer.Subscription { Connection = cn, Id = id };
                    if (subscription.Load())
                    {
                        list.Add(subscription);
                    }
                }
            }
            return list;
        }
    }
}
