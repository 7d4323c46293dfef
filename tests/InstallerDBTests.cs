/*
 * Exercises InstallerDB's parts in process: version comparison, per-database properties, log
 * preparation, parameter validation in Install, and the login dialog. The static constructor
 * points the registry and data folder at a fresh temporary root before any member is used. All
 * tests therefore share that root. Install builds an InstallerDB with a new InstallContext, turns
 * the SDK off and returns the message of the InstallException that each call must throw.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using InstallerDB;
using Xunit;

namespace Tests
{
    public class InstallerDBTests
    {
        private static readonly string root = Mono.NewFolder();

        static InstallerDBTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            Environment.SetEnvironmentVariable("IMPACT360DATADIR", Path.Combine(root, "data"));
        }

        [Fact]
        public void CompareOrdersVersions()
        {
            // Parts compare as numbers, so 0010 equals 10. The leftmost differing part decides, so
            // 2.0.0.0000 beats 1.9.9.9999.
            Assert.Equal(1, Common.Compare("1.0.0.0010", "1.0.0.0009"));
            Assert.Equal(-1, Common.Compare("1.0.0.0009", "1.0.0.0010"));
            Assert.Equal(0, Common.Compare("2.1.0.0010", "2.1.0.10"));
            Assert.Equal(1, Common.Compare("2.0.0.0000", "1.9.9.9999"));
        }

        [Fact]
        public void DBPropertiesRoundTripThroughTheRegistry()
        {
            Common.SetDBProperty("PropertiesDb", "Path", "/opt/PropertiesDb");

            Assert.Equal("/opt/PropertiesDb", Common.GetDBProperty("PropertiesDb", "Path"));
            // An unset property and an unknown database both give null, not an empty string.
            Assert.Null(Common.GetDBProperty("PropertiesDb", "DataDir"));
            Assert.Null(Common.GetDBProperty("NoSuchDb", "Path"));
        }

        [Fact]
        public void PrepareLogFileKeepsTheEarlierLog()
        {
            var log = Path.Combine(root, "logs", "script.sql.log");
            // The path comes back unchanged; with no earlier file there is nothing to keep.
            Assert.Equal(log, Common.PrepareLogFile(log));
            File.WriteAllText(log, "earlier run");

            // Passing false leaves the earlier log in place.
            Common.PrepareLogFile(log, false);
            Assert.True(File.Exists(log));

            // The default call moves the earlier log to a name starting with script.sql, so
            // exactly one .log file remains, holding the old text.
            Common.PrepareLogFile(log);
            Assert.False(File.Exists(log));
            var kept = Directory.GetFiles(Path.GetDirectoryName(log), "*.log");
            Assert.Single(kept);
            Assert.StartsWith("script.sql", Path.GetFileName(kept[0]));
            Assert.Equal("earlier run", File.ReadAllText(kept[0]));
        }

        private static string Install(params (string Key, string Value)[] parameters)
        {
            var installer = new InstallerDB.InstallerDB { Context = new InstallContext() };
            // Every call runs with the SDK off. The caller's parameters are applied afterwards and
            // may override it.
            installer.Context.Parameters["USEVRNTSDK"] = "false";
            foreach (var (key, value) in parameters)
                installer.Context.Parameters[key] = value;
            return Assert.Throws<InstallException>(() => installer.Install(new Hashtable())).Message;
        }

        [Fact]
        public void ParameterErrorsEndInInstallException()
        {
            // With no parameters the message names DATABASE. A non-numeric DATASIZEINMB is named
            // the same way.
            Assert.Contains("DATABASE", Install());
            Assert.Contains("DATASIZEINMB", Install(("DATABASE", "ParamDb"), ("DATASIZEINMB", "ten")));

            var sequence = Path.Combine(root, "sequence.xml");
            // The version attribute is not a version number, so the file fails schema validation
            // and the message names version.
            File.WriteAllText(sequence, "<Installation_Sequence xmlns='Installation_Sequence_Schema' version='SELECT 1'><Setup_Install><script file_path='a.sql' /></Setup_Install></Installation_Sequence>");
            var message = Install(("DATABASE", "ParamDb"), ("DATADIR", Path.Combine(root, "dataDir")), ("LOGDIR", Path.Combine(root, "logDir")), ("INSTALLATIONSEQUENCEXMLFILE", sequence));
            Assert.Contains("Did not pass validation", message);
            Assert.Contains("version", message);
        }

        [Fact]
        public void LoginFormDialogLogsOnOrSaysSoAndStaysOpen()
        {
            // The expected token is nobody's numeric user id, as the last assertion compares it
            // with UserToken.
            var id = Process.Start(new ProcessStartInfo("id", "-u nobody") { UseShellExecute = false, RedirectStandardOutput = true });
            var nobody = long.Parse(id.StandardOutput.ReadToEnd().Trim());
            var stayedOpen = false;
            using (var dialog = new LoginFormDialog())
            {
                // An unknown account must leave the dialog visible, with no result and a zero
                // token. Correcting the user name and clicking again must close it with OK.
                dialog.Shown += (sender, e) =>
                {
                    dialog.Domain = "WORKGROUP";
                    dialog.UserName = "no_such_account";
                    dialog.Password = "secret";
                    ((Button)dialog.AcceptButton).PerformClick();
                    stayedOpen = dialog.Visible && dialog.DialogResult == DialogResult.None && dialog.UserToken == IntPtr.Zero;
                    dialog.UserName = "nobody";
                    ((Button)dialog.AcceptButton).PerformClick();
                };

                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                Assert.True(stayedOpen);
                Assert.Equal(nobody, dialog.UserToken.ToInt64());
            }
        }

        [Fact]
        public void CancelledLoginLeavesNoTokenAndTheInstallFails()
        {
            var sequence = Path.Combine(root, "login.xml");
            File.WriteAllText(sequence, "<Installation_Sequence xmlns='Installation_Sequence_Schema' version='SELECT 1'><Setup_Install><script version='1.0.0.0001' file_path='a.sql' /></Setup_Install></Installation_Sequence>");
            // Install opens the login dialog modally, so an Idle handler clicks Cancel on every
            // open LoginFormDialog. It is removed in finally so it cannot reach dialogs in other
            // tests.
            EventHandler cancel = (sender, e) =>
            {
                foreach (var dialog in Application.OpenForms.OfType<LoginFormDialog>().ToList())
                    ((Button)dialog.CancelButton).PerformClick();
            };
            Application.Idle += cancel;
            try
            {
                var message = Install(("DATABASE", "LoginDb"), ("DATADIR", Path.Combine(root, "dataDir")), ("LOGDIR", Path.Combine(root, "logDir")), ("INSTALLATIONSEQUENCEXMLFILE", sequence));
                Assert.Contains("Incorrect user token received", message);
            }
            finally
            {
                Application.Idle -= cancel;
            }
        }
    }
}
