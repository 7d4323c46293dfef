// Stand-in for the platform SDK's secured content: key=value lines in
// %IMPACT360DATADIR%/SecuredContent.txt, kept in plain text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syravex.SDK.SecuredContent
{
    public class SecuredContentAccess
    {
        private static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("IMPACT360DATADIR") ?? ".", "SecuredContent.txt");

        private static Dictionary<string, string> Read()
        {
            return File.Exists(FilePath) ? File.ReadAllLines(FilePath).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1)) : new Dictionary<string, string>();
        }

        /// <summary>
        /// Throws KeyNotFoundException for a key that is not stored.
        /// </summary>
        public string Get(string key)
        {
            return Read()[key];
        }

        public void Set(string key, string value, bool isEncrypt)
        {
            var content = Read();
            content[key] = value;
            File.WriteAllLines(FilePath, content.Select(c => c.Key + "=" + c.Value));
        }
    }
}
