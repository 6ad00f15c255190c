// Stand-in for Windows accounts (IIS Windows authentication, the Windows logon call and the
// directory behind them): the accounts are listed in config/accounts.config.
using System;
using System.IO;
using System.Web;
using System.Xml;

namespace RenmeDor
{
    /// <summary>
    /// The account list of config/accounts.config: &lt;Account Name Password EMail/&gt;.
    /// </summary>
    public static class Accounts
    {
        private static XmlElement Find(string userName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "config", "accounts.config"));
            foreach (XmlElement account in doc.DocumentElement.SelectNodes("Account"))
            {
                if (string.Equals(account.GetAttribute("Name"), userName, StringComparison.OrdinalIgnoreCase))
                {
                    return account;
                }
            }
            return null;
        }

        /// <summary>
        /// The account's name as listed when the password is right, else null.
        /// </summary>
        public static string Check(string userName, string password)
        {
            XmlElement account = Find(userName);
            return account != null && account.GetAttribute("Password") == password ? account.GetAttribute("Name") : null;
        }

        public static string GetEMail(string userName)
        {
            XmlElement account = Find(userName);
            return account == null ? string.Empty : account.GetAttribute("EMail");
        }
    }
}
