/*
 * Moves finished reports from a client database table into the Core "Reporting" repository and
 * keeps the linked Core test orders in step. Changed rows are found by paging the delivery queue
 * table. Each row key becomes a ReportInfo through GetCoreModel and ConvertToCore, which find the
 * owning test order, turn the sent date and time into UTC and load the PDF from base64.
 * SendReportToCore stores a report only when Core has none for its client key, then calls
 * UpdateTestOrderStatus, which writes the order back only if a field changed. GetEachRecord runs a
 * one-time initial sync over Core test orders, 300 per page. Connections, settings, client id and
 * progress info all come from Common.
 */
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using CORE.Repositories;
using LWP.Business.Entity;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Data;
using Newtonsoft.Json;
using LWP.Business;
using System.Security.Policy;

namespace CysaFen.SyncSide.Translators
{
    internal class Report : ITranslator
    {
        /// <summary>
        /// Each of these properties reads through to Common on every access, so the translator
        /// keeps no connection, settings or progress state of its own.
        /// </summary>
        public SynchronizeProcessInfo SynchronizionInfo { get { return Common.SyncProcessInfo; } }
        private CORE.Synchronizing.SynchronizerSettings SyncSettings { get { return Common.SyncSettings; } }
        private CORE.Support.CoreConnectionV8 Core { get { return Common.Core; } }
        private IClientAccess DataAccess { get { return Common.DataAccess; } }
        public string RepoName { get { return "Reporting"; } }
        /// <summary>
        /// This table is both the source paged by GetUpdatesFor and the ItemLocation stamped on
        /// every journal this class creates.
        /// </summary>
        private string TableName { get { return "RR_REPORT_DELIVERY_QUEUE"; } }
        /// <summary>
        /// ORIGREC is the column read as the report's external key in ConvertToCore and
        /// GetReportsFor.
        /// </summary>
        private string UniqueKeyField { get { return "ORIGREC"; } }


        public Report()
        {

        }
        /// <summary>
        /// Returns NoKey without reading its input, so nothing coming from Core is written to the
        /// client table through this translator.
        /// </summary>
        public KeyResponse AddNewItem(string jsonString)
        {
            return KeyResponse.NoKey();
        }

        public KeyResponse UpdateItem(string uniqueKey, string itemJson)
        {
            return KeyResponse.NoKey();
        }

        public List<JournalIndex> GetNextJournals(object hotStamp)
        {
            // Pages start at 1 and the loop ends at the first empty page. For example, if pages 1
            // and 2 return rows and page 3 returns none, three queries run and only the rows of
            // pages 1 and 2 become journals.
            int p = 1;
            List<JournalIndex> journals = new List<JournalIndex>();
            while (true)
            {
                DataTable updatedRecords = DataAccess.GetUpdatesFor(TableName, UniqueKeyField, hotStamp, p);
                foreach (DataRow row in updatedRecords.Rows)
                {
                    // A null or DBNull KeyField yields a null key; other values are trimmed.
                    string key = row["KeyField"]?.DbNullToNull()?.ToString().Trim();
                    // Queue journals use priority 900 and the row key as both ItemKey and
                    // JournalRecordKey, unlike CreateJournalIndex, which uses 800 and "0".
                    JournalIndex journal = new JournalIndex
                    {
                        CrudAction = "Upsert",
                        ItemKey = key,
                        ItemLocation = TableName,
                        JournalRecordKey = key,
                        Priority = 900,
                        RepoName = RepoName
                    };
                    journals.Add(journal);
                }
                if (updatedRecords.Rows.Count == 0) break;
                p++;
            }
            return journals;
        }

        public JObject UpdateCoreJournalItem(string uniqueKey, JObject coreItem)
        {
            // The client row is converted over the current Core item, so fields the conversion
            // does not set keep their Core values. A null result (no row, row not ready, no test
            // order or no document) is passed back as null.
            ReportInfo current = coreItem.ToObject<ReportInfo>();
            var reportInfo = GetCoreModel(uniqueKey, current);
            if (reportInfo == null) return null;
            JObject newItem = JObject.FromObject(reportInfo);
            // Properties of the rebuilt model are copied onto the incoming coreItem one by one, so
            // any property coreItem has that ReportInfo does not serialize survives.
            foreach (JProperty j in newItem.Properties())
            {
                if (j.HasValues)
                    coreItem[j.Name] = j.Value;
            }
            return coreItem;
        }
        public void AfterUpdateCoreJournalItem(string key, JObject coreItem)
        {
            // Runs after Core accepts the update and re-reads the stored item so the test order
            // reflects what was saved.
            ReportInfo current = coreItem.ToObject<ReportInfo>();
            UpdateTestOrderStatus(current);
        }
        public void UpdateTestOrderStatus(ReportInfo report)
        {
            bool changed = false;
            string limsTestOrderKey = report.AttachedToKey;
            // The order is loaded by AttachedToKey before any report type check, so the lookup
            // happens even when no branch below applies.
            TestOrderInfo testOrder = Core.Get<TestOrderInfo>("TestOrder", limsTestOrderKey);
            // The final-report path covers every type except preliminary and accessioning,
            // compared without case. A null type counts as neither and takes this path.
            if (report.TypeOfReport?.ToLower() != "preliminary")
            {
                if (report.TypeOfReport?.ToLower() != "accessioning")
                {
                    if (report.AttachedToEntity == "TestOrder")
                    {
                        // Only an order that is not canceled and whose outcome is still "Pending"
                        // is marked completed with a final report.
                        if (testOrder.Status != TestOrderStatus.Canceled)
                        {
                            if (testOrder.Outcome == "Pending")
                            {
                                testOrder.HasFinalReport = true;
                                testOrder.Status = TestOrderStatus.Completed;
                                changed = true;
                            }
                        }
                        // DateApproved follows the report's DateReceived whenever they differ.
                        if (testOrder.DateApproved != report.DateReceived)
                        {
                            testOrder.DateApproved = report.DateReceived;
                            changed = true;
                        }
                        // OutcomePending is split on '|'. The first part becomes Outcome, and an
                        // optional non-blank second part is read as the completion date. Without a
                        // pipe only Outcome is set.
                        var p = testOrder.OutcomePending.Split('|');
                        if (testOrder.Outcome != p[0])
                        {
                            testOrder.Outcome = p[0];
                            changed = true;
                        }
                        if (p.Length > 1)
                        {
                            if (!string.IsNullOrEmpty(p[1].Trim()))
                            {
                                // Convert.ToDateTime parses with the current culture. The parts
                                // are then re-labelled as UTC without shifting the clock time, and
                                // milliseconds are dropped.
                                DateTime cleanDate = Convert.ToDateTime(p[1]);
                                DateTime d = new DateTime(cleanDate.Year, cleanDate.Month, cleanDate.Day, cleanDate.Hour, cleanDate.Minute, cleanDate.Second, DateTimeKind.Utc);
                                if (testOrder.DateCompleted != d)
                                {
                                    testOrder.DateCompleted = d;
                                    changed = true;
                                }
                            }
                        }
                    }
                }
            }
            // For a preliminary report a completed order is left as is. Otherwise the outcome is
            // set once, and HasPrelimReport is set only together with that outcome change.
            if (report.TypeOfReport?.ToLower() == "preliminary")
            {
                if (report.AttachedToEntity == "TestOrder")
                {
                    if (testOrder.Status == TestOrderStatus.Completed) return;
                    if (testOrder.Outcome != "Preliminary Report Available")
                    {
                        testOrder.Outcome = "Preliminary Report Available";
                        testOrder.HasPrelimReport = true;
                        changed = true;
                    }
                }
            }
            // A single upsert at the end covers every branch, and only when some field actually
            // differed.
            if (changed)
                Core.Upsert("TestOrder", testOrder);
        }

        public JObject GetOrAdd(string clientUniqueKey)
        {
            // Core is checked first by client key, so the client row is read and converted only
            // for reports Core does not hold yet.
            var existing = Core.GetByClientKey(RepoName, Common.ClientId, clientUniqueKey);
            if (existing != null) return existing;
            ReportInfo newModel = GetCoreModel(clientUniqueKey);
            if (newModel == null) return null;
            var added = SendReportToCore(newModel);
            if (added == null) return null;
            return added;
        }

        public ReportInfo GetCoreModel(string clientUniqueKey, ReportInfo coreModel = null)
        {
            // When coreModel is given, ConvertToCore writes into that same object instead of a new
            // one.
            DataRow row = DataAccess.GetReportInfo(clientUniqueKey);
            if (row == null) return null;
            ReportInfo newOne = ConvertToCore(row, coreModel);
            return newOne;
        }
        public JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp)
        {
            // No CrudAction is set here. The caller's stamp is kept and the record key is fixed at
            // "0".
            JournalIndex j = new JournalIndex
            {
                ItemLocation = TableName,
                RepoName = RepoName,
                ItemKey = uniqueKey,
                JournalRecordKey = "0",
                Priority = 800,
                Stamp = stamp
            };
            return j;
        }
        public void SaveJournal(JournalIndex journal)
        {
            // The JObject round trip maps JournalIndex onto JournalRecord by matching property
            // names.
            JournalRecord toSave = JObject.FromObject(journal).ToObject<JournalRecord>();
            SaveJournal(toSave);
        }
        public void SaveJournal(JournalRecord journal)
        {
            string SyncId = Core.ServiceCode;
            string FileName = journal.Title + ".Journal";
            // Journals are grouped in one folder per service code under JournalLocation, and the
            // folder is created on first use.
            string SubFolder = System.IO.Path.Combine(SyncSettings.JournalLocation, SyncId);
            if (!Directory.Exists(SubFolder)) Directory.CreateDirectory(SubFolder);
            string dropFileHere = System.IO.Path.Combine(SubFolder, FileName);
            journal.From = Common.ClientId;
            journal.To = SyncId;
            journal.JournalFilePath = dropFileHere;
            // An existing file is never overwritten, so the first journal saved with a given Title
            // wins. From, To and JournalFilePath are still set on the object either way.
            if (!File.Exists(dropFileHere)) JSON.DumpToFile(dropFileHere, journal);
        }

        private string MakeFileFriendly(string fileName)
        {
            // Every invalid file-name character becomes '_'; for example "A/B.pdf" becomes
            // "A_B.pdf".
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, '_');
            }
            return fileName;
        }

        public List<ReportInfo> GetReportsFor(TestOrderInfo to)
        {
            List<ReportInfo> reports = new List<ReportInfo>();
            DataTable reportTable = DataAccess.GetReportsForTestOrder(to);
            if (reportTable.Rows.Count == 0) return reports;
            foreach (DataRow row in reportTable.Rows)
            {
                ReportInfo newOne = new ReportInfo();

                // The ORIGREC value is the client key used to find an existing Core report. When
                // one is found, the row is merged into that report and the age check is skipped.
                string externalKey = Convert.ToString(row[UniqueKeyField].DbNullToNull());
                JObject coreModel = Core.GetByClientKey("Reporting", Common.ClientId, externalKey);
                if (coreModel != null)
                    newOne = ConvertToCore(row, coreModel.ToObject<ReportInfo>(), to);
                else
                {
                    // Null means the row is not finished, has no matching document, or has no
                    // usable data, so the row is skipped.
                    newOne = ConvertToCore(row, null, to);
                    if (newOne == null)
                    {
                        //Not Done yet, next order
                        continue;
                    }
                    // Only new reports are checked for age. An old report sets the order's viewed
                    // date to the report date when that date was not set yet.
                    DetermineIfOld(newOne);
                    // The test order is upserted inside the loop, so later old reports for the
                    // same order see the viewed date already set.
                    if (newOne.IsOld)
                        if (to.DateFinalReportViewed == null)
                        {
                            to.DateFinalReportViewed = newOne.DateReceived;
                            Core.Upsert<TestOrderInfo>("TestOrder", to);
                        }
                }
                if (newOne != null)
                    reports.Add(newOne);
            }
            return reports;
        }

        internal void UpsertReportsFor(TestOrderInfo testOrderInfo)
        {
            List<ReportInfo> reps = GetReportsFor(testOrderInfo);
            foreach (var rep in reps)
            {
                // SendReportToCore stores only reports missing from Core, but it updates the test
                // order status for every report.
                SendReportToCore(rep);
            }
        }
        internal void UpsertLastReportFor(TestOrderInfo testOrderInfo)
        {
            List<ReportInfo> reps = GetReportsFor(testOrderInfo);
            ReportInfo reportInfo = null;
            if (reps.Count == 0) return;
            // ExternalKey is compared as a string, so "9" ranks above "10".
            if (reps.Count > 1) reportInfo = reps.OrderByDescending(x => x.ExternalKey).FirstOrDefault();
            else reportInfo = reps[0];
            SendReportToCore(reportInfo);
        }
        /// <summary>
        /// Reports attached to the order the full sync is currently processing are always old.
        /// Otherwise, a report received 7 hours ago is new and one received 9 hours ago is old.
        /// </summary>
        public void DetermineIfOld(ReportInfo report)
        {
            //Some report do not go all the way to live date or come so long after the report that we need to say dont show them
            if (Common.FullSyncInfo?.CurrentKey == report.AttachedToKey) report.IsOld = true;
            else
            {
                // A report received within the last eight hours counts as new. DateReceived is UTC,
                // so it is compared with the UTC time.
                if (report.DateReceived > DateTime.UtcNow.AddHours(-8)) report.IsOld = false;
                else report.IsOld = true;
            }
        }

        public JObject SendReportToCore(ReportInfo report)
        {
            // The key is built from the client id and looked up in Core before anything is
            // written.
            string key = report.GetKey(Common.ClientId);
            var existingReport = Core.GetByClientKey<ReportInfo>("Reporting", Common.ClientId, key);
            ReportInfo addedReport;
            if (existingReport == null)
            {
                // A second key under "LWP" is added before the first upsert.
                report.UpsertKey("LWP", key);
                addedReport = Core.Upsert<ReportInfo>(RepoName, report, false);
                // Status is computed from the copy Core returns after the upsert.
                UpdateTestOrderStatus(addedReport);
            }
            else
            {
                // When the report already exists, the stored Core copy drives the status update
                // and the passed-in report is not written.
                UpdateTestOrderStatus(existingReport);
                addedReport = existingReport;
            }
            return JObject.FromObject(addedReport);
        }

        public T GetRepoItem<T>(string repoName, string key)
        {
            JObject portalItem = Core.Get(repoName, key);
            if (portalItem == null) return default(T);
            // A legacy "limsKey" value is copied into "clientKey", replacing any value already
            // there, before the item is deserialized. A missing item gives default(T).
            if (portalItem.ContainsKey("limsKey"))
            {
                var legacyKey = portalItem["limsKey"].Value<string>();
                if (!portalItem.ContainsKey("clientKey"))
                    portalItem.Add("clientKey", legacyKey);
                else portalItem["clientKey"] = legacyKey;
            }
            return portalItem.ToObject<T>();
        }

        #region Local
        private ReportInfo ConvertToCore(DataRow row, ReportInfo coreModel = null, TestOrderInfo to = null)
        {
            ReportInfo report = new ReportInfo();
            // Reusing coreModel keeps any fields this method does not assign.
            if (coreModel != null) report = coreModel;
            // The key is read before the try block so the catch block can name it in the error
            // subject.
            string key = Convert.ToString(row[UniqueKeyField].DbNullToNull())?.Trim();
            try
            {
                string status = Convert.ToString(row["STATUS"].DbNullToNull())?.Trim();
                // Only rows with status "PROCESSED" or "Done" become reports. Any other status
                // yields null.
                if (status != "PROCESSED" && status != "Done") return null;

                if (to == null)
                {
                    string folderNo = Convert.ToString(row["FOLDERNO"].DbNullToNull())?.Trim();
                    // With no test order given, the owner is found by matching FOLDERNO to a Core
                    // test order's SpecimenId.
                    to = GetTestOrderForFolder(folderNo);
                    if (to == null) return null;
                }
                report.FacilityKey = to.FacilityKey;
                report.AttachedToEntity = "TestOrder";
                report.AttachedToKey = to.Key;
                report.AttachedToLimsKey = to.GetKey(Common.ClientId);
                // A canceled order forces the type "Canceled", which UpdateTestOrderStatus handles
                // on its final-report path.
                if (to.Status == TestOrderStatus.Canceled) report.TypeOfReport = "Canceled";
                else
                    report.TypeOfReport = Convert.ToString(row["REPORTTYPE"].DbNullToNull())?.Trim();
                report.ExternalKey = key;
                report.CreatedByName = Common.ClientId;
                if (row.Table.Columns.Contains("TESTGROUPNAME"))
                {
                    // For example, order key "K1", group "G" and type "Final" give
                    // "K1.G-Final.pdf", after invalid characters are replaced.
                    string name = to.Key + "." + Convert.ToString(row["TESTGROUPNAME"].DbNullToNull())?.Trim() + "-" + report.TypeOfReport + ".pdf";
                    report.Name = MakeFileFriendly(name);
                }
                TimeZoneInfo zone = DataAccess.TimeZone;
                DateTime sendDate = Convert.ToDateTime(row["SENT_DATE"].DbNullToNull()).ToUniversalTime();
                string sendTime = Convert.ToString(row["SENT_TIME"].DbNullToNull())?.Trim();
                // The calendar day comes from SENT_DATE shown in the client time zone, and the
                // clock time comes from SENT_TIME. The two are combined as wall-clock time in that
                // zone and converted to UTC.
                DateTime cleanDate = TimeZoneInfo.ConvertTimeFromUtc(sendDate, zone);
                // A time like "14:30" becomes "14:30:00". A shorter value such as "9:30" becomes
                // "9:30:00", which the "HH" pattern rejects with a FormatException.
                if (sendTime.Length < 6) sendTime += ":00";
                DateTime cleanTime = DateTime.ParseExact(sendTime, "HH:mm:ss", CultureInfo.InvariantCulture);
                DateTime d = new DateTime(cleanDate.Year, cleanDate.Month, cleanDate.Day, cleanTime.Hour, cleanTime.Minute, cleanTime.Second, DateTimeKind.Unspecified);

                report.DateReceived = TimeZoneInfo.ConvertTimeToUtc(d, zone);
                report.UpsertKey(Common.ClientId, key);
                string starDocId = Convert.ToString(row["STARDOC_ID"].DbNullToNull())?.Trim();
                if (string.IsNullOrEmpty(starDocId))
                {
                    SynchronizionInfo.LogEvent("ConvertToCore - We did NOT find a report for StarDoc " + starDocId);
                    return null;
                }

                // The document arrives as base64. An empty result yields null, and invalid base64
                // throws in FromBase64String.
                string reportBase64 = DataAccess.GetReport(starDocId);

                if (string.IsNullOrEmpty(reportBase64)) return null;
                SynchronizionInfo.LogEvent(string.Format("Report.ConvertToCore - We have a report! {0} long!", reportBase64.Length));
                report.AttachmentFileBytes = Convert.FromBase64String(reportBase64);
                report.FileType = "pdf";

                return report;
            }
            catch
            {
                SynchronizionInfo.StepName = "(Report.ConvertToCore) Converting from StarLims to Portal";
                SynchronizionInfo.Subject = "Error!  ConvertToCore from StarLims to Portal [" + UniqueKeyField + ": " + key + "]";
                SynchronizionInfo.ResponseObject = report;
                throw;
            }
        }

        private TestOrderInfo GetTestOrderForFolder(string folderNo)
        {
            SynchronizionInfo.LogEvent("(Report.GetTestOrderForFolder) - Looking for TestOrder in Core System that goes with " + folderNo);
            var filter = QueryFieldFilterInfo.EqualsValue("SpecimenId", folderNo);
            // The first Core test order with a matching SpecimenId is used. When both "Key" and
            // "key" exist, the lowercase one is logged.
            JObject result = Core.FirstOrDefault("TestOrder", new List<QueryFieldFilterInfo> { filter });
            if (result != null)
            {
                string key = string.Empty;
                if (result.ContainsKey("Key")) key = result["Key"].Value<string>();
                if (result.ContainsKey("key")) key = result["key"].Value<string>();
                SynchronizionInfo.LogEvent("(Report.GetTestOrderForFolder) - We found " + key + " = " + folderNo);
                return result.ToObject<TestOrderInfo>();
            }
            else
            {
                SynchronizionInfo.LogEvent("(Report.GetTestOrderForFolder) - We did not find one!");
                return null;
            }
        }

        #endregion
        #region Not Implemented
        private Dictionary<string, object> ConvertToSL(ReportInfo item)
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
        #endregion

        public void GetEachRecord(Action<string, object> runForEachRecord)
        {
            // The initial sync hands over only the newest report per order.
            GetOnlyTheLatestReports(runForEachRecord);
        }
        /// <summary>
        /// Same paging as GetOnlyTheLatestReports, but every report of each order is offered, and
        /// there is no running check or status change beforehand.
        /// </summary>
        private void GetAllReports(Action<string, object> runForEachRecord)
        {
            FirstTimeSyncInfo syncInfo = FirstTimeSyncInfo.Load(RepoName);
            // Once a sync is marked complete, it never runs again.
            if (syncInfo.Status == "Complete") return;
            QueryFilterInfo theQuery = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "TestOrder" //Not Report, It will get a list of Reports for each Test Order
            };


            while (true)
            {
                QueryResult testOrders = Core.Query(theQuery);
                var items = testOrders.Data;
                foreach (JObject data in items)
                {
                    var to = data.ToObject<TestOrderInfo>();
                    try
                    {
                        var reports = GetReportsFor(to);
                        syncInfo.LogEvent($"Retrieved {reports.Count} report(s) for {to.LimsAccessionId}");
                        foreach (var report in reports)
                        {
                            string key = report.GetKey(Common.ClientId);
                            // Reports from the initial sync are marked old, whatever
                            // DetermineIfOld would decide.
                            report.IsOld = true;
                            var existingReport = Core.GetByClientKey("Reporting", Common.ClientId, key);
                            if (existingReport == null)
                            {
                                runForEachRecord.Invoke(key, report);
                                syncInfo.LogEvent(report.AttachedToEntity + " Report added for " + report.AttachedToKey + " - " + report.Name);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        syncInfo.LogEvent($"Error getting reports for {to.Key} aka {to.LimsAccessionId}. \n :::::Error:::::\n {ex}");
                        syncInfo.LogError(ex);
                    }
                }
                // A short page ends the loop. For example, 650 orders take pages of 300, 300 and
                // 50, which is three queries. A last page of exactly 300 costs one extra empty
                // query.
                if (items.Count() < 300)
                {
                    break;
                }
                theQuery.PageNumber++;
            }
            syncInfo.Complete();
        }

        private void GetOnlyTheLatestReports(Action<string, object> runForEachRecord)
        {
            FirstTimeSyncInfo syncInfo = FirstTimeSyncInfo.Load(RepoName);
            if (syncInfo.Status == "Complete") return;
            // A sync still marked as running is not started again, and the status is set to
            // "Syncing" before paging begins.
            if (syncInfo.IsStillRunning) return;
            syncInfo.Status = "Syncing";
            QueryFilterInfo theQuery = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "TestOrder" //Not Report, It will get a list of Reports for each Test Order
            };


            while (true)
            {
                QueryResult testOrders = Core.Query(theQuery);
                var items = testOrders.Data;
                foreach (JObject data in items)
                {
                    var to = data.ToObject<TestOrderInfo>();
                    try
                    {
                        var reports = GetReportsFor(to);
                        syncInfo.LogEvent($"Retrieved {reports.Count} report(s) for {to.LimsAccessionId} will only grab the latest!");
                        ReportInfo reportInfo = null;
                        // This continue sits inside the try block and moves on to the next order.
                        if (reports.Count == 0) continue;
                        if (reports.Count > 1) reportInfo = reports.OrderByDescending(x => x.ExternalKey).FirstOrDefault();
                        else reportInfo = reports[0];
                        string key = reportInfo.GetKey(Common.ClientId);
                        reportInfo.IsOld = true;
                        var existingReport = Core.GetByClientKey("Reporting", Common.ClientId, key);
                        // The callback receives the key and report only when Core does not hold
                        // that key yet.
                        if (existingReport == null)
                        {
                            runForEachRecord.Invoke(key, reportInfo);
                            syncInfo.LogEvent(reportInfo.AttachedToEntity + " Report added for " + reportInfo.AttachedToKey + " - " + reportInfo.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        syncInfo.LogEvent($"Error getting reports for {to.Key} aka {to.LimsAccessionId}. \n :::::Error:::::\n {ex}");
                        syncInfo.LogError(ex);
                    }
                }
                if (items.Count() < 300)
                {
                    break;
                }
                theQuery.PageNumber++;
            }
            // Completing here makes later calls return at the status check.
            syncInfo.Complete();
        }
    }
}
