/*
 * Configures IIS during setup and keeps a log of the steps in the target directory. Commit reads
 * the installer's context parameters and writes them to the log. It then makes sure an application
 * pool with a fixed name exists and allows 32-bit applications, and saves that change. Next it
 * finds the site whose numeric id matches the selected site path and points the application at the
 * virtual directory to that pool. Any exception is logged and rethrown, and Uninstall deletes only
 * the log file.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.Collections;
using System.IO;
using Microsoft.Web.Administration;

namespace XMLDAClassLibrary
{    
    [RunInstaller(true)]
    public class XmlDaWrapperInstaller:Installer
    {
        private const string applicationPoolName = "XmlDaApplicationPool";

        /// <summary>
        /// The log file is opened before any IIS work, so a missing targetdir parameter makes
        /// Path.Combine throw before IIS is touched.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            string targetSite = Context.Parameters["targetsite"];
            string targetDir = Context.Parameters["targetdir"];
            string targetVdir = Context.Parameters["targetvdir"];
            string targetAppPool = Context.Parameters["targetAppPool"];

            StreamWriter sw = new StreamWriter(Path.Combine(targetDir, "XMLDAWrapper_install.txt"));
            ServerManager sm = null;
            try
            {
                // Removes the metabase prefix, so "/LM/W3SVC/1" becomes "1", which is parsed as a
                // site id further down; a remainder that is not a number makes Convert.ToInt32
                // throw a FormatException.
                string selectedSite = targetSite.Replace("/LM/W3SVC/", string.Empty);

                sw.WriteLine("---------- Properties ----------------------------------");
                sw.WriteLine(string.Format("Selected site: {0}", targetSite));
                sw.WriteLine(string.Format("Target directory path: {0}", targetDir));
                sw.WriteLine(string.Format("Target virtual directory name: {0}", targetVdir));
                sw.WriteLine(string.Format("Selected application pool name: {0}", targetAppPool));
                sw.WriteLine("--------------------------------------------------------" + sw.NewLine);

                sm = new ServerManager();
                bool applicationPoolFound = false;

                foreach (ApplicationPool apItem in sm.ApplicationPools)
                {
                    // The name comparison is ordinal and case-sensitive, so a pool whose name
                    // differs only in case counts as not found.
                    if (apItem.Name.Equals(applicationPoolName))
                    {
                        applicationPoolFound = true;
                        break;
                    }
                }

                if(!applicationPoolFound)
                {
                    ApplicationPool applicationPool = sm.ApplicationPools.Add(applicationPoolName);
                    applicationPool.Enable32BitAppOnWin64 = true;
                    sw.WriteLine("Created new application pool: {0}", applicationPoolName);
                }
                else
                {
                    ApplicationPool ap = sm.ApplicationPools[applicationPoolName];
                    ap.Enable32BitAppOnWin64 = true;
                    sw.WriteLine("Updated property for application pool: {0}", applicationPoolName);
                }

                // Saves the pool setting on its own, before the site and application lookups run.
                sm.CommitChanges();

                string siteName = string.Empty;
                foreach (Site s in sm.Sites)
                {
                    if (Convert.ToInt32(selectedSite) == s.Id)
                    {
                        siteName = s.Name;
                        break;
                    }
                }

                sw.WriteLine("Selected site name: {0}", siteName);

                // If no site id matched, siteName stays empty and this lookup fails, so the pool
                // is created but never assigned, and Commit fails.
                Site site = sm.Sites[siteName];
                // Assigns the fixed pool name; the targetAppPool parameter is only written to the
                // log.
                Application app = site.Applications[targetVdir];
                app.ApplicationPoolName = applicationPoolName;

                sm.CommitChanges();
                sw.WriteLine("Installation process finished sucesfully...");

            }
            catch (Exception ex)
            {
                sw.WriteLine(string.Format("Error: {0}!", ex.Message));
                // A bare throw keeps the original stack trace and passes the failure to the
                // installer.
                throw;
            }
            finally
            {
                // sm is still null if the error happens before the ServerManager is built, for
                // example when targetsite is null and Replace throws.
                if (sm != null)
                {
                    sm.Dispose();
                }
                // The writer is closed in finally, so the log is flushed on success and on
                // failure.
                sw.Close();
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            string targetDir = Context.Parameters["targetdir"];
            // Only the log is removed; the application pool and the application's pool setting
            // stay in IIS.
            File.Delete(Path.Combine(targetDir, "XMLDAWrapper_install.txt"));
        }
    }
}
