/*
 * Runs the two installer class libraries through InstallerHost.Program.Main against a temporary
 * folder laid out like an installed product. It then checks the files, configs and database they
 * leave behind and what uninstall removes. xUnit creates a new instance per test, so the
 * constructor builds a fresh folder with empty program files and a copy of the built database, and
 * Dispose deletes it. The first test covers the SMS setup library; the second covers the XMLDA
 * library's IIS pool and application changes, written to a fake applicationHost.config.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SMSGateway.Tests
{
    /// <summary>
    /// The setup's custom actions, run through the installer host as Windows Installer runs them.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps runs apart. The trailing slash lets every path below be
        /// built by plain appending, and /targetdir is passed with it.
        /// </summary>
        private readonly string target = Path.Combine(Path.GetTempPath(), "smsgw-setup-" + Guid.NewGuid().ToString("N")) + "/";

        public InstallerTests()
        {
            Directory.CreateDirectory(target + "SMS Service");
            Directory.CreateDirectory(target + "SMS Configurator");
            Directory.CreateDirectory(target + "Database");
            // Empty files stand in for the executables; the install is expected to write a .config
            // beside each one.
            File.WriteAllText(target + "SMS Service/SAEAUTSMSService.exe", string.Empty);
            File.WriteAllText(target + "SMS Configurator/SMSConfigurator.exe", string.Empty);
            // The database is copied from the build output, so the install can change it without
            // touching the original.
            File.Copy(Path.Combine(TestHost.BinFolder, "Database", "SAEAUTSMSServiceDB.mdb"), target + "Database/SAEAUTSMSServiceDB.mdb");
        }

        public void Dispose()
        {
            Directory.Delete(target, true);
        }

        private static void Host(params string[] args)
        {
            // Main's return value is the exit code, and every call through this helper must give
            // 0.
            Assert.Equal(0, InstallerHost.Program.Main(args));
        }

        [Fact]
        public void SetupInstall_WritesSettingsConfigsAndAdministrator_UninstallRemovesThemEvenWithAFolderMissing()
        {
            string library = Path.Combine(TestHost.BinFolder, "SetupInstallClassLibrary.dll");
            // /lan=2 is expected to give Language Slovak in both configs; the non-ASCII surname
            // checks that the administrator's name reaches the database unchanged.
            Host("install", library, "/targetdir=" + target, "/lan=2", "/adminName=Jana", "/adminSurname=Nová", "/adminEmail=jana@example.org");

            Assert.Contains("Set data for administrator account", File.ReadAllText(target + "InstallState.log"));
            string ini = File.ReadAllText(target + "SAEAUTSMSService.ini");
            // SMSServerDBName is written with a backslash even here; the OleDb stub's Open turns
            // it into a slash when the service opens the database.
            foreach (string entry in new[] { "SMSServerDBProvider=Microsoft.Jet.OLEDB.4.0", "SMSServerDBName=" + target + "Database\\SAEAUTSMSServiceDB.mdb",
                "PortName=COM1", "BaudRate=9600", "DataBits=8", "StopBits=0", "Parity=0", "LogON=True", "NrOfFiles=5", "FileSize=5", "LogStatus=25",
                "Address=smtp.localhost", "Address=pop3.localhost", "Port=110", "SendSMS=false", "Interval=10", "Username=name", "Password=password" })
            {
                Assert.Contains(entry, ini);
            }
            // Splitting on the header gives one more piece than there are headers, so this asserts
            // that [COM PORT] appears exactly once.
            Assert.Equal(1, ini.Split(new[] { "[COM PORT]" }, StringSplitOptions.None).Length - 1);
            Assert.True(Directory.Exists(target + "SMS Service/Log") && Directory.Exists(target + "SMS Configurator/Log"));
            foreach (string exe in new[] { "SMS Service/SAEAUTSMSService.exe", "SMS Configurator/SMSConfigurator.exe" })
            {
                XElement settings = XDocument.Load(target + exe + ".config").Root.Element("appSettings");
                Assert.Contains(settings.Elements("add"), e => (string)e.Attribute("key") == "ini file" && (string)e.Attribute("value") == target + "SAEAUTSMSService.ini");
                Assert.Contains(settings.Elements("add"), e => (string)e.Attribute("key") == "Language" && (string)e.Attribute("value") == "Slovak");
            }
            // The .mdb is read with SQLite directly, bypassing the OleDb layer, to see the
            // administrator row that the install wrote.
            using (Mono.Data.Sqlite.SqliteConnection connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + target + "Database/SAEAUTSMSServiceDB.mdb"))
            {
                connection.Open();
                Mono.Data.Sqlite.SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT usName || '|' || usSurname || '|' || usEmail FROM UserAccountsTbl WHERE ID = 1";
                Assert.Equal("Jana|Nová|jana@example.org", command.ExecuteScalar());
            }

            // One log folder is removed first, so uninstall must cope with it already missing and
            // still remove everything else.
            Directory.Delete(target + "SMS Service/Log");
            Host("uninstall", library, "/targetdir=" + target);
            Assert.False(Directory.Exists(target + "Database"));
            Assert.False(Directory.Exists(target + "SMS Service/Log") || Directory.Exists(target + "SMS Configurator/Log"));
            Assert.False(File.Exists(target + "SAEAUTSMSService.ini"));

            // The ini file is gone: it has no sections, and no values in a section.
            Type iniFile = typeof(SetupInstallClassLibrary.SetupInstaller).Assembly.GetType("SMSConfigurator.IniFile");
            object settingsFile = Activator.CreateInstance(iniFile, target + "SAEAUTSMSService.ini");
            // ReadSections and ReadValues return their results through out parameters. Through
            // reflection, Invoke writes those results back into the argument arrays, so
            // sections[0] and values[1] hold them afterwards.
            object[] sections = { null }, values = { "DATABASE", null };
            iniFile.GetMethod("ReadSections").Invoke(settingsFile, sections);
            iniFile.GetMethod("ReadValues").Invoke(settingsFile, values);
            // A missing ini file yields empty arrays, not an exception.
            Assert.Empty((Array)sections[0]);
            Assert.Empty((Array)values[1]);
        }

        /// <summary>
        /// A minimal IIS configuration: DefaultAppPool, the default site, and site 3 with a root
        /// application and /XmlDa, both on DefaultAppPool.
        /// </summary>
        private const string applicationHost =
            "<configuration><system.applicationHost><applicationPools><add name=\"DefaultAppPool\" /></applicationPools><sites>" +
            "<site name=\"Default Web Site\" id=\"1\"><application path=\"/\" applicationPool=\"DefaultAppPool\" /></site>" +
            "<site name=\"Gateway\" id=\"3\"><application path=\"/\" applicationPool=\"DefaultAppPool\" />" +
            "<application path=\"/XmlDa\" applicationPool=\"DefaultAppPool\" /></site></sites></system.applicationHost></configuration>";

        [Fact]
        public void XmlDaInstall_CreatesThenUpdatesThePool_AssignsIt_UnknownSiteLogsErrorAndFails_UninstallDeletesLog()
        {
            string config = Path.Combine(target, "System32", "inetsrv", "config", "applicationHost.config");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, applicationHost);
            // windir points at the temporary folder, so the library reads and writes
            // System32/inetsrv/config/applicationHost.config there.
            Environment.SetEnvironmentVariable("windir", target);
            string library = Path.Combine(TestHost.BinFolder, "XMLDAClassLibrary.dll");
            string log = Path.Combine(target, "XMLDAWrapper_install.txt");

            // /targetsite=/LM/W3SVC/3 names the site with id 3 in the fake config.
            Host("install", library, "/targetsite=/LM/W3SVC/3", "/targetdir=" + target, "/targetvdir=XmlDa", "/targetAppPool=DefaultAppPool");
            Assert.Contains("Created new application pool: XmlDaApplicationPool", File.ReadAllText(log));
            Assert.EndsWith("Installation process finished sucesfully...", File.ReadAllText(log).Trim());
            XElement host = XDocument.Load(config).Root.Element("system.applicationHost");
            // The new pool must have enable32BitAppOnWin64 set to true and be assigned to site 3's
            // /XmlDa application.
            Assert.Contains(host.Element("applicationPools").Elements(), e => (string)e.Attribute("name") == "XmlDaApplicationPool" && (string)e.Attribute("enable32BitAppOnWin64") == "true");
            Assert.Contains(host.Element("sites").Elements(), s => (string)s.Attribute("id") == "3" && s.Elements().Any(a => (string)a.Attribute("path") == "/XmlDa" && (string)a.Attribute("applicationPool") == "XmlDaApplicationPool"));

            // The config is reset so that XmlDaApplicationPool already exists without the
            // attribute, and site 7, named next, does not exist in it.
            File.WriteAllText(config, applicationHost.Replace("<add name=\"DefaultAppPool\" />", "<add name=\"DefaultAppPool\" /><add name=\"XmlDaApplicationPool\" />"));
            // With an unknown site, Main throws instead of returning, so this call does not go
            // through Host.
            Assert.ThrowsAny<Exception>(() => InstallerHost.Program.Main(new[] { "install", library, "/targetsite=/LM/W3SVC/7", "/targetdir=" + target, "/targetvdir=XmlDa", "/targetAppPool=DefaultAppPool" }));
            // The first install's success line is gone from this text, so each install rewrites
            // the log rather than appending to it.
            string text = File.ReadAllText(log);
            Assert.Contains("Updated property for application pool: XmlDaApplicationPool", text);
            Assert.Contains("Error: ", text);
            Assert.DoesNotContain("finished sucesfully", text);
            host = XDocument.Load(config).Root.Element("system.applicationHost");
            // The pool update survives the failed install, but no application was switched to the
            // pool.
            Assert.Contains(host.Element("applicationPools").Elements(), e => (string)e.Attribute("name") == "XmlDaApplicationPool" && (string)e.Attribute("enable32BitAppOnWin64") == "true");
            Assert.DoesNotContain(host.Descendants("application"), a => (string)a.Attribute("applicationPool") == "XmlDaApplicationPool");

            Host("uninstall", library, "/targetdir=" + target);
            // Uninstall removes the install log.
            Assert.False(File.Exists(log));
        }
    }
}
