/*
 * Runs the service against SMTP and POP3 servers that a shell script starts on loopback, then
 * checks both mail paths. The group and single send passes mail texts to recipients whose delivery
 * method asks for mail, and the mail-reading pass turns the administrator's mails into queued SMS
 * that later send passes deliver. StartedServiceWithMail is the shared fixture: its static ports
 * are picked once, put into the ini through TestHost, passed to the script and reused by the SMTP
 * and POP3 clients here. Both tests share one service, database and Maildir, so assertions pick
 * messages by unique address and text instead of counting everything.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MimeKit;
using Xunit;

namespace SMSGateway.Tests
{
    /// <summary>
    /// A started service whose ini points at real mail servers on 127.0.0.1, mail to SMS on.
    /// </summary>
    public sealed class StartedServiceWithMail : StartedService
    {
        /// <summary>
        /// Because these fields are static, both ports are picked once per test process, and the
        /// fixture constructor, Mail and the POP3 client all read the same two values.
        /// </summary>
        public static readonly int SmtpPort = FreePort(), Pop3Port = FreePort();

        public StartedServiceWithMail() : base(new TestHost("Port=2525", "Port=" + SmtpPort, "Port=1110", "Port=" + Pop3Port, "SendSMS=false", "SendSMS=true"))
        {
            // The script gets the host folder, both ports and the mailbox user and password
            // sms/sms, the same pair the POP3 client logs in with; the process is awaited, and a
            // nonzero exit fails the fixture before any test runs.
            var servers = TestHost.Run("sh", MailServers(string.Format("start \"{0}\" {1} {2} sms sms", Host.Folder, SmtpPort, Pop3Port)));
            servers.WaitForExit();
            Assert.Equal(0, servers.ExitCode);
            Host.Scalar("UPDATE UserAccountsTbl SET usEmail = 'Admin@Example.org' WHERE ID = 1");
        }

        private static string MailServers(string arguments)
        {
            return string.Format("\"{0}\" {1}", Path.Combine(TestHost.RepoRoot, "tests", "SMSGateway.Tests", "mail-servers.sh"), arguments);
        }

        /// <summary>
        /// Binding port 0 makes the operating system assign a free loopback port, which is read
        /// back from LocalEndpoint; the listener is stopped before returning, so the mail servers
        /// can bind that port.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public override void Dispose()
        {
            TestHost.Run("sh", MailServers("stop \"" + Host.Folder + "\"")).WaitForExit();
            base.Dispose();
        }
    }

    public class EmailJobsTests : IClassFixture<StartedServiceWithMail>
    {
        private readonly TestHost host;

        public EmailJobsTests(StartedServiceWithMail service)
        {
            host = service.Host;
        }

        private MimeMessage[] Delivered()
        {
            // The SMTP server's deliveries land as files in Maildir/new under the host folder;
            // every file there is parsed, including mails left by the other test of this class.
            return Directory.GetFiles(Path.Combine(host.Folder, "Maildir", "new")).Select(f => MimeMessage.Load(f)).ToArray();
        }

        private static void Mail(string from, string subject, string text)
        {
            MimeMessage message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse("sms@localhost"));
            message.Subject = subject;
            // The body ends in a newline that the reading pass drops: the second test finds the
            // stored SMS text exactly as given here.
            message.Body = new TextPart("plain") { Text = text + "\n" };
            using (SmtpClient client = new SmtpClient())
            {
                client.Connect("127.0.0.1", StartedServiceWithMail.SmtpPort, MailKit.Security.SecureSocketOptions.None);
                client.Send(message);
                client.Disconnect(true);
            }
        }

        [Fact]
        public void SmsByEmail_MailsTheTextFromTheSendersAddress_ToRecipientsThatWantMail()
        {
            // Delivery method '2' is expected to mean mail only and '3' mail plus SMS; Fay's
            // address cannot be parsed, so she should get no mail and a failed state row.
            host.Scalar("INSERT INTO RecipientList (ID, usName, usPhoneNumber, usEmail, usDeliveryMethod) VALUES " +
                        "(21, 'Dan', '', 'dan@example.org', '2'), (22, 'Eve', '+421905444444', 'eve@example.org', '3'), (23, 'Fay', '', 'not-an-address', '2')");
            host.Scalar("INSERT INTO RecipientGroupRelations (groupID, recipientID) VALUES (8, 21), (8, 22), (8, 23)");
            host.Scalar("INSERT INTO GroupSMSList (ID, egTimestamp, egSMSText, recGroupID) VALUES (401, '2026-12-14 09:00:00', 'Mail for group', 8)");
            host.Scalar("INSERT INTO SimpleSMSList (ID, usSenderPhone, usSMSText, usComputerName, usTimeStamp, usRecipientEmail, usDeliveryMethod) VALUES " +
                        "(501, '', 'Mail for one', 'DESK-2', '2026-12-14 09:00:00', 'gil@example.org', 2)");

            host.Modem.SendGroup();
            host.Modem.SendCustom();

            MimeMessage[] mails = Delivered();
            foreach (string[] expected in new[] { new[] { "dan@example.org", "Mail for group" }, new[] { "eve@example.org", "Mail for group" }, new[] { "gil@example.org", "Mail for one" } })
            {
                // Assert.Single also fails when a recipient got the same text twice; the sender
                // must be the administrator address set by the fixture.
                Assert.Single(mails, m => m.To.Mailboxes.Single().Address == expected[0] && m.From.Mailboxes.Single().Address == "Admin@Example.org" && m.TextBody.Trim() == expected[1]);
            }
            Assert.DoesNotContain(mails, m => m.To.ToString().Contains("not-an-address"));
            // Mailed recipients get smsMsgRef '-2' in place of a modem reference, with state 0.
            Assert.Equal(1L, host.Scalar("SELECT COUNT(*) FROM GroupSMSStates WHERE recordID = 401 AND usPhoneNumber = 'dan@example.org' AND smsMsgRef = '-2' AND smsState = 0"));
            Assert.Equal(1L, host.Scalar("SELECT COUNT(*) FROM GroupSMSStates WHERE recordID = 401 AND usPhoneNumber = 'eve@example.org' AND smsMsgRef = '-2' AND smsState = 0"));
            // Eve, with method '3', also gets the SMS; a sent line ends in tab, number, tab, text.
            Assert.Single(host.Sent(), l => l.EndsWith("\t+421905444444\tMail for group"));
            Assert.Equal(1L, host.Scalar("SELECT COUNT(*) FROM GroupSMSStates WHERE recordID = 401 AND usPhoneNumber = '+421905444444' AND smsState = 0"));
            // The unparseable address gets state 1 while the other recipients of the same record
            // still succeed.
            Assert.Equal(1L, host.Scalar("SELECT COUNT(*) FROM GroupSMSStates WHERE recordID = 401 AND usPhoneNumber = 'not-an-address' AND smsState = 1"));
            Assert.Equal(1L, host.Scalar("SELECT COUNT(*) FROM SimpleSMSStates WHERE recordID = 501 AND smsMsgRef = '-2' AND smsState = 0"));
        }

        [Fact]
        public void MailToSms_TurnsUsersMailsIntoSMSThatTheNextPassSends_AndEmptiesTheMailbox()
        {
            // Hal joins group 2, so the group mail has a recipient whose SMS can be found among
            // the sent lines.
            host.Scalar("INSERT INTO RecipientList (ID, usName, usPhoneNumber, usDeliveryMethod) VALUES (24, 'Hal', '+421905777777', '1')");
            host.Scalar("INSERT INTO RecipientGroupRelations (groupID, recipientID) VALUES (2, 24)");
            // The subject carries the target, either a phone number (spaces allowed) or 'group'
            // and a group ID; the body is the SMS text.
            Mail("admin@example.org", "+421 905 555 555", "From mail to one");
            Mail("admin@example.org", "group 2", "From mail to group");
            Mail("stranger@example.org", "+421905666666", "Stranger text");

            // The pass reports true because the fixture's ini turns mail to SMS on.
            Assert.True(host.Modem.ReadMailsWhenEnabled());

            // The number is stored as written in the subject, spaces included, with delivery
            // method 1 and not yet sent.
            Assert.Equal(1L, host.Scalar("SELECT COUNT(*) FROM SimpleSMSList WHERE usSenderPhone = '+421 905 555 555' AND usSMSText = 'From mail to one' AND usDeliveryMethod = 1 AND smsSent = 0"));
            Assert.Equal(1L, host.Scalar("SELECT COUNT(*) FROM GroupSMSList WHERE recGroupID = 2 AND egSMSText = 'From mail to group' AND smsSent = 0"));
            Assert.Equal(0L, host.Scalar("SELECT (SELECT COUNT(*) FROM SimpleSMSList WHERE usSMSText = 'Stranger text') + (SELECT COUNT(*) FROM GroupSMSList WHERE egSMSText = 'Stranger text')"));
            using (Pop3Client client = new Pop3Client())
            {
                client.Connect("127.0.0.1", StartedServiceWithMail.Pop3Port, MailKit.Security.SecureSocketOptions.None);
                client.Authenticate("sms", "sms");
                // The mailbox is empty afterwards, so the stranger's mail was deleted as well, not
                // only the ones turned into SMS.
                Assert.Equal(0, client.Count);
            }

            host.Modem.SendCustom();
            host.Modem.SendGroup();
            // The send pass sends to the number with its spaces removed: '+421 905 555 555'
            // becomes +421905555555.
            Assert.Single(host.Sent(), l => l.EndsWith("\t+421905555555\tFrom mail to one"));
            Assert.Single(host.Sent(), l => l.EndsWith("\t+421905777777\tFrom mail to group"));
        }
    }
}
