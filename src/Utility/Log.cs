namespace SerialPortSender.Utility
{
    using System;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// Error log in the Logs folder beside the program
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Guards the log file against the timers writing at once
        /// </summary>
        private static readonly object LockObject = new object();

        /// <summary>
        /// Kind of a log entry
        /// </summary>
        public enum LogMessageType
        {
            Error
        }

        /// <summary>
        /// Whether the activity log is written (LoggingActive in the settings file)
        /// </summary>
        public static bool LoggingActive { get; set; }

        /// <summary>
        /// Appends one entry to the error log
        /// </summary>
        public static void SaveLog(string message, string source, LogMessageType type)
        {
            lock (LockObject)
            {
                string logFolder = Path.Combine(Application.StartupPath, "Logs");
                Directory.CreateDirectory(logFolder);
                File.AppendAllText(
                    Path.Combine(logFolder, "ErrorLog.txt"),
                    DateTime.Now.ToString("dd/MMM/yyyy h:mm:ss tt") + "   -   " + type + "   -   " + source + "   -   " + message + Environment.NewLine);
            }
        }
    }
}
