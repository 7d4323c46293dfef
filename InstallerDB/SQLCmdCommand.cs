/*
 * Runs a .sql script through the sqlcmd utility with Windows authentication, writing sqlcmd's
 * output to a log file beside the script. On a nonzero exit it scans that log for sqlcmd's
 * internal ExecuteSqlCmd error. If the error is found, it sets RetryNeeded and RetryReason so a
 * caller can tell that a rerun is wanted.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace InstallerDB
{
    internal class SqlCmdCommand : ICommand
    {
        #region Properties

        public bool RetryNeeded { get; set; }
        public string RetryReason { get; set; }
        /// <summary>
        /// Matches "Sqlcmd:", later "ExecuteSqlCmd", and later a colon, without regard to case. The
        /// parentheses form a regex group, not literal parentheses. For example, "Sqlcmd: Error:
        /// Internal error at ExecuteSqlCmd (Reason: Unspecified error)." matches because of the
        /// colon after Reason.
        /// </summary>
        private const string InternalErrorMessage = @"Sqlcmd:.*ExecuteSqlCmd.*(.*:.*)";

        #endregion

        #region CTor

        public SqlCmdCommand()
        {
            RetryNeeded = false;
            RetryReason = string.Empty;
        }

        #endregion

        #region Methods

        public (int exitCode, string misc) Run(ParamArgs paramArgs)
        {
            var exitCode = 0;
            var variables = new StringBuilder();
            // A port of -1 or below leaves the bare instance name. Instance inst with port 1433
            // gives inst,1433, which is the form sqlcmd's -S takes for an explicit port.
            var server = paramArgs.Port > -1 ? $"{paramArgs.SqlServerInstanceName},{paramArgs.Port}" : paramArgs.SqlServerInstanceName;
            var cmdFileName = Common.PrepareLogFile($"{paramArgs.FilePath}.log");

            // -E uses the current Windows identity and -o sends all output to the log. -b makes
            // sqlcmd exit nonzero on a script error, which the exit-code check below relies on.
            variables.AppendFormat("-S \"{0}\" -d \"{1}\" -E -i \"{2}\" -o \"{3}\" -b",
                                    server,
                                    paramArgs.Database,
                                    paramArgs.FilePath,
                                    cmdFileName);

            if (paramArgs.variables != null && paramArgs.variables.Count > 0)
            {
                // Builds a single -v switch followed by name="value" pairs. For example, {Db: X,
                // Ver: 2} appends  -v Db="X" Ver="2".
                variables.Append(" -v");
                foreach (var item in paramArgs.variables)
                {
                    if (!string.IsNullOrEmpty(item.Value))
                        variables.AppendFormat(" {0}=\"{1}\"", item.Key, item.Value);
                    else
                        throw new NoNullAllowedException(string.Format("Invalid value has received for {0} variable", item.Key));
                }
            }
            if (Common.IsImpersonated)
                exitCode = Common.RunProcess(string.Format("SQLCMD {0}", variables));
            else
            {
                var psi = new ProcessStartInfo("SQLCMD", variables.ToString())
                {
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var process = Process.Start(psi))
                {
                    Common.ShowWindow(process.MainWindowHandle, (int)ShowWindowCommands.Hide);
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }

            // The log is read only after a failure, and only if sqlcmd created it. Once
            // RetryNeeded is set, nothing in this class clears it.
            if (exitCode != 0)
            {
                var logFile = new FileInfo(cmdFileName);
                if (logFile.Exists)
                {
                    using (var reader = logFile.OpenText())
                        if (Regex.IsMatch(reader.ReadToEnd(), InternalErrorMessage, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        {
                            RetryReason = "An error occurred: \"Sqlcmd: Error: Internal error at ExecuteSqlCmd (Reason: Unspecified error).\"";
                            RetryNeeded = true;
                        }
                }
            }
            // The message is always empty here, so failure shows only through the exit code and
            // the retry properties.
            return (exitCode, string.Empty);
        }

        public void Register(System.Collections.Generic.IDictionary<string, ICommand> extensions)
        {
            // TSQLCommand registers the same key, so only one of the two can be added to a single
            // table.
            extensions.Add(".sql", this);
        }

        #endregion
    }
}
