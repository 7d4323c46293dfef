// Stand-in for InstallUtil: Mono's installutil sets no Installer.Context and hands on no
// parameters. Usage: mono InstallUtil.exe [/u] [/KEY=value ...] <assembly>
// Each /KEY=value goes into Context.Parameters as typed; then Install and Commit (Rollback when
// Install fails), or Uninstall with /u.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    class Program
    {
        static int Main(string[] args)
        {
            var uninstall = args.Any(a => a.Equals("/u", StringComparison.OrdinalIgnoreCase) || a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
            var assembly = Assembly.LoadFrom(args.Last());
            foreach (var type in assembly.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t) && t.GetCustomAttributes<RunInstallerAttribute>().Any(a => a.RunInstaller)))
            {
                var installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext();
                foreach (var arg in args.Where(a => a.StartsWith("/") && a.Contains("=")))
                    installer.Context.Parameters[arg.Substring(1, arg.IndexOf('=') - 1)] = arg.Substring(arg.IndexOf('=') + 1);

                // Unlike InstallUtil, which keeps the saved state in an .InstallState file for a
                // later uninstall, this stub gives each call a fresh, empty state, so Uninstall
                // never sees what Install saved.
                var state = new Hashtable();
                try
                {
                    if (uninstall)
                        installer.Uninstall(state);
                    else
                    {
                        try
                        {
                            installer.Install(state);
                        }
                        catch
                        {
                            installer.Rollback(state);
                            throw;
                        }
                        installer.Commit(state);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} of {1} failed: {2}: {3}", uninstall ? "Uninstall" : "Install", type.FullName, ex.GetType().FullName, ex.Message);
                    return 1;
                }
                Console.WriteLine("{0} of {1} completed.", uninstall ? "Uninstall" : "Install", type.FullName);
            }
            return 0;
        }
    }
}
