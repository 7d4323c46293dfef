/*
 * Imports a .reg file by running regedit silently with the /s switch and the quoted file path,
 * then returns regedit's exit code and an empty message. Under impersonation the command line goes
 * through Common.RunProcess; otherwise regedit is started hidden and awaited here.
 */
using System.Diagnostics;

namespace InstallerDB
{
    internal class RegCommand : ICommand
    {
        #region Properties

        public bool RetryNeeded { get; set; }
        public string RetryReason { get; set; }
        /// <summary>
        /// For setup.reg this yields /s "setup.reg"; the quotes keep a path that contains spaces as
        /// a single argument.
        /// </summary>
        private string _cmd = "/s \"{0}\"";

        #endregion

        #region CTor

        public RegCommand()
        {
            RetryNeeded = false;
            RetryReason = string.Empty;
        }

        #endregion

        #region Methods

        public (int exitCode, string misc) Run(ParamArgs paramArgs)
        {
            // ParamArgs.variables is not read by this handler.
            if (Common.IsImpersonated)
                return (Common.RunProcess(string.Format("regedit {0}", string.Format(_cmd, paramArgs.FilePath))), string.Empty);
            else
            {
                var psi = new ProcessStartInfo("regedit", string.Format(_cmd, paramArgs.FilePath))
                {
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var process = Process.Start(psi))
                {
                    Common.ShowWindow(process.MainWindowHandle, (int)ShowWindowCommands.Hide);
                    process.WaitForExit();
                    return (process.ExitCode, string.Empty);
                }
            }
        }

        public void Register(System.Collections.Generic.IDictionary<string, ICommand> extensions)
        {
            extensions.Add(".reg", this);
        }

        #endregion
    }
}
