using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Web.UI;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// A report mailed through the site's mail settings: files exported from it as attachments, or
    /// its HTML in the message or as a web archive.
    /// </summary>
    public class ReportMail
    {
        private readonly Page page;
        private readonly DashboardContainer container;
        private readonly ExportOptions options;

        public ReportMail(Page page, DashboardContainer container, ExportOptions options)
        {
            this.page = page;
            this.container = container;
            this.options = options;
        }

        /// <summary>
        /// Attaches the report, or its part partId, exported as a PDF or a workbook, as name.pdf or name.xlsx.
        /// </summary>
        public void Attach(MailMessage message, ExportAgent.Type type, string partId, string name)
        {
            ExportAgent agent = new ExportAgent(page, container, options, type);
            try
            {
                if (!Filtered(() => agent.Create(partId)))
                {
                    throw new Exception(agent.FullErrorMessage);
                }
                bool pdf = type == ExportAgent.Type.PDF;
                message.Attachments.Add(new Attachment(new MemoryStream(agent.FileStream.ToArray()), name + (pdf ? ".pdf" : ".xlsx"),
                    pdf ? "application/pdf" : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
            }
            finally
            {
                agent.Close();
            }
        }

        /// <summary>
        /// The HTML of the sheets the options choose.
        /// </summary>
        public string Html()
        {
            return Filtered(() => "<html><body>" + string.Concat(container.Sheets.Where(s => options.ExportSheetId == -1 ? !s.SkipFromExportAll : s.Id == options.ExportSheetId)
                .Select(s => "<h2>" + HttpUtility.HtmlEncode(s.Name) + "</h2>" + container.RenderMobileReport(s.Id, -1, -1, false))) + "</body></html>");
        }

        /// <summary>
        /// Runs the render with the options' external filter (when there is one) as the report filter;
        /// the parts query again with it, and again after.
        /// </summary>
        private T Filtered<T>(Func<T> render)
        {
            string[] filter = container.ReportFilter;
            if (!string.IsNullOrEmpty(options.ExternalFilter))
            {
                container.ReportFilter = new[] { options.ExternalFilter };
            }
            container.ReloadData();
            try
            {
                return render();
            }
            finally
            {
                container.ReportFilter = filter;
                container.ReloadData();
            }
        }

        /// <summary>
        /// Attaches the report's HTML as a web archive, name.mht.
        /// </summary>
        public void AttachMht(MailMessage message, string name)
        {
            string mht = "MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"=_report\"; type=\"text/html\"\r\n\r\n--=_report\r\n"
                + "Content-Type: text/html; charset=\"utf-8\"\r\nContent-Transfer-Encoding: 8bit\r\nContent-Location: report.htm\r\n\r\n"
                + Html() + "\r\n--=_report--\r\n";
            message.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(mht)), name + ".mht", "application/x-mimearchive"));
        }

        /// <summary>
        /// A message from the sender (the site's default sender when none is given) to the recipients,
        /// separated by ";" or ",".
        /// </summary>
        public static MailMessage Message(string fromEmail, string fromDisplay, string recipients, string subject, string body)
        {
            Hashtable mail = GlobalCache.Current.SiteConfiguration.MailConfig;
            MailMessage message = new MailMessage();
            message.From = new MailAddress(string.IsNullOrEmpty(fromEmail) ? (string)mail["DefaultSender"] : fromEmail, fromDisplay);
            foreach (string recipient in (recipients ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                message.To.Add(recipient.Trim());
            }
            message.Subject = subject ?? string.Empty;
            message.Body = body ?? string.Empty;
            return message;
        }

        /// <summary>
        /// Sends the message through the SMTP server of config/mailconfig.config.
        /// </summary>
        public static void Send(MailMessage message)
        {
            Hashtable mail = GlobalCache.Current.SiteConfiguration.MailConfig;
            using (SmtpClient client = new SmtpClient((string)mail["ServerName"], Convert.ToInt32(mail["Port"] ?? 25)))
            {
                client.EnableSsl = Convert.ToBoolean(mail["UseSSL"] ?? false);
                if (Convert.ToInt32(mail["SmtpAuthenticate"] ?? 0) == 1)
                {
                    client.Credentials = new NetworkCredential((string)mail["UserId"], (string)mail["Password"]);
                }
                client.Send(message);
            }
        }
    }
}
