/*
 * Points the site's outgoing mail at a one-message SMTP listener that the test runs itself, so a
 * test can read exactly what the site sent. The fixture binds a loopback listener on a port the OS
 * picks and writes that port into the site's mail config. A test must start `ReceiveAsync` before
 * the action that sends mail, so a pending accept is waiting when the site connects. The test then
 * waits on the task and reads the transcript: commands and message body lines, in the order the
 * client sent them.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RenmeDor.Security.StdInterface;
using Xunit;

namespace RenmeDor.Tests
{
    /// <summary>A site whose mail server (config/mailconfig.config) is a one-message SMTP listener of the test.</summary>
    public class MailSiteFixture : SiteFixture
    {
        /// <summary>
        /// Port 0 makes the OS pick a free port, so parallel fixtures never collide; the real port
        /// is read back from `LocalEndpoint`.
        /// </summary>
        public readonly TcpListener Smtp = new TcpListener(IPAddress.Loopback, 0);

        public MailSiteFixture()
        {
            // Starting binds the socket, so `LocalEndpoint` below carries the assigned port rather
            // than 0.
            Smtp.Start();
            File.WriteAllText(Path.Combine(SitePath, "config", "mailconfig.config"),
                "<MailConfig ServerName=\"127.0.0.1\" Port=\"" + ((IPEndPoint)Smtp.LocalEndpoint).Port + "\" UserId=\"\" Password=\"" + CryptoService.Encrypt("")
                + "\" DefaultSender=\"analyzer@renmedor.example\" SmtpAuthenticate=\"0\" SendUsing=\"2\" UseSSL=\"0\" />");
        }

        /// <summary>Takes one SMTP session and returns what the client sent.</summary>
        public async Task<string> ReceiveAsync()
        {
            // Only one connection is accepted, so a second mail from the site in the same test
            // would go unanswered.
            using (TcpClient client = await Smtp.AcceptTcpClientAsync())
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                StringBuilder received = new StringBuilder();
                // The client waits for this 220 greeting before it sends its first command.
                writer.WriteLine("220 test");
                for (string line; (line = await reader.ReadLineAsync()) != null;)
                {
                    received.AppendLine(line);
                    // Only a line that is exactly DATA or QUIT, in any case, is special; MAIL
                    // FROM, RCPT TO, EHLO and the rest get a plain 250.
                    string command = line.ToUpperInvariant();
                    if (command == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        // Body lines are collected up to a lone "." or the end of the stream, and
                        // the terminating dot itself is not recorded.
                        while ((line = await reader.ReadLineAsync()) != "." && line != null)
                            received.AppendLine(line);
                        writer.WriteLine("250 queued");
                    }
                    else if (command == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        // Leaving after 221 ends the session, and the using blocks close the
                        // connection.
                        break;
                    }
                    else
                        writer.WriteLine("250 ok");
                }
                // Each recorded line ends with `AppendLine`'s newline, so tests match single lines
                // with `Contains`.
                return received.ToString();
            }
        }
    }

    public class MailNoticeTests : IClassFixture<MailSiteFixture>
    {
        readonly MailSiteFixture site;

        public MailNoticeTests(MailSiteFixture site) => this.site = site;

        [Fact]
        public void CompanyAdministratorIsMailedWhenItsUsersReachTheThreshold()
        {
            site.Client("administrator", "RenmeDor!1").Get("/DynamicDefault.css.ashx");
            // Company 7 has a limit of 10 and a threshold of 5, and its admin address is the one
            // expected as the recipient below.
            site.Execute("INSERT INTO Companies (CompanyId, CompanyName, ConcurrentUserLimit, AdminEmail, Threshold) VALUES (7, 'Acme', 10, 'boss@acme.example', 5)");
            site.Execute("INSERT INTO Profiles (UserId, UserName, CompanyId) VALUES (70, 'eve', 7)");
            site.AddAccount("eve", "pw-eve");
            // The receive starts before eve signs in, so the accept is already pending when her
            // request makes the site send mail.
            Task<string> mail = site.ReceiveAsync();

            site.Client("eve", "pw-eve").Get("/DynamicDefault.css.ashx");
            // Gives the site 20 seconds to complete a whole session; a false result means no mail
            // finished arriving.
            Assert.True(mail.Wait(20000));
            Assert.Contains("RCPT TO:<boss@acme.example>", mail.Result);
            // The 5 in the expected text is the threshold inserted above.
            Assert.Contains("Acme: concurrent users at 5% of the limit", mail.Result);
        }
    }
}
