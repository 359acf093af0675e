/*
 * Brings test definitions from the client database into the core service. Nothing flows the other
 * way, since AddNewItem and UpdateItem both return NoKey. Changed rows are paged into journals
 * keyed by test name, and UpdateCoreJournalItem or GetOrAdd read the row back through GetCoreModel
 * and ConvertToCore, which set the client key, name and test group. GetTestsForTestOrder resolves
 * an order's tests through GetOrAdd, creating missing core tests. GetEachRecord walks every test
 * for the first-time load, guarded by the status kept in FirstTimeSyncInfo.
 */
using CORE.Synchronizing;
using LWP.Business;
using CORE.RequestAndResponses;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using LWP.Business.Entity;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CORE.Support;
using CORE;

namespace CysaFen.SyncSide.Translators
{
    internal class Test : ITranslator
    {
        public SynchronizeProcessInfo SynchronizionInfo
        {
            get
            {
                return Common.SyncProcessInfo;
            }
        }

        private SynchronizerSettings SyncSettings
        {
            get
            {
                return Common.SyncSettings;
            }
        }

        private CORE.Support.CoreConnectionV8 Core
        {
            get
            {
                return Common.Core;
            }
        }

        private IClientAccess DataAccess
        {
            get
            {
                return Common.DataAccess;
            }
        }        

        public string RepoName
        {
            get
            {
                return "Test";
            }
        }
        /// <summary>
        /// TableName and UniqueKeyField are both PortalTestName, so the test name serves as the
        /// client key, as the column it is read from and as the journal location.
        /// </summary>
        private string TableName
        {
            get
            {
                return "PortalTestName";
            }
        }
        private string UniqueKeyField
        {
            get
            {
                return "PortalTestName";
            }
        }

        public Test()
        {           
        }
      
        /// <summary>
        /// Pages from 1 until a page comes back empty. Unlike the supply-order version, rows with
        /// an empty name are skipped, and journals get priority 100.
        /// </summary>
        public List<JournalIndex> GetNextJournals(object hotStamp)
        {
            int pageNumber = 1;
            List<JournalIndex> journals = new List<JournalIndex>();
            DataTable updates = null;
            do
            {

                updates = DataAccess.GetUpdatesForTest(hotStamp, pageNumber);

                foreach (DataRow row in updates.Rows)
                {
                    string uniqueKey = row[UniqueKeyField].DbNullToNull()?.ToString().Trim();
                    if (string.IsNullOrEmpty(uniqueKey))
                    {
                        continue;
                    }
                    JournalIndex ji = new JournalIndex();

                    ji.CrudAction = "Upsert";
                    ji.ItemKey = uniqueKey;
                    ji.ItemLocation = TableName;
                    ji.JournalRecordKey = uniqueKey;
                    ji.Priority = 100;
                    ji.RepoName = RepoName;
                    journals.Add(ji);
                }

                // The empty check follows the row loop, which does nothing on an empty page, so
                // the result matches checking first.
                if (updates.Rows.Count == 0)
                {
                    break;
                }

                pageNumber++;

            } while (true);

            return journals;
        }

        /// <summary>
        /// Tests are never written to the client, and both write methods report NoKey.
        /// </summary>
        public KeyResponse AddNewItem(string jsonString)
        {
            return KeyResponse.NoKey();
        }

        public KeyResponse UpdateItem(string uniqueKey, string itemJson)
        {
            return KeyResponse.NoKey();
        }

        /// <summary>
        /// Returns null only when the client row is gone. Otherwise coreItem comes back even when
        /// no value changed, because nothing is compared before copying.
        /// </summary>
        public JObject UpdateCoreJournalItem(string uniqueKey, JObject coreItem)
        {
            var coreTest = coreItem.ToObject<TestInfo>();
            // ConvertToCore fills coreTest itself rather than a copy, so model is the same object
            // with its key, Name and TestGroup refreshed.
            var model = GetCoreModel(uniqueKey, coreTest);
            if (model == null)
                return null;
            var theJson = JObject.FromObject(model);

            foreach (var property in theJson.Properties())
            {
                // A JProperty always holds a value token, so HasValues is true and every property
                // of the model is copied, including null ones.
                if (!property.HasValues) continue;

                coreItem[property.Name] = property.Value;
            }

            return coreItem;
        }

        public void AfterUpdateCoreJournalItem(string key, JObject coreItem)
        {
            return;
        }

        /// <summary>
        /// Unlike SupplyOrder, a missing test is created: GetCoreModel builds a fresh TestInfo from
        /// the row, Core.Upsert adds it, and the upserted result is returned as JSON. Null means
        /// the client has no row or the upsert returned nothing.
        /// </summary>
        public JObject GetOrAdd(string clientUniqueKey)
        {
            JObject rec = Core.GetByClientKey(RepoName, Common.ClientId, clientUniqueKey);
            if (rec != null)
                return rec;

            var defaultModel = GetCoreModel(clientUniqueKey);
            if (defaultModel == null)
                return null;

            var addedModel = Core.Upsert<TestInfo>(RepoName, defaultModel, false);
            if (addedModel == null)
                return null;

            return JObject.FromObject(addedModel);
        }
        private TestInfo GetCoreModel(string clientUniqueKey, TestInfo coreModel = null)
        {
            DataRow test = DataAccess.GetTestInfo(clientUniqueKey);
            if (test == null)
                return null;
            var model = ConvertToCore(test, coreModel);

            return model;
        }
        public JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp)
        {

            JournalIndex jIndex = new JournalIndex();
            jIndex.ItemLocation = TableName;
            jIndex.RepoName = RepoName;
            jIndex.ItemKey = uniqueKey;
            jIndex.JournalRecordKey = "0";
            jIndex.Priority = 800;
            jIndex.Stamp = stamp;
            return jIndex;
        }
        public void SaveJournal(JournalIndex journal)
        {
            JournalRecord jRecord = JObject.FromObject(journal).ToObject<JournalRecord>();
            SaveJournal(jRecord);
        }
        public void SaveJournal(JournalRecord journal)
        {
            string target = Core.ServiceCode;
            string journalName = journal.Title + ".Journal";

            string journalFolder = Path.Combine(SyncSettings.JournalLocation, target);
            if (!Directory.Exists(journalFolder))
                Directory.CreateDirectory(journalFolder);

            string journalFilePath = Path.Combine(journalFolder, journalName);

            journal.From = Common.ClientId;
            journal.To = target;
            journal.JournalFilePath = journalFilePath;

            if (!File.Exists(journalFilePath))
                JSON.DumpToFile(journalFilePath, journal);

        }

        /// <summary>
        /// Writes into the given core model when one is passed, so the caller's object is changed
        /// in place; otherwise it starts from a new TestInfo. Name is read from the same column as
        /// the key, so both hold the trimmed test name.
        /// </summary>
        private TestInfo ConvertToCore(DataRow row, TestInfo coreModel = null)
        {
            TestInfo model = new TestInfo();
            if (coreModel != null)
                model = coreModel;

            // The key is read before the try so the catch can name it, which also means a failure
            // on this line is not tagged by the catch.
            string clientUniqueKey = Convert.ToString(row[UniqueKeyField].DbNullToNull())?.Trim();
            try
            {

                model.UpsertKey(Common.ClientId, clientUniqueKey);
                model.Name = Convert.ToString(row["PortalTestName"].DbNullToNull())?.Trim();
                model.TestGroup = Convert.ToString(row["AssayType"].DbNullToNull())?.Trim();

                return model; 
            }
            catch
            {
                // Records on the shared process info where the conversion failed and for which
                // key, then rethrows with the stack trace intact.
                SynchronizionInfo.StepName = "(Test.ConvertToCore) Converting from StarLims to Portal";
                SynchronizionInfo.Subject = "Error!  ConvertToCore from StarLims to Portal [" + UniqueKeyField + ": " + clientUniqueKey + "]";
                SynchronizionInfo.ResponseObject = model;
                throw;
            }
        }

        /// <summary>
        /// Changes the order passed in, whose ModelKey is taken from the first row when that column
        /// exists and holds text. With no rows, the order's own TestsSelected list is returned as
        /// is.
        /// </summary>
        public List<TestInfo> GetTestsForTestOrder(TestOrderInfo to)
        {

            List<TestInfo> FullCoreTests = new List<TestInfo>();
            DataTable dbTests = DataAccess.GetTestsForTestOrder(to);
            if (dbTests.Rows.Count == 0)
                return to.TestsSelected;
            
            if (dbTests.Columns.Contains("ModelKey"))
            {
                // DBNull becomes an empty string through ToString, so a null ModelKey leaves the
                // order unchanged.
                if (!string.IsNullOrEmpty(dbTests.Rows[0]["ModelKey"]?.ToString()))
                    to.ModelKey = dbTests.Rows[0]["ModelKey"].ToString();
            }

            foreach (DataRow rw in dbTests.Rows)
            {

                string clientKey = Convert.ToString(rw[UniqueKeyField]).Trim();
                // GetOrAdd may create the core test, and rows it cannot resolve are skipped.
                JObject jTest = GetOrAdd(clientKey);
                if (jTest == null)
                    continue;
                var foundTest  = jTest.ToObject<TestInfo>();

                // Duplicates are removed by Name and the first one is kept, so rows A, B, A give a
                // list of A then B.
                var theFoundTest = FullCoreTests.FirstOrDefault(x => x.Name == foundTest.Name);
                if (theFoundTest != null)
                    continue;
                else
                    FullCoreTests.Add(foundTest);

            }
            return FullCoreTests;
            
        }

        /// <summary>
        /// Returns at once when the first-time load is Complete or still running. Otherwise it
        /// marks the load Syncing and pages through GetAllTests from page 1 until a page comes back
        /// empty.
        /// </summary>
        public void GetEachRecord(Action<string, object> runForEachRecord)
        {
            // This is only used the first time we get things...

            FirstTimeSyncInfo firstTimeInfo = FirstTimeSyncInfo.Load(RepoName);

            if (firstTimeInfo.Status == "Complete")
                return;
            if (firstTimeInfo.IsStillRunning)
                return;
            firstTimeInfo.Status = "Syncing";

            string uniqueKey = string.Empty;
            firstTimeInfo.LogEvent("Running script: iConnect.GetAllTests");
            int PageNum = 1;
            while (true)
            {                
                var records = DataAccess.GetAllTests(PageNum);
                firstTimeInfo.LogEvent($"Page {PageNum}: got {records.Rows.Count} ");
                foreach (DataRow row in records.Rows)
                {
                    try
                    {
                        uniqueKey = row[UniqueKeyField].DbNullToNull()?.ToString().Trim();
                        // As in journal paging, a row with no test name is skipped.
                        if (string.IsNullOrEmpty(uniqueKey))
                            continue;
                        firstTimeInfo.LogEvent("doing " + uniqueKey);

                        // Tests already in the core under this client key are left alone, so only
                        // new ones reach the callback.
                        JObject existingCore = Core.GetByClientKey(RepoName, Common.ClientId, uniqueKey);
                        if (existingCore != null)
                        {
                            firstTimeInfo.LogEvent("ClientKey " + uniqueKey + " already Existed");
                            continue;
                        }

                        // Called without a core model, ConvertToCore starts from a new TestInfo.
                        var model = ConvertToCore(row);
                        if (model == null)
                        {
                            firstTimeInfo.LogEvent("DID NOT MAKE ITEM");
                            continue;
                        }
                        firstTimeInfo.LogEvent("About to upsert: " + model.Name + " - " + model.TestGroup);
                        // The callback receives the test name as its key and the new model. This
                        // method does not save the model itself.
                        runForEachRecord.Invoke(model.Name, model);
                    }
                    catch (Exception ex)
                    {
                        // A row that throws is written out as a journal carrying the exception
                        // text and then logged. The loop moves on to the next row instead of
                        // stopping the load.
                        JournalIndex jIndex = CreateJournalIndex(uniqueKey, DateTime.Now);
                        jIndex.LastError = ex.ToString();
                        SaveJournal(jIndex);
                        firstTimeInfo.LogError(ex);
                    }
                }
                if (records.Rows.Count < 1)
                {
                    break;
                }

                PageNum += 1;
            }


            // Reached only once paging returns an empty page.
            firstTimeInfo.Complete();


        }
    }
}
