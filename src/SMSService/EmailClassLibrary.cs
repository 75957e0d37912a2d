/*
 * Bridges mail and SMS for the service. SendEmail builds one plain-text MIME message and hands it
 * to the configured SMTP server. ReceiveAllIncomingEmails drains the POP3 mailbox and passes each
 * message to AddSMS, which checks the sender against UserAccountsTbl through IsUserEmail and files
 * the text into one of two lists that GetAllCustomSMS and GetAllGroupSMS expose. InitSmtpServer
 * and InitPOP3server should run first, and DbConnection must be set before receiving, since both
 * paths read only these fields. Each receive run starts by clearing both lists.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace SMSService
{
    /// <summary>
    /// The service's e-mail side: sends SMS texts as mails through SMTP, and turns mails of the POP3
    /// mailbox from the users of the database into SMS. MailKit does the SMTP, POP3 and MIME work.
    /// </summary>
    public class EmailClassLibrary
    {
        /// <summary>
        /// SMTP settings, stored by InitSmtpServer and read on every SendEmail; until it runs they
        /// keep their defaults of null, zero and false.
        /// </summary>
        private string _smtpServerAddress;
        private string _smtpUserName;
        private string _smtpUserPassword;
        private int _smtpServerPort;
        private bool _smtpServerUseSSL;

        /// <summary>
        /// POP3 settings, stored by InitPOP3server and read by ReceiveAllIncomingEmails in the same
        /// way.
        /// </summary>
        private string _pop3ServerAddress;
        private string _pop3UserName;
        private string _pop3UserPassword;
        private int _pop3ServerPort;
        private bool _pop3ServerUseSSL;

        /// <summary>
        /// Results of the latest ReceiveAllIncomingEmails. The getters hand out these same list
        /// objects, not copies, so a caller holding one sees it emptied by the next receive.
        /// </summary>
        private List<GSMModem.CustomSMSStruct> _customSMS = new List<GSMModem.CustomSMSStruct>();
        private List<GSMModem.GroupSMSStruct> _groupSMS = new List<GSMModem.GroupSMSStruct>();

        /// <summary>
        /// The service's database connection, where the senders of mails are looked up.
        /// </summary>
        public OleDbConnection DbConnection { get; set; }

        /// <summary>
        /// Only stores the values; nothing connects until SendEmail runs.
        /// </summary>
        public void InitSmtpServer(string address, string userName, string password, int port, bool useSSL)
        {
            _smtpServerAddress = address;
            _smtpUserName = userName;
            _smtpUserPassword = password;
            _smtpServerPort = port;
            _smtpServerUseSSL = useSSL;
        }

        public void InitPOP3server(string address, string userName, string password, int port, bool useSSL)
        {
            _pop3ServerAddress = address;
            _pop3UserName = userName;
            _pop3UserPassword = password;
            _pop3ServerPort = port;
            _pop3ServerUseSSL = useSSL;
        }

        public bool IsEmailAddressValid(string address)
        {
            // Null and empty are rejected before parsing because the MailAddress constructor
            // throws argument exceptions for them, not the FormatException caught below.
            if (String.IsNullOrEmpty(address))
            {
                return false;
            }
            try
            {
                // MailAddress also accepts a display name followed by an address in angle
                // brackets, but its Address is then only the bracketed part. Requiring equality
                // with the input turns that form into false, so only a bare address passes.
                return new System.Net.Mail.MailAddress(address).Address == address;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a plain-text mail through the SMTP server, signing in with the user's credentials
        /// where the server offers it. Returns whether the server took the mail.
        /// </summary>
        public bool SendEmail(string from, string to, string subject, string body)
        {
            // The using disposes the client even after a catch below has logged a failure and the
            // method falls through to return false.
            using (SmtpClient client = new SmtpClient())
            {
                try
                {
                    MimeMessage message = new MimeMessage();
                    // MailboxAddress.Parse throws on a malformed address, which lands in the final
                    // catch, and nothing is sent.
                    message.From.Add(MailboxAddress.Parse(from));
                    message.To.Add(MailboxAddress.Parse(to));
                    message.Subject = subject;
                    message.Body = new TextPart("plain") { Text = body };
                    // With SSL on, Auto lets MailKit choose between SSL on connect and STARTTLS
                    // from the port and what the server offers. None keeps the whole session
                    // unencrypted.
                    client.Connect(_smtpServerAddress, _smtpServerPort, _smtpServerUseSSL ? SecureSocketOptions.Auto : SecureSocketOptions.None);
                    // Login is only tried when the server announces authentication, so a server
                    // that takes mail without login still works.
                    if (client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                    {
                        client.Authenticate(_smtpUserName, _smtpUserPassword);
                    }
                    client.Send(message);
                    client.Disconnect(true);
                    LogFile.AddLog("EmailClassLibrary", "SendEmail", String.Format(SMSService.Properties.Resources.log_msg_text_35, to), LogEvents.sendSMS);
                    return true;
                }
                catch (SocketException ex)
                {
                    LogFile.AddLog("EmailClassLibrary", "SendEmail", String.Format(SMSService.Properties.Resources.smtp_server_error_1, _smtpServerAddress, _smtpServerPort, ex.Message), LogEvents.error);
                }
                catch (AuthenticationException ex)
                {
                    LogFile.AddLog("EmailClassLibrary", "SendEmail", String.Format(SMSService.Properties.Resources.smtp_server_error_2, ex.Message), LogEvents.error);
                }
                catch (SmtpCommandException ex)
                {
                    string text;
                    // Maps MailKit's refusal codes to resource texts. A rejected sender, recipient
                    // or message each get their own text, and any other code gets the general one.
                    // In every case ex.Message fills the text's placeholder.
                    switch (ex.ErrorCode)
                    {
                        case SmtpErrorCode.SenderNotAccepted: text = SMSService.Properties.Resources.smtp_server_error_3; break;
                        case SmtpErrorCode.RecipientNotAccepted: text = SMSService.Properties.Resources.smtp_server_error_4; break;
                        case SmtpErrorCode.MessageNotAccepted: text = SMSService.Properties.Resources.smtp_server_error_5; break;
                        default: text = SMSService.Properties.Resources.smtp_server_error_6; break;
                    }
                    LogFile.AddLog("EmailClassLibrary", "SendEmail", String.Format(text, ex.Message), LogEvents.error);
                }
                catch (SmtpProtocolException ex)
                {
                    LogFile.AddLog("EmailClassLibrary", "SendEmail", String.Format(SMSService.Properties.Resources.smtp_server_error_7, ex.Message), LogEvents.error);
                }
                catch (Exception ex)
                {
                    // The compiler requires the specific socket and MailKit catches to come before
                    // this catch of Exception.
                    LogFile.AddLog("EmailClassLibrary", "SendEmail", String.Format(SMSService.Properties.Resources.smtp_server_error_15, ex.Message), LogEvents.error);
                }
            }
            // Reached only through one of the catches, so false always means an error was handed
            // to the log.
            return false;
        }

        /// <summary>
        /// Reads every mail of the POP3 mailbox and deletes it. A mail from a user of the database
        /// becomes an SMS: a phone number as subject gives a custom SMS to that number, "group
        /// &lt;id&gt;" a group SMS; the plain-text body is the SMS text and the mail's date its
        /// timestamp. Mail from anyone else is logged and dropped. Returns false when the mailbox
        /// can't be read.
        /// </summary>
        public bool ReceiveAllIncomingEmails()
        {
            // Cleared first so that a failed or empty run leaves no mails from an earlier run.
            // Entries added before an exception in this run do stay in the lists.
            _customSMS.Clear();
            _groupSMS.Clear();

            using (Pop3Client client = new Pop3Client())
            {
                try
                {
                    client.Connect(_pop3ServerAddress, _pop3ServerPort, _pop3ServerUseSSL ? SecureSocketOptions.Auto : SecureSocketOptions.None);
                    client.Authenticate(_pop3UserName, _pop3UserPassword);
                    // client.Count is the number of messages in the mailbox after login; with 3
                    // the loop reads indexes 0, 1 and 2.
                    LogFile.AddLog("EmailClassLibrary", "ReceiveAllIncomingEmails", String.Format(SMSService.Properties.Resources.log_msg_text_36, client.Count), LogEvents.receiveSMS);
                    for (int i = 0; i < client.Count; i++)
                    {
                        AddSMS(client.GetMessage(i));
                        // Each message is deleted right after AddSMS, whether it became an SMS or
                        // was dropped. Under POP3, deleting only marks a message and the indexes
                        // don't shift. The server removes marked messages when Disconnect(true)
                        // ends the session with QUIT.
                        client.DeleteMessage(i);
                    }
                    client.Disconnect(true);
                    return true;
                }
                catch (SocketException ex)
                {
                    LogFile.AddLog("EmailClassLibrary", "ReceiveAllIncomingEmails", String.Format(SMSService.Properties.Resources.pop_server_error_0, _pop3ServerAddress, _pop3ServerPort, ex.Message), LogEvents.error);
                }
                catch (AuthenticationException ex)
                {
                    LogFile.AddLog("EmailClassLibrary", "ReceiveAllIncomingEmails", String.Format(SMSService.Properties.Resources.pop_server_error_1, ex.Message), LogEvents.error);
                }
                catch (Pop3CommandException ex)
                {
                    LogFile.AddLog("EmailClassLibrary", "ReceiveAllIncomingEmails", String.Format(SMSService.Properties.Resources.pop_server_error_2, ex.Message), LogEvents.error);
                }
                catch (Pop3ProtocolException ex)
                {
                    LogFile.AddLog("EmailClassLibrary", "ReceiveAllIncomingEmails", String.Format(SMSService.Properties.Resources.pop_server_error_3, ex.Message), LogEvents.error);
                }
                catch (Exception ex)
                {
                    LogFile.AddLog("EmailClassLibrary", "ReceiveAllIncomingEmails", String.Format(SMSService.Properties.Resources.pop_server_error_12, ex.Message), LogEvents.error);
                }
            }
            return false;
        }

        public List<GSMModem.CustomSMSStruct> GetAllCustomSMS()
        {
            return _customSMS;
        }

        public List<GSMModem.GroupSMSStruct> GetAllGroupSMS()
        {
            return _groupSMS;
        }

        private void AddSMS(MimeMessage message)
        {
            // A mail without a From mailbox gives an empty sender, which is still looked up like
            // any other address.
            MailboxAddress sender = message.From.Mailboxes.FirstOrDefault();
            string from = (sender == null) ? string.Empty : sender.Address;
            if (!IsUserEmail(from))
            {
                LogFile.AddLog("EmailClassLibrary", "AddSMS", String.Format(SMSService.Properties.Resources.log_msg_text_38, from), LogEvents.warning);
                return;
            }

            // Trimming lets a subject of " group 7 " still match, and removes blank lines around
            // the SMS text.
            string subject = (message.Subject ?? string.Empty).Trim();
            string text = (message.TextBody ?? string.Empty).Trim();
            // Date is a DateTimeOffset; LocalDateTime converts it to the server's local time
            // before it takes the database's text form.
            string timestamp = message.Date.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
            // Case doesn't matter, but whitespace is required between the word and the number.
            // "Group 12" gives group 12, while "group12" fails here and then fails the phone check
            // too.
            Match group = Regex.Match(subject, @"^group\s+(\d+)$", RegexOptions.IgnoreCase);
            if (group.Success)
            {
                GSMModem.GroupSMSStruct sms = new GSMModem.GroupSMSStruct();
                // A digit run beyond the int range makes Convert.ToInt32 throw an
                // OverflowException, which ends the whole receive loop in its final catch.
                sms.groupID = Convert.ToInt32(group.Groups[1].Value);
                sms.smsText = text;
                sms.timestamp = timestamp;
                sms.senderEmail = from;
                _groupSMS.Add(sms);
            }
            else if (Regex.IsMatch(subject, @"^\+?\d[\d ()/-]*$"))
            {
                GSMModem.CustomSMSStruct sms = new GSMModem.CustomSMSStruct();
                // The subject is stored as written, separators included.
                sms.senderPhone = subject;
                sms.smsText = text;
                sms.timeStamp = timestamp;
                sms.senderEmail = from;
                sms.deliveryMethod = 1;
                _customSMS.Add(sms);
            }
            else
            {
                // A subject in neither form drops the mail with a warning.
                LogFile.AddLog("EmailClassLibrary", "AddSMS", String.Format(SMSService.Properties.Resources.log_msg_text_43, from), LogEvents.warning);
                return;
            }
            // Reached only for a mail that became an SMS.
            LogFile.AddLog("EmailClassLibrary", "AddSMS", String.Format(SMSService.Properties.Resources.log_msg_text_37, from), LogEvents.receiveSMS);
        }

        private bool IsUserEmail(string address)
        {
            try
            {
                // The connection is opened for this one query and closed in finally, so it is not
                // left open between mails.
                OleDbCommand dbSelectCommand = DbConnection.CreateCommand();
                // OLE DB binds ? placeholders by position, so the parameter name below is not
                // matched against the query.
                dbSelectCommand.CommandText = "SELECT COUNT(*) FROM UserAccountsTbl WHERE usEmail = ?";
                dbSelectCommand.Parameters.AddWithValue("@usEmail", address);
                DbConnection.Open();
                OleDbDataReader dataReader = dbSelectCommand.ExecuteReader();
                // COUNT(*) yields one row, and the Read check guards the GetInt32 call.
                bool found = dataReader.Read() && dataReader.GetInt32(0) > 0;
                dataReader.Close();
                return found;
            }
            catch (Exception ex)
            {
                // Any database error counts as "not a user". AddSMS then logs the mail as from an
                // unknown sender, and the receive loop still deletes it.
                LogFile.AddLog("EmailClassLibrary", "IsUserEmail", String.Format(SMSService.Properties.Resources.log_msg_text_45, ex.Message), LogEvents.error);
                return false;
            }
            finally
            {
                DbConnection.Close();
            }
        }
    }
}
