/*
 * Loads logging settings from a test ini into LogFile through reflection, then checks that entries
 * are filtered by the LogStatus mask and that the log rolls over at FileSize megabytes, keeping at
 * most NrOfFiles files.
 */
using System.IO;
using SMSService;
using Xunit;

namespace SMSGateway.Tests
{
    public class LogFileTests
    {
        [Fact]
        public void Log_KeepsTheEntriesThatMeetTheMask_AndAtMostNrOfFilesOfFileSize()
        {
            using (TestHost host = new TestHost("LogStatus=31", "LogStatus=25", "NrOfFiles=5\nFileSize=5", "NrOfFiles=2\nFileSize=1"))
            {
                // IniFile and the static LoadAllSettings are reached by reflection from the
                // assembly that holds LogFile.
                object ini = System.Activator.CreateInstance(typeof(LogFile).Assembly.GetType("SMSConfigurator.IniFile"), host.Ini);
                typeof(LogFile).GetMethod("LoadAllSettings").Invoke(null, new[] { ini });
                // LogMark and LogSince limit the check to text written after this point, so
                // earlier log content does not count.
                long mark = TestHost.LogMark();
                LogFile.AddLog("LogFileTests", "Log", "normal entry", LogEvents.normal);
                LogFile.AddLog("LogFileTests", "Log", "received entry", LogEvents.receiveSMS);
                LogFile.AddLog("LogFileTests", "Log", "always entry", LogEvents.always);
                string log = TestHost.LogSince(mark);
                Assert.DoesNotContain("normal entry", log);
                Assert.Contains("[receiveSMS] LogFileTests.Log: received entry", log);
                Assert.Contains("always entry", log);

                // Each line carries at least 49 characters ("[error] LogFileTests.Log: " plus the
                // text), so 30000 lines write about 1.47 MB. That exceeds the 1 MB file size and
                // forces one rollover; with two files allowed, no .2.log may appear.
                for (int i = 0; i < 30000; i++)
                {
                    LogFile.AddLog("LogFileTests", "Log", "a line to fill the file", LogEvents.error);
                }
                string folder = Path.Combine(TestHost.BinFolder, "Log");
                Assert.True(File.Exists(Path.Combine(folder, "SAEAUTSMSService.1.log")));
                Assert.False(File.Exists(Path.Combine(folder, "SAEAUTSMSService.2.log")));
                Assert.True(new FileInfo(Path.Combine(folder, "SAEAUTSMSService.log")).Length < 1024 * 1024);
            }
        }
    }
}
