/*
 * Holds the static helpers that the installer's commands share. Per-database settings live as
 * string values under one local-machine registry key. SQL Server checks open Windows-authenticated
 * connections to master and turn any failure into null or false rather than an exception. Log
 * files are rotated before they are written. Child processes are started under another account
 * through P/Invoke. That path needs a call order: a logon token must reach ImpersonationInit
 * before RunProcess runs, because RunProcess reads it from the shared static field on every call.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Xml.Schema;
using Microsoft.Win32;

namespace InstallerDB
{
    /// <summary>
    /// Routines shared by the installer and its commands: stored database properties, versions,
    /// SQL Server checks, log files, passwords and the Windows API used to impersonate.
    /// </summary>
    public static class Common
    {
        #region Properties

        /// <summary>
        /// Set once the installer runs as the configured account; commands then start their
        /// processes through RunProcess under that account.
        /// </summary>
        public static bool IsImpersonated { get; set; }

        /// <summary>
        /// The trailing backslash lets a database name be appended directly, so a database named
        /// Sales maps to ...\Databases\Sales under HKLM; an empty name addresses the Databases key
        /// itself.
        /// </summary>
        private const string DatabasesKey = @"SOFTWARE\Syravex\Databases\";
        /// <summary>
        /// Passed to WaitForSingleObject so that RunProcess blocks with no timeout until the child
        /// exits.
        /// </summary>
        private const uint INFINITE = 0xFFFFFFFF;
        /// <summary>
        /// Without this flag CreateProcessAsUser ignores wShowWindow and the Hide request has no
        /// effect.
        /// </summary>
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        /// <summary>
        /// Stays IntPtr.Zero until ImpersonationInit stores a token. Nothing here closes it, so the
        /// handle must stay open for as long as RunProcess may be called.
        /// </summary>
        private static IntPtr impersonationToken = IntPtr.Zero;

        #endregion

        #region Windows API

        /// <summary>
        /// A network-cleartext logon keeps the credentials with the session, so processes started
        /// with the token can reach network resources such as a remote SQL Server.
        /// </summary>
        public enum LOGON_TYPE
        {
            LOGON32_LOGON_NETWORK_CLEARTEXT = 8
        }

        public enum LOGON_PROVIDER
        {
            LOGON32_PROVIDER_DEFAULT = 0
        }

        /// <summary>
        /// These three enums carry the DuplicateTokenEx arguments that turn a logon token into a
        /// primary token with impersonation level; CreateProcessAsUser accepts only a primary
        /// token.
        /// </summary>
        public enum ACCESS_MASK : uint
        {
            GENERIC_ALL = 0x10000000
        }

        public enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityImpersonation = 2
        }

        public enum TOKEN_TYPE
        {
            TokenPrimary = 1
        }

        /// <summary>
        /// Sequential layout keeps the native field order. nLength must hold the struct's
        /// marshalled size, which RunProcess sets before each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct STARTUPINFO
        {
            public int cb;
            /// <summary>
            /// With no CharSet given, these strings marshal as ANSI, matching the ANSI
            /// CreateProcessAsUser entry point that the default DllImport binds to.
            /// </summary>
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// CreateProcessAsUser fills this struct. The caller owns both handles, and RunProcess
        /// closes them in its finally block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code afterwards. On success
        /// the caller owns the returned token handle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes, int ImpersonationLevel, int TokenType, ref IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        #endregion

        #region Methods

        /// <summary>
        /// Copies each character and then seals the string as read-only, so later AppendChar calls
        /// throw. A null password gives an empty, read-only SecureString.
        /// </summary>
        public static SecureString SetPassword(string password)
        {
            var secure = new SecureString();
            foreach (char c in password ?? string.Empty)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        public static string ConvertToUnsecureString(SecureString securePassword)
        {
            // Copies the secret into unmanaged UTF-16 memory. The finally block zeroes and frees
            // that memory even when building the managed string fails; the returned string itself
            // stays in managed memory.
            IntPtr unmanaged = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
            try
            {
                return Marshal.PtrToStringUni(unmanaged);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }

        /// <summary>
        /// Reads a value stored under HKLM\SOFTWARE\Syravex\Databases\&lt;database&gt;; null when
        /// the key or the value is missing.
        /// </summary>
        public static string GetDBProperty(string database, string name)
        {
            // OpenSubKey opens read-only and gives null for a missing key. The `as string` cast
            // also gives null for a value that is not a string, such as a DWORD.
            using (var key = Registry.LocalMachine.OpenSubKey(DatabasesKey + database))
                return key?.GetValue(name) as string;
        }

        public static void SetDBProperty(string database, string name, string value)
        {
            // CreateSubKey opens or creates the key writable, which under HKLM needs administrator
            // rights. A null value is stored as an empty string, so GetDBProperty then returns ""
            // rather than null.
            using (var key = Registry.LocalMachine.CreateSubKey(DatabasesKey + database))
                key.SetValue(name, value ?? string.Empty);
        }

        /// <summary>
        /// Compares two versions such as "1.0.0.0010": -1, 0 or 1.
        /// </summary>
        public static int Compare(string x, string y)
        {
            return new Version(x).CompareTo(new Version(y));
        }

        public static bool IsAdministrator(IntPtr token)
        {
            // Checks the groups in the given token. A UAC-filtered token carries Administrators
            // only as deny-only, so it reports false even for an administrator.
            return new WindowsPrincipal(new WindowsIdentity(token)).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Loads and compiles the schema; schemaObject is its root element declaration, the type
        /// that the sequence file's root element is validated against.
        /// </summary>
        public static XmlSchemaSet LoadSchema(string path, out XmlSchemaObject schemaObject)
        {
            var schemas = new XmlSchemaSet();
            // A null target namespace makes the set take the namespace declared in the schema
            // file.
            var schema = schemas.Add(null, path);
            schemas.Compile();
            // Elements is filled only by compilation, which is why Compile must come first. First
            // throws when the schema declares no global element.
            schemaObject = schema.Elements.Values.Cast<XmlSchemaElement>().First();
            return schemas;
        }

        /// <summary>
        /// Runs the sequence file's version query on master; null when it gives no value or fails,
        /// as it does before the database exists.
        /// </summary>
        public static string GetVersion(string instance, int port, string query)
        {
            try
            {
                using (var connection = new SqlConnection(MasterConnectionString(instance, port)))
                using (var command = new SqlCommand(query, connection))
                {
                    connection.Open();
                    var value = command.ExecuteScalar();
                    // A query that returns no rows yields null, and a NULL column yields DBNull;
                    // both come back as null.
                    return (value == null || value is DBNull) ? null : value.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether a trusted connection opens and holds the permission to create (install) or
        /// alter (otherwise) databases.
        /// </summary>
        public static bool IsConnectable(string instance, int port, bool forInstall)
        {
            // With NULL securables, HAS_PERMS_BY_NAME checks a server-level permission and returns
            // 1, 0 or NULL.
            var query = forInstall ? "SELECT HAS_PERMS_BY_NAME(NULL, NULL, 'CREATE ANY DATABASE')" : "SELECT HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER ANY DATABASE')";
            try
            {
                using (var connection = new SqlConnection(MasterConnectionString(instance, port)))
                using (var command = new SqlCommand(query, connection))
                {
                    connection.Open();
                    // A NULL result makes Convert.ToInt32 throw on DBNull. The catch turns that,
                    // like any connection failure, into false.
                    return Convert.ToInt32(command.ExecuteScalar()) == 1;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the log's folder when missing and, with keepPrevious, renames an earlier log to
        /// the same name with its last write time before the extension. Returns fileName.
        /// </summary>
        public static string PrepareLogFile(string fileName, bool keepPrevious = true)
        {
            // GetFullPath resolves a bare name such as "setup.log" against the current directory;
            // otherwise GetDirectoryName would give "" and CreateDirectory would throw.
            var directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            if (keepPrevious && File.Exists(fileName))
            {
                // setup.log becomes setup_<yyyyMMdd_HHmmss>.log in the same folder, stamped with
                // its last write time. Two runs over logs written in the same second produce the
                // same name.
                var previous = Path.Combine(directory, string.Format("{0}_{1:yyyyMMdd_HHmmss}{2}", Path.GetFileNameWithoutExtension(fileName), File.GetLastWriteTime(fileName), Path.GetExtension(fileName)));
                // File.Move throws when the target already exists, so an older copy with the same
                // stamp is deleted first.
                if (File.Exists(previous))
                    File.Delete(previous);
                File.Move(fileName, previous);
            }
            return fileName;
        }

        /// <summary>
        /// Keeps the duplicated token that RunProcess starts processes under.
        /// </summary>
        public static void ImpersonationInit(ref IntPtr token)
        {
            // The ref parameter is only read. The handle is stored without being duplicated, so
            // the caller must keep it open.
            impersonationToken = token;
        }

        /// <summary>
        /// Starts the command line under the impersonated account with a hidden window, waits for
        /// it and returns its exit code.
        /// </summary>
        public static int RunProcess(string commandLine)
        {
            // One default SECURITY_ATTRIBUTES serves both the process and the thread: a null
            // descriptor gives default security, and bInheritHandle false keeps the handles
            // non-inheritable.
            var attributes = default(SECURITY_ATTRIBUTES);
            attributes.nLength = (uint)Marshal.SizeOf(attributes);
            var startupInfo = default(STARTUPINFO);
            startupInfo.cb = Marshal.SizeOf(startupInfo);
            startupInfo.dwFlags = STARTF_USESHOWWINDOW;
            startupInfo.wShowWindow = (short)ShowWindowCommands.Hide;

            // With a null application name, the first token of commandLine names the executable.
            // IntPtr.Zero for the environment gives the child the caller's environment, and it
            // starts in this process's current directory.
            if (!CreateProcessAsUser(impersonationToken, null, commandLine, ref attributes, ref attributes, false, 0, IntPtr.Zero, Directory.GetCurrentDirectory(), ref startupInfo, out PROCESS_INFORMATION processInfo))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                WaitForSingleObject(processInfo.hProcess, INFINITE);
                GetExitCodeProcess(processInfo.hProcess, out uint exitCode);
                // GetExitCodeProcess's result is not checked. The uint exit code is cast to int,
                // so codes above int.MaxValue come out negative.
                return (int)exitCode;
            }
            finally
            {
                // Closing both handles releases them without ending the child, which has already
                // exited after the infinite wait.
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
            }
        }

        private static string MasterConnectionString(string instance, int port)
        {
            // A port above -1 gives "instance,port", for example SQL01 and 1433 become
            // "SQL01,1433". A port of -1 passes the instance name as it stands. Integrated
            // security authenticates as the calling Windows identity.
            return new SqlConnectionStringBuilder
            {
                DataSource = port > -1 ? $"{instance},{port}" : instance,
                InitialCatalog = "master",
                IntegratedSecurity = true,
                ApplicationName = "Installer and Patch Infrastructure"
            }.ToString();
        }

        #endregion
    }
}
