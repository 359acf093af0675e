/*
 * Keeps a client data store and a core service in step: DataSynchronizer routes add, update and
 * journal requests by repository name to translator objects, and polls for changes by comparing a
 * stored change stamp with the latest one from its data access. Setup must run first; it fills the
 * static Common class with client id, settings, core connection, logger and data access, registers
 * the translators, and clears leftover *.Pending markers and *.ACTIVE command files. Each
 * GetNextJournals call loads the stamp, starts a first-time full sync while its completion marker
 * is missing, runs command files and one-time maintenance steps guarded by marker files in
 * AppPath, then gathers journals from a fixed list of translators. Common holds this state for the
 * whole process, except the per-thread sync-process record.
 */
namespace CysaFen.SyncSide
{
    using CORE;
    using CORE.Synchronizing;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;

    /// <summary>
    /// Subclasses supply only DataAccess and SupportEmailAddress; the other members read or write
    /// the static Common class, so all instances in one process share translators, core connection,
    /// settings and processors.
    /// </summary>
    public abstract class DataSynchronizer : IClientSynchronizer, IDisposable
    {
        public abstract string SupportEmailAddress
        {
            get;
        }

        public abstract IClientAccess DataAccess
        {
            get;
        }

        /// <summary>
        /// Last change stamp from DataAccess.GetNextHotStamp, mirrored in
        /// HOTSTAMP.&lt;ClientId&gt;.bin in AppPath; while it is null, GetNextJournals returns an
        /// empty list.
        /// </summary>
        private object HotStamp { get; set; }

        private CORE.Support.CoreConnectionV8 Core
        {
            get
            {
                return Common.Core;
            }
        }
        private SynchronizerSettings SyncSettings
        {
            get
            {
                return Common.SyncSettings;
            }
        }

        private string KeyName
        {
            get
            {
                return Common.ClientId;
            }
        }

        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so a lookup of "testorder" finds the "TestOrder"
        /// translator.
        /// </summary>
        public Dictionary<string, Translators.ITranslator> Translators
        {
            get
            {
                return Common.Translators;
            }
        }

        public SynchronizeProcessInfo SyncInformation
        {
            get
            {
                return Common.SyncProcessInfo;
            }
        }

        #region Setup Functions

        public virtual void FixStuff(Dictionary<string, string> att)
        {
        }
        public virtual void FixStuff2(Dictionary<string, string> att)
        {
        }

        /// <summary>
        /// Common must be filled before SetupTranslators and StartOnlyKillPending, which use
        /// AppPath and the shared dictionary; since Translators is static and filled with Add, a
        /// second Setup in the same process throws ArgumentException on the first duplicate key.
        /// </summary>
        public virtual void Setup(ClientSynchronizerSetup setupInfo)
        {
            Common.ClientId = setupInfo.AppId;
            Common.SyncSettings = setupInfo.Settings;
            Common.Core = setupInfo.CoreConnection;
            Common.Logger = setupInfo.Logger;
            Common.DataAccess = DataAccess;
            SetupTranslators();
            StartOnlyKillPending();
        }

        /// <summary>
        /// GetNextJournals indexes StaticData, Facility, Contact, Patient, TestOrder and
        /// CollectionFacility without checking, and ResyncNeededRecords casts the TestOrder entry
        /// to Translators.TestOrder, so an override must keep those keys and that type.
        /// </summary>
        public virtual void SetupTranslators()
        {
            Translators.Add("StaticData", new Translators.StaticData());
            Translators.Add("Test", new Translators.Test());
            Translators.Add("Facility", new Translators.Facility());
            Translators.Add("Contact", new Translators.Contact());
            Translators.Add("Patient", new Translators.Patient());
            Translators.Add("TestOrder", new Translators.TestOrder());
            Translators.Add("Report", new Translators.Report());
            Translators.Add("OrderResult", new Translators.OrderResult());
            Translators.Add("CollectionFacility", new Translators.CollectionFacility());
            Translators.Add("SupplyOrder", new Translators.SupplyOrder());
        }

        private void GetHotStamp()
        {
            // A "_NO SYNC.bin" file in AppPath leaves HotStamp unchanged, so on a fresh start it
            // stays null and every poll returns no journals.
            if (File.Exists(Path.Combine(Common.AppPath, "_NO SYNC.bin")))
                return;

            var path = Path.Combine(Common.AppPath, "HOTSTAMP." + Common.ClientId + ".bin");
            if (File.Exists(path??""))
            {
                // The saved file takes precedence, so after a restart polling resumes from the
                // stamp stored last rather than the current one.
                HotStamp = LWP.Business.JSON.LoadFromFile<HotStampInfo>(path).Hot;
            }
            else
            {
                HotStamp = DataAccess.GetNextHotStamp();

                if (HotStamp == null) return;

                SaveHotStamp(HotStamp);
            }
        }

        /// <summary>
        /// The file is written before HotStamp changes; the wrapper's Stamped property records the
        /// local time of the save.
        /// </summary>
        private void SaveHotStamp(object stamp)
        {
            var path = Path.Combine(Common.AppPath, "HOTSTAMP." + Common.ClientId + ".bin");
            HotStampInfo info = new HotStampInfo();
            info.Hot = stamp;
            LWP.Business.JSON.DumpToFile(path, info);
            HotStamp = stamp;
        }

        private class HotStampInfo
        {
            public HotStampInfo()
            {
                Stamped = DateTime.Now;
            }

            public DateTime Stamped { get; set; }
            public object Hot { get; set; }
        }

        public void SetCurrentSyncInformation(SynchronizeProcessInfo item)
        {
            Common.SyncProcessInfo = item;
        }

        public virtual CORE.RequestAndResponses.MessageResponse IsOnline
        {
            get
            {
                return DataAccess.IsOnline();
            }
        }

        /// <summary>
        /// Returns at once; the report runs on a thread-pool thread and Common.ReportError discards
        /// every exception, so the caller never sees a failure.
        /// </summary>
        public virtual void InformPersonal(SynchronizeProcessInfo info)
        {
            Task.Run(AsyncInform);
            void AsyncInform()
            {
                Common.ReportError(info);
            }
        }


        /// <summary>
        /// An unknown repository gets KeyResponse.NoKey and leaves SyncInformation untouched;
        /// otherwise step and request are recorded before the translator runs, so an error report
        /// shows what was being added, and ClientKey is set only when the response's Compete flag
        /// is true.
        /// </summary>
        public virtual CORE.RequestAndResponses.KeyResponse AddNewItem(string repoName, string itemJson)
        {
            if (!Translators.ContainsKey(repoName))
                return CORE.RequestAndResponses.KeyResponse.NoKey();

            SyncInformation.StepName = "DataSynchronizer.AddNewItem";
            SyncInformation.RequestObject = itemJson;
            var t = Translators[repoName];
            var r = t.AddNewItem(itemJson);
            if (r.Compete)
            {
                SyncInformation.ClientKey = r.UniqueId;
            }


            return r;
        }
        public virtual CORE.RequestAndResponses.KeyResponse UpdateItem(string repoName, string uniqueKey, string itemJson)
        {
            if (!Translators.ContainsKey(repoName))
                return CORE.RequestAndResponses.KeyResponse.NoKey();

            // Set before the translator runs, so the key is recorded whether or not the update
            // succeeds.
            SyncInformation.ClientKey = uniqueKey;

            SyncInformation.StepName = "UpdateItem";
            SyncInformation.RequestObject = itemJson;

            var t = Translators[repoName];

            var r = t.UpdateItem(uniqueKey, itemJson);

            return r;
        }
        public virtual CORE.RequestAndResponses.MessageResponse DeleteItem(string repoName, string uniqueKey)
        {
            return CORE.RequestAndResponses.MessageResponse.IsSuccessful();
        }

        /// <summary>
        /// Returns an empty list when no stamp is known, when a needed first-time sync is declined,
        /// when the data access has no stamp, or when the stamp has not changed; command files and
        /// maintenance run before the stamp check.
        /// </summary>
        public virtual List<JournalIndex> GetNextJournals()
        {
            GetHotStamp();
            if (HotStamp == null)
                return new List<JournalIndex>();

            // GetFirstTimeSyncData returns false while a full sync reported progress within the
            // last five minutes, so the poll ends without journals.
            if (CheckIfThisIsTheFirst())
                if (!GetFirstTimeSyncData())
                    return new List<JournalIndex>();

            RunCommands();

            var ret = new List<JournalIndex>();

            var lasthot = HotStamp;
            var hot = DataAccess.GetNextHotStamp();
            if (hot == null)
                return ret;
            var stamp = ConvertStamp(hot);

            if (stamp.Equals(lasthot))
                return ret;

            if (lasthot == null)
                lasthot = stamp;

            // Every translator is asked from the same previous stamp, in this fixed order; a
            // missing key throws KeyNotFoundException out of the poll.
            ret.AddRange(Translators["StaticData"].GetNextJournals(lasthot));
            ret.AddRange(Translators["Facility"].GetNextJournals(lasthot));
            ret.AddRange(Translators["Contact"].GetNextJournals(lasthot));
            ret.AddRange(Translators["Patient"].GetNextJournals(lasthot));
            ret.AddRange(Translators["TestOrder"].GetNextJournals(lasthot));
            ret.AddRange(Translators["CollectionFacility"].GetNextJournals(lasthot));

            // The new stamp is kept only when something was found, so a changed stamp that yields
            // no journals is compared from the old stamp again next poll.
            if (ret.Count > 0)
                SaveHotStamp(stamp);

            return ret;
        }
        /// <summary>
        /// Byte arrays become Base64 text, which compares by content where byte[].Equals compares
        /// references, and stores as JSON text; bytes {0,0,0,1} become "AAAAAQ==".
        /// </summary>
        private object ConvertStamp(object limsStamp)
        {
            var type = limsStamp.GetType();
            if (type == typeof(byte[]))
            {
                return Convert.ToBase64String(limsStamp as byte[]);
            }
            return limsStamp;
        }

        public virtual void ProcessingJournal(string journalRecordKey)
        {
            DataAccess.SetProcessingJournalRecord(journalRecordKey);
        }

        public virtual void ArchieveJournal(string journalRecordKey)
        {
            SyncInformation.StepName = "DataSynchronizer.ArchieveJournal";
            SyncInformation.RequestObject = journalRecordKey;

            DataAccess.SetArchiveJournalRecord(journalRecordKey);
        }

        public virtual Newtonsoft.Json.Linq.JObject UpdateCoreJournalItem(JournalIndex journal, JObject coreItem)
        {
            // The journal name Reporting maps to the Report translator; an unknown name returns
            // null without touching SyncInformation.
            var repoName = journal.RepoName;
            if (repoName == "Reporting")
                repoName = "Report";

            if (!Translators.ContainsKey(repoName))
                return null;

            SyncInformation.StepName = "DataSynchronizer.UpdateCoreJournalItem";
            SyncInformation.RequestObject = coreItem.ToString();

            var t = Translators[repoName];
            return t.UpdateCoreJournalItem(journal.ItemKey, coreItem);
        }

        public virtual void AfterUpdateToCoreItemJournal(string repoName, string key, Newtonsoft.Json.Linq.JObject coreItem)
        {
            if (repoName == "Reporting")
                repoName = "Report";

            if (!Translators.ContainsKey(repoName))
                return;

            SyncInformation.StepName = "DataSynchronizer.AfterUpdateToCoreItemJournal";
            SyncInformation.RequestObject = coreItem.ToString();

            var t = Translators[repoName];
            t.AfterUpdateCoreJournalItem(key, coreItem);
        }

        public virtual void CleanUpArchives()
        {
            DataAccess.CleanUpIfNeeded();
        }

        public virtual void Dispose()
        {
        }

        public virtual void RunMethod(RunnerInfo runner)
        {
        }

        /// <summary>
        /// Writes to &lt;JournalLocation&gt;/&lt;ServiceCode&gt;/&lt;Title&gt;.Journal, creating
        /// the folder if needed; From, To and JournalFilePath are set on the record even when the
        /// file exists, and an existing file is never overwritten, so the first journal with a
        /// title wins.
        /// </summary>
        public virtual void SaveJournal(JournalRecord journal)
        {
            string serviceCode = Core.ServiceCode;
            string fileName = journal.Title + ".Journal";
            string clientPath = Path.Combine(SyncSettings.JournalLocation, serviceCode);
            if (!Directory.Exists(clientPath))
                Directory.CreateDirectory(clientPath);
            string fullPath = Path.Combine(clientPath, fileName);
            journal.From = Common.ClientId;
            journal.To = serviceCode;
            journal.JournalFilePath = fullPath;
            if (!File.Exists(fullPath))
                LWP.Business.JSON.DumpToFile(fullPath, journal);
        }

        public virtual void SaveJournal(JournalIndex journal)
        {
            // The JSON round trip copies properties whose names match JournalRecord; the rest keep
            // their defaults.
            var jr = JObject.FromObject(journal).ToObject<JournalRecord>();
            SaveJournal(jr);
        }

        /// <summary>
        /// Each maintenance step points this at its own pending file before calling WriteToLog, so
        /// those steps must run one at a time on one thread.
        /// </summary>
        private string LogFileForUpdates { get; set; }

        #region Run Commands

        /// <summary>
        /// Runs the pending command files and the one-time maintenance steps.
        /// </summary>
        private void RunCommands()
        {
            // Each *.COMMAND file may queue a processor, limited by AllowedProcessorCount; a
            // processor takes its file by renaming it to *.ACTIVE.
            var files = Directory.GetFiles(Common.AppPath, "*.COMMAND");
            foreach (var file in files)
            {
                RunCommandFile(file);
            }
            // Started on a pool thread and not awaited, so it may still run when the poll returns,
            // and an exception it rethrows stays inside the task; the two steps below run in line.
            Task.Run(ResyncNeededRecords);

            ResyncActiveFacilities();
            ResetErrorJournals();
        }
        void ResyncNeededRecords()
        {
            // Runs only while neither marker file exists; this method writes neither of them.
            var completeFile = Path.Combine(Common.AppPath, "ResyncNeededOrders.Complete");
            if (File.Exists(completeFile)) return;

            var pendingFile = Path.Combine(Common.AppPath, "_ResyncNeededOrders.Pending");
            if (File.Exists(pendingFile)) return;


            var d = CORE.Support.CommandLog.Start("ResyncNeededOrders");
            try
            {
                var order = Translators["TestOrder"];
                ((Translators.TestOrder)order).ResyncNeeded();
                d.Finish();
            }
            catch (Exception ex)
            {
                d.LogError(ex);
                d.Finish();
                throw;
            }
        }

        /// <summary>
        /// A one-time step whose pending file is both log and in-progress marker, renamed to
        /// ResyncActiveFacilities.Complete on success or ERROR.ResyncActiveFacilities.Complete on
        /// failure; after a failure neither guard file exists, so the step runs again next poll.
        /// </summary>
        void ResyncActiveFacilities()
        {
            var completeFile = Path.Combine(Common.AppPath, "ResyncActiveFacilities.Complete");
            if (File.Exists(completeFile)) return;

            LogFileForUpdates = Path.Combine(Common.AppPath, "_ResyncActiveFacilities.Pending");
            if (File.Exists(LogFileForUpdates)) return;

            WriteToLog("Started Stamp: " + DateTime.Now.ToString());
            try
            {
                var filter = new List<CORE.Repositories.QueryFieldFilterInfo> { CORE.Repositories.QueryFieldFilterInfo.EqualsValue("DataSynchronized", true) };
                WriteToLog("ResyncActiveFacilities - Has Started.  Querying Active Facilitys with DataSynchronize Flag Set to true.");
                // Each pass takes the first facility still flagged DataSynchronized and upserts it
                // with the flag cleared, so the query returns a different facility each time until
                // none remain.
                while (true)
                {
                    var oFacility = Core.FirstOrDefault("Facility", filter);
                    if (oFacility == null) break;
                    var fac = oFacility.ToObject<FacilityInfo>();
                    fac.DataSynchronized = false;
                    Core.Upsert("Facility", fac, false);
                    WriteToLog("Facility \"" + fac.Name + "\" has been reset!");
                }
                // Deleting these markers makes CheckIfThisIsTheFirst true on the next poll, so the
                // whole first-time sync, TestOrder included, runs again.
                WriteToLog("Removing Sync Files so they will get resynced!");
                var path = Path.Combine(Common.AppPath, "TestOrder.Synchronization.Complete");
                if (File.Exists(path??"")) File.Delete(path);
                path = Path.Combine(Common.AppPath, "_AllFirstTime.Synchronization.Pending");
                if (File.Exists(path??"")) File.Delete(path);
                path = Path.Combine(Common.AppPath, "AllFirstTime.Synchronization.Complete");
                if (File.Exists(path??"")) File.Delete(path);
                WriteToLog("COMPLETED!");
                File.Move(LogFileForUpdates, completeFile);
            }
            catch (Exception ex)
            {
                WriteToLog("ERROR: " + ex.ToString());
                File.Move(LogFileForUpdates, Path.Combine(Common.AppPath, "ERROR." + Path.GetFileName(completeFile)), true);
                throw;
            }
        }
        /// <summary>
        /// AppendAllLines creates the file on the first write, which turns the pending file into an
        /// in-progress marker; each line is local time, " - ", then the message.
        /// </summary>
        private void WriteToLog(string message)
        {
            DateTime d = DateTime.Now;
            var line = string.Format("{0} - {1}", d, message);
            File.AppendAllLines(LogFileForUpdates, new List<string> { line });
        }

        private void StartOnlyKillPending()
        {
            // Removing ResetErrorJournals.Completed at each Setup makes ResetErrorJournals run
            // once per start.
            var completeFile = Path.Combine(Common.AppPath, "ResetErrorJournals.Completed");
            if (File.Exists(completeFile)) File.Delete(completeFile);

            LogFileForUpdates = Path.Combine(Common.AppPath, "_ResetErrorJournals.Pending");
            if (File.Exists(LogFileForUpdates)) File.Delete(completeFile);


            // Clears markers and logs of steps interrupted in the previous run so each starts
            // over, including the saved first-time sync progress.
            var pendingFiles = Directory.GetFiles(Common.AppPath, "*.Pending");
            foreach (var pendingFile in pendingFiles)
            {
                File.Delete(pendingFile);
            }

            pendingFiles = Directory.GetFiles(Common.AppPath, "*.ACTIVE");
            foreach (var pendingFile in pendingFiles)
            {
                // File.Move without overwrite throws when the target exists, hence the delete; a
                // file a processor had taken becomes a .COMMAND again and is picked up on the next
                // poll.
                var cFile = Path.ChangeExtension(pendingFile, ".COMMAND");
                if (File.Exists(cFile)) File.Delete(cFile);
                File.Move(pendingFile, cFile);
            }
        }


        /// <summary>
        /// Exceptions also end with the log renamed to the Completed marker before they propagate,
        /// so the step is not retried until the next Setup deletes that marker.
        /// </summary>
        private void ResetErrorJournals()
        {
            var completeFile = Path.Combine(Common.AppPath, "ResetErrorJournals.Completed");
            if (File.Exists(completeFile)) return;

            LogFileForUpdates = Path.Combine(Common.AppPath, "_ResetErrorJournals.Pending");
            if (File.Exists(LogFileForUpdates)) return;

            WriteToLog("Started: " + DateTime.Now.ToString());
            try
            {
                var folder = Path.Combine(SyncSettings.JournalLocation, Core.ServiceCode);
                // A missing folder is skipped; an early return still goes through finally, so the
                // Completed marker is written.
                if (Directory.Exists(folder)) ResetErrorJournalsIn(folder);

                folder = Path.Combine(SyncSettings.JournalLocation, Common.ClientId);
                if (!Directory.Exists(folder)) return;
                ResetErrorJournalsIn(folder);
                WriteToLog("Completed: " + DateTime.Now.ToString());
            }
            finally
            {
                if (File.Exists(completeFile)) File.Delete(completeFile);
                File.Move(LogFileForUpdates, completeFile);
            }
        }

        /// <summary>
        /// Each name.ERROR is renamed to name.Journal and name.ERRORINFO is removed, so a1.ERROR
        /// becomes a1.Journal; a failure on one file, such as an existing a1.Journal making the
        /// move throw, is ignored and the loop goes on.
        /// </summary>
        private void ResetErrorJournalsIn(string folder)
        {
            WriteToLog("Started " + folder + "::::::: " + DateTime.Now.ToString());
            var files = Directory.GetFiles(folder, "*.ERROR");
            foreach (var file in files)
            {
                try
                {
                    var j = Path.ChangeExtension(file, "Journal");
                    WriteToLog("Renaming: " + file);
                    File.Move(file, j);
                    var e = Path.ChangeExtension(file, "ERRORINFO");
                    if (File.Exists(e)) File.Delete(e);
                }
                catch { }
            }
            WriteToLog("Completed " + folder + "::::::: " + DateTime.Now.ToString());
        }
        #endregion

        #region Force A full Update

        /// <summary>
        /// True whenever the completion marker is missing, including after ResyncActiveFacilities
        /// deletes it.
        /// </summary>
        private bool CheckIfThisIsTheFirst()
        {
            var path = Path.Combine(Common.AppPath, "AllFirstTime.Synchronization.Complete");
            if (File.Exists(path??"")) return false;

            return true;
        }

        private bool GetFirstTimeSyncData()
        {
            var path = Path.Combine(Common.AppPath, "_AllFirstTime.Synchronization.Pending");
            // Progress is reloaded from a surviving pending file; that file is written only when
            // created here, while later LastReportedTime changes live only in Common.FullSyncInfo.
            if (File.Exists(path))
                Common.FullSyncInfo = LWP.Business.JSON.LoadFromFile<SyncStatusInfo>(path);
            else
            {
                Common.FullSyncInfo = new SyncStatusInfo();
                Common.FullSyncInfo.DateStarted = DateTime.Now;
                Common.FullSyncInfo.DateFinished = DateTime.MaxValue;
                Common.FullSyncInfo.CalledAction = "Full Synchronization";
                Common.FullSyncInfo.IsFinished = false;
                LWP.Business.JSON.DumpToFile(path, Common.FullSyncInfo);
            }

            // A report newer than five minutes means a full sync is still running; a report three
            // minutes old is after the cutoff, so false is returned and nothing restarts.
            if (Common.FullSyncInfo.LastReportedTime > DateTime.Now.AddMinutes(-5))
                return false;

            // These six loads run in line on the poll thread; TestOrder follows on a pool thread,
            // and returning true lets the poll continue meanwhile.
            SynchronizeAllData("StaticData");
            SynchronizeAllData("Facility");
            SynchronizeAllData("Contact");
            SynchronizeAllData("Patient");
            SynchronizeAllData("Test");
            SynchronizeAllData("CollectionFacility");

            Task.Run(GetFirstTimeSyncDataAsync);


            return true;
        }
        /// <summary>
        /// The full sync only counts as finished once both TestOrder and Patient marker files
        /// exist; each translator's full load writes its marker when it is done.
        /// </summary>
        private void GetFirstTimeSyncDataAsync()
        {
            SynchronizeAllData("TestOrder");
            var path = Path.Combine(Common.AppPath, "TestOrder.Synchronization.Complete");
            if (!File.Exists(path??"")) return;

            path = Path.Combine(Common.AppPath, "Patient.Synchronization.Complete");
            if (!File.Exists(path??"")) return;

            // Only once both markers exist is the final status saved as the completion marker and
            // the pending file removed; otherwise the pending file stays and the next poll decides
            // again.
            Common.FullSyncInfo.LastReportedTime = DateTime.Now;
            Common.FullSyncInfo.CurrentFacility = string.Empty;
            Common.FullSyncInfo.IsFinished = true;
            var completeFile = Path.Combine(Common.AppPath, "AllFirstTime.Synchronization.Complete");
            LWP.Business.JSON.DumpToFile(completeFile, Common.FullSyncInfo);

            var pendingFile = Path.Combine(Common.AppPath, "_AllFirstTime.Synchronization.Pending");
            File.Delete(pendingFile);
        }

        public virtual void SynchronizeAllData(string repoName)
        {
            if (!Translators.ContainsKey(repoName)) return;
            var trans = Translators[repoName];
            // The field behind SyncProcessInfo is thread-static, so this fresh record belongs to
            // the current thread only and the background TestOrder pass gets its own.
            Common.SyncProcessInfo = new SynchronizeProcessInfo(null);

            trans.GetEachRecord((uniqueKey, item) =>
            {
                if (item != null)
                {
                    try
                    {
                        // Updated before each store, this time feeds the five-minute check in
                        // GetFirstTimeSyncData; null items are skipped without touching it.
                        Common.FullSyncInfo.LastReportedTime = DateTime.Now;
                        Common.StoreRecord(trans, uniqueKey, item);
                    }
                    catch (Exception e)
                    {
                        // A failed store is written out as a journal carrying the exception text
                        // in LastError instead of ending the load.
                        var j = trans.CreateJournalIndex(uniqueKey, DateTime.Now);
                        j.LastError = e.ToString();
                        SaveJournal(j);
                    }
                }
            });
        }

        #endregion

        #region Commands

        /// <summary>
        /// The file name without extension picks the command case-insensitively, so
        /// "ResyncFacility.COMMAND" gives RESYNCFACILITY; unknown names, and files met when no slot
        /// is free, stay on disk for the next poll.
        /// </summary>
        private void RunCommandFile(string file)
        {
            if (!CanProcess())
                return;

            var command = Path.GetFileNameWithoutExtension(file);
            switch (command.ToUpper())
            {
                case "RESYNCFACILITY":
                    var processor = Processors.ResyncFacilityProcessor.LoadfromFile(file);
                    Common.Processors.Add(processor);
                    Task.Run(processor.StartAsync);
                    break;
            }
        }

        public bool CanProcess()
        {
            // Iterates over a copy because removing from the enumerated list would throw
            // InvalidOperationException; with AllowedProcessorCount 2 and two still running false
            // is returned, and with 0 it is never true.
            foreach (var p in new List<Processors.IProcessor>(Common.Processors))
            {
                if (!p.StillRunning)
                    Common.Processors.Remove(p);
            }
            var max = Common.SyncSettings.AllowedProcessorCount;
            if (Common.Processors.Count >= max)
                return false;
            return true;
        }

        public virtual bool StopCoreJournals()
        {
            return false;
        }



        #endregion
        #endregion
    }

    /// <summary>
    /// Process-wide state set by DataSynchronizer.Setup and read by its members.
    /// </summary>
    static class Common
    {
        /// <summary>
        /// A ThreadStatic field starts null on every thread, hence the lazy creation in the
        /// SyncProcessInfo getter.
        /// </summary>
        [ThreadStatic]
        private static SynchronizeProcessInfo _syncInfo;

        internal static IClientAccess DataAccess { get; set; }

        public static List<StaticValueInfo> StaticData { get; set; }

        public static List<Processors.IProcessor> Processors = new List<Processors.IProcessor>();

        /// <summary>
        /// Both calls share one try, so a failure in InformLabPersonal also skips Core.ReportError,
        /// and every exception is discarded.
        /// </summary>
        public static void ReportError(SynchronizeProcessInfo info)
        {
            try
            {
                DataAccess.InformLabPersonal(info);
                Core.ReportError(info.Subject, info.Message);
            }
            catch { }
        }

        /// <summary>
        /// Stores a record a translator read from the lab in core under its lab key, then lets the
        /// translator follow up on the stored record.
        /// </summary>
        public static void StoreRecord(Translators.ITranslator trans, string uniqueKey, object item)
        {
            ((LWP.Business.Entity.EntityRecord)item).UpsertKey(ClientId, uniqueKey);
            // The key in the upsert result is copied back onto the item even when empty; the
            // translator follow-up needs a non-empty key.
            var r = Core.Upsert(trans.RepoName, item, false);
            var key = r["key"].Value<string>();
            ((LWP.Business.Entity.EntityRecord)item).Key = key;
            if (!string.IsNullOrEmpty(key))
                trans.AfterUpdateCoreJournalItem(key, r);
        }

        /// <summary>
        /// One per thread, so a sync running in the background does not replace the one in use.
        /// </summary>
        public static SynchronizeProcessInfo SyncProcessInfo
        {
            get
            {
				if (_syncInfo == null)
					_syncInfo = new SynchronizeProcessInfo(null);
				return _syncInfo;
            }
            set
            {
                _syncInfo = value;
            }
        }

		public static SyncStatusInfo FullSyncInfo { get; set; } = new SyncStatusInfo();

        public static CORE.Support.CoreConnectionV8 Core { get; set; }

        public static SynchronizerSettings SyncSettings { get; set; }

        public static string ClientId { get; set; }

        public static Dictionary<string, Translators.ITranslator> Translators = new Dictionary<string, Translators.ITranslator>(StringComparer.OrdinalIgnoreCase);

        public static CORE.Interfaces.ILogger Logger { get; set; }

        /// <summary>
        /// CodeBase is a file URI; after GetDirectoryName it starts with "file:\" on Windows and
        /// "file:/" elsewhere, and "file:" is stripped to leave a local path.
        /// </summary>
        public static string AppPath
        {
            get
            {
                string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                if (dir.StartsWith("file:"))
                    dir = dir.Substring(5).TrimStart('\\');
                return dir;
            }
        }
        /// <summary>
        /// Returns the UTC instant of the given time of day on the day dateFromSL falls on in
        /// DataAccess.TimeZone; null or MinValue gives null, and TimeZone is read first, so
        /// DataAccess must be set even for a null date.
        /// </summary>
        public static DateTime? CombineDateTimeFromStarlims(DateTime? dateFromSL, string timeFromSL)
        {
            var tz = DataAccess.TimeZone;
            if (dateFromSL == null) return null;
            if (dateFromSL == DateTime.MinValue) return null;

            DateTime utcDateFromSL = dateFromSL.Value.ToUniversalTime();
            string time = timeFromSL;
            // Empty means midnight. Text without a colon is padded to four digits and split after
            // two, so "930" becomes "09:30"; formatting a string with {0:t} leaves it unchanged.
            // With a colon, hours pad left and minutes right, so "9:3" becomes "09:30".
            if (string.IsNullOrEmpty(time))
                time = "00:00";

            if (!time.Contains(":"))
            {
                if (time.Length < 4)
                    time = time.PadLeft(4, '0');
                time = string.Format("{0:t}", time);
                time = time.Insert(2, ":");
            }
            string[] parts = time.Split(':');
            string hours = parts[0].PadLeft(2, '0');
            string minutes = parts[1].PadRight(2, '0');
            time = hours + ":" + minutes;

            DateTime dateTime = DateTime.ParseExact(time, "HH:mm", System.Globalization.CultureInfo.InvariantCulture);

            // The date is moved into the lab zone only to read its calendar day; that day plus the
            // parsed time is taken as lab-local time and converted back to UTC, and
            // ToUniversalTime above treats an Unspecified kind as local.
            var dtSLZone = TimeZoneInfo.ConvertTimeFromUtc(utcDateFromSL, tz);

            var labDateTime = new DateTime(dtSLZone.Year, dtSLZone.Month, dtSLZone.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, DateTimeKind.Unspecified);

            return TimeZoneInfo.ConvertTimeToUtc(labDateTime, tz);
        }

        /// <summary>
        /// The input is treated as UTC and returned as local time in DataAccess.TimeZone;
        /// ConvertTimeFromUtc throws ArgumentException when date.Kind is Local.
        /// </summary>
        public static DateTime ConvertDateFromSL(DateTime date)
        {
            var tz = DataAccess.TimeZone;
            string val = Convert.ToString(date);
            string[] datetimetemp = val.Split(new char[] { ' ' });
            string temp = datetimetemp[0];
            var datePart = DateTime.Parse(temp).Date;
            DateTime dt = TimeZoneInfo.ConvertTimeFromUtc(date, tz);
            return dt;
        }

        /// <summary>
        /// Null or MinValue gives null; otherwise the time of day is dropped via a current-culture
        /// text round trip and midnight of that day in DataAccess.TimeZone is returned as UTC, so a
        /// zone five hours behind UTC gives 05:00 UTC of that day.
        /// </summary>
        public static DateTime? ConvertDateToSL(DateTime? date)
        {
            if (date == null)
                return date;
            var tz = DataAccess.TimeZone;
            if (date == DateTime.MinValue)
                return null;
            string val = Convert.ToString(date);
            string[] datetimetemp = val.Split(new char[] { ' ' });
            string temp = datetimetemp[0];
            DateTime datePart = DateTime.Parse(temp).Date;
            DateTime newDate = TimeZoneInfo.ConvertTimeToUtc(datePart, tz);
            return newDate;
        }


    }

}
