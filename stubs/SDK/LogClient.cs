// Stand-in for the platform SDK's log client: writes each message with its severity to standard
// output. InstallerDB binds Print and PrintException to its own delegates, so they take its
// EnumSeverity.
using System;

namespace Syravex.SDK.Logger
{
    public class LogClient
    {
        private readonly string clientName;

        public LogClient(string clientName, bool enabled)
        {
            this.clientName = clientName;
        }

        public void Print(uint category, InstallerDB.LogClient.EnumSeverity severity, string format, params object[] args)
        {
            Console.WriteLine("{0} [{1}] {2}", clientName, severity, args.Length == 0 ? format : string.Format(format, args));
        }

        public void PrintException(uint category, InstallerDB.LogClient.EnumSeverity severity, Exception exception, string format, params object[] args)
        {
            Print(category, severity, format + Environment.NewLine + exception, args);
        }
    }
}
