/*
 * Bundles the file to run, the SQL Server target, the login details and the named variables that a
 * handler's Run reads.
 */
using System.Collections.Generic;
using System.Security;

namespace InstallerDB
{
    public class ParamArgs
    {
        public string FilePath;
        public string Database;
        public string SqlServerInstanceName;
        public int Port;
        public string UserName;
        public string Domain;
        public SecureString Password;
        public IDictionary<string, string> variables;
    }
}
