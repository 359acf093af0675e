/*
 * Appends timestamped lines to text files under a Logs folder in the application base directory.
 * Each entry type (Error, Event, Info) writes to its own file, named by prefixing the type to the
 * log file name, for example "Error_name.log". The date in the file name is fixed when the logger
 * is built, so an instance running for days keeps writing to its first dated file.
 */
using CORE.Interfaces;
using CORE.Settings;
using System;
using System.Collections.Generic;
using System.IO;

namespace CysaFen.SyncSide
{
    public class Logger : ILogManager, ILogger
    {
        string LogFileName { get; set; }
        /// <summary>
        /// The Replace collapses the doubled separator that appears when BaseDirectory already ends
        /// with a backslash.
        /// </summary>
        public string LogPath => $@"{AppDomain.CurrentDomain.BaseDirectory}\Logs".Replace(@"\\", @"\");
        public string LogFilePath => Path.Combine(LogPath, LogFileName);

        public LogSettings LoggingSettings { get; set; }

        private object locker = new object();

        public Logger(string logName, bool addDateToFileName = true)
        {
            // The folder is created up front so later appends do not fail on a missing directory.
            if (!Directory.Exists(LogPath)) Directory.CreateDirectory(LogPath);
            if (addDateToFileName)
                LogFileName = $"{logName}.{DateTime.Now.ToString("yyyy - MM - dd")}.log";
            else
                LogFileName = $"{logName}.log";
        }

        public void LogError(string str)
        {
            LogIt(str, LogType.Error);
        }

        public void LogEvent(string str)
        {
            LogIt(str, LogType.Event);
        }

        public void LogError(Exception ex)
        {
            LogIt(ex.ToString(), LogType.Error);
        }

        private void LogIt(string logText, LogType logType)
        {
            List<string> newLogItem = new List<string> { $"[{DateTime.Now.ToString("ddMMMyy HHmm")}] = {logText}" };
            // The lock is per instance, so two Logger objects writing the same file are not
            // serialized against each other.
            lock (locker)
            {
                File.AppendAllLines($@"{LogPath}\{logType}_{LogFileName}", newLogItem);
            }
        }

        public void LogMessage(string message)
        {
            LogIt(message, LogType.Info);
        }

        private enum LogType
        {
            Error,
            Event,
            Info,
        }
    }
}
