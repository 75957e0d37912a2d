// Does Windows Installer's part for the setup's custom actions, and no more: loads an installer
// assembly, sets Context.Parameters from /name=value arguments (as the setup's CustomActionData
// does) and runs install (Install, then Commit) or uninstall on each of its Installer classes.
//   mono InstallerHost.exe install|uninstall ASSEMBLY.dll [/name=value ...]
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace InstallerHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.Error.WriteLine("usage: InstallerHost install|uninstall ASSEMBLY [/name=value ...]");
                return 2;
            }

            InstallContext context = new InstallContext();
            for (int i = 2; i < args.Length; i++)
            {
                int separator = args[i].IndexOf('=');
                context.Parameters[args[i].Substring(1, separator - 1)] = args[i].Substring(separator + 1);
            }

            foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(args[1])).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                {
                    continue;
                }
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                IDictionary state = new Hashtable();
                if (args[0] == "install")
                {
                    installer.Install(state);
                    installer.Commit(state);
                }
                else
                {
                    installer.Uninstall(state);
                }
                Console.WriteLine("{0}: {1} done", type.FullName, args[0]);
            }
            return 0;
        }
    }
}
