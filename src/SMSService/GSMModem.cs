/*
 * Runs a GSM modem on a serial port as an SMS and email relay backed by an OLE DB database.
 * StartSMSServer prepares, in order, the settings, the database, the serial port, the modem and
 * the email provider; RunSMSServer then loops until stopped. Each pass claims unsent group and
 * simple messages, sends them by SMS and/or email, records each attempt, stores or applies
 * messages read from the modem, purges expired rows and may import messages received by email.
 * Every modem exchange passes through SendATCommandAndReceiveAnswer and the shared modemAnswer
 * buffer, one command at a time, and the one OleDbConnection is opened and closed inside each
 * database call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Resources;

using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;
using System.Reflection;
using System.Configuration;

using System.IO;
using System.IO.Ports;
using System.Data;
using System.Data.OleDb;
using System.Net;
using System.Net.Sockets;

using ProSrvLib;

namespace SMSService
{
    /// <summary>
    /// One instance is shared: Service1 keeps it in a static field and drives it from one worker
    /// thread, or from Main in debug mode. Its fields carry state between calls, so StartSMSServer
    /// has to succeed before RunSMSServer is useful. A second start reuses the same ini file
    /// object, protection object and serial port object.
    /// </summary>
    public class GSMModem
    {
        /// <summary>
        /// Raw reply text for the command in progress. ReadThreadMethod clears it and appends each
        /// chunk it reads from the port, and SendATCommandAndReceiveAnswer copies it straight after
        /// the read. The exchange therefore depends on only one command being in progress at a
        /// time.
        /// </summary>
        private string modemAnswer;
        /// <summary>
        /// Fallback ini file name. LoadSettings joins it with the process's current directory when
        /// the application config has no settings at all or an empty "ini file" value.
        /// </summary>
        private static string iniFileName = "DorvaLia.ini";

        /// <summary>
        /// One row of SimpleSMSList as loaded by GetCustomSMS, or one message built by the email
        /// provider and inserted by WriteNewCustomSMS. SendAllCustomSMS sends it by SMS when
        /// deliveryMethod is 1 or 3 and by email when it is 2 or 3. Any other value sends nothing
        /// and writes no state row.
        /// </summary>
        public struct CustomSMSStruct
        {
            public int ID;
            /// <summary>
            /// The number that SendSMS sends to. GetCustomSMS fills it from usSenderPhone with
            /// outer spaces trimmed, and an empty value blocks the SMS branch.
            /// </summary>
            public string senderPhone;
            public string smsText;
            /// <summary>
            /// Copied into the usComputerName column of every SimpleSMSStates row written for this
            /// message, for the SMS attempt and for the email attempt.
            /// </summary>
            public string computerName;
            /// <summary>
            /// Text from usTimeStamp. The SMS branch refuses to send when it is empty, and the
            /// state row stores it as smsTimestamp, which RemoveOldSentSimpleSMS later compares
            /// with its date cutoff.
            /// </summary>
            public string timeStamp;
            /// <summary>
            /// Filled from the joined UserAccountsTbl.usEmail column and used as the From address
            /// of the email branch.
            /// </summary>
            public string senderEmail;
            public string recipientEmail;
            public int deliveryMethod;
        }

        /// <summary>
        /// One row of GroupSMSList. GetAllGroupSMS sets groupID from a numeric "id;" prefix of the
        /// stored text when there is one, and from recGroupID otherwise. SendAllGroupSMS then sends
        /// the text to every member of that group through each member's own delivery method.
        /// </summary>
        public struct GroupSMSStruct
        {
            public int ID;
            public int groupID;
            public string smsText;
            /// <summary>
            /// Copied unchanged into every GroupSMSStates row for this message. It is the message's
            /// own time, not the moment of sending, so the purge ages the rows by this value.
            /// </summary>
            public string timestamp;
            public string senderEmail;
        }

        /// <summary>
        /// One message read from modem storage, filled by ReadSMS from the PDU parser. An smsType
        /// of 6 or 2 is handled as a delivery report: only messageReferenceNumber, timeStamp and
        /// smsStatusDescription are used, to update earlier state rows. Any other type is stored as
        /// a received message with senderPhoneNumber, serviceCenterTimestamp and smsText.
        /// </summary>
        public struct ReceivedSMSStruct
        {
            public int ID;
            public int smsType;
            public string senderPhoneNumber;
            public string timeStamp;
            public string smsText;
            /// <summary>
            /// Matched against smsMsgRef, where the send methods store the reference the modem
            /// returned in its +CMGS reply.
            /// </summary>
            public int messageReferenceNumber;
            public string serviceCenterAddress;
            public string serviceCenterTimestamp;
            public int receivedSMSStatus;
            public string smsStatusDescription;
            /// <summary>
            /// ReadSMS always sets 1, and WriteReceivedSMS stores it in the smsDeliveryMethod
            /// column.
            /// </summary>
            public int smsDeliveryMethod;
        }

        /// <summary>
        /// One group member as read by GetRecipientsInGroup through RecipientGroupRelations. Its
        /// deliveryMethod chooses SMS (1), email (2) or both (3) for this recipient alone,
        /// regardless of the other members.
        /// </summary>
        public struct RecipientData
        {
            public int ID;
            public string name;
            public string surname;
            /// <summary>
            /// Trimmed of outer spaces, dashes and brackets, with inner brackets removed when both
            /// kinds are present. An empty result skips the SMS but still records a failed attempt.
            /// </summary>
            public string phoneNumber;
            public string emailAddress;
            public int deliveryMethod;
            public string description;
        }

        /// <summary>
        /// IDs gathered by the purge methods before deleting anything: statusID is the state row's
        /// own ID, and sentID is its recordID, the ID of the list row that the state row describes.
        /// </summary>
        public struct RemoveSMSStruct
        {
            public int statusID;
            public int sentID;
        }

        /// <summary>
        /// One outcome row for GroupSMSStates or SimpleSMSStates. smsState is 0 when the SMS or
        /// email went out and 1 when it did not. messageReference holds the reference parsed from
        /// the +CMGS reply, "-1" when SendSMS failed or was skipped, or "-2" for an email attempt.
        /// deliveryMethod is 1 for the SMS attempt and 2 for the email attempt, so a recipient with
        /// method 3 produces two rows.
        /// </summary>
        public struct SMSStateStruct
        {
            public int recordID;
            /// <summary>
            /// The group path stores the recipient's phone number or email address here. The simple
            /// path stores the message's computer name for both of its attempts.
            /// </summary>
            public string phoneNumberOrComputerName;
            public int smsState;
            public string timestamp;
            public string messageReference;
            public int deliveryMethod;
        }

        /// <summary>
        /// Set true only when StartSMSServer completes every step, and cleared by StopSMSServer.
        /// RunSMSServer checks it once per pass. The send and read loops check it before each
        /// message, so a stop takes effect in the middle of a batch.
        /// </summary>
        private bool smsServerRun;
        private string databasePath;

        /// <summary>
        /// The modem port. The constructor sets its timeouts and control lines, OpenCOMPort copies
        /// the configured line settings onto it and opens it, and StopSMSServer closes it.
        /// </summary>
        private SerialPort modemSerialPort = new SerialPort();
        /// <summary>
        /// Line settings read by LoadSettings from the ini file. Only OpenCOMPort copies them onto
        /// modemSerialPort, so a change here has no effect on the port until the next OpenCOMPort
        /// call.
        /// </summary>
        private COMPort comPort = new COMPort();
        /// <summary>
        /// Created on the first LoadSettings call and kept for the life of the object. Besides
        /// LoadSettings, it is read by createConnectionString, initDatabaseConnection and the three
        /// purge methods, which read it again on every pass.
        /// </summary>
        private SMSConfigurator.IniFile iniFile;

        /// <summary>
        /// Required by LoadSettings even when the SIM needs no PIN. SetPINCode sends it only when
        /// the modem reports a "+CPIN: SIM PIN" state.
        /// </summary>
        private string PINCode;
        /// <summary>
        /// Also required to be non-empty. SetServiceCenterAddress writes it to the modem only when
        /// the query for the current address answers with ERROR.
        /// </summary>
        private string ServiceCenterAddress;

        /// <summary>
        /// When true, each RunSMSServer pass checks whether the mailbox interval has run out and,
        /// if it has, imports messages through ReadAllIncomingEmails.
        /// </summary>
        protected bool _sendSMSfromEmail;

        protected string _smtpServerAddress;
        protected int _smtpServerPort;
        protected bool _smtpServerUseSSL;

        protected string _pop3ServerAddress;
        protected int _pop3ServerPort;
        protected bool _pop3ServerUseSSL;
        /// <summary>
        /// Minutes between mailbox checks, compared with TimeSpan.TotalMinutes by a strict
        /// greater-than. With the default of 10, a gap of exactly 10 minutes still waits for the
        /// next pass.
        /// </summary>
        protected int _pop3ServerIntervalCheckNewEmail;

        /// <summary>
        /// One user name and one password serve both the SMTP and the POP3 settings passed to
        /// _emailProvider.
        /// </summary>
        protected string _emailUserName;
        protected string _emailUserPassword;

        /// <summary>
        /// Sends and fetches email. InitSMTPServer and InitPOP3server give it server settings,
        /// initDatabaseConnection gives it the same OleDbConnection this class uses, and
        /// ReadAllIncomingEmails reads the messages it has collected.
        /// </summary>
        protected EmailClassLibrary _emailProvider = new EmailClassLibrary();

        /// <summary>
        /// Time of the last mailbox check, first set when the object is built. The first check
        /// therefore comes only once a full interval has passed since construction, not at
        /// start-up.
        /// </summary>
        protected System.DateTime _lastProcessedTime = System.DateTime.Now;

        /// <summary>
        /// Set by Service1 when stopping. RunSMSServer tests it at the start of each pass and then
        /// leaves its loop returning true.
        /// </summary>
        private bool closeMainThread;
        /// <summary>
        /// Created once in StartSMSServer. RunSMSServer calls Ping on it at the top of every pass,
        /// and an exception from Ping ends the loop with false.
        /// </summary>
        private ProSrvLib.ProtectionClass  protection;

       //Database connection
        private OleDbConnection oleDbConnection = new OleDbConnection();

        /// <summary>
        /// Only prepares the thread culture and the serial port options; nothing is opened and no
        /// ini file is read here. CurrentUICulture belongs to the calling thread, so this covers
        /// the thread that builds the object, and StartSMSServer repeats the same lookup on the
        /// thread that runs the server.
        /// </summary>
        public GSMModem()
        {
            System.Configuration.Configuration config;
            // OpenExeConfiguration with the assembly's location reads the config file that belongs
            // to the executable, wherever the process's current directory points.
            config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);

            //Set language
            if (config.AppSettings.Settings.Count > 0)
            {
                // The setting value must be exactly "Slovak" or "English". Any other value yields
                // null from the table and sets the installed UI culture instead. A missing
                // "Language" key throws a NullReferenceException here, which escapes the
                // constructor.
                Hashtable htLanguage = new Hashtable();
                htLanguage.Add("Slovak", new CultureInfo("sk"));
                htLanguage.Add("English", new CultureInfo("en"));

                string selectedLanguage = config.AppSettings.Settings["Language"].Value;
                Thread.CurrentThread.CurrentUICulture = (CultureInfo)htLanguage[selectedLanguage] ?? CultureInfo.InstalledUICulture;
            }

            // Each ReadLine in ReadThreadMethod waits up to 5000 ms. A read with
            // repeatReadingAfterTimeout 0 gives up after one timeout; with 3 it allows four
            // timeouts, about 20 s plus the pauses between tries.
            modemSerialPort.ReadTimeout = 5000;
            modemSerialPort.WriteTimeout = 3000;
            // DTR and RTS are asserted while the port is open.
            modemSerialPort.DtrEnable = true;
            modemSerialPort.RtsEnable = true;
        }

        /// <summary>
        /// Written by Service1 and read by RunSMSServer at the top of each pass. Nothing in this
        /// class sets it back to false, so once it is set, a later RunSMSServer on the same object
        /// leaves at once.
        /// </summary>
        public bool CloseMainThread
        {
            get { return closeMainThread; }
            set { closeMainThread = value; }
        }

        /// <summary>
        /// Runs the start-up steps in a fixed order and returns false at the first one that fails.
        /// The ini file has to be loaded before the database connection is built from it, and the
        /// port has to be open before the modem is probed. Most failing steps log through LogFile,
        /// while caught exceptions go to the Windows event log through Service1. True comes back
        /// only when the modem, SMTP and POP3 set-up all report success.
        /// </summary>
        public bool StartSMSServer()
        {
            // A failure while setting the culture is only written to the event log; start-up goes
            // on with the culture the thread already has.
            try
            {
                //Set language
                System.Configuration.Configuration config;
                config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);

                if (config.AppSettings.Settings.Count > 0)
                {
                    Hashtable htLanguage = new Hashtable();
                    htLanguage.Add("Slovak", new CultureInfo("sk"));
                    htLanguage.Add("English", new CultureInfo("en"));

                    string selectedLanguage = config.AppSettings.Settings["Language"].Value;
                    Thread.CurrentThread.CurrentUICulture = (CultureInfo)htLanguage[selectedLanguage] ?? CultureInfo.InstalledUICulture;
                } 
            }
            catch (System.Exception ex)
            {
                Service1.WriteToEventLog("Start: " + ex.Message, EventLogEntryType.Error);
            }

            try
            {
                //Create protection object
                if (protection == null)
                {
                    // The protection object survives a stop and a restart. Only its first creation
                    // can fail here, and such a failure aborts the start.
                    protection = new ProSrvLib.ProtectionClass();
                }
            }
            catch (System.Exception ex)
            {
                Service1.WriteToEventLog("Protection: " + ex.Message, EventLogEntryType.Error);
                return false;
            }

            // LoadSettings runs first because it creates iniFile and configures LogFile, which
            // every later step uses. initDatabaseConnection then builds the connection string a
            // second time, checks the database structure and hands the connection to the email
            // provider, and OpenCOMPort opens the port that the modem probe needs.
            try
            {
                //Load settings
                if (!LoadSettings())
                {
                    return false;
                }

                //Init database connection
                if (!initDatabaseConnection())
                {
                    return false;
                }

                //Open serial port for GSM modem
                if (!OpenCOMPort())
                {
                    return false;
                }

                //Check modem
                if (!IsModemAvailable)
                {
                    // Reached when the first AT exchange brings no reply containing "OK", for
                    // example when the modem is off or on another port.
                    LogFile.AddLog("GSMModem", "StartSMSServer", SMSService.Properties.Resources.modem_no_available, LogEvents.error);
                    return false;
                }
                else
                {
                    // ModemDescription costs two more AT exchanges, for the manufacturer and the
                    // model text written into this entry.
                    LogFile.AddLog("GSMModem", "StartSMSServer", String.Format("{0} {1}", SMSService.Properties.Resources.modem_found, ModemDescription), LogEvents.always);
                }

                //Init GSM modem
                bool modemInit = InitGSMModem();
                // All three initialisers run before the combined test, so the SMTP and POP3
                // settings are applied even when the modem set-up fails. InitSMTPServer and
                // InitPOP3server return true in every path, so the modem result decides the
                // outcome.
                bool smtpInit = InitSMTPServer();
                bool pop3Init = InitPOP3server();

                if (modemInit && smtpInit && pop3Init)
                {
                    smsServerRun = true;
                    modemInit = true;
                }
                else
                {
                    LogFile.AddLog("GSMModem", "StartSMSServer", SMSService.Properties.Resources.error_modem_init, LogEvents.error);
                    smsServerRun = false;
                    modemInit = false;
                }

                // The returned value mirrors the combined result; on success smsServerRun is true
                // and RunSMSServer may be called.
                return modemInit;
            }
            catch (System.Exception ex)
            {
                // Exceptions from any step land here, such as a FormatException from a non-numeric
                // or non-boolean ini value, or the lookup of an absent config key. They are
                // written to the event log and the start fails.
                Service1.WriteToEventLog("Start: " + ex.Message, EventLogEntryType.Error);
            }

            return false;
        }

        /// <summary>
        /// Clears the running flag first, so the send and read loops stop before their next
        /// message, then closes the port and the log. It does not set CloseMainThread; with the
        /// running flag false, RunSMSServer leaves its loop with false at the next pass. Returns
        /// true in every case.
        /// </summary>
        public bool StopSMSServer()
        {
            smsServerRun = false;
            LogFile.AddLog("GSMModem", "StopSMSServer", SMSService.Properties.Resources.log_msg_text_1, LogEvents.always);

            if (modemSerialPort.IsOpen)
            {
                modemSerialPort.Close();
            }

            LogFile.Close();
            return true;
        }

        /// <summary>
        /// Brings the modem to a known state. The reset, Echo and ReportMobileEquipementErrors
        /// commands must each answer with "OK"; then the PIN, the service centre address and
        /// message format 0 are set. SendSMS and ReadSMS exchange hex PDU strings, and
        /// ReadThreadMethod spots the send prompt through an echoed "+CMGS=", so both depend on
        /// these settings. The first failing step returns false and leaves the remaining steps
        /// undone.
        /// </summary>
        protected bool InitGSMModem()
        {
            //Reset modem - for sure
            string ret = this.SendATCommandAndReceiveAnswer(GSMModemCommands.ModemReset());
            // The test looks for "OK" anywhere in the cleaned reply; SendATCommandAndReceiveAnswer
            // keeps the final status word in place for exactly this kind of check.
            if (ret.IndexOf("OK") == -1)
            {
                return false;
            }
            ret = SendATCommandAndReceiveAnswer(GSMModemCommands.Echo(true));
            if (ret.IndexOf("OK") == -1)
            {
                return false;
            }
            ret = SendATCommandAndReceiveAnswer(GSMModemCommands.ReportMobileEquipementErrors(true));
            if (ret.IndexOf("OK") == -1)
            {
                return false;
            }

            // Set SIM PIN code
            if (!this.SetPINCode())
            {
                return false;
            }
            else
            {
                LogFile.AddLog("GSMModem", "InitGSMModem", SMSService.Properties.Resources.pin_code_isOK, LogEvents.normal);
            }

            // Set SIM service center address
            if (!SetServiceCenterAddress())
            {
                LogFile.AddLog("GSMModem", "InitGSMModem", SMSService.Properties.Resources.error_sms_centre_setting, LogEvents.error);
                return false;
            }

            // Set SMS message format
            if (!SetPreferredMessageFormat(0))
            {
                return false;
            }

            LogFile.AddLog("GSMModem", "InitGSMModem", SMSService.Properties.Resources.log_msg_text_2, LogEvents.always);
            return true;
        }

        /// <summary>
        /// An empty address, user name or password is only logged as an error. The settings are
        /// still passed to the provider and the method returns true, so an incomplete SMTP set-up
        /// never stops start-up.
        /// </summary>
        protected bool InitSMTPServer()
        {
            if (_smtpServerAddress.Length < 1)
            {
                LogFile.AddLog("GSMModem", "InitSMTPServer", SMSService.Properties.Resources.log_msg_text_3, LogEvents.error);
            }

            if (_emailUserName.Length < 1)
            {
                LogFile.AddLog("GSMModem", "InitSMTPServer", SMSService.Properties.Resources.log_msg_text_4, LogEvents.error);
            }

            if (_emailUserPassword.Length < 1)
            {
                LogFile.AddLog("GSMModem", "InitSMTPServer", SMSService.Properties.Resources.log_msg_text_5, LogEvents.error);
            }

            _emailProvider.InitSmtpServer(_smtpServerAddress, _emailUserName, _emailUserPassword, _smtpServerPort, _smtpServerUseSSL);
            LogFile.AddLog("GSMModem", "InitSMTPServer", SMSService.Properties.Resources.log_msg_text_6, LogEvents.always);
            return true;
        }

        /// <summary>
        /// Works like InitSMTPServer on the POP3 side: empty values are logged but never stop
        /// start-up, and the method returns true.
        /// </summary>
        protected bool InitPOP3server()
        {
            if (_pop3ServerAddress.Length < 1)
            {
                LogFile.AddLog("GSMModem", "InitPOP3Server", SMSService.Properties.Resources.log_msg_text_40, LogEvents.error);
            }

            if (_emailUserName.Length < 1)
            {
                LogFile.AddLog("GSMModem", "InitPOP3Server", SMSService.Properties.Resources.log_msg_text_4, LogEvents.error);
            }

            if (_emailUserPassword.Length < 1)
            {
                LogFile.AddLog("GSMModem", "InitPOP3Server", SMSService.Properties.Resources.log_msg_text_5, LogEvents.error);
            }

            _emailProvider.InitPOP3server(_pop3ServerAddress, _emailUserName, _emailUserPassword, _pop3ServerPort, _pop3ServerUseSSL);

            LogFile.AddLog("GSMModem", "InitPOP3Server", SMSService.Properties.Resources.log_msg_text_41, LogEvents.always);
            return true;
        }

        /// <summary>
        /// Polls until stopped, doing one full round of work per pass. With no messages a pass
        /// still takes about two seconds of fixed sleeps (four of 500 ms plus 20 ms, and 50 ms more
        /// when mailbox import is on) plus one modem probe. The loop ends with true only when
        /// CloseMainThread is set, and with false when the protection ping throws, the running flag
        /// is cleared or the modem stops answering. Exceptions inside a pass are logged and the
        /// next pass starts.
        /// </summary>
        public bool RunSMSServer()
        {
            bool result = true;
            LogFile.AddLog("GSMModem", "RunSMSServer", SMSService.Properties.Resources.log_msg_text_7, LogEvents.normal);

            while (true)
            {
                try
                {
                    // The ping sits outside the pass's try block, so an exception from it ends the
                    // loop instead of being logged and retried.
                    protection.Ping();
                }

                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                    LogFile.AddLog("GSMModem", "RunSMSServer", SMSService.Properties.Resources.software_protection_unavailable, LogEvents.error);
                    result = false;
                    break;
                }

                try
                {
                    // if want to stop thread and terminate application
                    if (CloseMainThread == true)
                    {
                        // Checked before the running flag, so when both have been set the loop
                        // reports a requested shutdown (true) rather than a stop (false).
                        LogFile.AddLog("GSMModem", "RunSMSServer", SMSService.Properties.Resources.log_msg_text_8, LogEvents.normal);
                        result = true;
                        break;
                    }

                    // if want to stop thread 
                    if (IsSMSServerRunning == false)
                    {
                        LogFile.AddLog("GSMModem", "RunSMSServer", SMSService.Properties.Resources.log_msg_text_9, LogEvents.normal);
                        result = false;
                        break;
                    }

                    // if GSM modem is not available
                    if (IsModemAvailable == false)
                    {
                        // Costs one AT exchange per pass; a reply without "OK" from a modem that
                        // has stopped answering ends the loop with false.
                        LogFile.AddLog("GSMModem", "RunSMSServer", SMSService.Properties.Resources.modem_no_available, LogEvents.error);
                        result = false;
                        break;
                    }

                    // The order within a pass is fixed: group messages, simple messages, messages
                    // stored on the modem, the three purges and then the mailbox, so a slow step
                    // delays all the later ones in the same pass.
                    Thread.Sleep(500);
                    // try to send group SMS messages
                    SendAllGroupSMS();
                    Thread.Sleep(500);
                    // try to send custom SMS messages
                    SendAllCustomSMS();
                    Thread.Sleep(500);
                    // try read all received SMS messages
                    ReadAllReceivedSMS();

                    Thread.Sleep(500);
                    // check database for expire date and remove old SMS messages
                    RemoveOldSentGroupSMS();
                    RemoveOldSentSimpleSMS();
                    RemoveOldReceivedSMS();

                    Thread.Sleep(20);
                    // check external mailbox for SMS messages
                    if(_sendSMSfromEmail == true)
                    {              
                        
                        System.DateTime currentTimeStamp = System.DateTime.Now;
                        System.TimeSpan timeInterval;

                        timeInterval = currentTimeStamp - _lastProcessedTime;
                        // Example with Interval 10: a pass 10.5 minutes after the last check
                        // imports mail and resets the clock, while one at exactly 10.0 minutes
                        // does not. The clock is reset only after ReadAllIncomingEmails returns,
                        // so if it throws, the pass's catch logs the error and the next pass tries
                        // again.
                        if (timeInterval.TotalMinutes > _pop3ServerIntervalCheckNewEmail)
                        {
                            ReadAllIncomingEmails();
                            _lastProcessedTime = currentTimeStamp;
                        }
                        Thread.Sleep(50);                         
                    }
                }

                catch (Exception ex)
                {
                    LogFile.AddLog("GSMModem", "RunSMSServer", String.Format(SMSService.Properties.Resources.log_msg_text_10, ex.Message), LogEvents.error);
                }
            }

            return result;
        }

        /// <summary>
        /// Read by RunSMSServer, SendAllGroupSMS, SendAllCustomSMS and ReadAllReceivedSMS to notice
        /// a stop.
        /// </summary>
        public bool IsSMSServerRunning
        {
            get
            {
                return this.smsServerRun;
            }
        }

        /// <summary>
        /// Reads the ini file and fills every setting field; it returns false when the database
        /// name, the PIN or the service centre address is empty. The ini path comes from the
        /// application config key "ini file" whenever the config has settings; if settings exist
        /// but that key is absent, the lookup throws and StartSMSServer's catch reports it.
        /// Non-numeric or non-boolean ini values throw from the Convert calls in the same way.
        /// </summary>
        protected bool LoadSettings()
        {
            System.Configuration.Configuration config;
            config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // load ini filename from application config file
            // this is only way to support relative path to application execute folder
            if (iniFile == null)
            {
                if (config.AppSettings.Settings.Count > 0)
                {
                    string iniPath = config.AppSettings.Settings["ini file"].Value;
                    if (iniPath.Length > 0)
                    {
                        iniFile = new SMSConfigurator.IniFile(iniPath);
                    }
                    else
                    {
                        // Directory.GetCurrentDirectory is the process's working directory at this
                        // moment, which need not be the folder of the executable, for instance
                        // when the process runs as a service.
                        iniFile = new SMSConfigurator.IniFile(Path.Combine(Directory.GetCurrentDirectory(), iniFileName));
                    }
                }
                else
                {
                    iniFile = new SMSConfigurator.IniFile(Path.Combine(Directory.GetCurrentDirectory(), iniFileName));
                }
            }

            LogFile.LoadAllSettings(iniFile);
            LogFile.AddLog("GSMModem", "LoadSettings", SMSService.Properties.Resources.log_msg_text_11, LogEvents.normal);
            // load database settings from ini file
            string databaseFile = iniFile.ReadValue("DATABASE", "SMSServerDBName", String.Empty);
            // An empty database name stops start-up here, before the serial port is touched.
            if (databaseFile.Length == 0)
            {
                LogFile.AddLog("GSMModem", "LoadSettings", SMSService.Properties.Resources.error_database_connect, LogEvents.error);
                return false;
            }
            else
            {
                // createConnectionString enumerates the installed OLE DB providers each time it
                // runs, and start-up calls it twice, here and again in initDatabaseConnection.
                this.databasePath = createConnectionString(databaseFile);
            }

            // load COM port settings from ini file
            this.comPort.PortName = iniFile.ReadValue("COM PORT", "PortName", "COM1");
            // An ini value that isn't a whole number makes Convert.ToInt32 throw FormatException,
            // which ends the start through StartSMSServer's catch. The stop-bit and parity numbers
            // are passed unchanged to COMPort, whose GetStopBits and GetParity give the SerialPort
            // values that OpenCOMPort applies.
            this.comPort.BaudRate = Convert.ToInt32(iniFile.ReadValue("COM PORT", "BaudRate", "9600"));
            this.comPort.DataBits = Convert.ToInt32(iniFile.ReadValue("COM PORT", "DataBits", "8"));
            this.comPort.SetStopBits(Convert.ToInt32(iniFile.ReadValue("COM PORT", "StopBits", "0")));
            this.comPort.SetParity(Convert.ToInt32(iniFile.ReadValue("COM Port", "Parity", "0")));

            // load modem settings from ini file
            this.PINCode = iniFile.ReadValue("Modem", "PIN", "");
            this.ServiceCenterAddress = iniFile.ReadValue("Modem", "SMSService", "");
            // Both values are checked before any modem command is sent, so an empty PIN stops
            // start-up even for a SIM that needs none.
            if (this.PINCode.Length == 0)
            {
                LogFile.AddLog("GSMModem", "LoadSettings", SMSService.Properties.Resources.error_pin_setting, LogEvents.error);
                return false;
            }
            if (this.ServiceCenterAddress.Length == 0)
            {
                LogFile.AddLog("GSMModem", "LoadSettings", SMSService.Properties.Resources.error_sms_centre_setting, LogEvents.error);
                return false;
            }

            // load SMTP server settings from ini file
            _smtpServerAddress = iniFile.ReadValue("SMTP Server", "Address", "smtp.localhost");
            // The default host names "smtp.localhost" and "pop3.localhost" keep start-up going but
            // are reported as warnings below. Convert.ToBoolean accepts "true" or "false" in any
            // letter case and throws on anything else, such as "1" or "yes".
            _smtpServerPort = Convert.ToInt32(iniFile.ReadValue("SMTP Server", "Port", "25"));
            _smtpServerUseSSL = Convert.ToBoolean(iniFile.ReadValue("SMTP Server", "SSL", "false"));

            _pop3ServerAddress = iniFile.ReadValue("POP3 Server", "Address", "pop3.localhost");
            _pop3ServerPort = Convert.ToInt32(iniFile.ReadValue("POP3 Server", "Port", "110"));
            _pop3ServerUseSSL = Convert.ToBoolean(iniFile.ReadValue("POP3 Server", "SSL", "false"));
            // Interval is in minutes and is compared with the time since the last check in
            // RunSMSServer.
            _pop3ServerIntervalCheckNewEmail = Convert.ToInt32(iniFile.ReadValue("POP3 Server", "Interval", "10"));
            // The SendSMS key, off by default, turns the mailbox import in RunSMSServer on.
            _sendSMSfromEmail = Convert.ToBoolean(iniFile.ReadValue("POP3 Server", "SendSMS", "false"));

            _emailUserName = iniFile.ReadValue("Email Server", "Username", "name");
            _emailUserPassword = iniFile.ReadValue("Email Server", "Password", "password");

            if (_smtpServerAddress == "smtp.localhost")
            {
                LogFile.AddLog("GSMModem", "LoadSettings", SMSService.Properties.Resources.log_msg_text_39, LogEvents.warning);
            }

            if (_pop3ServerAddress == "pop3.localhost")
            {
                LogFile.AddLog("GSMModem", "LoadSettings", SMSService.Properties.Resources.log_msg_text_42, LogEvents.warning);
            }

            LogFile.AddLog("GSMModem", "LoadSettings", SMSService.Properties.Resources.log_msg_text_12, LogEvents.normal);
            return true;
        }

        /// <summary>
        /// Applies the stored line settings and opens the port. Every exception from Open is logged
        /// and swallowed, so the caller learns the outcome only from the returned IsOpen. The
        /// ArgumentOutOfRangeException handler has to come before the ArgumentException one because
        /// the first type derives from the second; C# rejects the reverse order.
        /// </summary>
        private bool OpenCOMPort()
        {
            LogFile.AddLog("GSMModem", "OpenCOMPort", String.Format(SMSService.Properties.Resources.log_msg_text_13, this.comPort.PortName), LogEvents.always);

            modemSerialPort.PortName = comPort.PortName;
            modemSerialPort.BaudRate = comPort.BaudRate;
            modemSerialPort.DataBits = comPort.DataBits;
            modemSerialPort.StopBits = comPort.GetStopBits();
            modemSerialPort.Parity = comPort.GetParity();

            try
            {
                // Open applies the settings copied above, including the DTR and RTS lines set in
                // the constructor.
                modemSerialPort.Open();
                LogFile.AddLog("GSMModem", "OpenCOMPort", SMSService.Properties.Resources.log_msg_text_14, LogEvents.normal);
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "OpenCOMPort", (SMSService.Properties.Resources.com_port_open + ex.Message), LogEvents.error);
            }

            catch (System.ArgumentOutOfRangeException ex)
            {
                LogFile.AddLog("GSMModem", "OpenCOMPort", (SMSService.Properties.Resources.com_port_open + ex.Message), LogEvents.error);
            }

            catch (System.ArgumentException ex)
            {
                LogFile.AddLog("GSMModem", "OpenCOMPort", (SMSService.Properties.Resources.com_port_open + ex.Message), LogEvents.error);
            }

            catch (System.IO.IOException ex)
            {
                LogFile.AddLog("GSMModem", "OpenCOMPort", (SMSService.Properties.Resources.com_port_open + ex.Message), LogEvents.error);
            }

            catch (System.UnauthorizedAccessException ex)
            {
                LogFile.AddLog("GSMModem", "OpenCOMPort", (SMSService.Properties.Resources.com_port_open + ex.Message), LogEvents.error);
            }

            catch (System.Exception ex)
            {
                LogFile.AddLog("GSMModem", "OpenCOMPort", (SMSService.Properties.Resources.com_port_open + ex.Message), LogEvents.error);
            }

            return modemSerialPort.IsOpen;
        }

        // returns true if modem is available
        public bool IsModemAvailable
        {
            get
            {
                // Sends one status command and reports true when the reply contains "OK" anywhere.
                // A read that times out leaves the reply empty, which gives false. Each call takes
                // at least the 500 ms pause in SendATCommandAndReceiveAnswer plus the read itself.
                string ret = this.SendATCommandAndReceiveAnswer(GSMModemCommands.IsModemAvailable());
                if (ret.IndexOf("OK") > -1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        // returns modem description = modem manufacturer identification + modem model identification
        private string ModemDescription
        {
            get
            {
                // Joins the manufacturer and model replies with a space, after cutting each one at
                // "OK" and dropping CR and LF. Example: a manufacturer reply "Maker\r\n\r\nOK"
                // becomes "Maker", and with a model reply "Model\r\n\r\nOK" the result is "Maker
                // Model". A reply without "OK" is kept whole apart from its line breaks.
                string modemDescription = string.Empty;
                string s;
                int okIndex;

                // get modem manufacturer identification
                s = SendATCommandAndReceiveAnswer(GSMModemCommands.ModemManufacturerIdentification());
                if ((okIndex = s.IndexOf("OK")) > -1)
                {
                    s = s.Remove(okIndex);
                }
                s = s.Replace("\r", "");
                s = s.Replace("\n", "");

                // get modem model identification
                modemDescription = SendATCommandAndReceiveAnswer(GSMModemCommands.ModemModelIdentification());
                if ((okIndex = modemDescription.IndexOf("OK")) > -1)
                {
                    modemDescription = modemDescription.Remove(okIndex);
                }

                modemDescription = modemDescription.Replace("\r", "");
                modemDescription = modemDescription.Replace("\n", "");

                // makes up the modem description - modem manufacturer identification + modem model identification
                modemDescription = String.Format("{0} {1}", s, modemDescription);

                return modemDescription;
            }
        }

        // returns modem signal intensity in % form
        private string SignalIntensity
        {
            get
            {
                string signalIntensity = SendATCommandAndReceiveAnswer(GSMModemCommands.ModemIntensitySignal());
                int startIndex = signalIntensity.IndexOf(":");

                if (startIndex > -1)
                {
                    // remove prefix ("+CSQ: "
                    signalIntensity = signalIntensity.Remove(0, startIndex + 1);

                    // remove suffix (", 99"
                    startIndex = signalIntensity.IndexOf(",");
                    int count = signalIntensity.Length;
                    signalIntensity = signalIntensity.Remove(startIndex, count - startIndex);

                    // trim start,end of string
                    char[] charsToTrim = {' '};
                    signalIntensity.TrimStart(charsToTrim);
                    signalIntensity.TrimEnd(charsToTrim);

                    // convert string to value
                    double rssi = Convert.ToDouble(signalIntensity);
                    // Values from 0 to 32 give rssi / 32 × 100, so 16 gives 50 and 24 gives 75,
                    // written after the localised label as in "label 50%". Any value outside that
                    // range, such as 99, gives an empty string.
                    if (rssi >= 0 && rssi <= 32)
                    {
                        double percentage = (rssi / 32) * 100;
                        return String.Format("{1} {0}%", percentage, SMSService.Properties.Resources.text_signal_intesity);
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Asks the SIM for its PIN state and acts on the reply: READY needs nothing, a SIM PIN
        /// request gets the configured PIN, and the PUK, PIN2 and PUK2 states are only logged and
        /// return false. A reply containing "ERROR:" is decoded by ShowLastError. Any reply that
        /// matches none of these, including a plain "ERROR" without a colon, ends in false.
        /// </summary>
        protected bool SetPINCode()
        {
            LogFile.AddLog("GSMModem", "SetPINCode", SMSService.Properties.Resources.log_msg_text_15, LogEvents.always);
            System.Threading.Thread.Sleep(50);
            string rval = this.SendATCommandAndReceiveAnswer(GSMModemCommands.IsPINCodeNeeded());
            // With the SIM already unlocked the PIN is never sent, so a wrong PIN in the ini file
            // goes unnoticed.
            if (rval.IndexOf("+CPIN: READY") > -1)
            {
                LogFile.AddLog("GSMModem", "SetPINCode", SMSService.Properties.Resources.log_msg_text_16, LogEvents.always);
                return true;
            }

            // "ERROR:" with its colon matches a "+CME ERROR: n" reply, which ShowLastError can
            // decode into a code and description.
            if (rval.IndexOf("ERROR:") > -1)
            {
                ShowLastError(rval);
                return false;
            }

            // "+CPIN: SIM PIN2" also contains "+CPIN: SIM PIN", so a PIN2 state is left to the
            // PIN2 branch below.
            if (rval.IndexOf("+CPIN: SIM PIN") > -1 && rval.IndexOf("+CPIN: SIM PIN2") == -1)
            {
                // Three extra read timeouts are allowed for this reply, so the wait can reach four
                // timeouts, about 20 s. If the reply holds neither ERROR nor OK, control falls
                // through to the checks below; they still test the earlier query reply, which
                // matches none of them, and the method ends in false.
                string result = this.SendATCommandAndReceiveAnswer(GSMModemCommands.SetPINCode(this.PINCode), 3);
                if (result.IndexOf("ERROR") > -1)
                {
                    ShowLastError(result);
                    return false;
                }
                else if (result.IndexOf("OK") > -1)
                {
                    LogFile.AddLog("GSMModem", "SetPINCode", SMSService.Properties.Resources.pin_code_enter_success, LogEvents.always);    
                    return true;
                }

            }

            if (rval.IndexOf("+CPIN: SIM PUK") > -1)
            {
                LogFile.AddLog("GSMModem", "SetPINCode", SMSService.Properties.Resources.puk_code_setting, LogEvents.always);
                return false;
            }

            if (rval.IndexOf("+CPIN: SIM PIN2") > -1)
            {
                LogFile.AddLog("GSMModem", "SetPINCode", SMSService.Properties.Resources.pin2_code_setting, LogEvents.always);
                return false;
            }

            if (rval.IndexOf("+CPIN: SIM PUK2") > -1)
            {
                LogFile.AddLog("GSMModem", "SetPINCode", SMSService.Properties.Resources.puk2_code_setting, LogEvents.always);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Queries the service centre address and writes the configured one only when the query
        /// answers with ERROR. Any other reply, including one showing a different address, is
        /// accepted and logged as success, so an address the modem already reports is kept instead
        /// of the ini value. False comes back only when the write itself answers with ERROR.
        /// </summary>
        protected bool SetServiceCenterAddress()
        {
            LogFile.AddLog("GSMModem", "SetServiceCenterAddress", SMSService.Properties.Resources.log_msg_text_17, LogEvents.always);
            string rval = this.SendATCommandAndReceiveAnswer(GSMModemCommands.IsServiceCenterAddressNeeded());
            // A write answered with neither ERROR nor OK falls through to the success entry below
            // and returns true.
            if (rval.IndexOf("ERROR") > -1)
            {
                rval = this.SendATCommandAndReceiveAnswer(GSMModemCommands.SetServiceCenterAddress(this.ServiceCenterAddress));
                if (rval.IndexOf("ERROR") > -1)
                {
                    ShowLastError(rval);
                    return false;
                }
                else if (rval.IndexOf("OK") > -1)
                {
                    LogFile.AddLog("GSMModem", "SetServiceCenterAddress", SMSService.Properties.Resources.sms_center_enter_success, LogEvents.always);
                    return true;
                }
            }

            LogFile.AddLog("GSMModem", "SetServiceCenterAddress", SMSService.Properties.Resources.sms_center_enter_success, LogEvents.always);
            return true;
        }

        /// <summary>
        /// Claims the unsent group messages, sends each one to every member of its group, and
        /// records one state row per attempt in GroupSMSStates. GetAllGroupSMS does the claiming by
        /// setting smsSent = 1 before anything is sent, so a message is handled in one pass even if
        /// sending fails; ReleaseClaimedSMS sets it back for messages skipped because of a stop or
        /// a failed recipient lookup. Exceptions are logged, and the method returns true in every
        /// case.
        /// </summary>
        protected bool SendAllGroupSMS()
        {
            try
            {
                GroupSMSStruct[] sms;
                // GetAllGroupSMS returns -1 after an OleDbException, so the count > 0 test skips
                // that case as well as an empty list.
                int count = GetAllGroupSMS(out sms);

                if (count > 0)
                {
                    foreach (GroupSMSStruct gSMS in sms)
                    {
                        if (!IsSMSServerRunning)
                        {
                            // Array.IndexOf finds the current element by value, and Skip keeps it
                            // and everything after it. Example: with five claimed messages and a
                            // stop noticed at the third, the IDs of the third, fourth and fifth go
                            // back to smsSent = 0.
                            ReleaseClaimedSMS("GroupSMSList", sms.Skip(Array.IndexOf(sms, gSMS)).Select(s => s.ID));
                            return true;
                        }

                        int groupID = gSMS.groupID;
                        string smsText = gSMS.smsText;
                        string timestamp = gSMS.timestamp;

                        GSMModem.RecipientData[] rData;
                        // On a database error rData is null: the message goes back to the next
                        // pass and the batch goes on.
                        GetRecipientsInGroup(groupID, out rData);
                        if (rData == null)
                        {
                            ReleaseClaimedSMS("GroupSMSList", new int[] { gSMS.ID });
                            continue;
                        }
                        foreach (GSMModem.RecipientData rd in rData)
                        {
                            // Each check logs on its own. A failed check still writes a state row
                            // with smsState 1 and reference "-1", so a skipped SMS recipient
                            // leaves a trace in GroupSMSStates.
                            if(rd.deliveryMethod == 1 || rd.deliveryMethod == 3)
                            {
                                bool sendSMS = true;

                                // check phone number
                                if (rd.phoneNumber.Length == 0)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.error_no_phone_number, LogEvents.warning);
                                    sendSMS = false;
                                }

                                // check sms text
                                if (smsText.Length == 0)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.error_no_sms_text, LogEvents.warning);
                                    sendSMS = false;
                                }

                                // send SMS message
                                int sendSMSResult = -1;
                                if (sendSMS)
                                {
                                    // SendSMS returns the modem's message reference, 0 or more, or
                                    // -1; a reference of 0 counts as success in the test below.
                                    sendSMSResult = SendSMS(rd.phoneNumber, smsText,timestamp);
                                }


                                // write sent SMS message result to the database
                                SMSStateStruct smsResult = new SMSStateStruct();
                                smsResult.recordID = gSMS.ID;
                                smsResult.phoneNumberOrComputerName = rd.phoneNumber; // sms recipient
                                // The message's own timestamp is stored, not the time of sending,
                                // and RemoveOldSentGroupSMS later ages the row by it.
                                smsResult.timestamp = gSMS.timestamp;
                                smsResult.messageReference = sendSMSResult.ToString(); // sms was sent successfully
                                // Always 1 here, even for a recipient with method 3, whose email
                                // attempt below writes a second row with 2.
                                smsResult.deliveryMethod = 1;

                                if (sendSMSResult > -1)
                                {
                                    smsResult.smsState = 0;
                                }
                                else
                                {
                                    smsResult.smsState = 1; // sms was not sent
                                    LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.error_send_sms, LogEvents.error);
                                }

                                if (!WriteSMSStateForGroupSMS(smsResult))
                                {
                                    LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.error_write_sent_sms, LogEvents.error);
                                }
                            }

                            if (rd.deliveryMethod == 2 || rd.deliveryMethod == 3)
                            {
                                bool sendEmail = true;

                                // check sender email address
                                if (gSMS.senderEmail == null || gSMS.senderEmail.Length < 1)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.log_msg_text_18, LogEvents.warning);
                                    sendEmail = false;
                                }

                                // The empty check and the validity check both run, so an empty
                                // sender address can log two entries; any single failed check is
                                // enough to prevent the send.
                                if (_emailProvider.IsEmailAddressValid(gSMS.senderEmail) == false)
                                    {
                                        LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.log_msg_text_19, LogEvents.error);
                                        sendEmail = false;
                                    }

                                // check recipient email address
                                if (rd.emailAddress == null || rd.emailAddress.Length < 1)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.log_msg_text_20, LogEvents.warning);
                                    sendEmail = false;
                                }


                                if (_emailProvider.IsEmailAddressValid(rd.emailAddress) == false)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.log_msg_text_21, LogEvents.error);
                                    sendEmail = false;
                                }
                                

                                // check sms text
                                if (smsText.Length == 0)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.error_no_sms_text, LogEvents.warning);
                                    sendEmail = false;
                                }

                                // send email message
                                bool sendEmailResult = false;
                                if (sendEmail)
                                {
                                    // The subject is a fixed localised resource text, and the body
                                    // is the group message text.
                                    sendEmailResult = _emailProvider.SendEmail(gSMS.senderEmail, rd.emailAddress, SMSService.Properties.Resources.text_email_subject, smsText);
                                }

                                // write sent email message result to the database
                                SMSStateStruct smsResult = new SMSStateStruct();
                                smsResult.recordID = gSMS.ID;
                                // Null fields become empty strings, so the INSERT parameters never
                                // carry null.
                                smsResult.phoneNumberOrComputerName = (rd.emailAddress == null) ? string.Empty : rd.emailAddress; // email recipient
                                smsResult.timestamp = (gSMS.timestamp == null) ? string.Empty : gSMS.timestamp;
                                smsResult.messageReference = "-2"; // do not use - this is NOT SMS delivery method
                                smsResult.deliveryMethod = 2; // deliveryMethod - 1 sms - 2 email - 3 both

                                if (sendEmailResult)
                                {
                                    smsResult.smsState = 0; // email was sent
                                }
                                else
                                {
                                    smsResult.smsState = 1; // email was not sent
                                    LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.error_send_sms, LogEvents.error);
                                }

                                if (!WriteSMSStateForGroupSMS(smsResult))
                                {
                                    LogFile.AddLog("GSMModem", "SendAllGroupSMS", SMSService.Properties.Resources.error_write_sent_sms, LogEvents.error);
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "SendAllGroupSMS",
                    String.Format("Exception: {0}[{1}]", ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : string.Empty), LogEvents.error);
            }
            return true;
        }


        /// <summary>
        /// The same claim, send and record cycle as SendAllGroupSMS, applied to SimpleSMSList: each
        /// message has a single recipient, and its state rows go to SimpleSMSStates. The SMS and
        /// email branches each have their own try block, so an exception in the SMS attempt of a
        /// method-3 message still lets its email attempt run. The method returns true in every
        /// case.
        /// </summary>
        protected bool SendAllCustomSMS()
        {
            try
            {
                CustomSMSStruct[] sms;
                // GetCustomSMS never returns -1; after an error it returns the number from its
                // COUNT query, or 0 if that query itself failed.
                int count = GetCustomSMS(out sms);

                // foreach SMS do: send SMS and put result in collection
                if (count > 0)
                {
                    foreach (CustomSMSStruct cSMS in sms)
                    {
                        if (!IsSMSServerRunning)
                        {
                            // The same release as in SendAllGroupSMS: the current message and all
                            // later ones in the batch go back to smsSent = 0.
                            ReleaseClaimedSMS("SimpleSMSList", sms.Skip(Array.IndexOf(sms, cSMS)).Select(s => s.ID));
                            return true;
                        }

                        string computerName = cSMS.computerName;
                        int ID = cSMS.ID;
                        // senderPhone is the destination number handed to SendSMS.
                        string phoneNumber = cSMS.senderPhone;
                        string smsText = cSMS.smsText;
                        string timestamp = cSMS.timeStamp;

                        if(cSMS.deliveryMethod == 1 || cSMS.deliveryMethod == 3)
                        {
                            try
                            {
                                bool sendSMS = true;

                                // check phone number
                                if (phoneNumber.Length == 0)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.error_no_phone_number, LogEvents.warning);
                                    sendSMS = false;
                                }

                                // check sms text
                                if (smsText.Length == 0)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.error_no_sms_text, LogEvents.warning);
                                    sendSMS = false;
                                }

                                // check timestamp
                                if (timestamp.Length == 0)
                                {
                                    // Unlike the group path, an empty timestamp also blocks the
                                    // SMS; the skipped attempt is still recorded with smsState 1.
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.log_msg_text_22, LogEvents.warning);
                                    sendSMS = false;
                                }

                                // send SMS message
                                int sendSMSResult = -1;
                                if (sendSMS)
                                {
                                    sendSMSResult = SendSMS(phoneNumber, smsText, timestamp);
                                }

                                // write sent SMS message result to the database
                                SMSStateStruct smsResult = new SMSStateStruct();
                                smsResult.recordID = ID;
                                // The computer name, not the phone number, identifies the SMS
                                // attempt in SimpleSMSStates.
                                smsResult.phoneNumberOrComputerName = computerName; // sms sender
                                smsResult.timestamp = timestamp;
                                smsResult.messageReference = sendSMSResult.ToString(); // sms was sent successsfully
                                smsResult.deliveryMethod = 1;

                                if (sendSMSResult > -1)
                                {
                                    smsResult.smsState = 0; // sms was sent successsfully
                                }
                                else
                                {
                                    smsResult.smsState = 1; // sms was not sent
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.error_send_sms, LogEvents.error);
                                }

                                if (!WriteSMSStateForUserSMS(smsResult))
                                {
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.error_write_sent_sms, LogEvents.error);
                                }

                            }

                            catch (Exception ex)
                            {
                                LogFile.AddLog("GSMModem", "SendAllCustomSMS", String.Format(SMSService.Properties.Resources.log_msg_text_23, ex.Message), LogEvents.error);
                            }
                        }

                        if (cSMS.deliveryMethod == 2 || cSMS.deliveryMethod == 3)
                        {
                            try
                            {
                                bool sendEmail = true;

                                // check sender email address
                                if (cSMS.senderEmail == null || cSMS.senderEmail.Length < 1)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.log_msg_text_18, LogEvents.warning);
                                    sendEmail = false;
                                }

                                if (_emailProvider.IsEmailAddressValid(cSMS.senderEmail) == false)
                                    {
                                        LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.log_msg_text_19, LogEvents.error);
                                        sendEmail = false;
                                    }

                                // check recipient email address
                                if (cSMS.recipientEmail == null || cSMS.recipientEmail.Length < 1)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.log_msg_text_20, LogEvents.warning);
                                    sendEmail = false;
                                }

                                if (_emailProvider.IsEmailAddressValid(cSMS.recipientEmail) == false)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.log_msg_text_21, LogEvents.error);
                                    sendEmail = false;
                                }

                                // check sms text
                                if (cSMS.smsText == null || cSMS.smsText.Length < 1)
                                {
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.error_no_sms_text, LogEvents.warning);
                                    sendEmail = false;
                                }

                                // send email message
                                bool sendEmailResult = false;
                                if (sendEmail)
                                {
                                    sendEmailResult = _emailProvider.SendEmail(cSMS.senderEmail, cSMS.recipientEmail, SMSService.Properties.Resources.text_email_subject, cSMS.smsText);
                                }

                                // write sent email message result to the database
                                SMSStateStruct smsResult = new SMSStateStruct();
                                smsResult.recordID = cSMS.ID;
                                // Like the SMS row, this email row stores the message's computer
                                // name, not the recipient address.
                                smsResult.phoneNumberOrComputerName = (cSMS.computerName == null) ? string.Empty : cSMS.computerName; // email recipient
                                smsResult.timestamp = (cSMS.timeStamp == null) ? string.Empty : cSMS.timeStamp;
                                smsResult.messageReference = "-2"; // do not use - this is NOT SMS delivery method
                                smsResult.deliveryMethod = 2; // deliveryMethod - 1 sms - 2 email - 3 both

                                if (sendEmailResult)
                                {
                                    smsResult.smsState = 0; // email was sent
                                }
                                else
                                {
                                    smsResult.smsState = 1; // email was not sent
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.log_msg_text_24, LogEvents.error);
                                }

                                if (!WriteSMSStateForUserSMS(smsResult))
                                {
                                    LogFile.AddLog("GSMModem", "SendAllCustomSMS", SMSService.Properties.Resources.error_write_sent_sms, LogEvents.error);
                                }
                            }

                            catch (Exception ex)
                            {
                                LogFile.AddLog("GSMModem", "SendAllCustomSMS", String.Format(SMSService.Properties.Resources.log_msg_text_25, ex.Message), LogEvents.error);
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "SendAllCustomSMS",
                    String.Format("Exception: {0}[{1}]", ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : string.Empty), LogEvents.error);
            }
            return true;
        }


        /// <summary>
        /// Empties the modem's message store one message at a time: list, read, store or apply,
        /// delete, and repeat. GetSMSIndex returns false when the list reply has no "+CMGL" entry,
        /// which is the normal end of the loop. A failed read, a failed save of a received message
        /// or an exception also ends the pass and leaves that message on the modem for the next
        /// pass. A delivery report is deleted after WriteSMSDeliveryStatus, which returns true in
        /// every path.
        /// </summary>
        protected bool ReadAllReceivedSMS()
        {
            while (true)
            {
                try
                {
                    if (!IsSMSServerRunning)
                    {
                        return true;
                    }

                    int smsPosition = -1;
                    // A message that can't be read or stored stays on the modem and ends this
                    // pass; the next pass tries it again.
                    if (GetSMSIndex(out smsPosition) == false)
                    {
                        break;
                    }

                    ReceivedSMSStruct sms;
                    if (ReadSMS(smsPosition, out sms))
                    {
                        // Types 6 and 2 are the ones ReadSMS also logs as delivery reports; they
                        // update state rows by message reference instead of adding a received
                        // message.
                        if ((sms.smsType == 6) || (sms.smsType == 2))
                        {
                            if (!WriteSMSDeliveryStatus(sms.messageReferenceNumber, sms.timeStamp, sms.smsStatusDescription))
                            {
                                LogFile.AddLog("GSMModem", "ReadAllReceivedSMS", SMSService.Properties.Resources.error_write_delivery, LogEvents.error);
                            }
                        }

                        else
                        {
                            if (!WriteReceivedSMS(sms))
                            {
                                LogFile.AddLog("GSMModem", "ReadAllReceivedSMS", SMSService.Properties.Resources.error_write_received_sms, LogEvents.error);
                                break;
                            }
                        }
                        // For received messages, deleting only after a successful save keeps a
                        // message on the modem whenever the save fails.
                        DeleteSMS(smsPosition);
                    }
                    else
                    {
                        break;
                    }
                }

                catch (Exception ex)
                {
                    LogFile.AddLog("GSMModem", "ReadAllReceivedSMS", String.Format(SMSService.Properties.Resources.log_msg_text_26, ex.Message), LogEvents.error);
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends one SMS in PDU mode and returns the modem's message reference, or -1. The PDU
        /// object is built from the number and text, and ConvertToPDUFormat gives the length that
        /// AT+CMGS announces. The first exchange ends when ReadThreadMethod sees the echoed
        /// "+CMGS=" together with the "&gt;" prompt; the PDU hex then follows, ended by Ctrl-Z
        /// (\x1A), and both replies are joined before parsing.
        /// </summary>
        protected int SendSMS(string phoneNumber, string smsText, string timestamp)
        {
            PduSMSformat pduSMS = new PduSMSformat();
            pduSMS.SenderNumber = phoneNumber;
            pduSMS.SMSText = smsText;
            int smsLength = pduSMS.ConvertToPDUFormat(); // whole length of sms message in PDU format

            // send message to GSM modem
            System.Threading.Thread.Sleep(500);
            String rval = SendATCommandAndReceiveAnswer(String.Format("AT+CMGS={0}\r", smsLength));

            // After a one-second pause the PDU is written; three extra read timeouts are allowed
            // for its reply, so the wait can reach about 20 s.
            System.Threading.Thread.Sleep(1000);
            // when requested textarea is displayed send SMS message - only length of sms message in PDU format
            rval += SendATCommandAndReceiveAnswer(String.Format("{0}\x1A", pduSMS.SMSTextInPDUFormat), 3);

            // Example: a joined reply containing "+CMGS: 12\r\n\r\nOK" is cut after "+CMGS:" to "
            // 12\r\n\r\nOK", then at the first CR to " 12", and Convert.ToInt32 accepts the
            // leading space, giving 12.
            if (rval.IndexOf("+CMGS:") > -1 && rval.IndexOf("OK") > -1)
            {
                int startIndex = rval.IndexOf("+CMGS:");
                rval = rval.Remove(0, startIndex + 6);
                startIndex = rval.IndexOf("\r");
                int count = rval.Length;
                rval = rval.Remove(startIndex, count - startIndex);

                int sent_sms_reference_number = Convert.ToInt32(rval);
                LogFile.AddLog("GSMModem", "SendSMS", String.Format("{2} {0} \n {1}", phoneNumber, smsText, SMSService.Properties.Resources.text_sent_sms), LogEvents.sendSMS);
                return sent_sms_reference_number;
            }
            else if (rval.IndexOf("ERROR") > -1)
            {
                ShowLastError(rval);
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// Reads the message at a storage index. In PDU mode the header line is "+CMGR:
        /// &lt;stat&gt;,[&lt;alpha&gt;],&lt;length&gt;". The header fields are cut off up to the
        /// first CR, and what is left after CR/LF and "OK" are removed is taken as the hex PDU. The
        /// caller deletes the message from the modem once it is stored.
        /// </summary>
        protected bool ReadSMS(int smsPos, out ReceivedSMSStruct smsStruct)
        {
            smsStruct = new ReceivedSMSStruct();

            string rval = this.SendATCommandAndReceiveAnswer(GSMModemCommands.ReadSMS(smsPos));

            // Header handling, traced for "+CMGR: 0,,24" followed by the PDU line: the cuts leave
            // " 0,,24…", then ",24…", then "24\r…", then the text after that CR. With no alpha
            // field, as in "+CMGR: 0,24", the second comma search finds nothing in the hex, so the
            // same PDU line remains. Each cut is guarded by a -1 check, which is what lets both
            // header forms through.
            if (rval.IndexOf("+CMGR:") > -1 && rval.IndexOf("OK") > -1)
            {
                int startIndex = rval.IndexOf(":"); 
                rval = rval.Remove(0, startIndex + 1);

                // remove SMS sender phone number
                startIndex = rval.IndexOf(",");
                if (startIndex > -1)
                {
                    rval = rval.Remove(0, startIndex + 1);
                }

                // remove SMS timestamp
                startIndex = rval.IndexOf(",");
                if (startIndex > -1)
                {
                    rval = rval.Remove(0, startIndex + 1);
                }

                // remove SMS text
                startIndex = rval.IndexOf("\r");
                if (startIndex > -1)
                {
                    rval = rval.Remove(0, startIndex + 1);
                }


                // remove CR[carriage return] and LF[line feed] characters
                rval = rval.Replace("\r", "");
                rval = rval.Replace("\n", "");

                // remove unused parts of PDUString
                rval = rval.Replace("OK", "");

                // At this point the line breaks and the final "OK" are gone, leaving only the PDU;
                // hex digits (0-9, A-F) can't contain "OK", so that Replace never cuts into the
                // PDU itself.
                PduSMSformat pduParser = new PduSMSformat();


                pduParser.SMSTextInPDUFormat = rval;

                // ConvertToTextFormat decodes the PDU and returns the message type; the other
                // fields are read from the parser only after that call.
                smsStruct.smsType = pduParser.ConvertToTextFormat();
                smsStruct.serviceCenterAddress = pduParser.ServiceCenterAddress;
                smsStruct.senderPhoneNumber = pduParser.SenderNumber;
                smsStruct.serviceCenterTimestamp = pduParser.ServiceTimeStamp;
                smsStruct.smsText = pduParser.SMSText;
                smsStruct.timeStamp = pduParser.DeliverServiceTimeStamp;
                smsStruct.receivedSMSStatus = pduParser.SMSStatusReport;
                smsStruct.smsStatusDescription = pduParser.SMSStatusReportDescription;
                smsStruct.messageReferenceNumber = pduParser.MessageReferenceNumber;
                // Marks the message as received by SMS when WriteReceivedSMS stores it.
                smsStruct.smsDeliveryMethod = 1;

                if ((smsStruct.smsType != 6) && (smsStruct.smsType != 2))
                {
                    LogFile.AddLog("GSMModem", "ReadSMS",
                        String.Format("{3} \n {4} {0} \n {5} {1} \n {2}",
                        smsStruct.senderPhoneNumber,
                        smsStruct.serviceCenterTimestamp,
                        smsStruct.smsText,
                        SMSService.Properties.Resources.text_received_sms,
                        SMSService.Properties.Resources.text_from,
                        SMSService.Properties.Resources.text_timestamp),
                        LogEvents.receiveSMS);
                }
                else
                {
                    LogFile.AddLog("GSMModem", "ReadSMS",
                        String.Format("{0}\n {1} ({3} {2})",
                        SMSService.Properties.Resources.text_delivery_report,
                        smsStruct.smsStatusDescription,
                        smsStruct.timeStamp,
                        SMSService.Properties.Resources.text_timestamp),
                        LogEvents.receiveSMS);
                }

                return true;
            }

            else if (rval.IndexOf("ERROR") > -1)
            {
                ShowLastError(rval);
                return false;
            }

            return false;
        }

        /// <summary>
        /// True only for a reply containing "OK"; ReadAllReceivedSMS does not use the result.
        /// </summary>
        protected bool DeleteSMS(int smsPos)
        {
            string rval = SendATCommandAndReceiveAnswer(GSMModemCommands.DeleteSMS(smsPos));

            // modem response can be OK, or ERROR - not important
            if (rval.IndexOf("OK") > -1)
            {
                return true;
            }

            else if (rval.IndexOf("ERROR") > -1)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// True on OK; an ERROR reply is decoded into the log by ShowLastError, and any other reply
        /// gives false as well.
        /// </summary>
        protected bool SetPreferredMessageFormat(int smsFormat)
        {
            LogFile.AddLog("GSMModem", "SetPreferredMessageFormat", SMSService.Properties.Resources.log_msg_text_27, LogEvents.normal);
            string rval = SendATCommandAndReceiveAnswer(GSMModemCommands.PreferredMessageFormat(smsFormat.ToString()));
            if (rval.IndexOf("OK") > -1)
            {
                LogFile.AddLog("GSMModem", "SetPreferredMessageFormat", SMSService.Properties.Resources.log_msg_text_28, LogEvents.normal);
                return true;
            }
            else if (rval.IndexOf("ERROR") > -1)
            {
                ShowLastError(rval);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns the storage index of the first listed message. The list command is sent on every
        /// call, and because ReadAllReceivedSMS deletes each message it handles, the next call
        /// finds the next one. A reply with neither "+CMGL" nor ERROR, as from an empty store,
        /// returns false.
        /// </summary>
        protected bool GetSMSIndex(out int smsIndex)
        {
            smsIndex = -1;

            try
            {
                string rval = SendATCommandAndReceiveAnswer(GSMModemCommands.SMSIndex());

                if (rval.IndexOf("+CMGL") > -1)
                {
                    int startIndex = rval.IndexOf(":");
                    int firstComma = rval.IndexOf(",", startIndex);
                    try
                    {
                        // Example: a reply starting "+CMGL: 3,1,,24" gives the text between the
                        // colon and the first comma, " 3", which converts to 3.
                        smsIndex = Convert.ToInt32(rval.Substring(startIndex + 1, firstComma - startIndex - 1));
                    }

                    catch (System.ArgumentException ex)
                    {
                        LogFile.AddLog("GSMModem", "GetSMSIndex", String.Format(SMSService.Properties.Resources.internal_error_1, "Argument exeption", ex.Message, ex.ParamName), LogEvents.error);
                    }

                    catch (System.OverflowException ex)
                    {
                        LogFile.AddLog("GSMModem", "GetSMSIndex", String.Format(SMSService.Properties.Resources.internal_error_1, "Overflow exeption", ex.Message, ex.Source), LogEvents.error);
                    }

                    catch (System.FormatException ex)
                    {
                        LogFile.AddLog("GSMModem", "GetSMSIndex", String.Format(SMSService.Properties.Resources.internal_error_1, "Format exeption", ex.Message, ex.Source), LogEvents.error);
                    }

                    return true;
                }

                else if (rval.IndexOf("ERROR") > -1)
                {
                    ShowLastError(rval);
                    return false;
                }
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "GetSMSIndex", String.Format(SMSService.Properties.Resources.log_msg_text_29, ex.Message), LogEvents.error);
            }

            return false;
        }

        /// <summary>
        /// Reads with no retries: the first read timeout ends the reply.
        /// </summary>
        private string SendATCommandAndReceiveAnswer(string ATCommand)
        {
            return SendATCommandAndReceiveAnswer(ATCommand, 0);
        }

        /// <summary>
        /// Sends one command and returns the cleaned reply. Both buffers are cleared first, so
        /// leftover or unsolicited text doesn't join this reply. A write failure is logged and the
        /// read still runs, returning whatever arrives. The 500 ms pause gives the modem time to
        /// start answering before ReadThreadMethod begins.
        /// </summary>
        private string SendATCommandAndReceiveAnswer(string ATCommand, byte repeatReadingAfterTimeout)
        {
            int commandLength = ATCommand.Length + 1; // command + carriage return at the end
            // On a closed port the Discard calls throw InvalidOperationException to the caller,
            // since they sit outside the try block below.
            modemSerialPort.DiscardInBuffer();
            modemSerialPort.DiscardOutBuffer();

            // write AT command to modem serial port
            try
            {
                // WriteLine appends the port's NewLine text after the command.
                modemSerialPort.WriteLine(ATCommand);
                LogFile.AddLog("GSMModem", "SendATCommandAndReceiveAnswer", (">> " + ATCommand), LogEvents.modemCommands);
            }

            catch (System.ArgumentNullException ex)
            {
                LogFile.AddLog("GSMModem", "SendATCommandAndReceiveAnswer", SMSService.Properties.Resources.com_port_write + ex.Message, LogEvents.error);
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "SendATCommandAndReceiveAnswer", SMSService.Properties.Resources.com_port_write + ex.Message, LogEvents.error);
            }

            catch (System.TimeoutException ex)
            {
                LogFile.AddLog("GSMModem", "SendATCommandAndReceiveAnswer", SMSService.Properties.Resources.com_port_write + ex.Message, LogEvents.error);
            }

            // read modem response
            System.Threading.Thread.Sleep(500);
            ReadThreadMethod(repeatReadingAfterTimeout);

            string rval = modemAnswer;
            LogFile.AddLog("GSMModem", "SendATCommandAndReceiveAnswer", ("<< " + modemAnswer), LogEvents.modemCommands);

            // remove first occurrence of AT command from modem response
            if (rval.Length > commandLength)
            {
                // Replace removes every copy of the command text, not just the first one, and only
                // when the reply is longer than the command plus one character, so a reply that is
                // only the echo is not emptied here.
                int startIndex = rval.IndexOf(ATCommand);
                if (startIndex > -1)
                {
                    rval = rval.Replace(ATCommand, "");
                }
            }

            // remove end of response string "\rOK\r" or "\rERROR\r"
            int ptr = -1;
            // Only the text from the last CR onward is dropped, so the final status word stays:
            // "+CPIN: READY\r\rOK\r" becomes "+CPIN: READY\r\rOK", and callers can still search
            // for "OK" or "ERROR".
            if ((ptr = rval.LastIndexOf("\r")) != -1)
            {
                rval = rval.Remove(ptr);
            }

            return rval;
        }

        /// <summary>
        /// Collects a reply on the caller's own thread; nothing here starts a thread. Each turn
        /// waits 200 ms, blocks in ReadLine until a newline or the 5 s timeout, and then drains
        /// ReadExisting in 100 ms steps until nothing more is waiting. ReadLine drops the NewLine
        /// text it stops at, but CRs are kept. The loop ends once "OK" or "ERROR" is followed by a
        /// CR, or once the echoed "+CMGS=" and the "&gt;" prompt are both present. A closed port
        /// ends the read at once with whatever was gathered.
        /// </summary>
        protected void ReadThreadMethod(byte repeatReadingAfterTimeout)
        {
            modemAnswer = String.Empty;
            byte waitFunctionCounter = 0;
            while (true)
            {
                Thread.Sleep(200);
                string line;
                try
                {
                    line = modemSerialPort.ReadLine();

                    // the SerialPort.ReadLine method was terminated when the SerialPort.NewLine property value was encountered.
                    // read all unread characters until buffer is empty
                    while (line.Length > 0)
                    {
                        Thread.Sleep(100);
                        modemAnswer += line;
                        line = modemSerialPort.ReadExisting();
                    }
                }

                catch (System.InvalidOperationException ex)
                {
                    LogFile.AddLog("GSMModem", "ReadThreadMethod", SMSService.Properties.Resources.com_port_read + ex.Message, LogEvents.error);
                    break;
                }

                catch (System.TimeoutException ex)
                {
                    LogFile.AddLog("GSMModem", "ReadThreadMethod", SMSService.Properties.Resources.com_port_read + ex.Message, LogEvents.error);

                    // Timeouts are counted: with repeatReadingAfterTimeout 0 the first one ends
                    // the read, and with 3 the counter goes 0, 1, 2, 3 so the fourth timeout ends
                    // it. Text already gathered is kept, and the status checks below are skipped
                    // for that turn.
                    if (waitFunctionCounter == repeatReadingAfterTimeout)
                    {
                        break;
                    }
                    
                    waitFunctionCounter++;
                    Thread.Sleep(100);
                    continue;
                }

                // test if the modem answer is OK or ERROR
                int okPtr = modemAnswer.IndexOf("OK");
                if (okPtr > -1)
                {
                    int CRPtr = modemAnswer.IndexOf("\r", okPtr);
                    if (CRPtr > -1)
                    {
                        break;
                    }
                }

                int errorPtr = modemAnswer.IndexOf("ERROR");
                if (errorPtr > -1)
                {
                    int CRPtr = modemAnswer.IndexOf("\r", errorPtr);
                    if (CRPtr > -1)
                    {
                        break;
                    }
                }

                // The send prompt ends the read without any OK, which lets SendSMS write the PDU
                // into the same open command.
                if ((modemAnswer.IndexOf("+CMGS=") > -1) && (modemAnswer.IndexOf(">") > -1))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Asks the provider to fetch mail, then inserts each message it produced as a new
        /// SimpleSMSList or GroupSMSList row. If the fetch reports failure, nothing is inserted.
        /// Returns true in every case.
        /// </summary>
        protected bool ReadAllIncomingEmails()
        {        
            if(_emailProvider.ReceiveAllIncomingEmails())
            {
                // add all received sms
                foreach(GSMModem.CustomSMSStruct customSMS in _emailProvider.GetAllCustomSMS())
                {
                    WriteNewCustomSMS(customSMS);
                }

                foreach (GSMModem.GroupSMSStruct groupSMS in _emailProvider.GetAllGroupSMS())
                {
                    WriteNewGroupSMS(groupSMS);
                }
            }
            return true;
         }

        /// <summary>
        /// Logs the numeric code of a "+CME ERROR:" or "+CMS ERROR:" reply with its localised
        /// description. A reply without "+CM" is ignored.
        /// </summary>
        public void ShowLastError(string errorString)
        {
            int startIndex = errorString.IndexOf("+CM");
            if (startIndex < 0)
            {
                return;
            }

            string errorCodeString = errorString.Remove(0, startIndex);
            startIndex = errorCodeString.IndexOf(":");
            errorCodeString = errorCodeString.Remove(0, startIndex + 1);
            char[] charsToTrim = { ' ', '\r', '\n' };
            errorCodeString = errorCodeString.Trim(charsToTrim);
            // Example: "+CMS ERROR: 500" is cut to the text after "+CM", then after its colon to "
            // 500", trimmed to "500" and converted to 500, which is logged with the CMS text for
            // 500. A non-numeric code makes Convert.ToInt32 throw to the caller.
            int errorCode = Convert.ToInt32(errorCodeString);

            if ((startIndex = errorString.IndexOf("+CME ERROR:")) > -1)
            {
                LogFile.AddLog("GSMModem", "ShowLastError", String.Format("CME Error {0}: {1}", errorCode, GetCMEErrorDescription(errorCode)), LogEvents.error);
            }

            if (errorString.IndexOf("+CMS ERROR:") > -1)
            {
                LogFile.AddLog("GSMModem", "ShowLastError", String.Format("CMS Error {0}: {1}", errorCode, GetCMSErrorDescription(errorCode)), LogEvents.error);
            }
        }

        /// <summary>
        /// Maps a CMS error code to its localised resource text; codes not listed fall back to the
        /// generic unknown-error text.
        /// </summary>
        protected string GetCMSErrorDescription(int errorCode)
        {
            switch (errorCode)
            {
                case 1: return SMSService.Properties.Resources.error_cms_1;
                case 8: return SMSService.Properties.Resources.error_cms_8;
                case 10: return SMSService.Properties.Resources.error_cms_10;
                case 21: return SMSService.Properties.Resources.error_cms_21;
                case 27: return SMSService.Properties.Resources.error_cms_27;
                case 28: return SMSService.Properties.Resources.error_cms_28;
                case 29: return SMSService.Properties.Resources.error_cms_29;
                case 30: return SMSService.Properties.Resources.error_cms_30;
                case 38: return SMSService.Properties.Resources.error_cms_38;
                case 41: return SMSService.Properties.Resources.error_cms_41;
                case 42: return SMSService.Properties.Resources.error_cms_42;
                case 47: return SMSService.Properties.Resources.error_cms_47;
                case 50: return SMSService.Properties.Resources.error_cms_50;
                case 69: return SMSService.Properties.Resources.error_cms_69;
                case 81: return SMSService.Properties.Resources.error_cms_81;
                case 95: return SMSService.Properties.Resources.error_cms_95;
                case 96: return SMSService.Properties.Resources.error_cms_96;
                case 97: return SMSService.Properties.Resources.error_cms_97;
                case 98: return SMSService.Properties.Resources.error_cms_98;
                case 99: return SMSService.Properties.Resources.error_cms_99;
                case 111: return SMSService.Properties.Resources.error_cms_111;
                case 127: return SMSService.Properties.Resources.error_cms_127;
                case 128: return SMSService.Properties.Resources.error_cms_128;
                case 129: return SMSService.Properties.Resources.error_cms_129;
                case 130: return SMSService.Properties.Resources.error_cms_130;
                case 143: return SMSService.Properties.Resources.error_cms_143;
                case 144: return SMSService.Properties.Resources.error_cms_144;
                case 145: return SMSService.Properties.Resources.error_cms_145;
                case 159: return SMSService.Properties.Resources.error_cms_159;
                case 160: return SMSService.Properties.Resources.error_cms_160;
                case 161: return SMSService.Properties.Resources.error_cms_161;
                case 175: return SMSService.Properties.Resources.error_cms_175;
                case 176: return SMSService.Properties.Resources.error_cms_176;
                case 192: return SMSService.Properties.Resources.error_cms_192;
                case 193: return SMSService.Properties.Resources.error_cms_193;
                case 194: return SMSService.Properties.Resources.error_cms_194;
                case 195: return SMSService.Properties.Resources.error_cms_195;
                case 196: return SMSService.Properties.Resources.error_cms_196;
                case 197: return SMSService.Properties.Resources.error_cms_197;
                case 198: return SMSService.Properties.Resources.error_cms_198;
                case 199: return SMSService.Properties.Resources.error_cms_199;
                case 208: return SMSService.Properties.Resources.error_cms_208;
                case 209: return SMSService.Properties.Resources.error_cms_209;
                case 210: return SMSService.Properties.Resources.error_cms_210;
                case 211: return SMSService.Properties.Resources.error_cms_211;       
                case 212: return SMSService.Properties.Resources.error_cms_212;
                case 213: return SMSService.Properties.Resources.error_cms_213;
                case 255: return SMSService.Properties.Resources.error_cms_255;
                case 300: return SMSService.Properties.Resources.error_cms_300;
                case 301: return SMSService.Properties.Resources.error_cms_301;
                case 302: return SMSService.Properties.Resources.error_cms_302;
                case 303: return SMSService.Properties.Resources.error_cms_303;
                case 304: return SMSService.Properties.Resources.error_cms_304;
                case 305: return SMSService.Properties.Resources.error_cms_305;
                case 310: return SMSService.Properties.Resources.error_cms_310;
                case 311: return SMSService.Properties.Resources.error_cms_311;
                case 312: return SMSService.Properties.Resources.error_cms_312;
                case 313: return SMSService.Properties.Resources.error_cms_313;
                case 314: return SMSService.Properties.Resources.error_cms_314;
                case 315: return SMSService.Properties.Resources.error_cms_315;
                case 316: return SMSService.Properties.Resources.error_cms_316;
                case 317: return SMSService.Properties.Resources.error_cms_317;
                case 318: return SMSService.Properties.Resources.error_cms_318;
                case 320: return SMSService.Properties.Resources.error_cms_320;
                case 321: return SMSService.Properties.Resources.error_cms_321;
                case 322: return SMSService.Properties.Resources.error_cms_322;
                case 330: return SMSService.Properties.Resources.error_cms_330;
                case 331: return SMSService.Properties.Resources.error_cms_331;
                case 332: return SMSService.Properties.Resources.error_cms_332;
                case 340: return SMSService.Properties.Resources.error_cms_340;
                case 500: return SMSService.Properties.Resources.error_cms_500;
                case 512: return SMSService.Properties.Resources.error_cms_512;
                case 513: return SMSService.Properties.Resources.error_cms_513;
                case 514: return SMSService.Properties.Resources.error_cms_514;
                case 515: return SMSService.Properties.Resources.error_cms_515;
                case 516: return SMSService.Properties.Resources.error_cms_516;
                case 517: return SMSService.Properties.Resources.error_cms_517;
                case 518: return SMSService.Properties.Resources.error_cms_518;
                case 519: return SMSService.Properties.Resources.error_cms_519;
                case 520: return SMSService.Properties.Resources.error_cms_520;
                case 521: return SMSService.Properties.Resources.error_cms_521;
                case 522: return SMSService.Properties.Resources.error_cms_522;
                case 532: return SMSService.Properties.Resources.error_cms_532;
                case 534: return SMSService.Properties.Resources.error_cms_534;
                case 535: return SMSService.Properties.Resources.error_cms_535;
                case 538: return SMSService.Properties.Resources.error_cms_538;
                default: return SMSService.Properties.Resources.error_cms_unknown;
            }
        }

        /// <summary>
        /// The same lookup for CME codes, with its own unknown-error text.
        /// </summary>
        protected string GetCMEErrorDescription(int errorCode)
        {
            switch (errorCode)
            {
                case 0: return SMSService.Properties.Resources.error_cme_0;
                case 1: return SMSService.Properties.Resources.error_cme_1;
                case 2: return SMSService.Properties.Resources.error_cme_2;
                case 3: return SMSService.Properties.Resources.error_cme_3;
                case 4: return SMSService.Properties.Resources.error_cme_4;
                case 5: return SMSService.Properties.Resources.error_cme_5;
                case 6: return SMSService.Properties.Resources.error_cme_6;
                case 7: return SMSService.Properties.Resources.error_cme_7;
                case 10: return SMSService.Properties.Resources.error_cme_10;
                case 11: return SMSService.Properties.Resources.error_cme_11;
                case 12: return SMSService.Properties.Resources.error_cme_12;
                case 13: return SMSService.Properties.Resources.error_cme_13;
                case 14: return SMSService.Properties.Resources.error_cme_14;
                case 15: return SMSService.Properties.Resources.error_cme_15;
                case 16: return SMSService.Properties.Resources.error_cme_16;
                case 17: return SMSService.Properties.Resources.error_cme_17;
                case 18: return SMSService.Properties.Resources.error_cme_18;
                case 20: return SMSService.Properties.Resources.error_cme_20;
                case 21: return SMSService.Properties.Resources.error_cme_21;
                case 22: return SMSService.Properties.Resources.error_cme_22;
                case 23: return SMSService.Properties.Resources.error_cme_23;
                case 24: return SMSService.Properties.Resources.error_cme_24;
                case 25: return SMSService.Properties.Resources.error_cme_25;
                case 26: return SMSService.Properties.Resources.error_cme_26;
                case 27: return SMSService.Properties.Resources.error_cme_27;
                case 30: return SMSService.Properties.Resources.error_cme_30;
                case 31: return SMSService.Properties.Resources.error_cme_31;
                case 32: return SMSService.Properties.Resources.error_cme_32;
                case 40: return SMSService.Properties.Resources.error_cme_40;
                case 41: return SMSService.Properties.Resources.error_cme_41;
                case 42: return SMSService.Properties.Resources.error_cme_42;
                case 43: return SMSService.Properties.Resources.error_cme_43;
                case 44: return SMSService.Properties.Resources.error_cme_44;
                case 45: return SMSService.Properties.Resources.error_cme_45;
                case 46: return SMSService.Properties.Resources.error_cme_46;
                case 47: return SMSService.Properties.Resources.error_cme_47;
                case 48: return SMSService.Properties.Resources.error_cme_48;
                case 100: return SMSService.Properties.Resources.error_cme_100;
                case 103: return SMSService.Properties.Resources.error_cme_103;
                case 106: return SMSService.Properties.Resources.error_cme_106;
                case 107: return SMSService.Properties.Resources.error_cme_107;
                case 111: return SMSService.Properties.Resources.error_cme_111;
                case 112: return SMSService.Properties.Resources.error_cme_112;
                case 113: return SMSService.Properties.Resources.error_cme_113;
                case 126: return SMSService.Properties.Resources.error_cme_126;
                case 132: return SMSService.Properties.Resources.error_cme_132;
                case 133: return SMSService.Properties.Resources.error_cme_133;
                case 134: return SMSService.Properties.Resources.error_cme_134;
                case 148: return SMSService.Properties.Resources.error_cme_148;
                case 149: return SMSService.Properties.Resources.error_cme_149;
                case 150: return SMSService.Properties.Resources.error_cme_150;
                case 256: return SMSService.Properties.Resources.error_cme_256;
                case 257: return SMSService.Properties.Resources.error_cme_257;
                case 258: return SMSService.Properties.Resources.error_cme_258;
                case 259: return SMSService.Properties.Resources.error_cme_259;
                case 260: return SMSService.Properties.Resources.error_cme_260;
                case 261: return SMSService.Properties.Resources.error_cme_261;
                case 262: return SMSService.Properties.Resources.error_cme_262;
                case 263: return SMSService.Properties.Resources.error_cme_263;
                case 772: return SMSService.Properties.Resources.error_cme_772;
                default: return SMSService.Properties.Resources.error_cme_unknown;
            }
        }

        /// <summary>
        /// Creates connection string based on file extension, database provider (MDB-JET,ACCDB-ACE) and physical existence of database file
        /// </summary>
        /// <param name="filePath">Path to the Microsoft Access database file.</param>
        /// <returns>Connection string to Microsoft Access database.</returns>
        protected string createConnectionString(string filePath)
        {
            // Builds the string only after confirming that the configured provider appears in the
            // machine's OLE DB provider list; the provider name comes from the ini file, falling
            // back to the application setting. Jet 4.0 and ACE 12.0 are the only providers that
            // yield a string, and only when the file exists. Any other case, or an exception,
            // returns an empty string, which initDatabaseConnection passes on to its schema check.
            string connectionString = String.Empty;

            try
            {
                string databaseProvider =  iniFile.ReadValue("DATABASE", "SMSServerDBProvider", SMSService.Properties.Settings.Default.DatabaseProvider);

                // scan installed OLEDB providers
                bool providerExists = false;
                // Each enumerator row describes one installed provider; the list is also printed
                // to the console, which is visible when the program runs with -debug.
                System.Data.OleDb.OleDbDataReader dataReader = System.Data.OleDb.OleDbEnumerator.GetRootEnumerator();
                while (dataReader.Read())
                {
                    Console.WriteLine(String.Format("Name = {0}, Description = {1}", dataReader[0], dataReader[2]));
                    // Column 0 holds the provider name, and the match is exact and case-sensitive.
                    if (dataReader[0].ToString().CompareTo(databaseProvider) == 0)
                    {
                        providerExists = true;
                        break;
                    }
                }
                dataReader.Close();
                if (!providerExists)
                {
                    LogFile.AddLog("GSMModem", "createConnectionString", SMSService.Properties.Resources.error_no_installed_db_provider, LogEvents.error);
                    connectionString = String.Empty;
                    return connectionString;
                }

                // check database file
                if (databaseProvider.CompareTo("Microsoft.Jet.OLEDB.4.0") == 0 || databaseProvider.CompareTo("Microsoft.ACE.OLEDB.12.0") == 0)
                {
                    if (System.IO.File.Exists(filePath))
                    {
                        // JET 4.0 Provider (.mdb) or ACE 12.0 Provider (.accdb) connection strings for Microsoft Access databases - password protected or without password - without workgroup .mdw file
                        if (databaseProvider.CompareTo("Microsoft.Jet.OLEDB.4.0") == 0)
                        {
                            // The path is wrapped in single quotes, so folders with spaces or
                            // semicolons keep their meaning inside the connection string.
                            connectionString = String.Format("Provider={0}; Data Source='{1}'", databaseProvider, filePath);
                        }

                        if (databaseProvider.CompareTo("Microsoft.ACE.OLEDB.12.0") == 0)
                        {
                            connectionString = String.Format("Provider={0}; Data Source='{1}';Persist Security Info=False", databaseProvider, filePath);
                        }

                        databasePath = filePath;
                    }
                    else
                    {
                        connectionString = String.Empty;
                    }
                }

            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "createConnectionString", ex.Message, LogEvents.error);
            }

            return connectionString;
        }

        /// <summary>
        /// Called after LoadSettings, whose iniFile it uses. Once the connection string is set,
        /// ValidDatabase.Validate checks the schema, and on success the same connection object is
        /// handed to the email provider.
        /// </summary>
        private bool initDatabaseConnection()
        {
            LogFile.AddLog("GSMModem", "initDatabaseConnection", SMSService.Properties.Resources.log_msg_text_33, LogEvents.normal);
            string databaseFile = iniFile.ReadValue("DATABASE", "SMSServerDBName", "");

            if (databaseFile.Length == 0)
                {
                    LogFile.AddLog("GSMModem", "initDatabaseConnection", SMSService.Properties.Resources.error_database_select, LogEvents.error);
                    return false;
                }

            // An empty string from createConnectionString is not checked here; it goes straight to
            // ValidDatabase.Validate.
            oleDbConnection.ConnectionString = createConnectionString(databaseFile);

            // test database structure
            if (!ValidDatabase.Validate(oleDbConnection))
            {
                LogFile.AddLog("GSMModem", "initDatabaseConnection", SMSService.Properties.Resources.error_text_no_valid_database, LogEvents.error);
                return false;
            }

            _emailProvider.DbConnection = oleDbConnection;

            LogFile.AddLog("GSMModem", "initDatabaseConnection", SMSService.Properties.Resources.log_msg_text_34, LogEvents.normal);
            return true;
        }

        /// <summary>
        /// Loads and claims every GroupSMSList row with smsSent = 0. A COUNT query sizes the array,
        /// the joined query then fills it, and each row is marked smsSent = 1 in its own
        /// transaction while the reader is still open, before anything is sent. Returns the counted
        /// number, or -1 after an OleDbException; the connection is closed in every case.
        /// </summary>
        private int GetAllGroupSMS(out GroupSMSStruct[] sms)
        {
            int count = 0;

            sms = null;

            try
            {
                OleDbCommand dbSelectCommand = oleDbConnection.CreateCommand();
                dbSelectCommand.CommandText = String.Format("SELECT COUNT(*) AS SMSCount FROM GroupSMSList WHERE smsSent = 0");

                oleDbConnection.Open();
                OleDbDataReader DataReader = dbSelectCommand.ExecuteReader();

                if (DataReader.Read())
                {
                    count = DataReader.GetInt32(0);
                }
                DataReader.Close();

                sms = new GroupSMSStruct[count];

                if (count > 0)
                {
                    // The inner join supplies the sender's address from UserAccountsTbl.usEmail,
                    // which becomes the From address of group emails.
                    dbSelectCommand.CommandText = String.Format("SELECT GroupSMSList.*, UserAccountsTbl.usEmail FROM GroupSMSList INNER JOIN UserAccountsTbl ON GroupSMSList.userID = UserAccountsTbl.ID WHERE smsSent = 0");

                    DataReader = dbSelectCommand.ExecuteReader();
                    if (DataReader.HasRows)
                    {
                        OleDbCommand dbUpdateSetSentTrue = oleDbConnection.CreateCommand();

                        int counter = 0;
                        while (DataReader.Read())
                        {
                            sms[counter].ID = DataReader.GetInt32(DataReader.GetOrdinal("ID"));
                            // egSMSText and recGroupID
                            string sms_text = DataReader.GetString(DataReader.GetOrdinal("egSMSText")).Trim();
                            // Example: "7;Hello" yields group 7 and text "Hello", while "Hello;
                            // there" fails TryParse on "Hello", falls back to recGroupID and keeps
                            // the text whole. A failed TryParse writes 0 into groupID, which the
                            // else branch then overwrites.
                            int index = sms_text.IndexOf(";");
                            if (index > -1 && int.TryParse(sms_text.Substring(0, index), out sms[counter].groupID))
                            {
                                sms_text = sms_text.Remove(0, index + 1);
                            }
                            else
                            {
                                sms[counter].groupID = DataReader.GetInt32(DataReader.GetOrdinal("recGroupID"));
                            }

                            sms[counter].smsText = sms_text;
                            sms[counter].timestamp = DataReader.GetValue(DataReader.GetOrdinal("egTimestamp")).ToString();
                            sms[counter].senderEmail = DataReader.GetValue(DataReader.GetOrdinal("usEmail")).ToString();

                            dbUpdateSetSentTrue.CommandText = String.Format("UPDATE GroupSMSList SET smsSent = 1 WHERE ID = {0}", sms[counter].ID);
                            dbUpdateSetSentTrue.Transaction = oleDbConnection.BeginTransaction();
                            // The commit happens only when the update touched a row.
                            if (dbUpdateSetSentTrue.ExecuteNonQuery() > 0)
                            {
                                dbUpdateSetSentTrue.Transaction.Commit();
                            }
                            
                            counter++;
                        }
                    }
                    DataReader.Close();
                }
            }

            catch (OleDbException ex)
            {
                LogFile.AddLog("GSMModem", "GetAllGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException", ex.Message, ex.ErrorCode), LogEvents.error);
                // Only this handler returns -1; the other two fall through and return the number
                // from the COUNT query.
                return -1; // fatal error
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "GetAllGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException", ex.Message, ex.Source), LogEvents.error);
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "GetAllGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            finally
            {
                oleDbConnection.Close();
            }

            return count;
        }

        /// <summary>
        /// Fills the members of one group and returns their count. A COUNT query sizes the array,
        /// and a join of RecipientGroupRelations with RecipientList fills it. An OleDbException or
        /// InvalidOperationException sets recipients to null, which SendAllGroupSMS takes as the
        /// signal to release the message; the connection is always closed.
        /// </summary>
        private int GetRecipientsInGroup(int groupID, out RecipientData[] recipients)
        {
            int count = 0;
            recipients = null;

            try
            {
                OleDbCommand dbSelectCommand = oleDbConnection.CreateCommand();
                dbSelectCommand.CommandText = String.Format("SELECT COUNT(*) AS RecipientCount FROM RecipientGroupRelations WHERE groupID={0}", groupID);

                oleDbConnection.Open();
                OleDbDataReader DataReader = dbSelectCommand.ExecuteReader();
                if (DataReader.Read())
                {
                    if (!DataReader.IsDBNull(DataReader.GetOrdinal("RecipientCount")))
                    {
                        count = DataReader.GetInt32(DataReader.GetOrdinal("RecipientCount"));
                    }
                }
                DataReader.Close();

                recipients = new RecipientData[count];
                
                
                dbSelectCommand.CommandText = String.Format("SELECT RecipientList.ID, RecipientList.usName, RecipientList.usSurname, RecipientList.usPhoneNumber, RecipientList.usEmail, RecipientList.usDeliveryMethod, RecipientList.usDescription " +
                                                            "FROM RecipientGroupRelations INNER JOIN RecipientList " + 
                                                            "ON RecipientGroupRelations.recipientID = RecipientList.ID " +
                                                            "WHERE (((RecipientGroupRelations.groupID)={0}))",
                                                            groupID);

                DataReader = dbSelectCommand.ExecuteReader();
                char[] matchCharacters = { ' ', '-', '(', ')' };

                int counter = 0;
                while (DataReader.Read())
                {
                    recipients[counter].ID = DataReader.GetInt32(DataReader.GetOrdinal("ID"));
                    recipients[counter].name = DataReader.GetValue(DataReader.GetOrdinal("usName")).ToString();
                    recipients[counter].surname = DataReader.GetValue(DataReader.GetOrdinal("usSurname")).ToString();
                    // usDeliveryMethod is read with GetString, so the column has to hold text;
                    // Convert.ToInt32 then turns "3" into 3.
                    recipients[counter].deliveryMethod = Convert.ToInt32(DataReader.GetString(DataReader.GetOrdinal("usDeliveryMethod")));
                    
                    // remove unexpected spaces,-,(,) characters from phone number in database
                    string phoneNumberTemp = Convert.ToString(DataReader.GetValue(DataReader.GetOrdinal("usPhoneNumber"))).Trim();

                    // Spaces, dashes and brackets at either end are removed first; brackets inside
                    // are removed only when both kinds appear. Example: "12 (34) 56-78" keeps its
                    // outer characters, holds both brackets and becomes "12 34 56-78", with its
                    // inner spaces and dash left in place.
                    phoneNumberTemp = phoneNumberTemp.TrimStart(matchCharacters);
                    phoneNumberTemp = phoneNumberTemp.TrimEnd(matchCharacters);

                    if(phoneNumberTemp.Contains("(") && phoneNumberTemp.Contains(")"))
                    {
                        phoneNumberTemp = phoneNumberTemp.Replace("(", "");
                        phoneNumberTemp = phoneNumberTemp.Replace(")", "");
                    }

                    recipients[counter].phoneNumber = phoneNumberTemp;
                    recipients[counter].emailAddress = DataReader.GetValue(DataReader.GetOrdinal("usEmail")).ToString();
                    recipients[counter].description = DataReader.GetValue(DataReader.GetOrdinal("usDescription")).ToString();
                    counter++;
                }
                DataReader.Close();
                
            }

            catch (OleDbException ex)
            {
                LogFile.AddLog("GSMModem", "GetRecipientsInGroup", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException", ex.Message, ex.ErrorCode), LogEvents.error);
                count = 0;
                recipients = null;
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "GetRecipientsInGroup", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException", ex.Message, ex.Source), LogEvents.error);
                count = 0;
                recipients = null;
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "GetRecipientsInGroup", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            finally
            {
                oleDbConnection.Close();
            }

            return count;
        }

        /// <summary>
        /// Inserts one GroupSMSStates row. OLE DB binds "?" placeholders by position and ignores
        /// the parameter names, so the AddWithValue calls have to stay in the column order of the
        /// INSERT. Errors are only logged, and the method returns true in every case.
        /// </summary>
        private bool WriteSMSStateForGroupSMS(SMSStateStruct sms)
        {
            try
            {
                OleDbCommand dbUpdateCommand = oleDbConnection.CreateCommand();
                dbUpdateCommand.CommandText = "INSERT INTO GroupSMSStates (recordID,usPhoneNumber,smsState,smsTimestamp,smsMsgRef,smsDeliveryMethod) VALUES(?,?,?,?,?,?)";
                dbUpdateCommand.Parameters.AddWithValue("@recordID", sms.recordID);
                dbUpdateCommand.Parameters.AddWithValue("@usPhoneNumber", sms.phoneNumberOrComputerName ?? string.Empty);
                dbUpdateCommand.Parameters.AddWithValue("@smsState", sms.smsState);
                dbUpdateCommand.Parameters.AddWithValue("@smsTimestamp", sms.timestamp ?? string.Empty);
                dbUpdateCommand.Parameters.AddWithValue("@smsMsgRef", sms.messageReference ?? string.Empty);
                dbUpdateCommand.Parameters.AddWithValue("@smsDeliveryMethod", sms.deliveryMethod);

                oleDbConnection.Open();

                dbUpdateCommand.Transaction = oleDbConnection.BeginTransaction();
                // A -1 row count rolls the insert back; any other count commits it.
                if (dbUpdateCommand.ExecuteNonQuery() == -1)
                {
                    dbUpdateCommand.Transaction.Rollback();
                }
                else
                {
                    dbUpdateCommand.Transaction.Commit();
                }
            }

            catch (OleDbException ex)
            {
               LogFile.AddLog("GSMModem", "WriteSMSStateForGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException", ex.Message, ex.ErrorCode), LogEvents.error);
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "WriteSMSStateForGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException", ex.Message, ex.Source), LogEvents.error);
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "WriteSMSStateForGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            finally
            {
                oleDbConnection.Close();
            }

            return true;
        }

        /// <summary>
        /// Marks rows that were claimed by GetAllGroupSMS or GetCustomSMS but not sent as unsent
        /// again, so that the next pass or start sends them.
        /// </summary>
        private void ReleaseClaimedSMS(string tableName, IEnumerable<int> IDs)
        {
            try
            {
                oleDbConnection.Open();
                // Each ID gets its own update with no transaction, and an exception stops the
                // loop, so the IDs after it stay at smsSent = 1.
                foreach (int ID in IDs)
                {
                    OleDbCommand dbUpdateCommand = oleDbConnection.CreateCommand();
                    // The table name is formatted into the SQL text; the callers pass only
                    // GroupSMSList or SimpleSMSList.
                    dbUpdateCommand.CommandText = String.Format("UPDATE {0} SET smsSent = 0 WHERE ID = ?", tableName);
                    dbUpdateCommand.Parameters.AddWithValue("@ID", ID);
                    dbUpdateCommand.ExecuteNonQuery();
                }
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "ReleaseClaimedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            finally
            {
                oleDbConnection.Close();
            }
        }

        /// <summary>
        /// Loads and claims every SimpleSMSList row with smsSent = 0, the same way GetAllGroupSMS
        /// does. usSenderPhone and usSMSText are read with GetString, so a null in either makes it
        /// throw InvalidCastException, which is logged. Unlike GetAllGroupSMS, no error returns -1;
        /// the method returns the counted number.
        /// </summary>
        private int GetCustomSMS(out CustomSMSStruct[] sms)
        {

            sms = null;
            int count = 0;

            try
            {
                OleDbCommand dbSelectCommand = oleDbConnection.CreateCommand();
                dbSelectCommand.CommandText = String.Format("SELECT COUNT(*) AS SMSCount FROM SimpleSMSList WHERE smsSent = 0");

                oleDbConnection.Open();
                OleDbDataReader DataReader = dbSelectCommand.ExecuteReader();
                if (DataReader.Read() && !DataReader.IsDBNull(0))
                {
                    count = DataReader.GetInt32(0);
                }
                DataReader.Close();

                sms = new CustomSMSStruct[count];
                if (count > 0)
                {
                    dbSelectCommand.CommandText = String.Format("SELECT SimpleSMSList.*, UserAccountsTbl.usEmail FROM SimpleSMSList INNER JOIN UserAccountsTbl ON SimpleSMSList.userID = UserAccountsTbl.ID WHERE smsSent = 0");

                    DataReader = dbSelectCommand.ExecuteReader();
                    OleDbCommand dbUpdateSetSentTrue = oleDbConnection.CreateCommand();
                    
                    int counter = 0;
                    while (DataReader.Read())
                    {
                        sms[counter].ID = DataReader.GetInt32(DataReader.GetOrdinal("ID"));
                        sms[counter].senderPhone = DataReader.GetString(DataReader.GetOrdinal("usSenderPhone")).Trim();
                        sms[counter].smsText = DataReader.GetString(DataReader.GetOrdinal("usSMSText")).Trim();
                        sms[counter].computerName = DataReader.GetValue(DataReader.GetOrdinal("usComputerName")).ToString();
                        sms[counter].timeStamp = DataReader.GetValue(DataReader.GetOrdinal("usTimeStamp")).ToString();

                        sms[counter].senderEmail = DataReader.GetValue(DataReader.GetOrdinal("usEmail")).ToString();
                        sms[counter].recipientEmail = DataReader.GetValue(DataReader.GetOrdinal("usRecipientEmail")).ToString();
                        // Convert.ToInt32 on GetValue accepts a numeric or a text column here,
                        // unlike the GetString read used for recipients.
                        sms[counter].deliveryMethod = Convert.ToInt32(DataReader.GetValue(DataReader.GetOrdinal("usDeliveryMethod")));


                        dbUpdateSetSentTrue.CommandText = String.Format("UPDATE SimpleSMSList SET smsSent = 1 WHERE ID = {0}", sms[counter].ID);
                        dbUpdateSetSentTrue.Transaction = oleDbConnection.BeginTransaction();
                        if (dbUpdateSetSentTrue.ExecuteNonQuery() > 0)
                        {
                            dbUpdateSetSentTrue.Transaction.Commit();
                        }
                        counter++;
                    }
                }
                DataReader.Close();
            }

            catch (System.InvalidCastException ex)
            {
                LogFile.AddLog("GSMModem", "GetCustomSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidCastException", ex.Message, ex.Source), LogEvents.error);
            }

            catch (IndexOutOfRangeException ex)
            {
                LogFile.AddLog("GSMModem", "GetCustomSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "IndexOutOfRangeException", ex.Message, ex.Source), LogEvents.error);
            }

            catch (OleDbException ex)
            {
                LogFile.AddLog("GSMModem", "GetCustomSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException", ex.Message, ex.ErrorCode), LogEvents.error);
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "GetCustomSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException", ex.Message, ex.Source), LogEvents.error);
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "GetCustomSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            finally
            {
                oleDbConnection.Close();
            }

            return count;
        }

        /// <summary>
        /// Inserts one SimpleSMSStates row. As in the group variant, the "?" parameters are bound
        /// by position and the method returns true in every case.
        /// </summary>
        private bool WriteSMSStateForUserSMS(SMSStateStruct sms)
        {
            try
            {
                OleDbCommand dbUpdateCommand = oleDbConnection.CreateCommand();
                dbUpdateCommand.CommandText = "INSERT INTO SimpleSMSStates (recordID,usComputerName,smsState,smsTimestamp,smsMsgRef,smsDeliveryStatus,smsDeliveryMethod) VALUES(?,?,?,?,?,?,?)";
                dbUpdateCommand.Parameters.AddWithValue("@recordID", sms.recordID);
                dbUpdateCommand.Parameters.AddWithValue("@usComputerName", sms.phoneNumberOrComputerName ?? string.Empty);
                dbUpdateCommand.Parameters.AddWithValue("@smsState", sms.smsState);
                dbUpdateCommand.Parameters.AddWithValue("@smsTimestamp", sms.timestamp ?? string.Empty);
                dbUpdateCommand.Parameters.AddWithValue("@smsMsgRef", sms.messageReference ?? string.Empty);
                // Delivery status starts as the text "False" until WriteSMSDeliveryStatus replaces
                // it with the status text of a delivery report.
                dbUpdateCommand.Parameters.AddWithValue("@smsDeliveryStatus", "False");
                dbUpdateCommand.Parameters.AddWithValue("@smsDeliveryMethod", sms.deliveryMethod);


                oleDbConnection.Open();

                dbUpdateCommand.Transaction = oleDbConnection.BeginTransaction();
                if (dbUpdateCommand.ExecuteNonQuery() == -1)
                {
                    dbUpdateCommand.Transaction.Rollback();
                }
                else
                {
                    dbUpdateCommand.Transaction.Commit();
                }
            }

            catch (OleDbException ex)
            {
                LogFile.AddLog("GSMModem", "WriteSMSStateForUserSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException", ex.Message, ex.ErrorCode), LogEvents.error);
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "WriteSMSStateForUserSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException", ex.Message, ex.Source), LogEvents.error);
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "WriteSMSStateForUserSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            finally
            {
                oleDbConnection.Close();
            }

            return true;
        }

        /// <summary>
        /// Applies one delivery report. If any GroupSMSStates row carries the reference, that table
        /// is updated, otherwise SimpleSMSStates; every row in the chosen table with that reference
        /// gets the report's timestamp and status text. The SELECT and the UPDATE run on one open
        /// connection, and errors are only logged.
        /// </summary>
        private bool WriteSMSDeliveryStatus(int msgRef, string timestamp, string status)
        {
            try
            {
                OleDbCommand dbSelect = oleDbConnection.CreateCommand();
                // The reference is formatted into the SQL as a plain number.
                dbSelect.CommandText = String.Format("SELECT ID FROM GroupSMSStates WHERE smsMsgRef = {0}", msgRef);

                oleDbConnection.Open();
                OleDbDataReader DataReader = dbSelect.ExecuteReader();

                // A reference found in both tables updates only the group table.
                string dbTableName = "SimpleSMSStates";
                if (DataReader.Read())
                {
                    dbTableName = "GroupSMSStates";
                }
                DataReader.Close();

                OleDbCommand dbUpdateCommand = oleDbConnection.CreateCommand();
                dbUpdateCommand.CommandText = String.Format("UPDATE {0} SET smsDeliveryTimestamp=?, smsDeliveryStatus=? WHERE smsMsgRef = ?",
                                                        dbTableName);
                dbUpdateCommand.Parameters.AddWithValue("@smsDeliveryTimestamp", timestamp ?? string.Empty);
                dbUpdateCommand.Parameters.AddWithValue("@smsDeliveryStatus", status ?? string.Empty);
                dbUpdateCommand.Parameters.AddWithValue("@smsMsgRef", msgRef);


                dbUpdateCommand.Transaction = oleDbConnection.BeginTransaction();
                if (dbUpdateCommand.ExecuteNonQuery() == -1)
                {
                    dbUpdateCommand.Transaction.Rollback();
                }
                else
                {
                    dbUpdateCommand.Transaction.Commit();
                }
            }

            catch (OleDbException ex)
            {
                LogFile.AddLog("GSMModem", "WriteSMSDeliveryStatus", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException", ex.Message, ex.ErrorCode), LogEvents.error);
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "WriteSMSDeliveryStatus", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException", ex.Message, ex.Source), LogEvents.error);
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "WriteSMSDeliveryStatus", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            finally
            {
                oleDbConnection.Close();
            }

            return true;
        }

        /// <summary>
        /// Stores one received message. Any exception returns false, which makes ReadAllReceivedSMS
        /// stop and leave the message on the modem.
        /// </summary>
        private bool WriteReceivedSMS(ReceivedSMSStruct sms)
        {
            try
            {
                OleDbCommand dbInsertCommand = oleDbConnection.CreateCommand();
                // The service-centre timestamp goes into recSendTimeStamp, the column
                // RemoveOldReceivedSMS later ages rows by.
                dbInsertCommand.CommandText = "INSERT INTO ReceivedSMSList ( recSenderPhoneNumber, recSendTimeStamp, recSMSText, smsDeliveryMethod ) VALUES (?,?,?,? )";
                dbInsertCommand.Parameters.AddWithValue("@recSenderPhoneNumber", sms.senderPhoneNumber ?? string.Empty);
                dbInsertCommand.Parameters.AddWithValue("@recSendTimeStamp", sms.serviceCenterTimestamp ?? string.Empty);
                dbInsertCommand.Parameters.AddWithValue("@recSMSText", sms.smsText ?? string.Empty);
                dbInsertCommand.Parameters.AddWithValue("@smsDeliveryMethod", sms.smsDeliveryMethod);
           
                oleDbConnection.Open();

                dbInsertCommand.Transaction = oleDbConnection.BeginTransaction();
                if (dbInsertCommand.ExecuteNonQuery() == -1)
                {
                    dbInsertCommand.Transaction.Rollback();
                }
                else
                {
                    dbInsertCommand.Transaction.Commit();
                }
            }

            catch (OleDbException ex)
            {
                LogFile.AddLog("GSMModem", "WriteReceivedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException", ex.Message, ex.ErrorCode), LogEvents.error);
                return false;
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "WriteReceivedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException", ex.Message, ex.Source), LogEvents.error);
                return false;
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "WriteReceivedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
                return false;
            }

            finally
            {
                oleDbConnection.Close();
            }

            return true;
        }

        /// <summary>
        /// When AutomaticallyRemove is true, deletes group state rows older than IntervalSentSMS
        /// days (default 99), together with the GroupSMSList rows they point to. IDs are collected
        /// first and the reader closed; then each pair is deleted inside the one transaction begun
        /// for the SELECT, which is committed after the loop. Several state rows can point at one
        /// list row, one per recipient; the repeated DELETE then affects no rows, returns 0 and
        /// causes no rollback.
        /// </summary>
        protected bool RemoveOldSentGroupSMS()
        {
            try
            {
                // chceck ini file
                if (!Convert.ToBoolean(iniFile.ReadValue("DATABASE", "AutomaticallyRemove", "false")))
                {
                    return true;
                }

                // A non-numeric interval throws FormatException, which the outer catch logs.
                int daysNumberToExpire = Convert.ToInt32(iniFile.ReadValue("DATABASE", "IntervalSentSMS", "99"));
               
                OleDbCommand dbCommand = oleDbConnection.CreateCommand();
                ArrayList IdListToRemove = new ArrayList();

                try
                {
                    // The cutoff DateTime is written with its default current-culture text inside
                    // CDate("…"), and the database parses that text back. Example: with 30 days
                    // the cutoff is now minus 30 days, and rows whose smsTimestamp is earlier are
                    // selected.
                    dbCommand.CommandText = String.Format("SELECT * FROM GroupSMSStates WHERE smsTimestamp < CDate(\"{0}\")", (DateTime.Now - new System.TimeSpan(daysNumberToExpire, 0, 0, 0)));

                    oleDbConnection.Open();

                    // The transaction begun here also covers every DELETE below, through the same
                    // command object.
                    dbCommand.Transaction = oleDbConnection.BeginTransaction();
                    OleDbDataReader dataReader = dbCommand.ExecuteReader();

                    while (dataReader.Read())
                    {
                        GSMModem.RemoveSMSStruct removeSMSStruct = new GSMModem.RemoveSMSStruct();
                        removeSMSStruct.statusID = Convert.ToInt32(dataReader.GetValue(dataReader.GetOrdinal("ID")));
                        removeSMSStruct.sentID = Convert.ToInt32(dataReader.GetValue(dataReader.GetOrdinal("recordID")));
                        IdListToRemove.Add(removeSMSStruct);
                    }
                    dataReader.Close();
                }

                catch (OleDbException ex)
                {
                    LogFile.AddLog("GSMModem", "RemoveOldSentGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[1]", ex.Message, ex.ErrorCode), LogEvents.error);
                }

                catch (System.InvalidOperationException ex)
                {
                    LogFile.AddLog("GSMModem", "RemoveOldSentGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[1]", ex.Message, ex.Source), LogEvents.error);
                }

                foreach (GSMModem.RemoveSMSStruct removeSMSStruct in IdListToRemove)
                {
                    try
                    {
                        dbCommand.CommandText = string.Format("DELETE FROM GroupSMSStates WHERE ID = {0}", removeSMSStruct.statusID);
                        // Only a -1 row count triggers the rollback; a DELETE that finds no row
                        // returns 0 and goes on.
                        if (dbCommand.ExecuteNonQuery() == -1)
                        {
                            dbCommand.Transaction.Rollback();
                        }
                    }

                    catch (OleDbException ex)
                    {
                        LogFile.AddLog("GSMModem", "RemoveOldSentGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[2]", ex.Message, ex.ErrorCode), LogEvents.error);
                    }

                    catch (System.InvalidOperationException ex)
                    {
                        LogFile.AddLog("GSMModem", "RemoveOldSentGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[2]", ex.Message, ex.Source), LogEvents.error);
                    }

                    try
                    {
                        // The list row named by recordID is deleted after its state row.
                        dbCommand.CommandText = string.Format("DELETE FROM GroupSMSList WHERE ID = {0}", removeSMSStruct.sentID);
                        if (dbCommand.ExecuteNonQuery() == -1)
                        {
                            dbCommand.Transaction.Rollback();
                        }
                    }

                    catch (OleDbException ex)
                    {
                        LogFile.AddLog("GSMModem", "RemoveOldSentGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[3]", ex.Message, ex.ErrorCode), LogEvents.error);
                    }

                    catch (System.InvalidOperationException ex)
                    {
                        LogFile.AddLog("GSMModem", "RemoveOldSentGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[3]", ex.Message, ex.Source), LogEvents.error);
                    }
                }
                // One commit covers every delete of this purge.
                dbCommand.Transaction.Commit();
                IdListToRemove.Clear();
            }

            catch (OleDbException ex)
            {
                LogFile.AddLog("GSMModem", "RemoveOldSentGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[4]", ex.Message, ex.ErrorCode), LogEvents.error);
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "RemoveOldSentGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[4]", ex.Message, ex.Source), LogEvents.error);
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "RemoveOldSentGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception[4]", ex.Message, ex.Source), LogEvents.error);
            }

            finally
            {
                oleDbConnection.Close();
            }

            return true;
        }

        /// <summary>
        /// The same purge for SimpleSMSStates and SimpleSMSList, using the same IntervalSentSMS
        /// setting and one transaction.
        /// </summary>
        protected bool RemoveOldSentSimpleSMS()
        {
            try
            {
                // chceck ini file
                if (!Convert.ToBoolean(iniFile.ReadValue("DATABASE", "AutomaticallyRemove", "false")))
                {
                    return true;
                }

                int daysNumberToExpire = Convert.ToInt32(iniFile.ReadValue("DATABASE", "IntervalSentSMS", "99"));
               
                ArrayList IdListToRemove = new ArrayList();
                OleDbCommand dbCommand = this.oleDbConnection.CreateCommand();

                try
                {
                    // The same culture-formatted cutoff inside CDate as in RemoveOldSentGroupSMS.
                    dbCommand.CommandText = String.Format("SELECT * FROM SimpleSMSStates WHERE smsTimestamp < CDate(\"{0}\")", (DateTime.Now - new System.TimeSpan(daysNumberToExpire, 0, 0, 0)));

                    this.oleDbConnection.Open();

                    dbCommand.Transaction = this.oleDbConnection.BeginTransaction();
                    OleDbDataReader DataReader = dbCommand.ExecuteReader();

                    while (DataReader.Read())
                    {
                        RemoveSMSStruct removeSMSStruct = new RemoveSMSStruct();
                        removeSMSStruct.statusID = Convert.ToInt32(DataReader.GetValue(DataReader.GetOrdinal("ID")));
                        removeSMSStruct.sentID = Convert.ToInt32(DataReader.GetValue(DataReader.GetOrdinal("recordID")));
                        IdListToRemove.Add(removeSMSStruct);
                    }
                    DataReader.Close();
                }

                catch (OleDbException ex)
                {
                    LogFile.AddLog("GSMModem", "RemoveOldSentSimpleSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[1]", ex.Message, ex.ErrorCode), LogEvents.error);
                }

                catch (System.InvalidOperationException ex)
                {
                    LogFile.AddLog("GSMModem", "RemoveOldSentSimpleSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[1]", ex.Message, ex.Source), LogEvents.error);
                }

                foreach (GSMModem.RemoveSMSStruct removeSMSStruct in IdListToRemove)
                {
                    try
                    {
                        dbCommand.CommandText = String.Format("DELETE FROM SimpleSMSStates WHERE ID = {0}", removeSMSStruct.statusID);
                        if (dbCommand.ExecuteNonQuery() == -1)
                        {
                            dbCommand.Transaction.Rollback();
                        }
                    }

                    catch (OleDbException ex)
                    {
                        LogFile.AddLog("GSMModem", "RemoveOldSentSimpleSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[2]", ex.Message, ex.ErrorCode), LogEvents.error);
                    }

                    catch (System.InvalidOperationException ex)
                    {
                        LogFile.AddLog("GSMModem", "RemoveOldSentSimpleSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[2]", ex.Message, ex.Source), LogEvents.error);
                    }


                    try
                    {
                        dbCommand.CommandText = String.Format("DELETE FROM SimpleSMSList WHERE ID = {0}", removeSMSStruct.sentID);
                        if (dbCommand.ExecuteNonQuery() == -1)
                        {
                            dbCommand.Transaction.Rollback();
                        }
                    }

                    catch (OleDbException ex)
                    {
                        LogFile.AddLog("GSMModem", "RemoveOldSentSimpleSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[3]", ex.Message, ex.ErrorCode), LogEvents.error);
                    }

                    catch (System.InvalidOperationException ex)
                    {
                        LogFile.AddLog("GSMModem", "RemoveOldSentSimpleSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[3]", ex.Message, ex.Source), LogEvents.error);
                    }
                }
                dbCommand.Transaction.Commit();
                IdListToRemove.Clear();
            }

            catch (OleDbException ex)
            {
                LogFile.AddLog("GSMModem", "RemoveOldSentSimpleSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[4]", ex.Message, ex.ErrorCode), LogEvents.error);
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "RemoveOldSentSimpleSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[4]", ex.Message, ex.Source), LogEvents.error);
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "RemoveOldSentSimpleSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            finally
            {
                oleDbConnection.Close();
            }

            return true;
        }

        /// <summary>
        /// Purges received messages only, with its own IntervalReceivedSMS setting (default 99
        /// days) compared against recSendTimeStamp; with no second table, one DELETE runs per ID.
        /// </summary>
        protected bool RemoveOldReceivedSMS()
        {
            try
            {
                // chceck ini file
                if (!Convert.ToBoolean(iniFile.ReadValue("DATABASE", "AutomaticallyRemove", "false")))
                {
                    return true;
                }

                // A separate interval from sent messages, so received and sent rows can be kept
                // for different lengths of time.
                int daysNumberToExpire = Convert.ToInt32(iniFile.ReadValue("DATABASE", "IntervalReceivedSMS", "99"));
                
                ArrayList IdListToRemove = new ArrayList();
                
                OleDbCommand dbCommand = oleDbConnection.CreateCommand();

                try
                {
                    // recSendTimeStamp holds the service-centre timestamp stored by
                    // WriteReceivedSMS.
                    dbCommand.CommandText = String.Format("SELECT * FROM ReceivedSMSList WHERE recSendTimeStamp < CDate(\"{0}\")", (DateTime.Now - new System.TimeSpan(daysNumberToExpire, 0, 0, 0)));

                    oleDbConnection.Open();
                    dbCommand.Transaction = oleDbConnection.BeginTransaction();
                    OleDbDataReader dataReader = dbCommand.ExecuteReader();


                    while (dataReader.Read())
                    {
                        IdListToRemove.Add(Convert.ToInt32(dataReader.GetValue(dataReader.GetOrdinal("ID"))));
                    }
                    dataReader.Close();
                }

                catch (OleDbException ex)
                {
                    LogFile.AddLog("GSMModem", "RemoveOldReceivedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[1]", ex.Message, ex.ErrorCode), LogEvents.error);
                }

                catch (System.InvalidOperationException ex)
                {
                    LogFile.AddLog("GSMModem", "RemoveOldReceivedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[1]", ex.Message, ex.Source), LogEvents.error);
                }

                foreach (int rowID in IdListToRemove)
                {
                    try
                    {
                        dbCommand.CommandText = String.Format("DELETE FROM ReceivedSMSList WHERE ID = {0}", rowID);
                        if (dbCommand.ExecuteNonQuery() == -1)
                        {
                            dbCommand.Transaction.Rollback();
                        }
                    }

                    catch (OleDbException ex)
                    {
                        LogFile.AddLog("GSMModem", "RemoveOldReceivedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[2]", ex.Message, ex.ErrorCode), LogEvents.error);
                    }

                    catch (System.InvalidOperationException ex)
                    {
                        LogFile.AddLog("GSMModem", "RemoveOldReceivedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[2]", ex.Message, ex.Source), LogEvents.error);
                    }
                }
                dbCommand.Transaction.Commit();
                IdListToRemove.Clear();
            }

            catch (OleDbException ex)
            {
                LogFile.AddLog("GSMModem", "RemoveOldReceivedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException[3]", ex.Message, ex.ErrorCode), LogEvents.error);
            }

            catch (System.InvalidOperationException ex)
            {
                LogFile.AddLog("GSMModem", "RemoveOldReceivedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException[3]", ex.Message, ex.Source), LogEvents.error);
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "RemoveOldReceivedSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            finally
            {
                oleDbConnection.Close();
            }

            return true;
        }

        /// <summary>
        /// Inserts a message that arrived by email into SimpleSMSList. The connection is opened and
        /// closed through dbCommand.Connection, which is the shared oleDbConnection. Returns true
        /// in every case.
        /// </summary>
        protected bool WriteNewCustomSMS(CustomSMSStruct sms)
        {
            try
            {
                OleDbCommand dbCommand = oleDbConnection.CreateCommand();
                try
                {
                    // The computer name is the host name of the machine running this code;
                    // Dns.GetHostName can throw SocketException, caught below.
                    string computerName = Dns.GetHostName();
                    dbCommand.CommandText = "INSERT INTO SimpleSMSList (usSenderPhone, usSMSText,usComputerName, usTimeStamp, usRecipientEmail, usDeliveryMethod) VALUES (?, ?, ?, ?, ?, ?)";
                    dbCommand.Parameters.AddWithValue("@usSenderPhone", sms.senderPhone ?? string.Empty);
                    dbCommand.Parameters.AddWithValue("@usSMSText", sms.smsText ?? string.Empty);
                    dbCommand.Parameters.AddWithValue("@usComputerName", computerName ?? string.Empty);
                    dbCommand.Parameters.AddWithValue("@usTimeStamp", sms.timeStamp ?? string.Empty);
                    dbCommand.Parameters.AddWithValue("@usRecipientEmail", sms.recipientEmail ?? string.Empty);
                    dbCommand.Parameters.AddWithValue("@usDeliveryMethod", sms.deliveryMethod);

                    dbCommand.Connection.Open();
                    dbCommand.Transaction = dbCommand.Connection.BeginTransaction();
                    if (dbCommand.ExecuteNonQuery() == -1)
                    {
                        dbCommand.Transaction.Rollback();
                    }
                    else
                    {
                        dbCommand.Transaction.Commit();
                    }
                }

                catch (SocketException ex)
                {
                    LogFile.AddLog("GSMModem", "WriteNewCustomSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "SocketException", ex.Message, ex.NativeErrorCode), LogEvents.error);
                }

                catch (OleDbException ex)
                {
                    LogFile.AddLog("GSMModem", "WriteNewCustomSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException", ex.Message, ex.ErrorCode), LogEvents.error);
                    dbCommand.Transaction.Rollback();
                }

                catch (System.InvalidOperationException ex)
                {
                    LogFile.AddLog("GSMModem", "WriteNewCustomSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException", ex.Message, ex.Source), LogEvents.error);
                }

                finally
                {
                    dbCommand.Connection.Close();
                }
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "WriteNewCustomSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            return true;
        }

        /// <summary>
        /// Inserts a message that arrived by email into GroupSMSList with an explicit ID of MAX(ID)
        /// + 1, read inside the same transaction as the INSERT. GetAllGroupSMS later takes the
        /// group from recGroupID unless the text starts with a number and a semicolon.
        /// </summary>
        protected bool WriteNewGroupSMS(GroupSMSStruct sms)
        {
            try
            {
                OleDbCommand dbCommand = oleDbConnection.CreateCommand();               
                try
                {
                    int lastID = -1;
                    // Example: with a highest ID of 41 the new row gets 42; an empty table gives a
                    // NULL maximum, treated as 0, so the first row gets 1.
                    dbCommand.CommandText = "SELECT MAX(ID) AS maxID from GroupSMSList";
                    dbCommand.Connection.Open();
                    dbCommand.Transaction = dbCommand.Connection.BeginTransaction();
                    OleDbDataReader dataReader = dbCommand.ExecuteReader();
                    if (dataReader.Read())
                    {
                        if (!dataReader.IsDBNull(0))
                        {
                            lastID = Convert.ToInt32(dataReader.GetValue(0));
                        }
                        else
                        {
                            lastID = 0;
                        }
                    }
                    dataReader.Close();
                    lastID++;

                    // The same command object is reused, so these parameters are the only ones it
                    // carries, added after the SELECT ran.
                    dbCommand.CommandText = "INSERT INTO GroupSMSList (ID, egTimeStamp, egSMSText, recGroupID) VALUES (?, ?, ?, ?)";
                    dbCommand.Parameters.AddWithValue("@ID", lastID);
                    dbCommand.Parameters.AddWithValue("@egTimeStamp", sms.timestamp ?? string.Empty);
                    dbCommand.Parameters.AddWithValue("@egSMSText", sms.smsText ?? string.Empty);
                    dbCommand.Parameters.AddWithValue("@recGroupID", sms.groupID);
                    if (dbCommand.ExecuteNonQuery() == -1)
                    {
                        dbCommand.Transaction.Rollback();
                    }
                    else
                    {
                        dbCommand.Transaction.Commit();
                    }
                }

                catch (OleDbException ex)
                {
                    LogFile.AddLog("GSMModem", "WriteNewGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "OleDbException", ex.Message, ex.ErrorCode), LogEvents.error);
                    dbCommand.Transaction.Rollback();
                }

                catch (System.InvalidOperationException ex)
                {
                    LogFile.AddLog("GSMModem", "WriteNewGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "InvalidOperationException", ex.Message, ex.Source), LogEvents.error);
                }

                finally
                {
                    dbCommand.Connection.Close();
                }
            }

            catch (Exception ex)
            {
                LogFile.AddLog("GSMModem", "WriteNewGroupSMS", String.Format(SMSService.Properties.Resources.internal_error_1, "Exception", ex.Message, ex.Source), LogEvents.error);
            }

            return true;
        }
    }
}
