/*
 * Binds the print and exception-print delegates to a logger type loaded by reflection from an
 * assembly named in settings for the current processor architecture. When the flag is false, both
 * delegates stay null, so callers must check them before invoking.
 */
using System;
using System.Reflection;

namespace InstallerDB
{
    public class LogClient
    {
        private const string LOGGER_CLIENT_NAME = "UltraDatabases";

        public LogClient(bool UseSyravexSDK)
        {
            if (UseSyravexSDK)
            {
                // The settings key is "Logger_" plus PROCESSOR_ARCHITECTURE; a missing key,
                // assembly or type throws out of the constructor, and the loaded type is built
                // with the name and true as constructor arguments.
                object lc = Activator.CreateInstance(Assembly.Load(Settings.Instance["Logger_" + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")]).GetType("Syravex.SDK.Logger.LogClient"), LOGGER_CLIENT_NAME, true);
                // Binding by method name throws if the loaded type has no Print method matching
                // the delegate signature.
                print = (Print)Delegate.CreateDelegate(typeof(Print), lc, "Print");
                printException = (PrintException)Delegate.CreateDelegate(typeof(PrintException), lc, "PrintException");
            }
        }

        public Print print;
        public delegate void Print(uint category, EnumSeverity severity, string format, params object[] args);
        public PrintException printException;
        public delegate void PrintException(uint category, EnumSeverity severity, Exception exception, string format, params object[] args);

        public enum EnumSeverity : uint
        {
            Verbose = 0x00000000,
            Informational = 0x40000000,
            Noncritical = 0x80000000,
            Critical = 0xC0000000,
        };
    }
}
