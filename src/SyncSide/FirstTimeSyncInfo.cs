/*
 * Tracks a first-time sync run for one repo name and keeps it as JSON in the application folder.
 * Every logged entry and every completed facility updates LastReported and rewrites a pending
 * file. Complete then renames the pending file to a complete file. Load prefers the complete file
 * and forces Status to "Complete", falls back to the pending file, and otherwise returns a fresh
 * instance. IsStillRunning uses LastReported to treat a run as live only if it reported within the
 * last ten minutes. Saves from all instances are serialized through one static lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using LWP.Business;

namespace CysaFen.SyncSide
{
    public class FirstTimeSyncInfo
    {
        public ConcurrentDictionary<string, string> Parameters { get; set; } = new ConcurrentDictionary<string, string>();
        public DateTime DateStarted { get; set; }
        public string Status { get; set; }
        public string RepoName { get; set; }

        /// <summary>
        /// Saved with the log, so a run loaded from its file goes on numbering after its entries.
        /// </summary>
        public int LogItemCounter { get; set; }
        public bool OverwriteExisting { get; set; } = false;
        public long TotalRecords { get; set; }
        public int PageNumber { get; set; }
        public DateTime LastReported { get; set; }
        public List<string> FacilitiesCompleted { get; set; } = new List<string>();
        public ConcurrentDictionary<int, string> Log { get; set; } = new ConcurrentDictionary<int, string>();

        #region Current Runner Status
        /// <summary>
        /// Example: last reported at 10:00, so at 10:09 this is true and at 10:11 it is false. A
        /// fresh instance has LastReported at DateTime.MinValue and so reads false.
        /// </summary>
        public bool IsStillRunning
        {
            get
            {
                if (LastReported < DateTime.Now.AddMinutes(-10)) return false;
                return true;
            }
        }

        public string CompleteFile
        {
            get => Path.Combine(Common.AppPath, RepoName + ".Synchronization.Complete");
        }

        public string RunnerFile
        {
            // The leading underscore keeps the pending file name distinct from the complete file
            // name. Complete moves the one onto the other.
            get => Path.Combine(Common.AppPath, "_" + RepoName + ".Synchronization.Pending");
        }

        public void AddToCompletedFacilityList(string key)
        {
            LastReported = DateTime.Now;
            FacilitiesCompleted.Add(key);
            SaveFile();
        }

        public void LogError(Exception ex)
        {
            LogIt(ex.ToString(), LogType.Error);
        }

        public void LogEvent(string message)
        {
            LogIt(message, LogType.Event);
        }

        /// <summary>
        /// The lock is static, so saves from every instance, for any repo, wait on the same object.
        /// </summary>
        public static object Locker { get; set; } = new object();

        /// <summary>
        /// Log is keyed by the instance's counter; if a key already exists, TryAdd drops the
        /// entry without error.
        /// </summary>
        private void LogIt(string logText, LogType logType)
        {
            string newLogItem = $"[{DateTime.Now.ToString("ddMMMyy HHmm")}] = {logText}";
            // The counter is raised before the add, so the first entry gets key 1.
            LogItemCounter++;
            Log.TryAdd(LogItemCounter, newLogItem);

            LastReported = DateTime.Now;
            SaveFile();
        }

        #endregion

        public FirstTimeSyncInfo(string repoName)
        {
            RepoName = repoName;
            LogItemCounter = 0;
        }

        /// <summary>
        /// Only the complete file is removed; a pending file is left in place.
        /// </summary>
        public static void Delete(string repoName)
        {
            FirstTimeSyncInfo info = new FirstTimeSyncInfo(repoName);
            var fileName = info.CompleteFile;

            if (File.Exists(fileName)) File.Delete(fileName);
        }

        public static FirstTimeSyncInfo Load(string repoName)
        {
            FirstTimeSyncInfo info = new FirstTimeSyncInfo(repoName);
            var completeFile = info.CompleteFile;
            var pendingFile = info.RunnerFile;

            // A finished run wins over a pending one. The Status assignment makes the result read
            // "Complete" whatever the file held.
            if (File.Exists(completeFile))
            {
                info = JSON.LoadFromFile<FirstTimeSyncInfo>(completeFile);
                info.Status = "Complete";
                return info;
            }
            else if (File.Exists(pendingFile))
            {
                return JSON.LoadFromFile<FirstTimeSyncInfo>(pendingFile);
            }

            return info;
        }

        private void SaveFile()
        {
            // Without a repo name no file path can be formed, so nothing is written.
            if (string.IsNullOrEmpty(RepoName)) return;

            lock (Locker)
            {
                JSON.DumpToFile(RunnerFile, this);
            }
        }

        /// <summary>
        /// LogEvent saves the Complete status to the pending file first, so the moved file carries
        /// it. Any existing complete file is deleted because File.Move throws when the destination
        /// exists.
        /// </summary>
        public void Complete()
        {
            Status = "Complete";
            LogEvent("Status");
            if (File.Exists(CompleteFile)) File.Delete(CompleteFile);
            File.Move(RunnerFile, CompleteFile);
        }

        private enum LogType
        {
            Error,
            Event,
            Info,
        }
    }
}
