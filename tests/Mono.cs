/*
 * Starts programs from the test binaries folder under mono as child processes and returns their
 * exit code with stdout and stderr combined. NewFolder gives each caller a fresh random folder
 * under the temp directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Runs one of the tool set's programs under mono as a child process, the way its users start
    /// it, with the environment that stubs/env.sh gives.
    /// </summary>
    internal static class Mono
    {
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "CommonDBTests", Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        public static (int ExitCode, string Output) Run(string program, string arguments, IDictionary<string, string> environment = null)
        {
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(BinDir, program)}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Set on every run before the caller's entries, which can override it.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var item in environment ?? new Dictionary<string, string>())
                psi.EnvironmentVariables[item.Key] = item.Value;
            using (var process = Process.Start(psi))
            {
                // stderr is read asynchronously while stdout is read, so a full pipe cannot stall
                // the child. The stderr text is appended after stdout.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
