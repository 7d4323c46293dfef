/*
 * Commands register themselves into a shared name-keyed table, run on parsed arguments and expose
 * retry state.
 */
using System.Collections.Generic;

namespace InstallerDB
{
    public interface ICommand
    {
        void Register(IDictionary<string, ICommand> extensions);
        (int exitCode, string misc) Run(ParamArgs paramArgs);

        bool RetryNeeded { get; set; }
        string RetryReason { get; set; }
    }
}
