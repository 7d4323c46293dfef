/*
 * Writes timestamped lines to the console and, once setLogPath has opened a file, to that file as
 * well, all through one lazily created shared instance. Lines added before a path is set, or after
 * close, or after the file failed to open, go to the console only.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace DatabasePostRecovery
{
    public class Logger
    {
        private static Logger instance = null;
        private string _logName = null;
        private StreamWriter sw = null;

        public Logger()
        {
            sw = null;
        }

        /// <summary>
        /// Creates the instance on first access, and every later access returns that same object,
        /// so the writer opened by setLogPath is shared by all callers of Instance.
        /// </summary>
        public static Logger Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Logger();
                }
                return instance;
            }
        }

        /// <summary>
        /// changes the name of the log file on run time...
        /// </summary>
        /// <param name="_inLogName"></param>
        public void setLogPath(string _inLogName)
        {
            try
            {
                if (sw != null)
                {
                    sw.Close();
                }

                System.Console.WriteLine(_inLogName);

                _logName = _inLogName;

                // File.CreateText replaces any existing file at this path, so each call starts an
                // empty log.
                sw = File.CreateText(_inLogName);
            }
            catch
            {
                // The exception is swallowed, and with no writer addLine falls back to the
                // console.
                sw = null;
            }
        }

        public void addLine(string _str)
        {
            string dataOut = String.Format("{0:G}: {1}", System.DateTime.Now, _str);
            if (sw != null)
            {
                sw.WriteLine(dataOut);
                // Flushing after every line keeps the file complete even if the process ends
                // without close.
                sw.Flush();
            }
            System.Console.WriteLine(dataOut);
        }

        public void close()
        {
            if (sw != null)
            {
                sw.Close();
                // Later lines reach the console only.
                sw = null;
            }
        }
    }
}
