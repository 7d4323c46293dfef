/*
 * Drives the installer end to end by running it as a child process with command-line switches.
 * Each test builds a Deployment with an installation sequence of script steps and runs it. It then
 * checks the database contents, the stored per-database properties, the files, the exit code and
 * the output. Step builds the XML for one sequence entry. Installed performs a first install, so
 * the upgrade, uninstall and reference-count tests start from an existing version 1.0.0.0001
 * database. Within one using block the runs go in order, because each run acts on the state the
 * previous run left.
 */
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// InstallerDB's jobs, run through the InstallUtil stand-in as its users run them.
    /// </summary>
    public class InstallerDBRunTests
    {
        /// <summary>
        /// Most tests use this install script. GO splits it into batches, so the database exists
        /// before USE switches to it. DbVersion starts at 1.0.0.0001 with previous_version empty,
        /// so a later downgrade script has a column to restore from.
        /// </summary>
        private const string CreateDatabase = @"CREATE DATABASE $(Database)
GO
USE $(Database)
CREATE TABLE dbo.DbVersion (version NVARCHAR(20), previous_version NVARCHAR(20))
INSERT INTO dbo.DbVersion (version) VALUES ('1.0.0.0001')
CREATE TABLE dbo.Variables (name NVARCHAR(50), value NVARCHAR(200))
";

        /// <summary>
        /// Builds one script element of the sequence XML. An empty database leaves the database
        /// attribute out altogether. The default variables declare only Database, so scripts can
        /// use $(Database). Example: Step("1.0.0.0002", "a.sql") gives &lt;script
        /// version='1.0.0.0002' file_path='a.sql' &gt;&lt;variable name='Database'
        /// /&gt;&lt;/script&gt;.
        /// </summary>
        private static string Step(string version, string file, string database = "", string variables = "<variable name='Database' />")
        {
            return $"<script version='{version}' file_path='{file}' {(database == "" ? "" : $"database='{database}'")}>{variables}</script>";
        }

        /// <summary>
        /// Runs a first install of CreateDatabase against master and registers the upgrade and
        /// uninstall sequences alongside it, so later /ISPATCH and /u runs find them. The extra
        /// arguments follow the Dirs switches. Assert.True gets the run's output as its message, so
        /// a failed install shows why.
        /// </summary>
        private static Deployment Installed(string database, string upgrade = "", string uninstall = "", string arguments = "")
        {
            var deployment = new Deployment(database);
            deployment.Sequence(Step("1.0.0.0001", deployment.Script("install.sql", CreateDatabase), "master"), upgrade, uninstall);
            var (exitCode, output) = deployment.Run($"{deployment.Dirs} {arguments}");
            Assert.True(exitCode == 0, output);
            return deployment;
        }

        [Fact]
        public void FreshInstallCreatesTheDatabaseFillsVariablesAndStoresProperties()
        {
            using (var deployment = new Deployment("FreshDb"))
            {
                // Owner's value UserName is resolved, not copied: the assertion below expects the
                // account name nobody. The software dir variable has only a default, so that
                // default is used. Note's plain value is passed through unchanged.
                var variables = "<variable name='Database' /><variable name='Owner' value='UserName' /><variable name='Impact360SoftwareDir' default='no software dir' /><variable name='Note' value='as written' />";
                // The two identical INSERTs sit in separate GO batches, so the count of 2 checked
                // below shows that both batches ran once each.
                deployment.Sequence(Step("1.0.0.0001", deployment.Script("install.sql", CreateDatabase + "INSERT INTO dbo.Variables VALUES ('Owner', '$(Owner)'), ('SoftwareDir', '$(Impact360SoftwareDir)'), ('Note', '$(Note)')\nGO\nINSERT INTO dbo.Variables VALUES ('Twice', '')\nGO\nINSERT INTO dbo.Variables VALUES ('Twice', '')"), "master", variables));

                var (exitCode, output) = deployment.Run(deployment.Dirs);

                Assert.True(exitCode == 0, output);
                Assert.Equal("1.0.0.0001", deployment.Query("SELECT version FROM dbo.DbVersion"));
                Assert.Equal("nobody", deployment.Query("SELECT value FROM dbo.Variables WHERE name = 'Owner'"));
                Assert.Equal("no software dir", deployment.Query("SELECT value FROM dbo.Variables WHERE name = 'SoftwareDir'"));
                Assert.Equal("as written", deployment.Query("SELECT value FROM dbo.Variables WHERE name = 'Note'"));
                Assert.Equal(2L, deployment.Query("SELECT COUNT(*) FROM dbo.Variables WHERE name = 'Twice'"));
                // A finished install records Path, the per-database DataDir and LogDir, a
                // ReferenceCounter of 0 and the sequence file path as properties. The uninstall
                // test later expects these to be cleared.
                Assert.Equal(deployment.Folder, deployment.Property("Path"));
                Assert.Equal(deployment.Folder + "/Data", deployment.Property("FreshDb_DataDir"));
                Assert.Equal(deployment.Folder + "/Log", deployment.Property("FreshDb_LogDir"));
                Assert.Equal("0", deployment.Property("ReferenceCounter"));
                Assert.Equal(Path.Combine(deployment.Folder, "Scripts", "sequence.xml"), deployment.Property("InstallationSequenceXMLFile"));
                Assert.True(Directory.Exists(deployment.Folder + "/Data") && Directory.Exists(deployment.Folder + "/Log"));
                // The summary log goes under DataDir/Logs/<database>, not under the deployment
                // folder.
                Assert.Contains("Install of FreshDb finished.", File.ReadAllText(Path.Combine(deployment.DataDir, "Logs", "FreshDb", "Summary.log")));
            }
        }

        [Fact]
        public void UpgradeThenUninstallRollBackToThePreviousVersionThenRemoveEverything()
        {
            // The 1.0.0.0001 upgrade step names a file that does not exist, yet the patch run must
            // still exit 0. The step for the already installed version is therefore expected to be
            // passed over. DataDir is declared without a value and resolves to Folder/Data, as
            // checked below.
            var upgrade = Step("1.0.0.0001", "missing.sql") + Step("1.0.0.0002", "upgrade.sql", variables: "<variable name='DataDir' />");
            var uninstall = Step("1.0.0.0001", "uninstall.sql", "master") + Step("1.0.0.0002", "downgrade.sql") + Step("1.0.0.0003", "later.sql");
            // Every file name except missing.sql is rewritten to ../Scripts/<name>, the relative
            // form the other tests also use for sequence steps.
            using (var deployment = Installed("UpgradeDb", upgrade.Replace("'upgrade.sql'", "'../Scripts/upgrade.sql'"), uninstall.Replace("'uninstall.sql'", "'../Scripts/uninstall.sql'").Replace("'downgrade.sql'", "'../Scripts/downgrade.sql'").Replace("'later.sql'", "'../Scripts/later.sql'")))
            {
                // These scripts are written after the install but before the runs that need them.
                // upgrade.sql copies version into previous_version, which downgrade.sql then
                // restores.
                deployment.Script("upgrade.sql", "UPDATE dbo.DbVersion SET previous_version = version, version = '1.0.0.0002'\nINSERT INTO dbo.Variables VALUES ('DataDir', '$(DataDir)')");
                deployment.Script("downgrade.sql", "UPDATE dbo.DbVersion SET version = previous_version, previous_version = NULL");
                deployment.Script("later.sql", "UPDATE dbo.DbVersion SET version = '1.0.0.0003'");
                deployment.Script("uninstall.sql", "DROP DATABASE $(Database)");

                var (exitCode, output) = deployment.Run("/ISPATCH=true");
                Assert.True(exitCode == 0, output);
                Assert.Equal("1.0.0.0002", deployment.Query("SELECT version FROM dbo.DbVersion"));
                Assert.Equal(deployment.Folder + "/Data", deployment.Query("SELECT value FROM dbo.Variables WHERE name = 'DataDir'"));

                (exitCode, output) = deployment.Run("/u");
                Assert.True(exitCode == 0, output);
                Assert.Equal("1.0.0.0001", deployment.Query("SELECT version FROM dbo.DbVersion"));
                // After the first uninstall the database still exists at 1.0.0.0001, so its Path
                // property is kept.
                Assert.Equal(deployment.Folder, deployment.Property("Path"));

                (exitCode, output) = deployment.Run("/u");
                Assert.True(exitCode == 0, output);
                // master still answers while the dropped database throws. The properties read back
                // as empty and the deployment folder holds no .log files.
                Assert.Equal(1L, deployment.Server.Execute("master", "SELECT 1"));
                Assert.ThrowsAny<System.Exception>(() => deployment.Query("SELECT 1"));
                Assert.Equal("", deployment.Property("Path"));
                Assert.Equal("", deployment.Property("UpgradeDb_DataDir"));
                Assert.Empty(Directory.GetFiles(deployment.Folder, "*.log", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void DowngradeReferenceCounterAndSkipExecutionChangeWhatRuns()
        {
            // The install is counted. The second counted install below raises ReferenceCounter to
            // 2; an uncounted install in the first test leaves 0.
            using (var deployment = Installed("CountedDb", uninstall: Step("1.0.0.0001", "../Scripts/uninstall.sql", "master"), arguments: "/USEREFCOUNTER=true"))
            {
                deployment.Script("uninstall.sql", "DROP DATABASE $(Database)");
                Assert.Equal(0, deployment.Run("/USEREFCOUNTER=true " + deployment.Dirs).ExitCode);
                Assert.Equal("2", deployment.Property("ReferenceCounter"));

                // 1.0.0.0000 is below the installed version, and the run fails with exit code 1
                // and output naming the switch.
                var (exitCode, output) = deployment.Run("/u /DOWNGRADE_VERSION=1.0.0.0000");
                Assert.Equal(1, exitCode);
                Assert.Contains("DOWNGRADE_VERSION", output);

                // A counted uninstall with other references left only lowers the counter from 2 to
                // 1 and leaves the database at 1.0.0.0001.
                Assert.Equal(0, deployment.Run("/u /USEREFCOUNTER=true").ExitCode);
                Assert.Equal("1", deployment.Property("ReferenceCounter"));
                Assert.Equal("1.0.0.0001", deployment.Query("SELECT version FROM dbo.DbVersion"));

                // This uninstall brings the count down to zero, and the database is gone
                // afterwards.
                Assert.Equal(0, deployment.Run("/u /USEREFCOUNTER=true").ExitCode);
                Assert.ThrowsAny<System.Exception>(() => deployment.Query("SELECT 1"));
            }
            using (var deployment = new Deployment("SkippedDb"))
            {
                deployment.Sequence(Step("1.0.0.0001", deployment.Script("install.sql", CreateDatabase), "master"));
                // With /SKIPEXECUTION=true no script runs, so no database exists, but the Path
                // property is still stored.
                Assert.Equal(0, deployment.Run("/SKIPEXECUTION=true " + deployment.Dirs).ExitCode);
                Assert.ThrowsAny<System.Exception>(() => deployment.Query("SELECT 1"));
                Assert.Equal(deployment.Folder, deployment.Property("Path"));
            }
        }

        [Fact]
        public void CredentialsComeFromTheSecuredContentAndLoggingGoesOnWithoutTheSdkOrTheLogFolder()
        {
            using (var deployment = new Deployment("SdkDb"))
            {
                Directory.CreateDirectory(deployment.DataDir);
                // With credentials: false the account comes from this file. The domain part is
                // dropped, leaving nobody in the output, and the missing DatabaseUserName key is
                // only logged as Noncritical.
                File.WriteAllText(Path.Combine(deployment.DataDir, "SecuredContent.txt"), "UltraUserName=WORKGROUP\\nobody\nUltraUserPwd=secret\n");
                deployment.Sequence(Step("1.0.0.0001", deployment.Script("install.sql", CreateDatabase), "master"));

                var (exitCode, output) = deployment.Run(deployment.Dirs, credentials: false);

                Assert.True(exitCode == 0, output);
                Assert.Contains("UltraDatabases [Informational] USER parameter is extracted from Framework SDK [nobody]", output);
                Assert.Contains("[Noncritical] Could not obtain \"DatabaseUserName\" key", output);
                Assert.Equal("1.0.0.0001", deployment.Query("SELECT version FROM dbo.DbVersion"));
            }
            using (var deployment = new Deployment("NoSdkDb"))
            {
                // Without the SDK library, /USEVRNTSDK=true makes logger setup fail. The error is
                // written to Summary.log and the install still finishes.
                File.Delete(Path.Combine(deployment.Folder, "bin", "Syravex.SDK.dll"));
                deployment.Sequence(Step("1.0.0.0001", deployment.Script("install.sql", CreateDatabase), "master"));

                var (exitCode, output) = deployment.Run(deployment.Dirs + " /USEVRNTSDK=true");

                Assert.True(exitCode == 0, output);
                var summary = File.ReadAllText(Path.Combine(deployment.DataDir, "Logs", "NoSdkDb", "Summary.log"));
                Assert.Contains("Error occured while logger initialization...", summary);
                Assert.Contains("Install of NoSdkDb finished.", summary);
            }
            using (var deployment = new Deployment("NoLogFolderDb"))
            {
                // A file sits where the data folder should be, so no log folder can be made, yet
                // the install must still succeed.
                File.WriteAllText(deployment.DataDir, "not a folder");
                deployment.Sequence(Step("1.0.0.0001", deployment.Script("install.sql", CreateDatabase), "master"));

                var (exitCode, output) = deployment.Run(deployment.Dirs);

                Assert.True(exitCode == 0, output);
                Assert.Equal("1.0.0.0001", deployment.Query("SELECT version FROM dbo.DbVersion"));
            }
        }

        [Fact]
        public void RegAndExecutableStepsRunAsTheLoggedOnAccount()
        {
            using (var deployment = new Deployment("StepsDb"))
            {
                // Mode 777 lets the step, which runs as another account, write arguments.txt here.
                var shared = Directory.CreateDirectory(Path.Combine(deployment.Root, "shared")).FullName;
                Deployment.Chmod("777", shared);
                var arguments = Path.Combine(shared, "arguments.txt");
                // The .reg step imports this key. The hex dword 0000000a is expected to read back
                // as "10".
                deployment.Script("settings.reg", "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_LOCAL_MACHINE\\SOFTWARE\\Syravex\\StepsDb]\r\n\"Mode\"=\"steps\"\r\n\"Count\"=dword:0000000a\r\n");
                // The script writes its account name, then each argument on its own line, into the
                // file named by its first argument.
                Deployment.Chmod("+x", deployment.Script("step.cmd", "#!/bin/sh\n{ id -un; printf '%s\\n' \"$@\"; } > \"$1\"\n"));
                // The step's variables reach step.cmd as arguments in declaration order: Out,
                // Database, Note. "two words" must arrive as a single argument.
                deployment.Sequence(Step("1.0.0.0001", deployment.Script("install.sql", CreateDatabase), "master")
                    + Step("1.0.0.0002", "../Scripts/settings.reg", variables: "")
                    + Step("1.0.0.0003", "../Scripts/step.cmd", variables: $"<variable name='Out' value='{arguments}' /><variable name='Database' /><variable name='Note' value='two words' />"));

                var (exitCode, output) = deployment.Run(deployment.Dirs);

                Assert.True(exitCode == 0, output);
                // The second argument selects the key the .reg file wrote, as a lower-cased,
                // slash-separated path.
                Assert.Equal("steps", deployment.Property("Mode", "syravex/stepsdb"));
                Assert.Equal("10", deployment.Property("Count", "syravex/stepsdb"));
                // The first line is nobody, which shows the step ran as the logged-on account and
                // not as the test's own account.
                Assert.Equal(new[] { "nobody", arguments, "StepsDb", "two words" }, File.ReadAllLines(arguments));
            }
        }

        [Fact]
        public void FailingStepsNameTheirErrorCodes()
        {
            using (var deployment = new Deployment("FailingDb"))
            {
                // A missing table fails the batch. The output names the InstallException and
                // server error code 208, and the server's message lands in the script path plus
                // ".log".
                var script = deployment.Script("install.sql", "SELECT * FROM dbo.NoSuchTable");
                deployment.Sequence(Step("1.0.0.0001", script, "master"));

                var (exitCode, output) = deployment.Run(deployment.Dirs);

                Assert.Equal(1, exitCode);
                Assert.Contains("InstallException", output);
                Assert.Contains("error code = 208", output);
                Assert.Contains("Invalid object name 'NoSuchTable'", File.ReadAllText(script + ".log"));
            }
            using (var deployment = new Deployment("FailingStepDb"))
            {
                // A step's nonzero exit status, 3 here, is reported as its error code, and the run
                // exits with 1.
                Deployment.Chmod("+x", deployment.Script("step.cmd", "#!/bin/sh\nexit 3\n"));
                deployment.Sequence(Step("1.0.0.0001", "../Scripts/step.cmd", variables: ""));

                var (exitCode, output) = deployment.Run(deployment.Dirs);

                Assert.Equal(1, exitCode);
                Assert.Contains("error code = 3", output);
            }
        }
    }
}
