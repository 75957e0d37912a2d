using System;
using System.Diagnostics;
using System.IO;

namespace SMSService
{
    /// <summary>
    /// The service's log in the Log folder beside the exe, set up from [LOG SETTINGS] of the ini
    /// file: LogON, LogStatus (a LogEvents bit mask), NrOfFiles and FileSize (MB). When the current
    /// file reaches FileSize it is renamed SAEAUTSMSService.1.log and the older ones move up, so at
    /// most NrOfFiles files remain. The worker thread and the service-control thread both write here.
    /// </summary>
    public static class LogFile
    {
        private static readonly object sync = new object();
        private static bool logOn;
        private static uint logStatus;
        private static int nrOfFiles = 5;
        private static long fileSize = 5L * 1024 * 1024;
        private static StreamWriter writer;

        public static void LoadAllSettings(SMSConfigurator.IniFile iniFile)
        {
            lock (sync)
            {
                logOn = Convert.ToBoolean(iniFile.ReadValue("LOG SETTINGS", "LogON", "false"));
                logStatus = Convert.ToUInt32(iniFile.ReadValue("LOG SETTINGS", "LogStatus", "0"));
                nrOfFiles = Convert.ToInt32(iniFile.ReadValue("LOG SETTINGS", "NrOfFiles", "5"));
                fileSize = Convert.ToInt64(iniFile.ReadValue("LOG SETTINGS", "FileSize", "5")) * 1024 * 1024;
            }
        }

        /// <summary>
        /// Writes one line when logging is on and the entry's bits meet the mask; 'always' entries
        /// are written whatever the mask. Like the event log, a failure here never reaches the caller.
        /// </summary>
        public static void AddLog(string className, string methodName, string text, LogEvents logEvent)
        {
            lock (sync)
            {
                if (!logOn || (logEvent != LogEvents.always && ((uint)logEvent & logStatus) == 0))
                {
                    return;
                }

                try
                {
                    if (writer == null)
                    {
                        Directory.CreateDirectory(LogDirectory);
                        writer = new StreamWriter(Path.Combine(LogDirectory, FileName(0)), true);
                    }
                    writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}.{3}: {4}", DateTime.Now, logEvent, className, methodName, text);
                    writer.Flush();
                    if (writer.BaseStream.Length >= fileSize)
                    {
                        Close();
                        for (int i = nrOfFiles - 1; i >= 0; i--)
                        {
                            string file = Path.Combine(LogDirectory, FileName(i));
                            if (File.Exists(file) && i == nrOfFiles - 1)
                            {
                                File.Delete(file);
                            }
                            else if (File.Exists(file))
                            {
                                File.Move(file, Path.Combine(LogDirectory, FileName(i + 1)));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.Print(ex.Message);
                }
            }
        }

        public static void Close()
        {
            lock (sync)
            {
                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                }
            }
        }

        private static string LogDirectory
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(LogFile).Assembly.Location), "Log"); }
        }

        private static string FileName(int number)
        {
            return number == 0 ? "SAEAUTSMSService.log" : string.Format("SAEAUTSMSService.{0}.log", number);
        }
    }
}
