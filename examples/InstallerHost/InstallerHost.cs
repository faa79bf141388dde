// Example host for the ObtaRa installer class, doing the part that InstallUtil or Windows Installer
// does on Windows: it sets the Context from the command line, then calls Install and Commit
// (Rollback when Install throws), or Uninstall.
// usage: mono InstallerHost.exe install|uninstall [name=value ...]
using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using DordeDor;

namespace InstallerHost
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.WriteLine("usage: InstallerHost install|uninstall [name=value ...]");
                return 1;
            }

            ObtaRa installer = new ObtaRa();
            installer.Context = new InstallContext(null, args.Skip(1).ToArray());
            IDictionary savedState = new Hashtable();

            if (args[0] == "uninstall")
            {
                installer.Uninstall(savedState);
                return 0;
            }

            try
            {
                installer.Install(savedState);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                installer.Rollback(savedState);
                return 1;
            }
            installer.Commit(savedState);
            return 0;
        }
    }
}
