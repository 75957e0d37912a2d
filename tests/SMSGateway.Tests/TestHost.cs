/*
 * Gives each test a folder of its own: a copy of the built database, an ini made from a template
 * with text replacements, and a python modem process serving a pty at Port. The service starts
 * either in this process through TestModem, after the exe.config beside the test binaries is
 * rewritten to point at the ini, or as a copied exe run by the tests. Every launch goes through
 * Run, which sets MONO_IOMAP and preloads libptyserial.so for each child process. Dispose stops
 * the server if one was started, ends the modem and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mono.Data.Sqlite;
using SMSService;

namespace SMSGateway.Tests
{
    /// <summary>
    /// The service's steps as RunSMSServer calls them, behind its licence check.
    /// </summary>
    public sealed class TestModem : GSMModem
    {
        /// <summary>
        /// Public wrappers that let tests call the GSMModem steps one at a time. RemoveOld runs
        /// three clean-ups in this order.
        /// </summary>
        public void SendGroup() { SendAllGroupSMS(); }
        public void SendCustom() { SendAllCustomSMS(); }
        public void ReadReceived() { ReadAllReceivedSMS(); }
        public void RemoveOld() { RemoveOldSentGroupSMS(); RemoveOldSentSimpleSMS(); RemoveOldReceivedSMS(); }
        /// <summary>
        /// The &amp;&amp; short-circuits: while _sendSMSfromEmail is false, no mail is read and the
        /// result is false.
        /// </summary>
        public bool ReadMailsWhenEnabled() { return _sendSMSfromEmail && ReadAllIncomingEmails(); }
        /// <summary>
        /// The index is discarded; only whether GetSMSIndex found a stored message is returned.
        /// </summary>
        public bool HasStoredSMS() { int index; return GetSMSIndex(out index); }
    }

    /// <summary>
    /// A folder laid out for one run: the built database, an ini file and the modem stand-in on a
    /// pty of its own. Start() points the service's config at the ini, as the setup does.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        /// <summary>
        /// Start and LogMark use the config and log in this folder, the output folder of the test
        /// assembly.
        /// </summary>
        public static readonly string BinFolder = Path.GetDirectoryName(typeof(TestHost).Assembly.Location);
        /// <summary>
        /// Declared after BinFolder so that field is already set when FindRepoRoot reads it during
        /// static initialisation.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// The "N" format is 32 hex digits with no hyphens, giving each host a new folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "smsgw-" + Guid.NewGuid().ToString("N"));
        public readonly string Port;
        public readonly string Database;
        public readonly string Ini;
        private Process modem;
        public TestModem Modem;

        /// <param name="replacements">Pairs of ini text and what replaces it.</param>
        public TestHost(params string[] replacements)
        {
            Directory.CreateDirectory(Folder);
            Port = Path.Combine(Folder, "ttyGSM");
            Database = Path.Combine(Folder, "SAEAUTSMSServiceDB.mdb");
            Ini = Path.Combine(Folder, "SAEAUTSMSService.ini");
            File.Copy(Path.Combine(BinFolder, "Database", "SAEAUTSMSServiceDB.mdb"), Database);
            // Each pair replaces all matches. For example, ("StopBits=0", "StopBits=2") turns the
            // COM PORT line into StopBits=2.
            WriteIni(string.Format(
                "[DATABASE]\nSMSServerDBProvider=Microsoft.Jet.OLEDB.4.0\nSMSServerDBName={0}\nAutomaticallyRemove=false\n" +
                "[COM PORT]\nPortName={1}\nBaudRate=9600\nDataBits=8\nStopBits=0\nParity=0\n" +
                "[Modem]\nPIN=1234\nSMSService=+421900123000\n" +
                "[LOG SETTINGS]\nLogON=True\nLogStatus=31\nNrOfFiles=5\nFileSize=5\n" +
                "[Email Server]\nUsername=sms\nPassword=sms\n[SMTP Server]\nAddress=127.0.0.1\nPort=2525\n" +
                "[POP3 Server]\nAddress=127.0.0.1\nPort=1110\nSendSMS=false\nInterval=10\n", Database, Port), replacements);
            // The modem gets the same PIN as the template and Folder as its directory. Wait
            // returns silently after 10 s if the pty link never shows up.
            modem = Run("python3", string.Format("\"{0}\" --link \"{1}\" --pin 1234 --dir \"{2}\"", Path.Combine(RepoRoot, "stubs", "modem", "gsmmodem.py"), Port, Folder));
            Wait(() => File.Exists(Port), 10);
        }

        public void WriteIni(string text, params string[] replacements)
        {
            // An odd number of strings throws at replacements[i + 1]. Each pair works on the text
            // left by the pairs before it.
            for (int i = 0; i < replacements.Length; i += 2)
            {
                text = text.Replace(replacements[i], replacements[i + 1]);
            }
            File.WriteAllText(Ini, text);
        }

        /// <summary>
        /// Ends the modem stand-in and gives what it printed.
        /// </summary>
        public string StopModem()
        {
            if (!modem.HasExited)
            {
                modem.Kill();
            }
            // Reads the modem's redirected output until it closes, which follows the kill.
            return modem.StandardOutput.ReadToEnd();
        }

        /// <summary>
        /// A copy of the built service in Folder/SMS Service, its config pointing at the ini.
        /// </summary>
        public string CopyService()
        {
            // The build configuration comes from the test output path. For example, a BinFolder of
            // .../bin/Debug/net48 gives "Debug", so the source is src/SMSService/bin/Debug/net48.
            string source = Path.Combine(RepoRoot, "src", "SMSService", "bin", Path.GetFileName(Path.GetDirectoryName(BinFolder)), "net48");
            string target = Path.Combine(Folder, "SMS Service");
            // Files under a Log folder are skipped, so the copy starts with no earlier log. The
            // match uses '/', the Unix separator.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/Log/")))
            {
                // Removing the source prefix keeps each file's relative path under target.
                string copy = target + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            PointConfigAt(Path.Combine(target, "SAEAUTSMSService.exe.config"), Ini);
            return target;
        }

        /// <summary>
        /// Starts the service in this process; its log lines go to the log beside the exe.
        /// </summary>
        public bool Start(string language = "English")
        {
            // The config is rewritten before the modem object is made and started.
            PointConfigAt(Path.Combine(BinFolder, "SAEAUTSMSService.exe.config"), Ini, language);
            Modem = new TestModem();
            return Modem.StartSMSServer();
        }

        public static void PointConfigAt(string config, string ini, string language = "English")
        {
            File.WriteAllText(config, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration><appSettings>" +
                "<add key=\"ini file\" value=\"" + ini + "\" /><add key=\"Language\" value=\"" + language + "\" /></appSettings></configuration>\n");
        }

        public static long LogMark()
        {
            string log = Path.Combine(BinFolder, "Log", "SAEAUTSMSService.log");
            // The log length in bytes, or 0 before any log exists, serves as the offset for
            // LogSince.
            return File.Exists(log) ? new FileInfo(log).Length : 0;
        }

        public static string LogSince(long mark)
        {
            // FileShare.ReadWrite lets the file be read while the service may hold it open for
            // writing. FileMode.Open throws if no log exists.
            using (FileStream stream = new FileStream(Path.Combine(BinFolder, "Log", "SAEAUTSMSService.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(mark, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public string[] Sent()
        {
            string sent = Path.Combine(Folder, "sent.txt");
            // Folder is the directory given to the modem as --dir. The result is an empty array
            // when sent.txt is missing.
            return File.Exists(sent) ? File.ReadAllLines(sent) : new string[0];
        }

        public object Scalar(string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Database))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                foreach (object value in values)
                {
                    // The parameters have no names, so values bind by position in the order given.
                    command.Parameters.Add(new SqliteParameter { Value = value });
                }
                // The first column of the first row, or null for statements such as ALTER that
                // return no rows.
                return command.ExecuteScalar();
            }
        }

        public static Process Run(string file, string arguments, string workingDirectory = null)
        {
            // Output must be redirected for StopModem and the stty check to read it, which needs
            // UseShellExecute off. Without a working directory the current one is used.
            ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(RepoRoot, "stubs", "modem", "bin", "libptyserial.so");
            return Process.Start(start);
        }

        public static void Wait(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms, seconds * 10 times at most. For example, 10 gives up to 100
            // checks, about 10 s, and then returns with no error.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Modem stays null when Start was never called, as in the tests that run the copied
            // exe.
            if (Modem != null)
            {
                Modem.StopSMSServer();
            }
            Thread.Sleep(300);
            StopModem();
            // The recursive delete also removes the copied service, the database and the pty link.
            Directory.Delete(Folder, true);
        }

        private static string FindRepoRoot()
        {
            string folder = BinFolder;
            // Walks up from BinFolder to the folder holding SMSGateway.slnx. Above the filesystem
            // root the folder becomes null and Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "SMSGateway.slnx")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }
    }
}
