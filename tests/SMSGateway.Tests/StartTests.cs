/*
 * Runs the built SMS service end to end against a python modem process on a pty: under mono with
 * -debug, under mono-service as a daemon, and inside this process through TestHost.Start. The
 * in-process starts check PIN failure, language, serial settings and database validation. Each
 * test makes its own TestHost, and disposing it stops the server, ends the modem and deletes the
 * folder. In-process runs share the log beside the test binaries, so those tests read only what
 * was appended after LogMark.
 */
using System.IO;
using System.IO.Ports;
using System.Reflection;
using SMSService;
using Xunit;

namespace SMSGateway.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Expected log lines in the order the service writes them. The debug test looks for each
        /// one after the previous match, so a change of order on either side fails it.
        /// </summary>
        private static readonly string[] startSteps =
        {
            "Settings loaded.", "Database validated.", "Serial port opened.", "GSM modem found: Stand-in GSM modem stand-in",
            "The PIN code was entered.", "The SMS centre address is set.", "SMS message format set: PDU mode.",
            "SMTP server set.", "POP3 server set.", "Software protection is unavailable."
        };

        [Fact]
        public void DebugStart_LogsEachStep_ThenTheLicenceCheckEndsTheLoop()
        {
            using (TestHost host = new TestHost())
            {
                string service = host.CopyService();
                var process = TestHost.Run("mono", "SAEAUTSMSService.exe -debug", service);
                // Gives the process a minute to end by itself; the debug run is expected to end
                // after its last step.
                Assert.True(process.WaitForExit(60000));
                string log = File.ReadAllText(Path.Combine(service, "Log", "SAEAUTSMSService.log"));
                int position = 0;
                foreach (string step in startSteps)
                {
                    // The search starts at the previous match, which enforces the order. A missing
                    // step gives -1, and the assert names that step before the next search runs.
                    position = log.IndexOf(step, position);
                    Assert.True(position >= 0, step);
                }
            }
        }

        [Fact]
        public void ServiceStart_RunsUnderMonoService_AndStopClosesThePort()
        {
            using (TestHost host = new TestHost())
            {
                string service = host.CopyService();
                string lockFile = Path.Combine(host.Folder, "service.lock");
                // The mono-service launcher returns at once, and the daemon writes its pid to the
                // lock file.
                TestHost.Run("mono-service", "-l:\"" + lockFile + "\" SAEAUTSMSService.exe", service).WaitForExit();
                string log = Path.Combine(service, "Log", "SAEAUTSMSService.log");
                // Wait gives up silently after 60 s, so a start that never finishes fails at the
                // assertions below.
                TestHost.Wait(() => File.Exists(log) && File.ReadAllText(log).Contains("Software protection is unavailable."), 60);
                Assert.DoesNotContain("SMS server stopped.", File.ReadAllText(log));

                // SIGTERM to the daemon's pid. The stop is then shown by the lock file going away
                // and by the stop line in the log.
                TestHost.Run("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                TestHost.Wait(() => !File.Exists(lockFile), 20);
                Assert.Contains("SMS server stopped.", File.ReadAllText(log));
                // The modem process prints "port closed" when the service releases the pty.
                Assert.EndsWith("port closed", host.StopModem().Trim());
            }
        }

        [Fact]
        public void WrongPin_LogsTheModemsCmeError_AndTheStartFails()
        {
            // The ini gets PIN=0000 while the modem was started with --pin 1234, so PIN entry
            // fails.
            using (TestHost host = new TestHost("PIN=1234", "PIN=0000"))
            {
                long mark = TestHost.LogMark();
                Assert.False(host.Start());
                string log = TestHost.LogSince(mark);
                Assert.Contains("CME Error 16: Incorrect password", log);
                Assert.Contains("The GSM modem could not be initialised.", log);
            }
        }

        [Fact]
        public void LanguageOtherThanSlovakOrEnglish_StartsWithTheInstalledCulture()
        {
            using (TestHost host = new TestHost())
            {
                Assert.True(host.Start("German"));
            }
        }

        [Fact]
        public void StopBitsAndParityOfTheIni_ReachTheOpenPort()
        {
            // The ini's 2 for both keys must arrive as StopBits.Two and Parity.Even, which have
            // the value 2 in both enums.
            using (TestHost host = new TestHost("StopBits=0", "StopBits=2", "Parity=0", "Parity=2"))
            {
                Assert.True(host.Start());
                // A pty keeps the stop bits the port asks for; Linux clears PARENB on every pty.
                string settings = TestHost.Run("stty", "-a -F \"" + host.Port + "\"").StandardOutput.ReadToEnd();
                // The leading start or whitespace keeps "-cstopb" (two stop bits off) from
                // matching.
                Assert.Matches(@"(^|\s)cstopb\s", settings);
                // Parity can't be seen on the pty, so the private port field of the started modem
                // is read through reflection.
                SerialPort port = (SerialPort)typeof(GSMModem).GetField("modemSerialPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Modem);
                Assert.Equal(StopBits.Two, port.StopBits);
                Assert.Equal(Parity.Even, port.Parity);
            }
        }

        [Fact]
        public void DatabaseWithoutAColumnTheServiceReads_FailsValidation()
        {
            using (TestHost host = new TestHost())
            {
                // The database is opened with SQLite and a column is dropped. The service's check
                // of the table at start must then fail.
                host.Scalar("ALTER TABLE GroupSMSStates DROP COLUMN smsMsgRef");
                long mark = TestHost.LogMark();
                Assert.False(host.Start());
                string log = TestHost.LogSince(mark);
                Assert.Contains("The database table GroupSMSStates is missing or lacks a column", log);
                Assert.Contains("The database is not valid.", log);
            }
        }
    }
}
