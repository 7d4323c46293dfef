using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    public class DatabasePostRecoveryTests
    {
        /// <summary>
        /// xUnit builds a fresh instance for each test, so only runs inside one test share this
        /// folder and its log.
        /// </summary>
        private readonly string dataDir = Mono.NewFolder();

        private (int ExitCode, string Output, string Log) Recover(string arguments)
        {
            var (exitCode, output) = Mono.Run("DatabasePostRecovery.exe", arguments, new Dictionary<string, string> { ["IMPACT360DATADIR"] = dataDir });
            var logFile = Path.Combine(dataDir, "Logs", "CommonDB", "DatabasePostRecovery.log");
            // Log is null when no log file was written, so a Contains check on it fails rather
            // than passing.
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

        private static void CreateTable(SqlServerStandIn server, string database, string table, string column, long value)
        {
            server.Execute(database, $"CREATE TABLE dbo.{table} ({column} BIGINT IDENTITY(1,1) PRIMARY KEY, note NVARCHAR(50))");
            // One row whose key is set explicitly, so the table's highest key is the given value.
            server.Execute(database, $"SET IDENTITY_INSERT dbo.{table} ON; INSERT INTO dbo.{table} ({column}) VALUES (@p0)", value);
        }

        private static long NextIdentity(SqlServerStandIn server, string database, string table, string column)
        {
            // Lets the identity choose the new row's key and returns the table maximum, which is
            // that key whenever it lands above the seeded row.
            return Convert.ToInt64(server.Execute(database, $"INSERT INTO dbo.{table} (note) VALUES (@p0); SELECT MAX({column}) FROM dbo.{table}", "next"));
        }

        private static SqlServerStandIn LocalContactServer(bool withRedactions)
        {
            var server = new SqlServerStandIn();
            foreach (var database in new[] { "LocalContact", "CentralContact", "CentralApp", "CentralDWH" })
                server.Execute("master", "CREATE DATABASE " + database);
            CreateTable(server, "LocalContact", "Sessions", "sid", 1000);
            CreateTable(server, "CentralContact", "Sessions", "sid", 1200);
            CreateTable(server, "CentralApp", "Sessions", "sid", 900);
            CreateTable(server, "CentralDWH", "Sessions_booked", "sid", 1100);
            server.Execute("LocalContact", "CREATE SEQUENCE dbo.SEQ_Sessions_redactions__id AS BIGINT START WITH 4000 INCREMENT BY 1");
            if (withRedactions)
                CreateTable(server, "CentralContact", "Sessions_redactions", "id", 5000);
            return server;
        }

        private static object Sequence(SqlServerStandIn server)
        {
            return server.Execute("LocalContact", "SELECT CAST(current_value AS BIGINT) FROM sys.sequences WHERE name = @p0", "SEQ_Sessions_redactions__id");
        }

        [Fact]
        public void LocalContactReseedsSessionsAndRestartsTheSequence()
        {
            using (var server = LocalContactServer(true))
            {
                var (exitCode, _, log) = Recover($"LOCALCONTACT {server.Server} {server.Server} {server.Server} {server.Server}");

                Assert.Equal(0, exitCode);
                Assert.Contains("finished successfully", log);
                // 1201 is one past CentralContact's 1200, the highest of the seeded Sessions keys
                // 1000, 1200, 900 and 1100.
                Assert.Equal(1201L, NextIdentity(server, "LocalContact", "Sessions", "sid"));
                // 5100 is the central Sessions_redactions maximum 5000 plus 100.
                Assert.Equal(5100L, Sequence(server));
            }
        }

        [Fact]
        public void LocalContactWithoutCentralRedactionsRestartsAboveItsOwnSequence()
        {
            using (var server = LocalContactServer(false))
            {
                var (_, _, log) = Recover($"LOCALCONTACT {server.Server} {server.Server} {server.Server} {server.Server}");

                Assert.Contains("Max CentralContact id (Sessions_redactions tables) = -1", log);
                // With no central redactions table the maximum is logged as -1, and the sequence
                // restarts at its own 4000 plus 100.
                Assert.Equal(4100L, Sequence(server));
            }
        }

        [Fact]
        public void CentralAppReseedsScoresOnlyBelowTheHighestEval()
        {
            using (var server = new SqlServerStandIn())
            {
                server.Execute("master", "CREATE DATABASE CentralApp");
                server.Execute("master", "CREATE DATABASE CentralDWH");
                CreateTable(server, "CentralDWH", "Evals_on_form", "eval_id", 500);
                CreateTable(server, "CentralDWH", "Flags_on_eval", "eval_id", 480);
                CreateTable(server, "CentralApp", "MOverallScore", "score_id", 400);
                var arguments = $"CENTRALAPP nohost nohost {server.Server} {server.Server}";

                var (exitCode, _, log) = Recover(arguments);
                Assert.Equal(0, exitCode);
                Assert.Contains("Max eval_id (500) of centralDWH.dbo.Evals_on_form table used as MAX eval_id.", log);
                // 501 is one past Evals_on_form's 500, which beats Flags_on_eval's 480 and lies
                // above the score table's 400.
                Assert.Equal(501L, NextIdentity(server, "CentralApp", "MOverallScore", "score_id"));

                // Raising the score maximum to 600, above the highest eval 500, makes the second
                // run skip the reseed, so the next key is 601.
                server.Execute("CentralApp", "SET IDENTITY_INSERT dbo.MOverallScore ON; INSERT INTO dbo.MOverallScore (score_id) VALUES (@p0)", 600);
                (_, _, log) = Recover(arguments);
                Assert.Contains("Reseed is not performed", log);
                Assert.Equal(601L, NextIdentity(server, "CentralApp", "MOverallScore", "score_id"));
            }
        }

        [Fact]
        public void ServerErrorIsLoggedAndExitsMinusOne()
        {
            int port;
            using (var server = new SqlServerStandIn())
                port = server.Port;

            var (exitCode, _, log) = Recover($"CENTRALAPP nohost nohost localhost,{port} localhost,{port}");

            Assert.Equal(255, exitCode);
            Assert.Contains("Error: System.Data.SqlClient.SqlException", log);
            Assert.DoesNotContain("finished successfully", log);
        }
    }
}
