/*
 * Provides a process-wide logger that writes timestamped messages to a Summary.log file and can
 * also forward them to an external logging client. The singleton is built lazily with
 * double-checked locking, or replaced through CustomInstance; the constructor resolves the log
 * folder, then Initialize opens the file and builds the LogClient. The static message methods all
 * go through Instance, so the first message call creates the default instance if none exists. The
 * StreamWriter is a static field shared by every instance, so any instance's Dispose closes the
 * file all of them write to.
 */
using System;
using System.IO;
using System.Reflection;

namespace InstallerDB
{
    /// <summary>
    /// Writes each message to a Summary.log under LogPath and, when UseSyravexSDK is set and the
    /// delegates loaded, also to the reflected logging client.
    /// </summary>
    public class LoggerWrap : IDisposable
    {
        #region Properties
        private LogClient client;
        public string LogPath { get; private set; }
        /// <summary>
        /// Read once when the type initializes; a missing or non-numeric Logger_Category setting
        /// throws TypeInitializationException on first use of LoggerWrap.
        /// </summary>
        private static readonly uint LogCategory = uint.Parse(Settings.Instance["Logger_Category"]);
        private static volatile string loggerClientName = "UltraDatabases";
        public static string LoggerClientName { get => loggerClientName; set => loggerClientName = value; }
        /// <summary>
        /// Checked on every message call, so setting it false later stops forwarding to the client
        /// without affecting the file.
        /// </summary>
        public bool UseSyravexSDK;
        #endregion
        #region Singleton
        /// <summary>
        /// Volatile so a thread that sees a non-null instance in the unlocked check also sees it
        /// fully constructed.
        /// </summary>
        private static volatile LoggerWrap instance;
        public static LoggerWrap Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the instance while this one waited.
                        if (instance == null)
                        {
                            instance = new LoggerWrap();
                        }
                    }
                }
                return instance;
            }
        }
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Replaces the current instance without taking syncRoot, so it should run before any other
        /// thread touches Instance. The earlier instance's Summary.log is closed first.
        /// </summary>
        public static LoggerWrap CustomInstance(bool UseSyravexSDK, string LogPath = null)
        {
            writer?.Close();
            instance = new LoggerWrap(UseSyravexSDK, LogPath);
            return instance;
        }
        /// <summary>
        /// Chains to the two-argument constructor, which calls Initialize.
        /// </summary>
        private LoggerWrap() : this(true, null)
        {
        }
        private LoggerWrap(bool UseSyravexSDK, string LogPath)
        {
            this.UseSyravexSDK = UseSyravexSDK;
            if (string.IsNullOrEmpty(LogPath))
            {
                // Defaults to the parent of the folder holding the executing assembly, so an
                // assembly in X\bin logs to X; at a drive root GetParent returns null and FullName
                // throws.
                this.LogPath = Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName;
            }
            else
            {
                this.LogPath = LogPath;
            }
            Initialize();
        }
        #endregion
        #region Methods
        /// <summary>
        /// The file entry puts the timestamp, the message and the exception's text on three
        /// separate lines.
        /// </summary>
        public static void CriticalMsg(Exception ex, string Message)
        {
            // Instance.client stays null when LogClient construction threw; the message then goes
            // to the file only.
            if (Instance.UseSyravexSDK && Instance.client?.printException != null)
            {
                Instance.client.printException.Invoke(LogCategory, LogClient.EnumSeverity.Critical, ex, Message);
            }
            // BaseStream is null once the writer has been closed, so file output is skipped after
            // Dispose instead of throwing.
            if (writer != null && writer.BaseStream != null) // Exceptioncheck
            {
                writer.WriteLine(string.Format("{0}:\r\n{1}\r\n{2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Message, ex));
            }
        }
        public static void CriticalMsg(string Message)
        {
            if (Instance.UseSyravexSDK && Instance.client?.print != null)
            {
                Instance.client.print.Invoke(LogCategory, LogClient.EnumSeverity.Critical, Message);
            }
            if (writer != null && writer.BaseStream != null) // Exceptioncheck
            {
                // This overload writes Message verbatim to the file, so braces in it are safe
                // here, unlike the formatting overloads below.
                writer.WriteLine(string.Format("{0}:{1}{2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.NewLine, Message));
            }
        }
        public static void InformationalMsg(string Message, params object[] args)
        {
            if (Instance.UseSyravexSDK && Instance.client?.print != null)
            {
                Instance.client.print.Invoke(LogCategory, LogClient.EnumSeverity.Informational, Message, args);
            }
            if (writer != null && writer.BaseStream != null) // Exceptioncheck
            {
                // Message is a composite format: with args {5}, "copied {0} files" writes "copied
                // 5 files"; an unpaired brace or an index past args throws FormatException after
                // the client call has already run.
                writer.WriteLine(string.Format("{0}:{1}{2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.NewLine, string.Format(Message, args)));
            }
        }
        public static void NoncriticalMsg(string Message, params object[] args)
        {
            if (Instance.UseSyravexSDK && Instance.client?.print != null)
            {
                Instance.client.print.Invoke(LogCategory, LogClient.EnumSeverity.Noncritical, Message, args);
            }
            if (writer != null && writer.BaseStream != null) // Exceptioncheck
            {
                writer.WriteLine(string.Format("{0}:{1}{2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.NewLine, string.Format(Message, args)));
            }
        }
        /// <summary>
        /// There is no severity threshold, so every verbose call adds a line to the file.
        /// </summary>
        public static void VerboseMsg(string Message, params object[] args)
        {
            if (Instance.UseSyravexSDK && Instance.client?.print != null)
            {
                Instance.client.print.Invoke(LogCategory, LogClient.EnumSeverity.Verbose, Message, args);
            }
            if (writer != null && writer.BaseStream != null) // Exceptioncheck
            {
                writer.WriteLine(string.Format("{0}:{1}{2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.NewLine, string.Format(Message, args)));
            }
        }
        /// <summary>
        /// The file is opened before the LogClient is built so that a failure constructing the
        /// client can still be recorded.
        /// </summary>
        private void Initialize()
        {
            if (!Directory.Exists(LogPath))
            {
                try
                {
                    Directory.CreateDirectory(LogPath);
                }
                catch
                {
                    writer?.WriteLine("Error occured while creating a log folder. Folder's path is \"{0}\" ...", LogPath);
                    // Returning here leaves client null, so later messages reach neither the
                    // client nor a new file.
                    return;
                }
            }
            // File.CreateText truncates any existing file at the returned path.
            writer = File.CreateText(Common.PrepareLogFile(Path.Combine(LogPath, "Summary.log"), false));
            // Each write is flushed straight away, so the file keeps every line even if Dispose
            // never runs.
            writer.AutoFlush = true;
            writer.WriteLine("Initialize...");
            try
            {
                // Assembly loading or delegate binding can throw; catching it keeps file logging
                // working with client left null.
                client = new LogClient(UseSyravexSDK);
            }
            catch (Exception)
            {
                writer.WriteLine("Error occured while logger initialization...");
            }
        }
        public void Dispose()
        {
            // Dispose can run only once; a second call writes to a closed writer and throws. The
            // writer is null when the log folder could not be created.
            writer?.WriteLine("Finalizing...");
            writer?.Flush();
            writer?.Close();
        }
        /// <summary>
        /// Static rather than per instance, which is why CustomInstance has to close it before the
        /// next Initialize reassigns it.
        /// </summary>
        private static StreamWriter writer;
        #endregion
    }
}
