/*
 * Runs batch files and executables that are registered by extension, passing each variable value
 * as a quoted argument. It returns the process exit code with an empty message. Under
 * impersonation the command line goes through Common.RunProcess; otherwise the process is started
 * hidden and awaited here.
 */
using System.Data;
using System.Diagnostics;
using System.Text;

namespace InstallerDB
{
    internal class ExecutableCommand : ICommand
    {
        #region Properties

        public bool RetryNeeded { get; set; }
        public string RetryReason { get; set; }

        #endregion

        #region CTor

        public ExecutableCommand()
        {
            RetryNeeded = false;
            RetryReason = string.Empty;
        }

        #endregion

        #region Methods

        public (int exitCode, string misc) Run(ParamArgs paramArgs)
        {
            var variables = new StringBuilder();
            // Only the values are passed, in the dictionary's enumeration order, and keys appear
            // only in the error text. For example, the values a and b c give the argument string
            // "a" "b c", with its leading space.
            if (paramArgs.variables != null && paramArgs.variables.Count > 0)
            {
                foreach (var item in paramArgs.variables)
                {
                    // A null or empty value throws NoNullAllowedException before any process
                    // starts.
                    if (!string.IsNullOrEmpty(item.Value))
                        variables.AppendFormat(" \"{0}\"", item.Value);
                    else
                        throw new NoNullAllowedException(string.Format("Invalid value has received for {0} variable", item.Key));
                }
            }
            if (Common.IsImpersonated)
                return (Common.RunProcess(string.Format("{0} {1}", paramArgs.FilePath, variables)), string.Empty);
            else
            {
                var psi = new ProcessStartInfo(paramArgs.FilePath, variables.ToString())
                {
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var process = Process.Start(psi))
                {
                    // Hides the window handle the process reports, on top of the Hidden start
                    // style.
                    Common.ShowWindow(process.MainWindowHandle, (int)ShowWindowCommands.Hide);
                    process.WaitForExit();
                    return (process.ExitCode, string.Empty);
                }
            }
        }

        public void Register(System.Collections.Generic.IDictionary<string, ICommand> extensions)
        {
            // Dictionary.Add throws on a duplicate key, so no other handler added to the same
            // table may claim these four extensions.
            extensions.Add(".cmd", this);
            extensions.Add(".bat", this);
            extensions.Add(".com", this);
            extensions.Add(".exe", this);
        }

        #endregion
    }
}
