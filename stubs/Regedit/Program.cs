// Stand-in for regedit: "regedit /s file.reg" imports the file's keys and their string, dword and
// default values into the Mono registry (MONO_REGISTRY_PATH).
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Regedit
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                RegistryKey key = null;
                // Lines of any other form, such as hex or expandable-string values and the key or
                // value deletions that regedit applies, match no pattern here and are skipped
                // without an error.
                foreach (var line in File.ReadAllLines(args.Last(a => a != "/s")).Select(l => l.Trim()))
                {
                    Match match;
                    if ((match = Regex.Match(line, @"^\[(HKEY_[A-Z_]+)\\(.+)\]$")).Success)
                    {
                        key?.Close();
                        key = Hive(match.Groups[1].Value).CreateSubKey(match.Groups[2].Value);
                    }
                    else if ((match = Regex.Match(line, @"^(@|""((?:[^""\\]|\\.)*)"")=""((?:[^""\\]|\\.)*)""$")).Success)
                        key.SetValue(match.Groups[2].Value, Regex.Unescape(match.Groups[3].Value));
                    else if ((match = Regex.Match(line, @"^(@|""((?:[^""\\]|\\.)*)"")=dword:([0-9a-fA-F]{1,8})$")).Success)
                        key.SetValue(match.Groups[2].Value, unchecked((int)Convert.ToUInt32(match.Groups[3].Value, 16)), RegistryValueKind.DWord);
                }
                key?.Close();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("regedit: " + ex.Message);
                return 1;
            }
        }

        private static RegistryKey Hive(string name)
        {
            switch (name)
            {
                case "HKEY_LOCAL_MACHINE": return Registry.LocalMachine;
                case "HKEY_CURRENT_USER": return Registry.CurrentUser;
                case "HKEY_CLASSES_ROOT": return Registry.ClassesRoot;
                case "HKEY_USERS": return Registry.Users;
                default: throw new NotSupportedException(name);
            }
        }
    }
}
