using System;
using System.Collections;
using System.Data.OleDb;
using System.Net;
using System.Net.Mail;

namespace RenmeDor.DataLayer
{
    /// <summary>
    /// A tenant company (table Companies); the master company is never limited.
    /// </summary>
    [Table("Companies")]
    public class Company : DataObject
    {
        public const int MasterId = 0;

        [Column("CompanyId", Key = true)] public int Id;
        [Column("CompanyName")] public string Name = string.Empty;
        [Column("Description")] public string Description = string.Empty;
        [Column("ConcurrentUserLimit")] public int ConcurrentUserLimit;
        [Column("AdminEmail")] public string AdminEmail = string.Empty;
        [Column("Threshold")] public int Threshold;

        public static string GetCompanyName(OleDbConnection cn, int id)
        {
            Company c = new Company();
            c.Connection = cn;
            c.Id = id;
            return c.Load() ? c.Name : string.Empty;
        }

        /// <summary>
        /// Mails the company's administrator, through the site's mail server, that its concurrent
        /// users have reached the threshold share of its limit.
        /// </summary>
        public void NotifyThreshold()
        {
            Hashtable mail = GlobalCache.Current.SiteConfiguration.MailConfig;
            using (SmtpClient client = new SmtpClient((string)mail["ServerName"], Convert.ToInt32(mail["Port"] ?? 25)))
            {
                client.EnableSsl = Convert.ToBoolean(mail["UseSSL"] ?? false);
                if (Convert.ToInt32(mail["SmtpAuthenticate"] ?? 0) == 1)
                {
                    client.Credentials = new NetworkCredential((string)mail["UserId"], (string)mail["Password"]);
                }
                client.Send((string)mail["DefaultSender"], AdminEmail, string.Format("{0}: concurrent users at {1}% of the limit", Name, Threshold),
                    string.Format("The concurrent users of {0} have reached {1}% of its limit of {2}.", Name, Threshold, ConcurrentUserLimit));
            }
        }

        /// <summary>
        /// The concurrent seats of the licence that no company holds: the total less the companies'
        /// limits (the master company's too when includeMaster); negative when over-allotted.
        /// </summary>
        public int AvailableConcurrentNumber(int total, bool includeMaster)
        {
            return total - Convert.ToInt32(ExecuteScalar("SELECT COALESCE(SUM(ConcurrentUserLimit), 0) FROM Companies WHERE CompanyId <> ? OR ?", MasterId, includeMaster));
        }

        /// <summary>
        /// Inserts the company with its company folder, created by that user.
        /// </summary>
        public void CreateCompany(UserProfile creator)
        {
            Insert();
            Folder folder = new Folder();
            folder.Connection = Connection;
            folder.Id = Guid.NewGuid().ToString().GetHashCode();
            folder.Name = Name;
            folder.Description = Description;
            folder.ParentId = Folder.PublicRootId;
            folder.OwnerId = creator.Id;
            folder.ModifiedId = creator.Id;
            folder.CompanyId = Id;
            folder.Inherited = false;
            folder.Insert();
        }

        /// <summary>
        /// The companies other than the master company, by name: name and id.
        /// </summary>
        public static System.Web.UI.WebControls.ListItem[] GetCompanyListItems(OleDbConnection cn)
        {
            Company c = new Company { Connection = cn };
            System.Collections.Generic.List<System.Web.UI.WebControls.ListItem> items = new System.Collections.Generic.List<System.Web.UI.WebControls.ListItem>();
            using (OleDbDataReader r = c.CreateCommand("SELECT CompanyId, CompanyName FROM Companies WHERE CompanyId <> ? ORDER BY CompanyName", MasterId).ExecuteReader())
            {
                while (r.Read())
                {
                    items.Add(new System.Web.UI.WebControls.ListItem(r.GetString(1), r.GetInt32(0).ToString()));
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// The names of all companies by id.
        /// </summary>
        public static Hashtable GetCompanyCache(OleDbConnection cn)
        {
            Hashtable names = new Hashtable();
            using (OleDbDataReader r = new Company { Connection = cn }.ExecuteReader("CompanyId, CompanyName", null))
            {
                while (r.Read())
                {
                    names[r.GetInt32(0)] = r.GetString(1);
                }
            }
            return names;
        }
    }
}
