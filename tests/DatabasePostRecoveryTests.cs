using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    public class DatabasePostRecoveryTests
    {
        private readonly string dataDir = Mono.NewFolder();

        private (int ExitCode, string Output, string Log) Recover(string arguments)
        {
            var (exitCode, output) = Mono.Run("DatabasePostRecovery.exe", arguments, new Dictionary<string, string> { ["IMPACT360DATADIR"] = dataDir });
            var logFile = Path.Combine(dataDir, "Logs", "CommonDB", "DatabasePostRecovery.log");
            return (exitCode, output, File.Exists(logFile) ? File.ReadAllText(logFile) : null);
        }

        [Fact]
        public void WrongArgumentCountPrintsUsageAndExitsMinusOne()
        {
            var (exitCode, output, log) = Recover("LOCALCONTACT localhost");

            Assert.Equal(255, exitCode);
            Assert.Contains("There should be 5 arguments", output);
            Assert.Contains("There should be 5 arguments", log);
        }

        [Fact]
        public void DatabasesWithoutActionOnlyLog()
        {
            var (exitCode, _, log) = Recover("CentralContact nohost nohost nohost nohost");
            Assert.Equal(0, exitCode);
            Assert.Contains("Post Recovery Database = CENTRALCONTACT", log);
            Assert.Contains("No action is defined.", log);

            (exitCode, _, log) = Recover("Unknown nohost nohost nohost nohost");
            Assert.Equal(0, exitCode);
            Assert.Contains("Post Recovery process is not defined for requested database: = UNKNOWN", log);
            Assert.DoesNotContain("No action is defined.", log);
        }
    }
}
