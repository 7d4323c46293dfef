// Stand-in for the platform's plug-in host: it loads the plug-in assembly named on the command
// line, creates CommonDBPlugin, calls Distribute and Terminate, and prints what it did.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Syravex.Impact.Databases.Plugins;

namespace PluginHost
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                var assembly = Assembly.LoadFrom(args.Length > 0 ? args[0] : "Syravex.Impact.Databases.Plugins.dll");
                Console.WriteLine("Loaded " + assembly.Location);
                var plugin = (GenericPluginBase)Activator.CreateInstance(assembly.GetType("Syravex.Impact.Databases.Plugins.CommonDBPlugin", true));
                Console.WriteLine("Created " + plugin.GetType().FullName);
                plugin.Distribute(new List<string>(), new XmlDocument(), new XmlDocument());
                Console.WriteLine("Distribute done");
                plugin.Terminate();
                Console.WriteLine("Terminate done");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Plug-in failed: " + (ex.InnerException ?? ex).Message);
                return 1;
            }
        }
    }
}
