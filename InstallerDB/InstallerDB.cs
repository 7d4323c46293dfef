/*
 * Installs, upgrades or uninstalls a SQL Server database when the .NET install host calls Install
 * or Uninstall, by running the script files listed in a schema-validated installation-sequence XML
 * file. Each entry point parses Context.Parameters in a fixed order: ParseParamatersCore first,
 * since it creates the logger, then ParseParameters. It then works out the data, log and install
 * folders, and LoadXML, BeginImpersonation, DefineVersion and Process run in turn. DefineVersion
 * sets the MinRangeVersion/MaxRangeVersion window that Process uses to choose scripts. Folders,
 * instance, port and a reference counter are kept between runs through Common.SetDBProperty and
 * Common.GetDBProperty. The logon handles are shared through the static fields of
 * ImpersonatedUser, which BeginImpersonation opens and EndImpersonation closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Schema;

namespace InstallerDB
{
    /// <summary>
    /// With RunInstaller(true), installer tools that scan this assembly create this class and call
    /// its Install, Commit, Rollback and Uninstall overrides.
    /// </summary>
    [RunInstallerAttribute(true)]
    public class InstallerDB : Installer
    {
        #region Properties
        /// <summary>
        /// Trailing backslashes are trimmed when it is set. A patch may leave it unset, and Install
        /// then reads the value stored under ParentDatabase by an earlier install.
        /// </summary>
        public string DataDir { get; private set; }
        /// <summary>
        /// Set and stored the same way as DataDir, under the key "&lt;Database&gt;_LogDir".
        /// </summary>
        public string LogDir { get; private set; }
        /// <summary>
        /// Folder of the executing assembly. The XSD is loaded from here, relative sequence-file
        /// paths resolve against it, and the install folder is derived from its parent.
        /// </summary>
        private string CurrentDir { get; set; }
        /// <summary>
        /// Logon account for BeginImpersonation. It comes from USER, from the SDK secured content,
        /// or from the login dialog, tried in that order.
        /// </summary>
        public string UserName { get; private set; }
        public SecureString Password { get; private set; }
        public string Domain { get; private set; }
        /// <summary>
        /// Not used for logon here. Like every public property it can be referenced by name from a
        /// sequence-file variable, through reflection in Process.
        /// </summary>
        public string ApplicationUserName { get; private set; }
        public SecureString ApplicationPassword { get; private set; }
        public string ApplicationDomain { get; private set; }
        public string Database { get; private set; }
        public string SqlServerInstanceName { get; private set; }
        /// <summary>
        /// -1 means no port was supplied. The value is passed unchanged to Common.IsConnectable,
        /// Common.GetVersion and each script's ParamArgs.
        /// </summary>
        public int Port { get; private set; }
        public string InstallationSequenceXMLFile { get; private set; }
        /// <summary>
        /// Stays null unless DATASIZEINMB parses as an integer.
        /// </summary>
        public int? DataSizeInMB { get; private set; }
        public int? LogFileSizeInMB { get; private set; }
        /// <summary>
        /// Set by DefineVersion, normally to the highest script version for the current activity.
        /// </summary>
        public string CurrentDBVersion { get; private set; }
        /// <summary>
        /// Process keeps a script only when Common.Compare places its version above MinRangeVersion
        /// and not above MaxRangeVersion.
        /// </summary>
        public string MinRangeVersion { get; set; }
        public string MaxRangeVersion { get; set; }
        /// <summary>
        /// Key under which the shared properties are stored: instance, port and the per-database
        /// folders. It equals Database unless PARENTDATABASE is given.
        /// </summary>
        private string ParentDatabase { get; set; }
        /// <summary>
        /// When true, each install adds one to the stored counter and each uninstall takes one
        /// away. Scripts then run on uninstall only once the counter falls below 1.
        /// </summary>
        private bool UseReferenceCounter { get; set; }
        public string InstallDir { get; private set; }
        public bool IsPatch { get; set; }
        public bool SkipExecution { get; set; }
        public bool UseSyravexSDK { get; private set; }
        public string Impact360SoftwareDir { get; private set; }
        public string Impact360DataDir { get; private set; }
        public bool DropDatabaseOnUninstall { get; set; }
        public string MachineName { get; private set; }
        /// <summary>
        /// Marker for "no version could be read from the database". Uninstall clears stored
        /// properties and files only when MinRangeVersion equals it.
        /// </summary>
        private const string DEFAULT_VERSION = "1.0.0.0000";
        /// <summary>
        /// Its enum name is also the XML element name under which DefineVersion looks for script
        /// elements.
        /// </summary>
        private Activity CurrentActivity { get; set; }
        /// <summary>
        /// Namespace added to every element name looked up in the sequence file.
        /// </summary>
        private XNamespace NameSpace { get; set; }
        /// <summary>
        /// Host part of SqlServerInstanceName. It is compared by resolved address with the local
        /// host to decide whether folders are created or deleted here.
        /// </summary>
        private string ServerNameOnly;
        private string DowngradeVersion { get; set; }
        /// <summary>
        /// Value of the "ReferenceCounter" database property, adjusted by one when
        /// UseReferenceCounter is set.
        /// </summary>
        private int ReferenceCounter;
        private bool Impersonate { get; set; }
        /// <summary>
        /// Root of the sequence file. LoadXML sets it and DefineVersion reads it, so LoadXML must
        /// run first.
        /// </summary>
        private XElement xmlMainElement = null;

        #endregion

        /// <summary>
        /// Sets the defaults that the parameter parsers may later override. The defaults are a
        /// local instance, no port, no sizes, impersonation on and SDK credentials on.
        /// </summary>
        public InstallerDB()
        {
            // The string converts implicitly to an XNamespace.
            NameSpace = "Installation_Sequence_Schema";
            ReferenceCounter = 0;
            UseReferenceCounter = false;
            SqlServerInstanceName = "(local)";
            // Matches the "(local)" default instance, so the local-folder test passes when no
            // instance is given.
            ServerNameOnly = Dns.GetHostName();
            Port = -1;
            DataSizeInMB = null;
            LogFileSizeInMB = null;
            Impersonate = true;
            Password = new SecureString();
            ApplicationPassword = new SecureString();
            CurrentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Makes the assembly folder the process working directory until Install or Uninstall
            // moves it to the install folder.
            Directory.SetCurrentDirectory(CurrentDir);

            // Both values are null when the environment variable is unset. Impact360DataDir forms
            // the root of the per-database log path.
            Impact360SoftwareDir = Environment.GetEnvironmentVariable("IMPACT360SOFTWAREDIR");
            Impact360DataDir = Environment.GetEnvironmentVariable("IMPACT360DATADIR");
            MachineName = Environment.MachineName;

            UseSyravexSDK = true; // set to true by default
            IsPatch = false;
            SkipExecution = false;
            DropDatabaseOnUninstall = false;
            // Designer hook that only creates the components container.
            InitializeComponent();
        }

        #region Parameters
        /// <summary>
        /// Reads the optional parameters, each taken only when present and non-empty. For folders,
        /// instance and port the specific name wins over its COMMON_ variant. Values that fail to
        /// parse throw ArgumentException with the parameter name. Uninstall calls it after loading
        /// stored values, so any parameter passed on the command line overrides what was stored.
        /// </summary>
        protected virtual void ParseParameters()
        {
            const string Msg = "An error occured while parsing parameters. ";

            // DATADIR wins when both are given. When neither is given DataDir stays unset, and
            // Install then demands it unless this is a patch.
            if (Context.Parameters.ContainsKey("DATADIR") && Context.Parameters["DATADIR"].Length != 0)
            {
                SetDataDirectory(Msg, Context.Parameters["DATADIR"], "DATADIR");
            }
            else if (Context.Parameters.ContainsKey("COMMON_DATADIR") && Context.Parameters["COMMON_DATADIR"].Length != 0)
            {
                SetDataDirectory(Msg, Context.Parameters["COMMON_DATADIR"], "COMMON_DATADIR");
            }

            if (Context.Parameters.ContainsKey("LOGDIR") && Context.Parameters["LOGDIR"].Length != 0)
            {
                SetLogDirectory(Msg, Context.Parameters["LOGDIR"], "LOGDIR");
            }
            else if (Context.Parameters.ContainsKey("COMMON_LOGDIR") && Context.Parameters["COMMON_LOGDIR"].Length != 0)
            {
                SetLogDirectory(Msg, Context.Parameters["COMMON_LOGDIR"], "COMMON_LOGDIR");
            }

            // For example "512" gives 512, while "abc" throws instead of keeping the default.
            if (Context.Parameters.ContainsKey("DATASIZEINMB") && Context.Parameters["DATASIZEINMB"].Length != 0)
            {
                int Value = 0;
                if (Int32.TryParse(Context.Parameters["DATASIZEINMB"], out Value))
                {
                    DataSizeInMB = Value;
                }
                else
                {
                    throw new ArgumentException(Msg, "DATASIZEINMB");
                }

                LoggerWrap.InformationalMsg("DATASIZEINMB parameter is provided in Context [{0}]", this.DataSizeInMB);
            }

            if (Context.Parameters.ContainsKey("LOGSIZEINMB") && Context.Parameters["LOGSIZEINMB"].Length != 0)
            {
                int Value = 0;
                if (Int32.TryParse(Context.Parameters["LOGSIZEINMB"], out Value))
                {
                    LogFileSizeInMB = Value;
                }
                else
                {
                    throw new ArgumentException(Msg, "LOGSIZEINMB");
                }

                LoggerWrap.InformationalMsg("LOGSIZEINMB parameter is provided in Context [{0}]", this.LogFileSizeInMB);
            }

            if (Context.Parameters.ContainsKey("USER") && Context.Parameters["USER"].Length != 0)
            {
                UserName = Context.Parameters["USER"];
                LoggerWrap.InformationalMsg("USER parameter is provided in Context [{0}]", this.UserName);
            }

            if (Context.Parameters.ContainsKey("PASSWORD") && Context.Parameters["PASSWORD"].Length != 0)
            {
                // The plain text goes straight into a SecureString, and the log shows only a mask.
                Password = Common.SetPassword(Context.Parameters["PASSWORD"]);
                LoggerWrap.InformationalMsg("PASSWORD parameter is provided in Context [**********]");
            }

            if (Context.Parameters.ContainsKey("DOMAIN") && Context.Parameters["DOMAIN"].Length != 0)
            {
                Domain = Context.Parameters["DOMAIN"];
                LoggerWrap.InformationalMsg("DOMAIN parameter is provided in Context [{0}]", this.Domain);
            }

            if (Context.Parameters.ContainsKey("APPLICATIONUSER") && Context.Parameters["APPLICATIONUSER"].Length != 0)
            {
                ApplicationUserName = Context.Parameters["APPLICATIONUSER"];
                LoggerWrap.InformationalMsg("APPLICATIONUSER parameter is provided in Context [{0}]", this.ApplicationUserName);
            }

            if (Context.Parameters.ContainsKey("APPLICATIONPASSWORD") && Context.Parameters["APPLICATIONPASSWORD"].Length != 0)
            {
                ApplicationPassword = Common.SetPassword(Context.Parameters["APPLICATIONPASSWORD"]);
                LoggerWrap.InformationalMsg("APPLICATIONPASSWORD parameter is provided in Context [**********]");
            }

            if (Context.Parameters.ContainsKey("APPLICATIONDOMAIN") && Context.Parameters["APPLICATIONDOMAIN"].Length != 0)
            {
                ApplicationDomain = Context.Parameters["APPLICATIONDOMAIN"];
                LoggerWrap.InformationalMsg("APPLICATIONDOMAIN parameter is provided in Context [{0}]", this.ApplicationDomain);
            }

            // Priority Logic
            // If SQLSERVERINSTANCENAME is passed in this use it
            // Else if COMMON_SQLSERVERINSTANCENAME is passed in use it
            // Else use our default 
            if (Context.Parameters.ContainsKey("SQLSERVERINSTANCENAME") && Context.Parameters["SQLSERVERINSTANCENAME"].Length != 0)
            {
                // Also re-derives ServerNameOnly, so this must run before the local-folder checks
                // in Install.
                SetSqlInstanceName(Context.Parameters["SQLSERVERINSTANCENAME"], "SQLSERVERINSTANCENAME");
            }
            else if (Context.Parameters.ContainsKey("COMMON_SQLSERVERINSTANCENAME") && Context.Parameters["COMMON_SQLSERVERINSTANCENAME"].Length != 0)
            {
                SetSqlInstanceName(Context.Parameters["COMMON_SQLSERVERINSTANCENAME"], "COMMON_SQLSERVERINSTANCENAME");
            }
            else
            {
                LoggerWrap.InformationalMsg("COMMON_SQLSERVERINSTANCENAME parameter was not provided in Context. Using default value: {0}", this.SqlServerInstanceName);
            }

            // Priority Logic
            // If PORT is passed in this use it
            // Else if COMMON_PORT is passed in use it
            // Else use our default 
            if (Context.Parameters.ContainsKey("PORT") && Context.Parameters["PORT"].Length != 0)
            {
                SetSqlPort(Msg, Context.Parameters["PORT"], "PORT");
            }
            else if (Context.Parameters.ContainsKey("COMMON_PORT") && Context.Parameters["COMMON_PORT"].Length != 0)
            {
                SetSqlPort(Msg, Context.Parameters["COMMON_PORT"], "COMMON_PORT");
            }
            else
            {
                // Reached when neither port parameter is given, leaving -1 unless Uninstall has
                // already loaded a stored port.
                LoggerWrap.InformationalMsg("COMMON_PORT parameter was not provided in Context. Using default value: {0}", this.Port);
            }
        }

        /// <summary>
        /// Trims trailing backslashes, so "D:\Logs\\" becomes "D:\Logs". A missing folder is only
        /// logged verbosely, because Install creates it when the server is local.
        /// </summary>
        private void SetLogDirectory(string Msg, string Directory, string ParameterName)
        {
            LogDir = Directory.TrimEnd('\\');

            LoggerWrap.InformationalMsg("{0} parameter is provided in Context [{1}]", ParameterName, this.LogDir);

            // We don't throw an exception here because the installer should be able to create the directories
            if (!System.IO.Directory.Exists(LogDir))
            {
                LoggerWrap.VerboseMsg(Msg + string.Format("The directory \"{0}\" does not exist.", this.LogDir));
            }
        }

        /// <summary>
        /// Same as SetLogDirectory but for DataDir.
        /// </summary>
        private void SetDataDirectory(string Msg, string Directory, string ParameterName)
        {
            DataDir = Directory.TrimEnd('\\');

            LoggerWrap.InformationalMsg("{0} parameter is provided in Context [{1}]", ParameterName, this.DataDir);

            // We don't throw an exception here because the installer should be able to create the directories
            if (!System.IO.Directory.Exists(DataDir))
            {
                LoggerWrap.VerboseMsg(Msg + string.Format("The directory \"{0}\" does not exist.", this.DataDir));
            }
        }

        /// <summary>
        /// Stores the instance and keeps the text before the last backslash as the server name:
        /// "SRV\INST" gives "SRV", and a name without a backslash is kept whole. The aliases ".",
        /// "(local)" and "localhost" are replaced by the local host name, so "(local)\SQL" gives
        /// that host name.
        /// </summary>
        private void SetSqlInstanceName(string SqlInstanceName, string ParameterName)
        {
            SqlServerInstanceName = SqlInstanceName;
            ServerNameOnly = Regex.Match(SqlServerInstanceName, @"(^.+(?=\\))|(^.+(?!\\))").Value; // extracts server name from the instance name. Either from \\ or until the end of the string
            if (ServerNameOnly.Equals(".") || ServerNameOnly.Equals("(local)", StringComparison.OrdinalIgnoreCase) || ServerNameOnly.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                ServerNameOnly = Dns.GetHostName();
            }

            LoggerWrap.InformationalMsg("{0} parameter is provided in Context [{1}]", ParameterName, this.SqlServerInstanceName);
            LoggerWrap.InformationalMsg("Sql Server Name Only: [{0}]", ServerNameOnly);
        }

        /// <summary>
        /// Stores the port, for example "1433" gives 1433. Non-numeric text throws
        /// ArgumentException with the parameter name.
        /// </summary>
        private void SetSqlPort(string Msg, string Port, string ParameterName)
        {
            int Value = 0;

            if (Int32.TryParse(Port, out Value))
            {
                this.Port = Value;
            }
            else
            {
                throw new ArgumentException(Msg, ParameterName);
            }

            LoggerWrap.InformationalMsg("{0} parameter is provided in Context [{1}]", ParameterName, this.Port);
        }

        /// <summary>
        /// Must run before ParseParameters and before any logging, because it creates the logger
        /// instance. It also fills Database, ParentDatabase, the sequence file, version limits and
        /// the boolean switches.
        /// </summary>
        protected virtual void ParseParamatersCore()
        {
            const string Msg = "An error occured while parsing parameters. ";

            // Parsed before DATABASE because the choice of logger depends on it.
            if (Context.Parameters.ContainsKey("USEVRNTSDK") && Context.Parameters["USEVRNTSDK"].Length != 0)
            {// setting (use/not use) the framework SDK. By default - use it
                bool Value = false;
                if (Boolean.TryParse(Context.Parameters["USEVRNTSDK"], out Value))
                {
                    UseSyravexSDK = Value;
                }
                else
                {
                    throw new ArgumentException(Msg, "USEVRNTSDK");
                }
            }

            if (Context.Parameters.ContainsKey("DATABASE") && Context.Parameters["DATABASE"].Length != 0)
            {// We should set the database first since if the configration file is not found we will need to log to a file
                // ParentDatabase starts equal to Database, so by default every property is stored
                // under one key.
                Database = Context.Parameters["DATABASE"];
                // we set parent database to current name of database, but it could also be passed from the context of the installer
                ParentDatabase = Database;
                // Setup custom instance of the logger
                LoggerWrap.CustomInstance(UseSyravexSDK, $@"{Impact360DataDir}\Logs\{Database}");
            }
            else
            {
                // A default logger is still created before throwing, so the caller's catch can log
                // the error and its finally can dispose the logger.
                LoggerWrap.CustomInstance(UseSyravexSDK);
                throw new ArgumentException(Msg, "DATABASE");
            }

            LoggerWrap.VerboseMsg("Start parameters parsing");
            LoggerWrap.InformationalMsg("DATABASE parameter is provided in Context [{0}]", this.Database);

            if (Context.Parameters.ContainsKey("USEREFCOUNTER") && Context.Parameters["USEREFCOUNTER"].Length != 0)
            {
                bool Value = false;
                if (Boolean.TryParse(Context.Parameters["USEREFCOUNTER"], out Value))
                {
                    UseReferenceCounter = Value;
                }
                else
                {
                    throw new ArgumentException(Msg, "USEREFCOUNTER");
                }

                LoggerWrap.InformationalMsg("USEREFCOUNTER parameter is provided in Context [{0}]", this.UseReferenceCounter);
            }

            if (Context.Parameters.ContainsKey("PARENTDATABASE") && Context.Parameters["PARENTDATABASE"].Length != 0)
            {
                ParentDatabase = Context.Parameters["PARENTDATABASE"];
                LoggerWrap.InformationalMsg("PARENTDATABASE parameter is provided in Context [{0}]", this.ParentDatabase);
            }

            if (Context.Parameters.ContainsKey("INSTALLATIONSEQUENCEXMLFILE") && Context.Parameters["INSTALLATIONSEQUENCEXMLFILE"].Length != 0)
            {
                // A relative name is joined to CurrentDir, the assembly folder, not to the process
                // working directory.
                if (Path.IsPathRooted(Context.Parameters["INSTALLATIONSEQUENCEXMLFILE"]))
                {
                    InstallationSequenceXMLFile = Context.Parameters["INSTALLATIONSEQUENCEXMLFILE"];
                }
                else
                {
                    InstallationSequenceXMLFile = CurrentDir + "\\" + Context.Parameters["INSTALLATIONSEQUENCEXMLFILE"];
                }

                if (!string.IsNullOrEmpty(InstallationSequenceXMLFile))
                {
                    // FullName normalizes the path, so a name such as "..\Seq.xml" becomes an
                    // absolute path with the ".." removed.
                    FileInfo fileInfo = new FileInfo(InstallationSequenceXMLFile);
                    InstallationSequenceXMLFile = fileInfo.FullName;
                }

                LoggerWrap.InformationalMsg("INSTALLATIONSEQUENCEXMLFILE parameter is provided in Context [{0}]", this.InstallationSequenceXMLFile);
            }

            if (Context.Parameters.ContainsKey("DOWNGRADE_VERSION") && Context.Parameters["DOWNGRADE_VERSION"].Length != 0)
            {
                DowngradeVersion = Context.Parameters["DOWNGRADE_VERSION"];
                Version version;
                // Only the format is checked. Version.TryParse needs two to four numeric parts, so
                // "1.0.0.0000" passes and "1" throws.
                if (Version.TryParse(DowngradeVersion, out version))
                {
                    LoggerWrap.InformationalMsg("DOWNGRADE_VERSION parameter is provided in Context [{0}]", this.DowngradeVersion);
                }
                else
                {
                    throw new ArgumentException(Msg, "DOWNGRADE_VERSION");
                }
            }

            if (Context.Parameters.ContainsKey("MIN_VERSION") && Context.Parameters["MIN_VERSION"].Length != 0)
            {
                // Seeds the lower bound of the window. On install or upgrade DefineVersion may
                // lower it to the version read from the database.
                MinRangeVersion = Context.Parameters["MIN_VERSION"];
                Version version;
                if (Version.TryParse(MinRangeVersion, out version))
                {
                    LoggerWrap.InformationalMsg("MIN_VERSION parameter is provided in Context [{0}]", this.MinRangeVersion);
                }
                else
                {
                    throw new ArgumentException(Msg, "MIN_VERSION");
                }
            }

            if (Context.Parameters.ContainsKey("IMPERSONATE") && Context.Parameters["IMPERSONATE"].Length != 0)
            {
                if (!Boolean.TryParse(Context.Parameters["IMPERSONATE"], out Boolean impersonate))
                {
                    throw new ArgumentException(Msg, "IMPERSONATE");
                }

                Impersonate = impersonate;
                LoggerWrap.InformationalMsg("IMPERSONATE parameter is provided in Context [{0}]", this.Impersonate);
            }

            if (Context.Parameters.ContainsKey("ISPATCH") && Context.Parameters["ISPATCH"].Length != 0)
            {
                bool Value = false;
                if (Boolean.TryParse(Context.Parameters["ISPATCH"], out Value))
                {
                    IsPatch = Value;
                }
                else
                {
                    throw new ArgumentException(Msg, "ISPATCH");
                }

                LoggerWrap.InformationalMsg("ISPATCH parameter is provided in Context [{0}]", this.IsPatch);
            }

            if (Context.Parameters.ContainsKey("SKIPEXECUTION") && Context.Parameters["SKIPEXECUTION"].Length != 0)
            {
                bool Value = false;
                if (Boolean.TryParse(Context.Parameters["SKIPEXECUTION"], out Value))
                {
                    SkipExecution = Value;
                }
                else
                {
                    throw new ArgumentException(Msg, "SKIPEXECUTION");
                }

                LoggerWrap.InformationalMsg("SKIPEXECUTION parameter is provided in Context [{0}]", this.SkipExecution);
            }

            if (Context.Parameters.ContainsKey("DROPDATABASE") && Context.Parameters["DROPDATABASE"].Length != 0)
            {
                // Only Uninstall sets CurrentActivity before calling this method, and IsPatch has
                // already been parsed above. Outside an uninstall of a non-patch, the value is
                // only logged.
                if ((this.CurrentActivity == Activity.Setup_Uninstall) && !IsPatch)
                {
                    bool Value = false;
                    if (Boolean.TryParse(Context.Parameters["DROPDATABASE"], out Value))
                    {
                        DropDatabaseOnUninstall = Value;
                    }
                    else
                    {
                        throw new ArgumentException(Msg, "DROPDATABASE");
                    }

                    LoggerWrap.InformationalMsg("DROPDATABASE parameter is provided in Context [{0}]", this.DropDatabaseOnUninstall);
                }
                else
                {
                    LoggerWrap.InformationalMsg("DROPDATABASE parameter is provided in Context, but it is valid only during setup uninstall custom action");
                }
            }
        }
        #endregion

        // https://msdn.microsoft.com/en-us/library/system.configuration.install.transactedinstaller.install(v=vs.110).aspx
        public override void Install(IDictionary stateSaver)
        {
            // The base installer runs first, then this class's own work.
            base.Install(stateSaver);

            try
            {
                // The order matters: the logger and Database must exist before ParseParameters
                // logs anything.
                ParseParamatersCore();
                ParseParameters();

                // decide on an activity type
                CurrentActivity = this.IsPatch ? Activity.Setup_Upgrade : Activity.Setup_Install;

                const string Msg = "An error occured while parsing parameters. ";

                // CurrentActivity has just been set from IsPatch. A patch may omit the folders and
                // reuse those stored under ParentDatabase; a fresh install must supply them.
                if (String.IsNullOrEmpty(DataDir))
                {
                    if (IsPatch)
                    {
                        DataDir = Common.GetDBProperty(ParentDatabase, Database + "_DataDir");
                    }
                    else
                    {
                        throw new ArgumentException(Msg, "DATADIR");
                    }
                }

                if (String.IsNullOrEmpty(LogDir))
                {
                    if (IsPatch)
                    {
                        LogDir = Common.GetDBProperty(ParentDatabase, Database + "_LogDir");
                    }
                    else
                    {
                        throw new ArgumentException(Msg, "LOGDIR");
                    }
                }

                // Required because LoadXML reads this file, unless SkipExecution is set.
                if (String.IsNullOrEmpty(InstallationSequenceXMLFile))
                {
                    throw new ArgumentException(Msg, "INSTALLATIONSEQUENCEXMLFILE");
                }

                if (String.IsNullOrEmpty(Database))
                {
                    throw new ArgumentException(Msg, "DATABASE");
                }

                LoggerWrap.VerboseMsg("Install of {0} called.", this.Database);

                {
                    // Compares only the first address each name resolves to. Folders are created
                    // only when the SQL server is this machine, otherwise they are just logged. A
                    // name that does not resolve throws, which ends up as an InstallException.
                    bool isLocalhost = Dns.GetHostAddresses(ServerNameOnly)[0].ToString() == Dns.GetHostAddresses(Dns.GetHostName())[0].ToString();

                    if (isLocalhost)
                    {
                        try
                        {
                            if (!Directory.Exists(DataDir))
                            {
                                // CreateDirectory also creates any missing parent folders.
                                Directory.CreateDirectory(DataDir);
                            }

                            if (!Directory.Exists(LogDir))
                            {
                                Directory.CreateDirectory(LogDir);
                            }
                        }
                        catch (DirectoryNotFoundException dnfe)
                        {
                            // The error is logged and rethrown, and the outer catch wraps it in an
                            // InstallException.
                            LoggerWrap.NoncriticalMsg("An error occured while creating a directory: {0}{1}", Environment.NewLine, dnfe.Message);
                            throw dnfe;
                        }
                        catch (Exception e)
                        {
                            LoggerWrap.NoncriticalMsg("An error occured while creating a directory.");
                            throw e;
                        }
                    }
                    else
                    {
                        LoggerWrap.NoncriticalMsg("Skipping creating directories {0}\"{1}\"{0}\"{2}\"", Environment.NewLine, DataDir, LogDir);
                    }
                }

                // A missing or non-numeric stored value counts as 0. With USEREFCOUNTER=true a
                // stored "2" becomes 3, which is written back at the end of the install.
                if (int.TryParse(Common.GetDBProperty(Database, "ReferenceCounter"), out int counter))
                {
                    ReferenceCounter = counter;
                }
                else
                {
                    ReferenceCounter = 0;
                }

                if (UseReferenceCounter)
                {
                    ++ReferenceCounter;
                }

                // When Database differs from ParentDatabase, the name of the folder above
                // CurrentDir is swapped for Database. For example, CurrentDir "C:\P\Main\Scripts"
                // with Database "Sub" gives InstallDir "C:\P\Sub". Only that folder's own name is
                // swapped, not the same text elsewhere in the path.
                string installedSourceFolderName = (Database == ParentDatabase) ? ParentDatabase : new DirectoryInfo(Directory.GetParent(CurrentDir).FullName).Name;
                // When Database equals ParentDatabase, Replace maps the name to itself, so
                // InstallDir is simply the parent of CurrentDir.
                InstallDir = Path.Combine(Directory.GetParent(CurrentDir).Parent.FullName, Directory.GetParent(CurrentDir).Name.Replace(installedSourceFolderName, Database));

                // For example, "C:\P\Sub\Scripts" becomes the working directory. Relative
                // file_path values in the sequence file are then resolved from there by FileInfo
                // in Process.
                Directory.SetCurrentDirectory(Path.Combine(InstallDir, Path.GetFileName(CurrentDir)));

                LoggerWrap.VerboseMsg(@"Current directory: ""{0}""", Directory.GetCurrentDirectory());

                // SkipExecution skips XML loading, logon and all scripts, but the properties below
                // are still written.
                if (SkipExecution == false)
                {
                    // Loads and validates xmlMainElement, which DefineVersion needs.
                    this.LoadXML();

                    try
                    {// Impersonate as configured user
                        // Any failure in logon, token duplication or the connection test throws
                        // here. The finally block still closes whatever handles were opened.
                        BeginImpersonation(Impersonate);

                        int cnt = 0;
                        IEnumerable<XElement> commands;
                        // DefineVersion queries the database version inside the impersonated
                        // scope. Process runs after the scope ends, with credentials passed in
                        // each ParamArgs.
                        using (new ImpersonatedUser())
                        {
                            if (DefineVersion(out commands))
                            {
                                // Count enumerates the deferred query that selects the script
                                // elements.
                                cnt = commands.Count();
                            }
                        }
                        // No scripts run when DefineVersion returned false or selected nothing.
                        if (cnt > 0)
                        {
                            Process(commands);
                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    finally
                    {
                        // Runs on success and on failure, closing both logon handles.
                        EndImpersonation(Impersonate);
                    }
                }
                else
                {
                    LoggerWrap.InformationalMsg("WARNING: \"Skip Execution\" option was activated! All compilation steps will be skipped.");
                }

                // Path and the counter are stored per Database. Instance, port and folders are
                // stored under ParentDatabase, with the folders keyed by Database name. A later
                // patch or uninstall reads them back from there.
                Common.SetDBProperty(Database, "Path", InstallDir);

                Common.SetDBProperty(ParentDatabase, "SqlServerInstanceName", SqlServerInstanceName);
                Common.SetDBProperty(ParentDatabase, "Port", Port.ToString());
                Common.SetDBProperty(ParentDatabase, Database + "_DataDir", DataDir);
                Common.SetDBProperty(ParentDatabase, Database + "_LogDir", LogDir);

                Common.SetDBProperty(Database, "UseSyravexSDK", UseSyravexSDK.ToString());
                Common.SetDBProperty(Database, "InstallationSequenceXMLFile", InstallationSequenceXMLFile);
                Common.SetDBProperty(Database, "ReferenceCounter", ReferenceCounter.ToString());

                LoggerWrap.InformationalMsg("Install of {0} finished.", this.Database);
            }
            catch (Exception e)
            {
                // Every failure is logged and rethrown as an InstallException, so the install host
                // sees the install fail.
                LoggerWrap.CriticalMsg(e.Message);
                throw new InstallException(e.Message, e);
            }
            finally
            {
                // Runs whatever the outcome, closing the logger created in ParseParamatersCore.
                LoggerWrap.Instance.Dispose();
            }
        }

        /// <summary>
        /// Nothing beyond the base behavior; properties written by Install stay as they are.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        /// <summary>
        /// Only the base rollback runs; the stored database properties are not reverted here.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        // https://msdn.microsoft.com/en-us/library/system.configuration.install.transactedinstaller.uninstall(v=vs.110).aspx
        public override void Uninstall(IDictionary savedState)
        {
            // The base uninstall runs first.
            base.Uninstall(savedState);

            try
            {
                // Set before parsing so that DROPDATABASE is honored during an uninstall.
                CurrentActivity = Activity.Setup_Uninstall;

                ParseParamatersCore();

                bool useSdk;
                // A missing UseSyravexSDK property is taken to mean the database was already
                // removed. Uninstall then returns without error.
                if (Boolean.TryParse(Common.GetDBProperty(Database, "UseSyravexSDK"), out useSdk))
                {
                    // setting (use/not use) the framework SDK
                    UseSyravexSDK = useSdk;
                }
                else
                {
                    // probably already uninstalled
                    LoggerWrap.VerboseMsg("Uninstall of {0} finished.", this.Database);
                    return;
                }

                // Every value below comes from what Install stored. Int32.Parse throws when the
                // counter or port is missing or non-numeric, and the outer catch turns that into
                // an InstallException.
                ReferenceCounter = Int32.Parse(Common.GetDBProperty(Database, "ReferenceCounter"));
                SetSqlInstanceName(Common.GetDBProperty(ParentDatabase, "SqlServerInstanceName"), "SqlServerInstanceName");
                Port = Int32.Parse(Common.GetDBProperty(ParentDatabase, "Port"));
                DataDir = Common.GetDBProperty(ParentDatabase, Database + "_DataDir");
                LogDir = Common.GetDBProperty(ParentDatabase, Database + "_LogDir");

                this.InstallationSequenceXMLFile = Common.GetDBProperty(Database, "InstallationSequenceXMLFile");
                this.InstallDir = Common.GetDBProperty(Database, "Path");

                // Runs after the stored values are loaded, so parameters passed explicitly replace
                // them.
                ParseParameters();

                LoggerWrap.InformationalMsg("Uninstall of {0} called.", this.Database);

                // Rebuilds the working directory the same way Install built InstallDir, adding
                // CurrentDir's own folder name. InstallDir itself comes from the stored Path
                // property.
                string installedSourceFolderName = (this.Database == ParentDatabase) ? ParentDatabase : new DirectoryInfo(Directory.GetParent(CurrentDir).FullName).Name;

                Directory.SetCurrentDirectory(Path.Combine(Directory.GetParent(CurrentDir).Parent.FullName, Directory.GetParent(CurrentDir).Name.Replace(installedSourceFolderName, Database), Path.GetFileName(CurrentDir)));

                // For example, a stored counter of 2 becomes 1. That is not below 1, so only the
                // new count is saved. A stored 1 becomes 0 and the uninstall scripts run.
                if (this.UseReferenceCounter)
                {
                    --ReferenceCounter;
                }

                if ((ReferenceCounter < 1) || (this.UseReferenceCounter == false))
                {
                    if (SkipExecution == false)
                    {
                        this.LoadXML();

                        try
                        {// Impersonate as configured user
                            BeginImpersonation(Impersonate);

                            int cnt = 0;
                            IEnumerable<XElement> commands;
                            using (new ImpersonatedUser())
                            {
                                if (DefineVersion(out commands))
                                {
                                    cnt = commands.Count();
                                }
                            }
                            if (cnt > 0)
                            {
                                Process(commands);
                            }
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                        finally
                        {
                            EndImpersonation(Impersonate);
                        }
                        // True when DefineVersion found no previous version on a non-patch, which
                        // means the database is being removed completely. Stored keys are cleared
                        // by writing empty strings.
                        if (this.MinRangeVersion == DEFAULT_VERSION)
                        {
                            Common.SetDBProperty(Database, "ReferenceCounter", String.Empty); 
                            Common.SetDBProperty(Database, "Path", String.Empty);

                            Common.SetDBProperty(ParentDatabase, this.Database + "_DataDir", String.Empty);
                            Common.SetDBProperty(ParentDatabase, this.Database + "_LogDir", String.Empty);

                            Common.SetDBProperty(Database, "InstallationSequenceXMLFile", String.Empty);

                            // Walks the install folder and the logger folder with the given
                            // patterns, using the delete visitor, before any of the folders are
                            // removed.
                            var DirTraverser = new DirectoryTraverser(new DeleteDirectoryVisitor());
                            DirTraverser.Traverse(InstallDir, "*.log");
                            DirTraverser.Traverse(InstallDir, "*.tmp");
                            DirTraverser.Traverse(InstallDir, "FileManager.xml");

                            DirTraverser.Traverse(LoggerWrap.Instance.LogPath, "*.log");

                            // The same first-address comparison as in Install, so folders are
                            // deleted only when the server is this machine.
                            bool isLocalhost = Dns.GetHostAddresses(ServerNameOnly)[0].ToString() == Dns.GetHostAddresses(Dns.GetHostName())[0].ToString();

                            if (isLocalhost)
                            {
                                try
                                {
                                    if (Directory.Exists(DataDir))
                                    {
                                        // Directory.Delete without recursion throws IOException
                                        // when the folder is not empty. The empty catch leaves
                                        // such folders in place.
                                        Directory.Delete(DataDir);
                                    }
                                }
                                catch { } // ignore dir is not empty message

                                try
                                {
                                    if (Directory.Exists(LogDir))
                                    {
                                        Directory.Delete(LogDir);
                                    }
                                }
                                catch { } // ignore dir is not empty message
                            }

                            try
                            {
                                if (Directory.Exists(LoggerWrap.Instance.LogPath))
                                {
                                    // The explicit false keeps this non-recursive, so a log folder
                                    // that still holds files survives.
                                    Directory.Delete(LoggerWrap.Instance.LogPath, false);
                                }
                            }
                            catch { }  // ignore dir is not empty message

                            // Clearing UseSyravexSDK makes a later Uninstall fail the TryParse at
                            // its start and return early.
                            Common.SetDBProperty(Database, "ReferenceCounter", String.Empty);
                            Common.SetDBProperty(Database, "UseSyravexSDK", String.Empty);
                        }
                    }
                    else
                    {
                        // With SkipExecution set, only the decremented counter is saved, even when
                        // it has reached 0.
                        Common.SetDBProperty(Database, "ReferenceCounter", ReferenceCounter.ToString());
                    }
                }
                else
                {
                    // Other installs still hold the database, so only the decremented counter is
                    // saved.
                    Common.SetDBProperty(Database, "ReferenceCounter", ReferenceCounter.ToString());
                }

                if (this.SkipExecution == true)
                {
                    LoggerWrap.InformationalMsg("WARNING: \"Skip Execution\" option was activated! All compilation steps will be skipped.");
                }

                LoggerWrap.InformationalMsg("Uninstall of {0} finished.", this.Database);
            }
            catch (Exception e)
            {
                // Same wrapping as in Install: the failure is logged, then rethrown as an
                // InstallException.
                LoggerWrap.CriticalMsg(e.Message);
                throw new InstallException(e.Message, e);
            }
            finally
            {
                // The logger is disposed on every path, including the early return above.
                LoggerWrap.Instance.Dispose();
            }
        }

        //
        // Common routines
        //

        private void Process(IEnumerable<XElement> Tasks)
        {
            // Logs the account passed to the scripts. After BeginImpersonation this may have come
            // from the SDK or the login dialog.
            LoggerWrap.InformationalMsg("Running under \"{0}\\{1}\" user", Domain, UserName);

            new Command();

            // Used to look up the public properties that sequence-file variables may name.
            Type InstallerClass = typeof(InstallerDB);

            foreach (XElement script in Tasks)
            {// Milestone.Database.SQL.xml files parsing
                // A script with no version attribute is given "N/A" for the comparisons and logs
                // below.
                string CurrentScriptVersion = (script.Attribute("version") != null) ? script.Attribute("version").Value : "N/A";

                string v_min_version = (script.Attribute("min_version") != null) ? script.Attribute("min_version").Value : null;
                string v_max_version = (script.Attribute("max_version") != null) ? script.Attribute("max_version").Value : null;

                // In every activity, a script is kept only when Common.Compare puts its version
                // above MinRangeVersion and not above MaxRangeVersion. A script equal to the lower
                // bound is already applied and is skipped.
                if (CurrentActivity == Activity.Setup_Uninstall)
                {
                    if (Common.Compare(CurrentScriptVersion, MinRangeVersion) <= 0)
                    { continue; }

                    if (Common.Compare(CurrentScriptVersion, MaxRangeVersion) > 0)
                    { continue; }
                }
                else
                {
                    if (Common.Compare(CurrentScriptVersion, MinRangeVersion) <= 0)
                    { continue; }

                    if (Common.Compare(CurrentScriptVersion, MaxRangeVersion) > 0)
                    { continue; }
                }

                // Each script gets its own arguments: connection settings and credentials from
                // this installer, plus its own variables.
                ParamArgs args = new ParamArgs();

                #region parameters setup
                // A missing file_path gives "N/A". That file does not exist, so install throws and
                // uninstall only warns.
                args.FilePath = (script.Attribute("file_path") != null) ? script.Attribute("file_path").Value : "N/A";
                args.Domain = this.Domain;
                args.UserName = this.UserName;
                args.Password = this.Password;
                args.SqlServerInstanceName = this.SqlServerInstanceName;
                args.Port = this.Port;

                // Setup variables
                args.variables = new Dictionary<string, string>();

                // https://stackoverflow.com/questions/3415145/how-to-set-a-variable-name-in-a-variable
                // http://www.java2s.com/Code/CSharp/Data-Types/Getpropertywithdotnotation.htm

                foreach (XElement var in script.Descendants(NameSpace + "variable"))
                {
                    XAttribute name = var.Attribute("name");
                    XAttribute value = var.Attribute("value");

                    // A variable with no value attribute whose name is a public property takes
                    // that property's value, for example name="DataDir". If the property is null,
                    // the "default" attribute is used instead. Duplicate names within one script
                    // make Dictionary.Add throw.
                    if ((InstallerClass.GetProperty(name.Value) != null) && (value == null))
                    {
                        object variableValue = InstallerClass.GetProperty(name.Value).GetValue(this, null);
                        if (variableValue == null)
                        {
                            variableValue = var.Attribute("default").Value;
                        }
                        args.variables.Add(name.Value, variableValue.ToString());
                    }
                    else
                    {
                        // Otherwise the value attribute is used as literal text, unless that text
                        // itself names a public property, as in value="Database", which then
                        // supplies the property's value. A variable with neither a value nor a
                        // matching property throws.
                        object variableValue = value?.Value;
                        if (value != null && InstallerClass.GetProperty(value.Value) != null)
                        {
                            variableValue = InstallerClass.GetProperty(value.Value).GetValue(this, null);
                        }
                        if (variableValue != null)
                        {
                            args.variables.Add(name.Value, variableValue.ToString());
                        }
                        else
                        {
                            throw new Exception(string.Format("Incorrect variable name or value provided for {0}", name));
                        }
                    }
                }

                // A script's database attribute sends it to a database other than this
                // installer's.
                args.Database = (script.Attribute("database") != null) ? script.Attribute("database").Value : this.Database;

                string description = (script.Attribute("description") != null) ? script.Attribute("description").Value : "N/A";
                string strType = (script.Attribute("type") != null) ? script.Attribute("type").Value : "N/A";
                // Empty strings when the attribute is absent, so the log lines below omit those
                // lines.
                string strMinVer = (!string.IsNullOrEmpty(v_min_version)) ? string.Format("Min Version: {0}{1}", v_min_version, Environment.NewLine) : string.Empty;
                string strMaxVer = (!string.IsNullOrEmpty(v_max_version)) ? string.Format("Max Version: {0}{1}", v_max_version, Environment.NewLine) : string.Empty;
                #endregion

                // A relative path resolves against the working directory set by Install or
                // Uninstall.
                FileInfo PathInfo = new FileInfo(args.FilePath);

                // On uninstall, a script whose min_version lies above MinRangeVersion is logged
                // and not run.
                if ((CurrentActivity == Activity.Setup_Uninstall) && (v_min_version != null) && (Common.Compare(MinRangeVersion, v_min_version) < 0))
                {
                    LoggerWrap.VerboseMsg(
                        "Skipping \"{0}\"{4}Type: {1}, Version: {2}{4}{5}{6}Description: {3}{4}The lower bound of version has been reached{4}"
                        , PathInfo.FullName
                        , strType
                        , CurrentScriptVersion
                        , description
                        , Environment.NewLine
                        , strMinVer
                        , strMaxVer
                    );
                }
                else if ((CurrentActivity != Activity.Setup_Uninstall) && (v_max_version != null) && (Common.Compare(MaxRangeVersion, v_max_version) > 0))
                {
                    LoggerWrap.VerboseMsg(
                        "Skipping \"{0}\"{4}Type: {1}, Version: {2}{4}{5}{6}Description: {3}{4}The upper bound of version has been reached{4}"
                        , PathInfo.FullName
                        , strType
                        , CurrentScriptVersion
                        , description
                        , Environment.NewLine
                        , strMinVer
                        , strMaxVer
                    );
                }
                else
                {
                    if (PathInfo.Exists)
                    {
                        LoggerWrap.VerboseMsg(
                            "Executing \"{0}\"{4}Type: {1}, Version: {2}{4}{5}{6}Description: {3}{4}"
                            , PathInfo.FullName
                            , strType
                            , CurrentScriptVersion
                            , description
                            , Environment.NewLine
                            , strMinVer
                            , strMaxVer
                        );

                        try
                        {
                            int retryCount = 0; //provide a max count of retries.
                            // The command type is chosen by file extension, for example ".sql".
                            ICommand CurrentCommand = Command.GetCommand(PathInfo.Extension);
                            var (ExitCode, ErrorMessage) = CurrentCommand.Run(args);

                            // Reruns only while the exit code is non-zero and the command asks for
                            // a retry. That is at most 3 reruns, 4 runs in all, with 5 seconds
                            // between them.
                            while ((CurrentCommand != null) && (ExitCode != 0 && CurrentCommand.RetryNeeded && retryCount < 3))
                            {
                                LoggerWrap.CriticalMsg($"Retrying... Reason:\n{CurrentCommand.RetryReason}");
                                System.Threading.Thread.Sleep(5000);
                                ++retryCount;
                                (ExitCode, ErrorMessage) = CurrentCommand.Run(args);
                            }

                            // Any exit code still non-zero after the retries fails the script. The
                            // message points to "<script path>.log".
                            if (ExitCode != 0)
                            {
                                throw new Exception(
                                        string.Format("An error occurred (error code = {0}), see error log for more details: \"{1}\"{2}{3}"
                                        , ExitCode
                                        , PathInfo.FullName + ".log"
                                        , Environment.NewLine
                                        , ErrorMessage
                                    )
                                );
                            }
                        }
                        catch (Win32Exception e)
                        {
                            // Native error 5 is access denied. It is rethrown with the account
                            // name so the log shows which user lacked rights; any other error is
                            // rethrown as it is.
                            if (e.NativeErrorCode == 5)
                            {
                                throw new Win32Exception(string.Format(@"Access denied. Not enough access privileges for the user ""{0}\{1}""", Domain, UserName));
                            }
                            throw;
                        }
                    }
                    else
                    {
                        if (CurrentActivity != Activity.Setup_Uninstall)
                        { // in INSTALL mode throw the exception
                            throw new FileNotFoundException(string.Format("Incorrect file path: {0}", args.FilePath));
                        }
                        else
                        { // in UNISTALL mode write a warning message and continue to run the reamining tasks
                            LoggerWrap.NoncriticalMsg("Could not find \"{0}\". During UNISTALL activity it will be skipped with WARNING only.", args.FilePath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets credentials, logs on, duplicates the token as a primary token and tests the SQL
        /// connection under that identity. The handles go into ImpersonatedUser's static fields;
        /// any failure throws, and the caller's finally then calls EndImpersonation.
        /// </summary>
        private void BeginImpersonation(bool Impersonate)
        {
            Common.IsAdministrator(WindowsIdentity.GetCurrent().Token);

            try
            {
                // Throwing when no credentials are available jumps to the catch below, which shows
                // the login dialog.
                if (this.GetCredentialsFromFrameworkSDK() == false)
                {
                    throw new Exception("Using user supported credentials");
                }

                // LOGON32_LOGON_INTERACTIVE = 2, LOGON32_LOGON_NETWORK = 3, LOGON32_PROVIDER_DEFAULT = 0
                if (!Common.LogonUser(this.UserName, this.Domain, Common.ConvertToUnsecureString(this.Password), (int)Common.LOGON_TYPE.LOGON32_LOGON_NETWORK_CLEARTEXT, (int)Common.LOGON_PROVIDER.LOGON32_PROVIDER_DEFAULT, out ImpersonatedUser.token))
                {
                    ImpersonatedUser.token = IntPtr.Zero;
                }
            }
            catch (Exception)
            {
                // If the dialog is cancelled the token is not set, and the check below throws.
                using (LoginFormDialog frm = new LoginFormDialog())
                {
                    if (frm.ShowDialog() == DialogResult.OK)
                    {
                        this.Domain = frm.Domain;
                        this.UserName = frm.UserName;
                        this.Password = Common.SetPassword(frm.Password);
                        ImpersonatedUser.token = frm.UserToken;
                    }
                }
            }

            if (ImpersonatedUser.token == IntPtr.Zero)
            {
                throw new System.Security.SecurityException(@"Incorrect user token received");
            }

            // An inheritable handle with the default security descriptor. nLength must hold the
            // structure's size, as Win32 requires.
            var sa = default(Common.SECURITY_ATTRIBUTES);
            sa.bInheritHandle = true;
            sa.nLength = (uint)Marshal.SizeOf(sa);
            sa.lpSecurityDescriptor = IntPtr.Zero;

            // Creates a primary token with full access from the logon token.
            // Common.ImpersonationInit then receives it by reference.
            if (Common.DuplicateTokenEx(ImpersonatedUser.token, (uint)Common.ACCESS_MASK.GENERIC_ALL, ref sa, (int)Common.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, (int)Common.TOKEN_TYPE.TokenPrimary, ref ImpersonatedUser.tokenDuplication))
            {
                Common.ImpersonationInit(ref ImpersonatedUser.tokenDuplication);

                using (new ImpersonatedUser())
                {
                    // Logs whether the impersonated identity holds the Administrator role.
                    var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                    LoggerWrap.VerboseMsg("The process was started with {0} user privileges",
                        principal.IsInRole(WindowsBuiltInRole.Administrator) ? "elevated" : "non-elevated");

                    // Sets the shared flag in Common once the impersonated scope has been entered.
                    Common.IsImpersonated = true;

                    try
                    {
                        // The final argument is true only for a fresh install, not for an upgrade
                        // or uninstall.
                        if (!Common.IsConnectable(SqlServerInstanceName, Port, CurrentActivity == Activity.Setup_Install))
                        {
                            throw new Win32Exception(string.Format(@"Installer cannot establish trusted connection to [{0},{1}] using windows login {2} or has not enough permissions to create/modify database."
                            , SqlServerInstanceName, Port, WindowsIdentity.GetCurrent().Name));
                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
            }
            else
            {
                // The logon token is closed and cleared here, so the caller's EndImpersonation does
                // not close it again.
                if (ImpersonatedUser.token != IntPtr.Zero)
                {
                    Common.CloseHandle(ImpersonatedUser.token);
                    ImpersonatedUser.token = IntPtr.Zero;
                }
                throw new Win32Exception(string.Format("Token duplication failed with error code: {0}", Marshal.GetLastWin32Error()));
            }
        }

        /// <summary>
        /// Fills in any missing database or application account from the secured content. Accounts
        /// already supplied as parameters are kept. It returns false only when an account is
        /// missing and SDK use is off.
        /// </summary>
        private bool GetCredentialsFromFrameworkSDK()
        {
            if (String.IsNullOrEmpty(Domain) || String.IsNullOrEmpty(UserName))
            {
                if (UseSyravexSDK == true)
                {
                    var secAccess = new SecuredContentAccess();
                    string user_key = null;
                    string pass_key = null;

                    // If reading the database keys throws, the general keys are used for the
                    // database account instead.
                    try
                    {
                        user_key = secAccess.get("DatabaseUserName");
                        pass_key = secAccess.get("DatabaseUserPwd");
                    }
                    catch
                    {
                        LoggerWrap.NoncriticalMsg(@"Could not obtain ""DatabaseUserName"" key from the secured content. Falling back to ""UltraUserName"" key...");
                        user_key = secAccess.get("UltraUserName");
                        pass_key = secAccess.get("UltraUserPwd");
                    }

                    // The stored user must look like "CORP\svc", which gives Domain "CORP" and
                    // user "svc". Without a backslash, index 1 throws, and BeginImpersonation's
                    // catch then shows the login dialog.
                    string[] DomainUser = user_key.Split('\\');
                    Domain = DomainUser[0];
                    LoggerWrap.InformationalMsg("DOMAIN parameter is extracted from Framework SDK [{0}]", this.Domain);
                    UserName = DomainUser[1];
                    LoggerWrap.InformationalMsg("USER parameter is extracted from Framework SDK [{0}]", this.UserName);
                    Password = Common.SetPassword(pass_key);
                    LoggerWrap.InformationalMsg("PASSWORD parameter is extracted from Framework SDK [**********]");
                }
                else
                {
                    return false;
                }
            }

            if (String.IsNullOrEmpty(ApplicationDomain) || String.IsNullOrEmpty(ApplicationUserName))
            {
                if (UseSyravexSDK == true)
                {
                    var secAccess = new SecuredContentAccess();

                    // The application account always comes from the general user key, split the
                    // same way into domain and user.
                    string[] DomainUser = secAccess.get("UltraUserName").Split('\\');
                    ApplicationDomain = DomainUser[0];
                    LoggerWrap.InformationalMsg("APPLICATIONDOMAIN parameter is extracted from Framework SDK [{0}]", this.ApplicationDomain);
                    ApplicationUserName = DomainUser[1];
                    LoggerWrap.InformationalMsg("APPLICATIONUSER parameter is extracted from Framework SDK [{0}]", this.ApplicationUserName);
                    ApplicationPassword = Common.SetPassword(secAccess.get("UltraUserPwd"));
                    LoggerWrap.InformationalMsg("APPLICATIONPASSWORD parameter is extracted from Framework SDK [**********]");
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Closes the logon token and the duplicated token and zeroes each one. A second call, or a
        /// call after BeginImpersonation has already closed one of them, does nothing more.
        /// </summary>
        private void EndImpersonation(bool Impersonate)
        {
            // BeginImpersonation opens both handles whatever Impersonate says, so both are closed.
            if (ImpersonatedUser.token != IntPtr.Zero)
            {
                Common.CloseHandle(ImpersonatedUser.token);
                ImpersonatedUser.token = IntPtr.Zero;
            }

            if (ImpersonatedUser.tokenDuplication != IntPtr.Zero)
            {
                Common.CloseHandle(ImpersonatedUser.tokenDuplication);
                ImpersonatedUser.tokenDuplication = IntPtr.Zero;
            }
        }

        // https://stackoverflow.com/questions/11133548/validate-linq-to-xml-against-xsd
        // http://www.waitingforcode.com/csharp-language/parsing-xml-files-in-csharp-xdocument-and-xmldocument/read
        // https://msdn.microsoft.com/en-us/library/bb383927.aspx
        private void LoadXML()
        {
            // The XSD is loaded from the assembly folder, not from the working directory that
            // Install has just changed.
            if (File.Exists(InstallationSequenceXMLFile))
            {
                string schemaPath = Path.Combine(CurrentDir, "Installation_Sequence_Schema.xsd");
                if (!File.Exists(schemaPath))
                {
                    throw new FileNotFoundException(@"Incorrect xml schema file path", schemaPath);
                }

                XmlSchemaObject schemaObject = null;
                // Returns the schema set together with the schema object that the root element is
                // validated against.
                XmlSchemaSet schemas = Common.LoadSchema(schemaPath, out schemaObject);

                xmlMainElement = XElement.Load(InstallationSequenceXMLFile);
                // The handler throws on the first validation event it receives, so any schema
                // issue stops the run with the schema path in the message.
                xmlMainElement.Validate(schemaObject, schemas, (sender, args) =>
                {
                    throw new Exception(string.Format("Did not pass validation against schema \"{0}\":\n{1}",
                                                       schemaPath, args.Message), args.Exception);
                });
            }
            else
            {
                throw new FileNotFoundException(string.Format(@"Incorrect Installation Sequence XML file path: ""{0}""", InstallationSequenceXMLFile));
            }
        }

        /// <summary>
        /// Sets the version window and selects the script elements for the current activity. It
        /// returns false only in the uninstall downgrade case, where the caller then runs no
        /// scripts.
        /// </summary>
        private bool DefineVersion(out IEnumerable<XElement> Tasks)
        {
            const string version = "version";

            // The root "version" attribute must be non-empty. Its text is passed to
            // Common.GetVersion to read the version from the server.
            XAttribute verAttr = xmlMainElement.Attribute(version);
            string current_version = null;
            string previous_version = null;

            // defines current version of the target product
            if (verAttr != null && !String.IsNullOrEmpty(verAttr.Value))
            {
                if ((current_version = Common.GetVersion(SqlServerInstanceName, Port, verAttr.Value)) != null)
                {
                    // On install or upgrade, MinRangeVersion becomes the lower of the database
                    // version and MIN_VERSION. For example, a database at 1.0.0.0008 with
                    // MIN_VERSION 1.0.0.0005 gives 1.0.0.0005. Uninstall leaves it as it is here.
                    if (CurrentActivity != Activity.Setup_Uninstall)
                    {
                        if (MinRangeVersion != null)
                        {
                            MinRangeVersion = CurrentDBVersion = (Common.Compare(current_version, MinRangeVersion) < 0) ? current_version : MinRangeVersion;
                        }
                        else
                        {
                            MinRangeVersion = CurrentDBVersion = current_version;
                        }
                    }
                }
                else
                { // Means it's the first time installing the database (with no default data). It should only run once.
                    MinRangeVersion = DEFAULT_VERSION;
                }
            }
            else
            {
                throw new ArgumentException(@"Current version routine is not defined. Please, fill out the ""version"" attribute"
                    , "version");
            }

            // Getting all progress scripts records
            Tasks = xmlMainElement.Descendants(NameSpace + CurrentActivity.ToString()).Descendants(NameSpace + "script");

            // Count enumerates the query. With no scripts, CurrentDBVersion keeps the value set
            // above.
            if (Tasks.Count() > 0)
            {
                // VersionCompare sorts the scripts in descending order and the first one wins. For
                // example, scripts 1.0.0.0001 to 1.0.0.0012 give 1.0.0.0012.
                CurrentDBVersion = Tasks.OrderByDescending(x => x, new VersionCompare()).First().Attribute(version).Value;
            }

            switch (CurrentActivity)
            {
                case Activity.Setup_Install:
                    LoggerWrap.InformationalMsg("Running in  I N S T A L L  mode");
                    // With a database at 1.0.0.0008 and scripts up to 1.0.0.0012, the window runs
                    // scripts 0009 to 0012. On a first install the lower bound is DEFAULT_VERSION,
                    // so every later script runs.
                    MaxRangeVersion = CurrentDBVersion;
                    break;
                case Activity.Setup_Upgrade:
                    LoggerWrap.InformationalMsg("Running in  U P G R A D E  mode");
                    MaxRangeVersion = CurrentDBVersion;
                    break;
                case Activity.Setup_Uninstall:
                    LoggerWrap.InformationalMsg("Running in  U N I N S T A L L  mode");

                    // Uninstall cannot choose a window without the database's version, so it stops
                    // here.
                    if (current_version == null)
                    {
                        throw new ArgumentNullException(
                            version
                            , String.Format("The uninstall process could not proceed because the current version of the {0} database cannot be determined."
                            , Database)
                        );
                    }

                    // The uninstall window runs from the version read through previous_version,
                    // exclusive, to the current database version, inclusive.
                    MaxRangeVersion = current_version;
                    // Getting previous  routine version
                    XAttribute prevVerAttr = xmlMainElement.Attribute("previous_version");

                    if (prevVerAttr != null && !String.IsNullOrEmpty(prevVerAttr.Value))
                    {
                        if ((previous_version = Common.GetVersion(SqlServerInstanceName, Port, prevVerAttr.Value)) != null)
                        {
                            MinRangeVersion = CurrentDBVersion = previous_version;
                        }
                        else
                        {
                            if (this.IsPatch)
                            {
                                // For a patch with no readable previous version, the lower and
                                // upper bounds are equal, so no script falls inside the window.
                                MinRangeVersion = CurrentDBVersion = MaxRangeVersion;
                            }
                            else
                            { // Means the database has been installed first time with no default data. It should only run once.
                                MinRangeVersion = CurrentDBVersion = DEFAULT_VERSION;
                            }
                        }
                    }
                    else
                    {
                        throw new ArgumentException(@"Previous version routine is not defined. Please, fill out the ""previous_version"" attribute"
                            , "previous_version");
                    }

                    // A DOWNGRADE_VERSION below the current version throws. One above it logs a
                    // warning, collapses the window to that version and returns false. An equal
                    // one carries on normally.
                    if (!string.IsNullOrEmpty(this.DowngradeVersion))
                    {
                        if (Common.Compare(this.DowngradeVersion, current_version) < 0)
                        {
                            throw new ArgumentException(String.Format("Current version of the {0} database is \"{1}\" which is greater than patch version \"{2}\".", this.Database, current_version, this.DowngradeVersion)
                                , "DOWNGRADE_VERSION");
                        }
                        else if (Common.Compare(this.DowngradeVersion, current_version) > 0)
                        {
                            LoggerWrap.NoncriticalMsg("Current version of the {0} database is \"{1}\" which is less than patch version \"{2}\".", this.Database, current_version, this.DowngradeVersion);

                            MinRangeVersion = MaxRangeVersion = CurrentDBVersion = this.DowngradeVersion;
                            return false;
                        }
                    }
                    break;
            }

            // Logged for every activity that reaches this point; the early downgrade return skips
            // it.
            LoggerWrap.InformationalMsg("Minimum Range Version: {0}", this.MinRangeVersion);
            LoggerWrap.InformationalMsg("Maximum Range Version: {0}", this.MaxRangeVersion);

            return true;
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary> 
        private IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary> 
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container and then the base installer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary> 
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
