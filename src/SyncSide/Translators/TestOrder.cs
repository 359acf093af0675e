/*
 * Synchronizes test orders in both directions between the lab database, reached through
 * DataAccess, and the core store, reached through Core. Inbound, GetNextJournals polls the lab
 * tables for changed keys, and UpdateCoreJournalItem and GetOrAdd rebuild a TestOrderInfo from the
 * lab row through GetCoreModel, ConvertToCore, FillOrderBasedOnDataRow and SetStatus.
 * AfterUpdateCoreJournalItem then refreshes the order's reports and results. Outbound, AddNewItem
 * and UpdateItem flatten a core order with CreateOrderForClient and submit it to the lab.
 * ResyncNeeded and GetEachRecord run bulk passes over core queries, and rows that fail during a
 * facility import are saved as journal files. Errors and the current client key are passed back
 * through the shared Common.SyncProcessInfo object.
 */
using CORE;
using CORE.Exceptions;
using CORE.Repositories;
using CORE.RequestAndResponses;
using CORE.Support;
using CORE.Synchronizing;
using LWP.Business;
using LWP.Business.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CysaFen.SyncSide.Translators
{
    /// <summary>
    /// Serves the repository named by RepoName. Each instance builds and holds its own helper
    /// translators for patients, contacts, tests, facilities, reports, results and static code
    /// tables, and uses them for every order it converts.
    /// </summary>
    class TestOrder : ITranslator
    {
        #region Properties

        /// <summary>
        /// These four properties read Common on every access instead of keeping a copy, so each
        /// call sees whatever Common holds at that moment. SynchronizionInfo acts as a side
        /// channel: the error paths below write a step name, subject, message and payload into it
        /// before they throw or return, and the submit paths store the lab key there.
        /// </summary>
        public SynchronizeProcessInfo SynchronizionInfo => Common.SyncProcessInfo;
        private SynchronizerSettings SyncSettings => Common.SyncSettings;
        private CoreConnectionV8 Core => Common.Core;
        private IClientAccess DataAccess => Common.DataAccess;

        /// <summary>
        /// RepoName is the core resource name passed to Core calls and also the recordType value
        /// stamped into outbound dictionaries. TableName is the first lab table polled and the
        /// ItemLocation given to journal indexes. UniqueKeyField names the lab column whose trimmed
        /// value becomes the order's key for this client.
        /// </summary>
        public string RepoName => "TestOrder";
        string TableName => "CENTRALRECEIVING";
        string UniqueKeyField => "ORIGREC";

        Patient PatientTranslator { get; }
        Contact ContactTranslator { get; }
        Test TestTranslator { get; }
        Facility FacilityTranslator { get; }
        Report ReportTranslator { get; }
        OrderResult ResultTranslator { get; }
        StaticData StaticTranslator { get; }
        #endregion

        /// <summary>
        /// Creates each helper translator once. They are get-only properties set only here, so one
        /// TestOrder keeps the same helpers for its whole lifetime.
        /// </summary>
        public TestOrder()
        {
            PatientTranslator = new Patient();
            FacilityTranslator = new Facility();
            ContactTranslator = new Contact();
            TestTranslator = new Test();
            ReportTranslator = new Report();
            StaticTranslator = new StaticData();
            ResultTranslator = new OrderResult();
        }

        #region Events
        /// <summary>
        /// Collects change journals by polling four lab tables in turn, starting each one at page 1
        /// and stopping at its first empty page. Every row becomes an Upsert index keyed by its
        /// KeyField value, with priority 800 and ItemLocation set to TableName, whichever table
        /// reported the row. Indexes are not deduplicated, so an order that changed in both
        /// CENTRALRECEIVING and RUNS appears twice in the returned list.
        /// </summary>
        public List<JournalIndex> GetNextJournals(object hotStamp)
        {
            var page = 1;
            var indexes = new List<JournalIndex>();
            var tables = new List<string>() { TableName, "FOLDERS", "RR_REPORT_DELIVERY_QUEUE", "RUNS" };
            foreach (var tableName in tables)
            {
                // The page number is reset for each table and advanced after each non-empty page,
                // so the pages 1, 2, 3 of one table are read before the next table starts at 1
                // again.
                page = 1;
                while (true)
                {
                    var updates = DataAccess.GetUpdatesFor(tableName, UniqueKeyField, hotStamp, page);
                    foreach (DataRow row in updates.Rows)
                    {
                        // A null key value stays null instead of throwing, and a non-null key is
                        // trimmed, so ' 123 ' and '123' produce the same ItemKey and
                        // JournalRecordKey.
                        string uniqueKey = row["KeyField"].DbNullToNull()?.ToString().Trim();
                        var index = new JournalIndex
                        {
                            CrudAction = "Upsert",
                            ItemKey = uniqueKey,
                            ItemLocation = TableName,
                            JournalRecordKey = uniqueKey,
                            Priority = 800,
                            RepoName = RepoName
                        };
                        indexes.Add(index);
                    }

                    // The empty-page check comes after the row loop, so the last request made for
                    // every table is one that returned no rows.
                    if (updates.Rows.Count == 0) break;
                    page += 1;
                }
            }
            return indexes;
        }

        /// <summary>
        /// Submits a core order to the lab as a new record. Orders that are canceled, deleted,
        /// completed-pending, rejected or pending are skipped with NoKey, and nothing is sent. Any
        /// other order is flattened by CreateOrderForClient and sent along with a case-insensitive
        /// copy of its raw JSON. The lab's reply message becomes the new lab-side key, stored both
        /// in the response and in SynchronizionInfo.ClientKey.
        /// </summary>
        public KeyResponse AddNewItem(string jsonString)
        {
            var response = new KeyResponse();

            var itemObject = JObject.Parse(jsonString);
            var item = JSON.Deserialize<TestOrderInfo>(jsonString);

            // These five early returns come before any core or lab call, so a skipped order costs
            // no lookups. UpdateItem applies the same gate in the same order.
            if (item.Status == TestOrderStatus.Canceled) return KeyResponse.NoKey();
            if (item.Status == TestOrderStatus.Deleted) return KeyResponse.NoKey();
            if (item.Status == TestOrderStatus.CompletedPending) return KeyResponse.NoKey();
            if (item.Status == TestOrderStatus.Rejected) return KeyResponse.NoKey();
            if (item.IsPending) return KeyResponse.NoKey();

            // CreateOrderForClient returns null itself when the order's facility cannot be loaded
            // from core. Its other missing-reference cases throw from inside it, so the check
            // below covers the facility case.
            var orderToClient = CreateOrderForClient(item);
            var submission = new SubmissionWrapper(Core);
            submission.Load(item);

            if (orderToClient == null)
                throw new Exception("Core Error: Unknow reason the Order Could not be generated for Sending to client.\nStack: TestOrder.AddNewItem\nOrder: " + item.Key);

            // Keys are copied one by one into an OrdinalIgnoreCase dictionary so that the
            // recordType check below matches any casing. If the JSON holds two keys that differ
            // only in case, such as 'status' and 'Status', Add throws here.
            var resourcesToPost = JSON.Deserialize<Dictionary<string, object>>(jsonString);
            var dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var keyValue in resourcesToPost) dictionary.Add(keyValue.Key, keyValue.Value);
            // recordType defaults to RepoName only when the incoming JSON has no key of that name
            // in any casing. A caller-supplied value is kept.
            if (!dictionary.ContainsKey("recordType")) dictionary.Add("recordType", RepoName);

            var clientResponse = DataAccess.SubmitNewOrder(orderToClient, dictionary);

            //Send a message saying if the order successfully made it to the client DB
            response.Compete = clientResponse.IsGood;

            // A failed submission records the lab's message and then throws ClientException, so
            // callers see an exception instead of a response with Compete false. UpdateItem
            // handles the same case differently: it returns the failure.
            if (!response.Compete)
            {
                response.ErrorMessage = clientResponse.Message;
                throw ClientException.Fill(Common.ClientId, $"Could not submit the order ({item.Key}) to {Common.ClientId}.", clientResponse.Message);
            }

            // On success, the lab's reply message is taken as the lab-side key. For example, a
            // reply of '000123' becomes both UniqueId and the client key recorded for this sync
            // step.
            response.UniqueId = clientResponse.Message;
            SynchronizionInfo.ClientKey = clientResponse.Message;

            return response;
        }

        /// <summary>
        /// Pushes an existing core order to the lab record identified by uniqueKey, using the same
        /// status gate as AddNewItem. The order is flattened by CreateOrderForClient and sent with
        /// the raw JSON as a dictionary. Unlike AddNewItem, that dictionary keeps default
        /// case-sensitive keys. A lab failure does not throw: the response carries Compete false
        /// and the error text, and SynchronizionInfo receives a message, a subject and the request
        /// object.
        /// </summary>
        public KeyResponse UpdateItem(string uniqueKey, string itemJson)
        {
            KeyResponse response = new KeyResponse();
            var item = JSON.Deserialize<TestOrderInfo>(itemJson);

            if (item.Status == TestOrderStatus.Canceled) return KeyResponse.NoKey();
            if (item.Status == TestOrderStatus.Deleted) return KeyResponse.NoKey();
            if (item.Status == TestOrderStatus.CompletedPending) return KeyResponse.NoKey();
            if (item.Status == TestOrderStatus.Rejected) return KeyResponse.NoKey();
            if (item.IsPending) return KeyResponse.NoKey();

            // The client key is recorded before the order is built, so it is already set if
            // CreateOrderForClient or the null check below throws.
            SynchronizionInfo.ClientKey = uniqueKey;

            var orderToClient = CreateOrderForClient(item);

            if (orderToClient == null)
                throw new Exception("Core Error: Unknown reason the Order Could not be generated for Sending to client.\nStack: TestOrder.UpdateItem\nOrder: " + item.Key);

            // These two values are read only for the failure message below. The indexer would
            // throw on a missing key, but CreateOrderForClient adds both keys before it can return
            // a non-null result.
            var clientKeyValue = orderToClient["ClientKey"];
            var clientAccessionIdValue = orderToClient["ClientAccessionId"];

            var objectToUpdate = JSON.Deserialize<Dictionary<string, object>>(itemJson);

            if (!objectToUpdate.ContainsKey("recordType")) objectToUpdate.Add("recordType", RepoName);

            var clientResponse = DataAccess.ModifyRecords("TestOrder", orderToClient, objectToUpdate);

            // Send a message saying if the order successfully made it to the client DB
            response.Compete = clientResponse.IsGood;

            if (!response.Compete)
            {
                response.ErrorMessage = clientResponse.Message;
                SynchronizionInfo.Message = $"{RepoName} did not update in StarLims [{UniqueKeyField}: {clientKeyValue}, FolderNo: {clientAccessionIdValue}] do to the Error: {response.ErrorMessage}";
                SynchronizionInfo.Subject = "Error updating SL with item From the Portal with key: " + item.Key;
                SynchronizionInfo.RequestObject = item;
            }
            else
            {
                response.UniqueId = clientResponse.Message;
            }

            return response;
        }

        /// <summary>
        /// Refreshes a core order from its lab row and reports whether anything changed. The
        /// journal's own order is passed as the base model, so ConvertToCore fills that same
        /// instance. Each property of the converted order is written into coreItem and logged. The
        /// method returns coreItem only when at least one property was written, and null when
        /// nothing was written or the lab row was missing or rejected.
        /// </summary>
        public JObject UpdateCoreJournalItem(string clientUniqueKey, JObject coreItem)
        {
            var journalOrder = coreItem.ToObject<TestOrderInfo>();
            SynchronizionInfo.LogEvent("Running GetCoreModel with " + clientUniqueKey);
            var orderFromClient = GetCoreModel(clientUniqueKey, journalOrder);
            try
            {
                // GetCoreModel runs before this try block, so conversion errors are reported by
                // ConvertToCore's own handler and never reach the catch below.
                if (orderFromClient == null) return null;
                var objectProperties = JObject.FromObject(orderFromClient);
                var updated = false;
                foreach (var column in objectProperties.Properties())
                {
                    if (!column.HasValues) continue;
                    if (column.Value == coreItem[column.Name]) continue;

                    coreItem[column.Name] = column.Value;
                    SynchronizionInfo.LogEvent(column.Name + " = " + column.Value?.ToString());
                    updated = true;
                }

                if (!updated) return null;

                return coreItem;
            }
            catch
            {
                // Only failures while merging properties reach this handler. It labels the step,
                // attaches the partly merged coreItem, and rethrows with a bare throw so the
                // original exception and its stack trace reach the caller.
                SynchronizionInfo.StepName = "(TestOrder.UpdateCoreJournalItem) Conversion From StarLims To Portal";
                SynchronizionInfo.Subject = "TestOrder [" + UniqueKeyField + ": " + clientUniqueKey + "] Encountered an error while processing.";
                SynchronizionInfo.ResponseObject = coreItem.ToString();
                throw;
            }
        }

        /// <summary>
        /// Runs after a core order has been saved. It first upserts the order's reports and then
        /// its order results through their translators, both taken from the order read out of
        /// coreItem.
        /// </summary>
        public void AfterUpdateCoreJournalItem(string clientKey, JObject coreItem)
        {
            var order = coreItem.ToObject<TestOrderInfo>();
            ReportTranslator.UpsertReportsFor(order);
            ResultTranslator.UpsertOrderResultsForTestOrder(order);
        }

        /// <summary>
        /// Returns the core order tied to a lab key, creating it from the lab row when none exists.
        /// An existing record is returned as stored, without refreshing it from the lab. For a new
        /// key, null comes back when the lab has no row or ConvertToCore rejects it, for example
        /// because the facility is inactive or no valid tests were found.
        /// </summary>
        public JObject GetOrAdd(string clientUniqueKey)
        {
            var existing = Core.GetByClientKey(RepoName, Common.ClientId, clientUniqueKey);
            if (existing != null) return existing;

            var testOrderInfo = GetCoreModel(clientUniqueKey);
            if (testOrderInfo == null) return null;
            var result = Core.Upsert(RepoName, testOrderInfo, false);
            return result == null ? null : JObject.FromObject(result);
        }
        #endregion

        #region Translation Methods
        /// <summary>
        /// Fetches the lab row for the key and converts it. When coreModel is given and has a key,
        /// ConvertToCore fills that same object, so the caller's order can be left partly changed,
        /// for example with its client key set, even when the result is null.
        /// </summary>
        TestOrderInfo GetCoreModel(string clientUniqueKey, TestOrderInfo coreModel = null)
        {
            var row = DataAccess.GetTestOrder(clientUniqueKey);
            if (row == null) return null;
            var result = ConvertToCore(row, coreModel);
            return result;
        }

        /// <summary>
        /// Builds a journal index for a lab key with the same TableName location and priority 800
        /// as polled journals. It also carries the given stamp, but unlike GetNextJournals it sets
        /// no CrudAction.
        /// </summary>
        public JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp)
        {
            var result = new JournalIndex();
            result.ItemLocation = TableName;
            result.RepoName = RepoName;
            result.ItemKey = uniqueKey;
            result.JournalRecordKey = "0"; // We don't use this one!
            result.Priority = 800;
            result.Stamp = stamp;

            return result;
        }

        /// <summary>
        /// Converts the index to a JournalRecord by round-tripping it through a JObject, so only
        /// properties whose names match between the two types carry over, and then saves it through
        /// the overload below.
        /// </summary>
        public void SaveJournal(JournalIndex journal)
        {
            var journalRecord = JObject.FromObject(journal).ToObject<JournalRecord>();

            SaveJournal(journalRecord);
        }

        /// <summary>
        /// Writes the journal as a file named after its Title inside JournalLocation combined with
        /// the core service code, creating that folder on first use. From, To and JournalFilePath
        /// are set before the existence check, so the in-memory record is updated even when a file
        /// with that name already exists and nothing is written.
        /// </summary>
        public void SaveJournal(JournalRecord journal)
        {
            var serviceCode = Core.ServiceCode;
            var fileName = journal.Title + ".Journal";
            var folderLocation = Path.Combine(SyncSettings.JournalLocation, serviceCode);
            if (!Directory.Exists(folderLocation)) Directory.CreateDirectory(folderLocation);
            var path = Path.Combine(folderLocation, fileName);
            journal.From = Common.ClientId;
            journal.To = serviceCode;
            journal.JournalFilePath = path;

            // We don't want to overwrite existing journals
            if (!File.Exists(path)) JSON.DumpToFile(path, journal);
        }
        #endregion

        #region Conversion Methods
        /// <summary>
        /// Turns one lab row into a core order, returning null whenever the row should not sync.
        /// The gates run in order: the data entry status must be ReleaseDone, Done or Verify;
        /// DataAccess must accept the record; the facility must exist in core and be Active; the
        /// pre-update check must pass; a patient must resolve, or the row must be allowed without
        /// one; tests must be found; and DateCollected must be set. A missing patient or a required
        /// contact throws instead, and every exception is recorded and rethrown.
        /// </summary>
        TestOrderInfo ConvertToCore(DataRow row, TestOrderInfo coreModel = null)
        {
            // CheckForPortalOrder picks the object to fill: the given core model, a stored core
            // order matched by portal key, or a fresh order. item.Key is still empty only when no
            // portal key could be found in the row, and only then is IsNew set.
            var item = CheckForPortalOrder(row, coreModel);

            // These are declared outside the try so the catch can name the folder and specimen in
            // its subject even when conversion fails part way. Both stay empty if the failure
            // happens before they are read.
            var folderno = string.Empty;
            var specimenId = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(item.Key)) item.IsNew = true;
                var dataEntryStatus = Convert.ToString(row["DATAENTRYSTATUS"].DbNullToNull())?.Trim();
                // Any other status, including a blank cell, ends conversion at this point, before
                // the order gets a client key or any field from the row.
                if (dataEntryStatus != "ReleaseDone" && dataEntryStatus != "Done" && dataEntryStatus != "Verify") return null;
                specimenId = Convert.ToString(row[UniqueKeyField].DbNullToNull())?.Trim();
                if (!DataAccess.CanProcessRecord(row, item)) return null;
                // The trimmed unique-key value is recorded as this order's key for
                // Common.ClientId. It is set before the facility, patient and test checks, so a
                // row rejected by those checks still leaves the key on a model passed in by the
                // caller.
                item.UpsertKey(Common.ClientId, specimenId);
                item.HasAccessioningReport = true;

                // The facility is found in core by its lab key. A missing facility is logged and
                // skips the row rather than throwing, and a facility whose InternalStatus is not
                // Active skips it the same way.
                var facilityClientKey = Convert.ToString(row["FacilityClientKey"].DbNullToNull())?.Trim();
                var clientResult = Core.GetByClientKey("Facility", Common.ClientId, facilityClientKey);
                if (clientResult == null)
                {
                    SynchronizionInfo.LogEvent("ERROR:  DID NOT RETURN ANY FACILITIES THAT MATCH!");
                    return null;
                }
                var facility = clientResult.ToObject<FacilityInfo>();

                if (facility.InternalStatus != PortalStatus.Active)
                {
                    SynchronizionInfo.LogEvent($"INACITVE Facility ({facilityClientKey}): No Need to sync!");
                    return null;
                }

                // If everything from the client side is good, upsert the order
                var beforeUpdateOrderResponse = DataAccess.BeforeUpdateToTestOrder(specimenId);
                // When DataAccess reports that the lab record cannot be updated yet, the row is
                // skipped without logging or throwing.
                if (!beforeUpdateOrderResponse.IsGood) return null;

                // The reflective copy runs before the explicit assignments below. Every field set
                // afterwards, such as SpecimenId, SpecimenType or the dates, therefore overrides
                // whatever the copy put there.
                FillOrderBasedOnDataRow(row, item);

                // SpecimenId takes the folder number and LimsAccessionId takes External_Id.
                // folderno is also the value used to look up contacts and to label log messages
                // and errors.
                folderno = Convert.ToString(row["FOLDERNO"].DbNullToNull())?.Trim();
                item.SpecimenId = folderno;
                item.LimsAccessionId = Convert.ToString(row["External_Id"].DbNullToNull())?.Trim();
                item.FillFacilityDetails(facility);

                var patientClientKey = Convert.ToString(row["PatientClientKey"].DbNullToNull())?.Trim();
                // When the row has a patient key, the patient is built straight from this row if
                // the lab's order data already carries patient columns, and is otherwise fetched
                // or created by key through PatientTranslator.GetOrAdd. When the row has no
                // patient key, it survives only if CanProcessWithoutPatient allows it.
                if (!string.IsNullOrEmpty(patientClientKey))
                {
                    if (DataAccess.TestOrderContainsPatient) clientResult = PatientTranslator.CreateFromData(row, facility);
                    else clientResult = PatientTranslator.GetOrAdd(patientClientKey);

                    if (clientResult == null)
                    {
                        if (string.IsNullOrEmpty(patientClientKey)) patientClientKey = "NULL";
                        throw new Exception("StopError: This sample did not process updates from the client!\nError: Patient was not found in client system.\nPID: " + patientClientKey + "\nStack: TestOrder.ConvertToCore");
                    }

                    var patient = clientResult.ToObject<PatientInfo>();
                    // The patient is assigned to this order's facility when it has no facility or
                    // a different one. That change, and each MRN, Medicaid or external id write
                    // below, is saved by its own Core.Upsert call, so one row can cause up to four
                    // patient upserts.
                    if (string.IsNullOrEmpty(patient.FacilityKey))
                    {
                        patient.FacilityKey = facility.Key;
                        patient.FacilityName = facility.Name;
                        Core.Upsert("Patient", patient, false);
                    }
                    else if (patient.FacilityKey != facility.Key)
                    {
                        patient.FacilityKey = facility.Key;
                        patient.FacilityName = facility.Name;
                        Core.Upsert("Patient", patient, false);
                    }

                    var mrn = Convert.ToString(row["PatientMrn"].DbNullToNull())?.Trim();
                    if (!string.IsNullOrEmpty(mrn))
                    {
                        patient.Mrn = mrn;
                        Core.Upsert("Patient", patient, true);
                    }

                    // These two columns are optional. When a column exists, its value is written
                    // even if blank, replacing the stored value; the MRN above is written only
                    // when it is non-empty.
                    if (row.Table.Columns.Contains("PatientMedicaidNumber"))
                    {
                        patient.MedicaidNumber = Convert.ToString(row["PatientMedicaidNumber"].DbNullToNull())?.Trim();
                        Core.Upsert("Patient", patient, true);
                    }
                    if (row.Table.Columns.Contains("PatientExternalPid"))
                    {
                        patient.ExternalPid = Convert.ToString(row["PatientExternalPid"].DbNullToNull())?.Trim();
                        Core.Upsert("Patient", patient, true);
                    }

                    item.FillPatientDetails(patient);
                }
                else if (DataAccess.CanProcessWithoutPatient(row) == false) return null;

                // A folder with no contacts throws a StopError only when DataAccess requires a
                // contact; otherwise the order continues without contact details. Contacts of type
                // Physician fill the physician fields, and contacts of every other type fill the
                // reporting contact fields.
                var contactResult = ContactTranslator.GetContactsForFolder(folderno);
                if (contactResult.Count < 1 && DataAccess.MustHaveContact)
                {
                    SynchronizionInfo.LogEvent("NO CONTACTS FOUND! for FolderNo: '" + folderno + "'");
                    throw new Exception("StopError: Could not find contacts for FolderNo: " + folderno);
                }

                foreach (var contact in contactResult)
                {
                    if (contact.ContactType == "Physician") item.FillContactPhysicianDetails(contact);
                    else item.FillContactDetails(contact);
                }

                // Tests are resolved from the order as it has been filled so far. With no valid
                // test the row is skipped; otherwise Tests holds the test names and TestsSelected
                // keeps the full objects. IsSynced is set at that point.
                var testResult = TestTranslator.GetTestsForTestOrder(item);
                if (!testResult.Any())
                {
                    SynchronizionInfo.LogEvent("NO VALID TESTS FOUND! for FolderNo: '" + folderno + "'");

                    return null;
                }

                item.Tests = testResult.Select(x => x.Name).ToList();
                item.TestsSelected = testResult;
                item.IsSynced = true;

                // ModelKey is filled only when the order has none. It comes from the row's
                // ModelKey column when that column exists and from the DataAccess default
                // otherwise, so an existing model key is never replaced here.
                if (string.IsNullOrEmpty(item.ModelKey))
                {
                    if (row.Table.Columns.Contains("ModelKey"))
                    {
                        item.ModelKey = Convert.ToString(row["ModelKey"].DbNullToNull())?.Trim();
                    }
                    else
                    {
                        item.ModelKey = DataAccess.ModelKey;
                    }
                }

                #region Dates
                // DateCollected is the only required date. A blank value is logged and skips the
                // row rather than throwing.
                if (string.IsNullOrEmpty(Convert.ToString(row["DateCollected"].DbNullToNull())?.Trim()))
                {
                    SynchronizionInfo.LogEvent("ERROR:  The date collected on the sample for folder [" + folderno + "] is not populated.");
                    return null;
                }

                var dateEnteredCollected = Convert.ToDateTime(row["DateCollected"].DbNullToNull());
                var timeEnteredCollected = Convert.ToString(row["TimeCollected"].DbNullToNull())?.Trim();
                // HasBlankTimeCollected records that no collection time was given. In that case
                // CombineDateTimeFromStarlims uses midnight in the lab's time zone.
                item.HasBlankTimeCollected = false;
                if (string.IsNullOrEmpty(timeEnteredCollected)) item.HasBlankTimeCollected = true;

                // Any failure while combining date and time, such as a time text that cannot be
                // parsed, is rethrown as a message that names the order key, the folder and the
                // raw inputs. The outer catch then records that message.
                try
                {
                    item.DateCollected = CombineDateTimeFromStarlims(dateEnteredCollected, timeEnteredCollected);
                }
                catch
                {
                    throw new Exception("Could not convert the Date Collected to a proper DateTime.\n " + item.Key + " FolderNo: " + folderno + " \n ....Time Entered: " + timeEnteredCollected + " \n ....Date Entered: " + dateEnteredCollected.ToShortDateString() + ".");
                }

                // DateFrozen is read only when the column exists and holds a value. Its time comes
                // from TimeFrozen, which may be blank and then means midnight.
                if (row.Table.Columns.Contains("DateFrozen"))
                {
                    if (!string.IsNullOrEmpty(Convert.ToString(row["DateFrozen"].DbNullToNull())))
                    {
                        dateEnteredCollected = Convert.ToDateTime(row["DateFrozen"].DbNullToNull()).ToUniversalTime();
                        timeEnteredCollected = Convert.ToString(row["TimeFrozen"].DbNullToNull())?.Trim();

                        try
                        {
                            item.DateFrozen = CombineDateTimeFromStarlims(dateEnteredCollected, timeEnteredCollected);
                        }
                        catch
                        {
                            throw new Exception("Could not convert the Date Frozen to a proper DateTime.\n " + item.Key + " FolderNo: " + folderno + " \n ....Time Entered: " + timeEnteredCollected + " \n ....Date Entered: " + dateEnteredCollected.ToShortDateString() + ".");
                        }
                    }
                }

                // A blank NeedCourier cell leaves the current value unchanged. Only a non-empty
                // value replaces it.
                if (row.Table.Columns.Contains("NeedCourier")) if (!string.IsNullOrEmpty(Convert.ToString(row["NeedCourier"].DbNullToNull()))) item.NeedCourier = Convert.ToString(row["NeedCourier"].DbNullToNull())?.Trim();

                // A DateReceived that converts to DateTime.MinValue, as a null value does, leaves
                // DateReceived untouched. Without a TimeReceived column, the date is stored as
                // read, without the time-zone handling that CombineDateTimeFromStarlims applies.
                if (Convert.ToDateTime(row["DateReceived"].DbNullToNull()) != DateTime.MinValue)
                {
                    dateEnteredCollected = Convert.ToDateTime(row["DateReceived"].DbNullToNull());
                    if (row.Table.Columns.Contains("TimeReceived"))
                    {
                        timeEnteredCollected = Convert.ToString(row["TimeReceived"].DbNullToNull())?.Trim();

                        try
                        {
                            item.DateReceived = CombineDateTimeFromStarlims(dateEnteredCollected, timeEnteredCollected);
                        }
                        catch
                        {
                            throw new Exception("Could not convert the DateReceived to a proper DateTime.\n " + item.Key + " FolderNo: " + folderno + " \n ....Time Entered: " + timeEnteredCollected + " \n ....Date Entered: " + dateEnteredCollected.ToShortDateString() + ".");
                        }
                    }
                    else
                    {
                        item.DateReceived = dateEnteredCollected;
                    }
                }

                // Only the text before the first space is parsed, so a value holding both a date
                // and a time keeps just the date. A value equal to DateTime.MinValue clears
                // DateOnset, and a blank cell leaves it unchanged.
                if (row.Table.Columns.Contains("DateOnset"))
                {
                    if (!string.IsNullOrEmpty(Convert.ToString(row["DateOnset"].DbNullToNull())?.Trim()))
                    {
                        if (Convert.ToDateTime(row["DateOnset"]) == DateTime.MinValue)
                            item.DateOnset = null;
                        else
                        {
                            string onsetText = Convert.ToString(row["DateOnset"].DbNullToNull())?.Trim();
                            string[] split = onsetText.Split(' ');
                            DateTime onsetDate = DateTime.Parse(split[0]);
                            item.DateOnset = onsetDate;
                        }
                    }
                }

                // Courier Pickup Date
                if (row.Table.Columns.Contains("courierPickupDate"))
                    item.CourierPickupDate = Convert.ToDateTime(row["courierPickupDate"].DbNullToNull());

                // Referral Id or the ProviderFacilityId
                if (row.Table.Columns.Contains("ReferralId"))
                    item.ReferralId = Convert.ToString(row["ReferralId"].DbNullToNull())?.Trim();

                // SpecimenType
                if (row.Table.Columns.Contains("SpecimenType"))
                    item.SpecimenType = StaticTranslator.GetStaticDisplay("SpecimenType", Convert.ToString(row["SpecimenType"].DbNullToNull())?.Trim());

                // SpecimenTypeOther
                if (row.Table.Columns.Contains("SpecimenTypeOther"))
                    item.SpecimenTypeOther = Convert.ToString(row["SpecimenTypeOther"].DbNullToNull())?.Trim();

                // SpecimenSourceOther
                if (row.Table.Columns.Contains("SpecimenSourceOther"))
                    item.SpecimenSourceOther = Convert.ToString(row["SpecimenSourceOther"].DbNullToNull())?.Trim();

                // The lab code is mapped to its display text and stored as a one-element list. A
                // blank cell leaves the current list as it is.
                if (row.Table.Columns.Contains("SpecimenSource"))
                {
                    var ss = Convert.ToString(row["SpecimenSource"].DbNullToNull())?.Trim();
                    if (!string.IsNullOrEmpty(ss))
                    {
                        ss = StaticTranslator.GetStaticDisplay("SpecimenSource", Convert.ToString(row["SpecimenSource"].DbNullToNull())?.Trim());
                        item.SpecimenSource = new List<string>();
                        item.SpecimenSource.Add(ss);
                    }
                }

                // ScreeningReason
                if (row.Table.Columns.Contains("ScreeningReason"))
                {
                    // Unlike SpecimenSource, there is no blank check before this lookup. What
                    // GetStaticDisplay returns for an empty code is the value stored.
                    var screen = StaticTranslator.GetStaticDisplay("ScreeningReason", Convert.ToString(row["ScreeningReason"].DbNullToNull())?.Trim());
                    item.ScreeningReason = screen;
                }

                //Shipping Provider
                if (row.Table.Columns.Contains("ShippingProvider"))
                {
                    var ss = StaticTranslator.GetStaticDisplay("ShippingProvider", Convert.ToString(row["ShippingProvider"].DbNullToNull())?.Trim());
                    item.ShippingProvider = ss;
                }

                // Comments
                if (row.Table.Columns.Contains("Comment"))
                    item.Comment = Convert.ToString(row["Comment"].DbNullToNull())?.Trim();
                #endregion

                // Status is derived only after every field is filled. SetStatus also rebuilds
                // OutcomePending from the same row.
                SetStatus(row, item);

                #region Insurance
                // Each insurance field is copied only when its column exists; when it exists, a
                // blank cell overwrites the stored value. The two relationship fields are the only
                // ones that are not trimmed.
                if (row.Table.Columns.Contains("PrimaryInsuranceName"))
                    item.PrimaryInsuranceName = Convert.ToString(row["PrimaryInsuranceName"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("PrimaryInsuranceInsuredName"))
                    item.PrimaryInsuranceInsuredName = Convert.ToString(row["PrimaryInsuranceInsuredName"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("PrimaryInsuranceRelationshipToInsured"))
                    item.PrimaryInsuranceRelationshipToInsured = Convert.ToString(row["PrimaryInsuranceRelationshipToInsured"].DbNullToNull());
                if (row.Table.Columns.Contains("PrimaryInsuranceSubscriberNumber"))
                    item.PrimaryInsuranceSubscriberNumber = Convert.ToString(row["PrimaryInsuranceSubscriberNumber"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("PrimaryInsurancePolicyId"))
                    item.PrimaryInsurancePolicyId = Convert.ToString(row["PrimaryInsurancePolicyId"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("PrimaryInsuranceGroupNumber"))
                    item.PrimaryInsuranceGroupNumber = Convert.ToString(row["PrimaryInsuranceGroupNumber"].DbNullToNull())?.Trim();

                if (row.Table.Columns.Contains("SecondaryInsuranceName"))
                    item.SecondaryInsuranceName = Convert.ToString(row["SecondaryInsuranceName"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("SecondaryInsuranceInsuredName"))
                    item.SecondaryInsuranceInsuredName = Convert.ToString(row["SecondaryInsuranceInsuredName"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("SecondaryInsuranceRelationshipToInsured"))
                    item.SecondaryInsuranceRelationshipToInsured = Convert.ToString(row["SecondaryInsuranceRelationshipToInsured"].DbNullToNull());
                if (row.Table.Columns.Contains("SecondaryInsuranceSubscriberNumber"))
                    item.SecondaryInsuranceSubscriberNumber = Convert.ToString(row["SecondaryInsuranceSubscriberNumber"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("SecondaryInsurancePolicyId"))
                    item.SecondaryInsurancePolicyId = Convert.ToString(row["SecondaryInsurancePolicyId"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("SecondaryInsuranceGroupNumber"))
                    item.SecondaryInsuranceGroupNumber = Convert.ToString(row["SecondaryInsuranceGroupNumber"].DbNullToNull())?.Trim();
                #endregion

                #region Lab Use Only
                // Most fields in this section follow the same rule: an absent column leaves the
                // order's value alone, and a present one overwrites it, even when blank. The list
                // and date fields below are the exceptions: a blank cell leaves them unchanged.
                if (row.Table.Columns.Contains("ExternalId"))
                    item.ExternalId = Convert.ToString(row["ExternalId"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("SpecimenSourceSite"))
                {
                    var ss = Convert.ToString(row["SpecimenSourceSite"].DbNullToNull())?.Trim();
                    if (!string.IsNullOrEmpty(ss))
                    {
                        ss = StaticTranslator.GetStaticDisplay("SpecimenSourceSite", Convert.ToString(row["SpecimenSourceSite"].DbNullToNull())?.Trim());
                        item.SpecimenSourceSite = new List<string>();
                        item.SpecimenSourceSite.Add(ss);
                    }
                }
                if (row.Table.Columns.Contains("TrackingNumber"))
                    item.TrackingNumber = Convert.ToString(row["TrackingNumber"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("InvestigationId"))
                    item.InvestigationId = Convert.ToString(row["InvestigationId"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("InvestigationCode"))
                    item.InvestigationCode = Convert.ToString(row["InvestigationCode"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("OfficialLastName"))
                    item.OfficialLastName = Convert.ToString(row["OfficialLastName"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("OfficialFirstName"))
                    item.OfficialFirstName = Convert.ToString(row["OfficialFirstName"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("HasPatientRecentlyBeenTestedPositiveCandida"))
                    item.HasPatientRecentlyBeenTestedPositiveCandida = Convert.ToString(row["HasPatientRecentlyBeenTestedPositiveCandida"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("HasPatientRecentlyBeenTestedPositiveCRE"))
                    item.HasPatientRecentlyBeenTestedPositiveCRE = Convert.ToString(row["HasPatientRecentlyBeenTestedPositiveCRE"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("PreviousResults"))
                    item.PreviousResults = Convert.ToString(row["PreviousResults"].DbNullToNull())?.Trim();
                // Comma-separated cells become lists without trimming the items. For example,
                // 'A,B, C' gives 'A', 'B' and ' C'.
                if (row.Table.Columns.Contains("ScreeningReasons"))
                {
                    var ss = Convert.ToString(row["ScreeningReasons"].DbNullToNull())?.Trim();
                    if (!string.IsNullOrEmpty(ss))
                        item.ScreeningReasons = ss.Split(',').ToList();
                }
                if (row.Table.Columns.Contains("CarbapenemaseResistanceGene"))
                {
                    var ss = Convert.ToString(row["CarbapenemaseResistanceGene"].DbNullToNull())?.Trim();
                    if (!string.IsNullOrEmpty(ss))
                        item.CarbapenemaseResistanceGene = ss.Split(',').ToList();
                }
                if (row.Table.Columns.Contains("GeneSpecies"))
                {
                    var ss = Convert.ToString(row["GeneSpecies"].DbNullToNull())?.Trim();
                    if (!string.IsNullOrEmpty(ss))
                        item.GeneSpecies = ss.Split(',').ToList();
                }
                if (row.Table.Columns.Contains("GeneSpeciesOther"))
                    item.GeneSpeciesOther = Convert.ToString(row["GeneSpeciesOther"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("DISPSTS"))
                    item.DisplayStatus = Convert.ToString(row["DISPSTS"].DbNullToNull())?.Trim();
                // DateSubmitted is parsed the same date-only way as DateOnset, except that a
                // MinValue date leaves DateSubmitted unchanged instead of clearing it.
                if (row.Table.Columns.Contains("DateSubmitted"))
                {
                    if (!string.IsNullOrEmpty(Convert.ToString(row["DateSubmitted"].DbNullToNull())?.Trim()))
                    {
                        if (Convert.ToDateTime(row["DateSubmitted"]) == DateTime.MinValue) { }
                        else
                        {
                            string submittedText = Convert.ToString(row["DateSubmitted"].DbNullToNull())?.Trim();
                            string[] split = submittedText.Split(' ');
                            DateTime submittedDate = DateTime.Parse(split[0]);
                            item.DateSubmitted = submittedDate;
                        }
                    }
                }
                if (row.Table.Columns.Contains("Vaccine"))
                    item.Vaccine = Convert.ToString(row["Vaccine"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("MaterialApproved"))
                    item.MaterialApproved = Convert.ToString(row["MaterialApproved"].DbNullToNull())?.Trim();
                // These dates become DateTime.MinValue when the cell converts from null, because
                // Convert.ToDateTime returns MinValue for a null object.
                if (row.Table.Columns.Contains("VaccinationDate1"))
                    item.VaccinationDate1 = Convert.ToDateTime(row["VaccinationDate1"].DbNullToNull());
                if (row.Table.Columns.Contains("VaccinationDate2"))
                    item.VaccinationDate2 = Convert.ToDateTime(row["VaccinationDate2"].DbNullToNull());
                if (row.Table.Columns.Contains("RIFResistance"))
                    item.RIFResistance = Convert.ToString(row["RIFResistance"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("CnsOther"))
                    item.CnsOther = Convert.ToString(row["CnsOther"].DbNullToNull())?.Trim();

                if (row.Table.Columns.Contains("Question1")) item.Question1 = Convert.ToString(row["Question1"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question2")) item.Question2 = Convert.ToString(row["Question2"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question3")) item.Question3 = Convert.ToString(row["Question3"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question4")) item.Question4 = Convert.ToString(row["Question4"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question5")) item.Question5 = Convert.ToString(row["Question5"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question6")) item.Question6 = Convert.ToString(row["Question6"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question7")) item.Question7 = Convert.ToString(row["Question7"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question8")) item.Question8 = Convert.ToString(row["Question8"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question9")) item.Question9 = Convert.ToString(row["Question9"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question10")) item.Question10 = Convert.ToString(row["Question10"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question11")) item.Question11 = Convert.ToString(row["Question11"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question12")) item.Question12 = Convert.ToString(row["Question12"].DbNullToNull())?.Trim();
                if (row.Table.Columns.Contains("Question13")) item.Question13 = Convert.ToString(row["Question13"].DbNullToNull())?.Trim();
                #endregion

                // Clearing NeedsReSynced here means that, once the returned order is upserted,
                // ResyncNeeded's query no longer selects it.
                item.NeedsReSynced = false;

                return item;
            }
            catch (Exception e)
            {
                // Every exception, including the StopError ones thrown above, is recorded here
                // with HasError set and the partly filled order attached, and is then rethrown to
                // the caller.
                SynchronizionInfo.StepName = "(TestOrder.ConvertToCore) Converting from StarLims data to the Portal";
                SynchronizionInfo.Subject = $"Error!  Conversion from SL for TestOrder [{UniqueKeyField}: {specimenId}, FolderNo: {folderno}]";
                SynchronizionInfo.ResponseObject = item;
                SynchronizionInfo.Message = e.Message;
                SynchronizionInfo.HasError = true;
                throw e;
            }
        }

        /// <summary>
        /// Copies every row column onto a TestOrderInfo property of the same name, upper-casing
        /// only the first letter. For example, column 'specimenType' sets SpecimenType. GetProperty
        /// is case-sensitive, so 'FOLDERNO' sets nothing unless a property has exactly that name.
        /// The listed columns are skipped because they are handled elsewhere. A value whose type
        /// does not fit makes SetValue throw; that column is added to the returned dictionary and
        /// the loop continues.
        /// </summary>
        Dictionary<string, object> FillOrderBasedOnDataRow(DataRow row, TestOrderInfo item)
        {
            var errors = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Fill in the dynamic stuff from the row
            var resultToAssign = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn column in row.Table.Columns)
            {
                var columnName = column.ColumnName;
                var fieldValue = row[columnName].DbNullToNull();
                var propertyName = columnName[0].ToString().ToUpper() + columnName.Substring(1);
                var modelType = typeof(TestOrderInfo);

                // Skip specific fields that are handled separately
                if (propertyName == "SpecimenSource") continue;
                if (propertyName == "TimeCollected") continue; // We don't want to do anything with this one
                if (propertyName == "TestsSelected") continue;
                if (propertyName == "MaterialTypeModifier") continue;
                if (propertyName == "IcdCodes") continue;
                if (propertyName == "SpecimenSourceSite") continue;
                if (propertyName == "GeneSpecies") continue;
                if (propertyName == "DateCollected") continue;
                if (propertyName == "PatientDateOfBirth") continue;

                if (modelType.GetProperty(propertyName) != null)
                    if (modelType.GetProperty(propertyName).CanWrite)
                    {
                        try
                        {
                            modelType.GetProperty(propertyName).SetValue(item, fieldValue);

                            if (resultToAssign.ContainsKey(propertyName))
                            {
                                resultToAssign[propertyName] = fieldValue;
                            }
                            else
                            {
                                resultToAssign.Add(propertyName, fieldValue);
                            }
                        }
                        catch
                        {
                            errors.Add(propertyName, fieldValue);
                        }
                    }
            }

            return errors;
        }


        /// <summary>
        /// Flattens a core order into the case-insensitive key/value set the lab expects. It starts
        /// from every serialized order property, adds the client keys in upper case, and merges
        /// facility, patient, physician, reporting contact, lab contact and collection facility
        /// fields under name prefixes. Dates, specimen fields, tests, ICD codes, screening reasons
        /// and gene lists are rewritten into lab formats. It returns null for a missing facility
        /// and throws for a missing patient, physician or contact.
        /// </summary>
        Dictionary<string, object> CreateOrderForClient(TestOrderInfo order)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var objectProperties = JObject.FromObject(order);
            // JSON null tokens are stored as plain null, and every other value is kept as its
            // JToken, so the lab side receives a real null for empty properties.
            foreach (var vmProperty in objectProperties.Properties())
            {
                if (vmProperty.Value.Type == JTokenType.Null)
                    result.Add(vmProperty.Name, null);
                else
                    result.Add(vmProperty.Name, vmProperty.Value);
            }

            // PortalKey is added only when the order has no such property. ClientKey is replaced
            // by this client's key in upper case, so 'ab12' becomes 'AB12'. ClientAccessionId and
            // ClientExternalId both carry LimsAccessionId.
            if (!result.ContainsKey("PortalKey")) result.Add("PortalKey", order.Key);
            if (result.ContainsKey("ClientKey")) result.Remove("ClientKey");
            result.Add("ClientKey", order.GetKey(Common.ClientId).ToUpper());
            result.Add("ClientAccessionId", order.LimsAccessionId);
            result.Add("ClientFolderNo", order.SpecimenId);
            result.Add("ClientExternalId", order.LimsAccessionId);
            result["Status"] = order.StatusString;

            // Facility that ordered Stuff
            var facility = Core.Get<FacilityInfo>("Facility", order.FacilityKey);
            if (facility == null) return null;
            // This default changes only the in-memory facility, so FacilityLimsId goes out as
            // 'Unknown' and the error messages below name 'Unknown'.
            if (string.IsNullOrEmpty(facility.LimsId)) facility.LimsId = "Unknown"; // Default the Lims id if it's null
            AddObjectToDictionary(result, facility, "Facility");
            if (result.ContainsKey("FacilityClientKey")) result.Remove("FacilityClientKey");
            result.Add("FacilityClientKey", facility.GetKey(Common.ClientId).ToUpper());

            // Patient fields come from PatientTranslator.ConvertToClient and get the 'Patient'
            // prefix, so 'dateOfBirth' becomes 'PatientDateOfBirth'. A prefixed key replaces any
            // key of the same name that came from the order itself.
            if (!string.IsNullOrEmpty(order.PatientKey))
            {
                var patient = Core.Get<PatientInfo>("Patient", order.PatientKey);
                if (patient == null)
                    throw new Exception("CORE Error:  The Patient does not Exist for this order anymore? Please contact support personal to figure this out?\nFacility: " + facility.LimsId + "\nPatient: " + order.PatientKey + "\nOrder: " + order.Key);

                var orderPatient = PatientTranslator.ConvertToClient(patient);
                if (orderPatient == null)
                    throw new Exception("StopError Core Error:  The Patient has some issues that need to be address? Please contact support personal?\nFacility: " + facility.LimsId + "\nPatient: " + order.PatientKey + "\nOrder: " + order.Key);

                foreach (var keyValue in orderPatient)
                {
                    var propertyName = keyValue.Key.Substring(0, 1).ToUpper() + keyValue.Key.Substring(1);
                    var properNamedKey = "Patient" + propertyName;
                    if (result.ContainsKey(properNamedKey)) result.Remove(properNamedKey);
                    result.Add(properNamedKey, keyValue.Value);
                }
            }

            // Physician fields get the 'Physician' prefix. The nested key dictionary is dropped,
            // PhysicianClientKey is replaced by the upper-cased client key, and PhysicianName is
            // set to the contact's FullName.
            if (!string.IsNullOrEmpty(order.PhysicianKey))
            {
                var physician = Core.Get<ContactInfo>("Contact", order.PhysicianKey);
                if (physician == null)
                    throw new Exception("CORE Error:  The Physician does not Exist for this order anymore? Please contact support personal to figure this out?\nFacility: " + facility.LimsId + "\nPhysician: " + order.PhysicianKey + "\nOrder: " + order.Key);

                AddObjectToDictionary(result, physician, "Physician");
                if (result.ContainsKey("PhysicianKeysAsDictionary")) result.Remove("PhysicianKeysAsDictionary");
                result.Remove("PhysicianClientKey");
                result.Add("PhysicianClientKey", physician.GetKey(Common.ClientId).ToUpper());
                result["PhysicianName"] = physician.FullName;
            }

            // ReportingContactName is added with Add, so it throws if the order or the contact
            // fields already produced a key of that name in any casing.
            if (!string.IsNullOrEmpty(order.ContactKey))
            {
                var contact = Core.Get<ContactInfo>("Contact", order.ContactKey);
                if (contact == null)
                    throw new Exception("CORE Error: While generating order for client! The Contact does not Exist for this order anymore? Please contact support personal to figure this out?\nStack: TestOrder.CreateOrderForClient\nFacility: " + facility.LimsId + "\nContact: " + order.ContactKey + "\nOrder: " + order.Key);
                AddObjectToDictionary(result, contact, "ReportingContact");
                if (result.ContainsKey("ReportingContactClientKey")) result.Remove("ReportingContactClientKey");
                result.Add("ReportingContactClientKey", contact.GetKey(Common.ClientId).ToUpper());
                result.Add("ReportingContactName", contact.FullName);
            }

            // TimeCollected first carries the full collected date and time. When that time is
            // exactly 00:00:00, both TimeCollected and DateCollected are replaced by
            // ConvertDateToSL's form; a collection at 08:15:00 stays a DateTime. DateShipped
            // follows the same midnight rule, and DateOnset is always converted.
            result["TimeCollected"] = order.DateCollected;
            result.Add("TimeReceived", order.DateReceived);
            if (order.DateCollected.HasValue)
                if (order.DateCollected.Value.ToString("HH:mm:ss") == "00:00:00")
                {
                    result["TimeCollected"] = Common.ConvertDateToSL(order.DateCollected);
                    result["DateCollected"] = Common.ConvertDateToSL(order.DateCollected);
                }

            if (order.DateShipped.HasValue)
                if (order.DateShipped.Value.ToString("HH:mm:ss") == "00:00:00")
                    result["DateShipped"] = Common.ConvertDateToSL(order.DateShipped);

            result["DateOnset"] = Common.ConvertDateToSL(order.DateOnset);

            // Only the first source entry is used: it is mapped back to its lab code for
            // SpecimenSource and kept as text in SpecimenSourceDisplay.
            if (order.SpecimenSource != null)
                if (order.SpecimenSource.Count > 0)
                {
                    var displayValue = StaticTranslator.GetStaticCode("SpecimenSource", order.SpecimenSource[0]);
                    result["SpecimenSource"] = displayValue;
                    result.Add("SpecimenSourceDisplay", order.SpecimenSource[0]);
                }
            // Without a source list, SpecimenSourceDisplay falls back to the order's serialized
            // SpecimenSourceString. The indexer throws if that property is missing from the
            // order's JSON.
            if (!result.ContainsKey("SpecimenSourceDisplay")) result.Add("SpecimenSourceDisplay", result["SpecimenSourceString"]);

            if (order.SpecimenType != null)
            {
                var displayValue = StaticTranslator.GetStaticCode("SpecimenType", order.SpecimenType);
                result["SpecimenType"] = displayValue;
                result.Add("SpecimenTypeDisplay", order.SpecimenType);
            }

            if (order.SpecimenSourceSite != null)
                if (order.SpecimenSourceSite.Count > 0)
                {
                    var displayValue = StaticTranslator.GetStaticCode("SpecimenSourceSite", order.SpecimenSourceSite[0]);
                    result["SpecimenSourceSite"] = displayValue;
                    result.Add("SpecimenSourceSiteDisplay", order.SpecimenSourceSite[0]);
                }

            // Tests
            var tests = new List<string>();
            // Test names are sent together with their codes from the static table, so Tests 'T1'
            // and 'T2' give V9Tests 'T1,T2' and V9TestCodes built from the two lookups. When Tests
            // is empty, names come from TestsSelected and V9TestCodes is empty. TestsSelected
            // itself goes out as the plain list of names.
            var codes = new List<string>();
            if (order.Tests?.Count() > 0)
            {
                foreach (var test in order.Tests)
                {
                    tests.Add(test.ToString());
                    codes.Add(StaticTranslator.GetStaticCode("Test", test.ToString()));
                }
            }
            else if (order.TestsSelected?.Count > 0) order.TestsSelected.ForEach(x => tests.Add(x.Name));
            result["TestsSelected"] = tests;
            result.Add("V9Tests", string.Join(",", tests.ToArray()));
            result.Add("V9TestCodes", string.Join(",", codes.ToArray()));

            // ICD Issues
            result.Remove("IcdCodes");
            // Each ICD code is trimmed, cut at its first space and stripped of commas, so 'X12.3
            // Description text,' becomes 'X12.3' and 'Y45,' becomes 'Y45'. The results are joined
            // with commas, and a null or empty list sends an empty string.
            if (order.IcdCodes != null && order.IcdCodes.Any())
            {
                var icdCodes = new List<string>();
                foreach (var code in order.IcdCodes)
                {
                    if (code.Trim().IndexOf(" ") == -1) icdCodes.Add(code.Replace(",", "").Trim());
                    else
                    {
                        var newCode = code.Trim().Substring(0, code.Trim().IndexOf(" "));
                        icdCodes.Add(newCode.Replace(",", "").Trim());
                    }
                }

                result.Add("IcdCodes", string.Join(",", icdCodes.ToArray()));
            }
            else
                result.Add("IcdCodes", string.Empty);

            // Lab Location Key
            var labLocationKey = StaticTranslator.GetStaticCode("LabLocation", order.LabLocationName);
            // The lab location name is mapped to its lab code, which replaces any
            // LabLocationClientKey that came from the order.
            if (result.ContainsKey("LabLocationClientKey")) result.Remove("LabLocationClientKey");
            result.Add("LabLocationClientKey", labLocationKey);

            // Lab Contact Hai
            if (!result.ContainsKey("LabContacthaiCoordinatorID")) result.Add("LabContacthaiCoordinatorID", string.Empty);

            // Lab Contact
            if (!string.IsNullOrEmpty(order.LabContactKey))
            {
                // Unlike the physician and the reporting contact, a lab contact key that no longer
                // resolves does not throw. An empty LabContactInfo is used instead, so its fields
                // go out blank.
                var labContact = Core.Get<LabContactInfo>("LabContact", order.LabContactKey);
                if (labContact == null) labContact = new LabContactInfo();
                AddObjectToDictionary(result, labContact, "LabContact");
                if (result.ContainsKey("LabContactKeysAsDictionary")) result.Remove("LabContactKeysAsDictionary");
                result.Remove("LabContactClientKey");
                result.Add("LabContactClientKey", labContact.GetKey(Common.ClientId).ToUpper());
                result["LabContactName"] = labContact.FullName;
            }

            // Collection Facility
            if (!string.IsNullOrEmpty(order.CollectionFacilityKey))
            {
                var collectionFacility = Core.Get<FacilityInfo>("Facility", order.CollectionFacilityKey);
                // A missing collection facility also falls back to an empty object. Its client key
                // is added without upper-casing.
                if (collectionFacility == null) collectionFacility = new FacilityInfo();
                AddObjectToDictionary(result, collectionFacility, "CollectionFacility");
                if (result.ContainsKey("CollectionFacilityClientKey")) result.Remove("CollectionFacilityClientKey");
                result.Add("CollectionFacilityClientKey", collectionFacility.GetKey(Common.ClientId));
            }

            // Screening Reasons - map from CORE to Client
            result.Remove("ScreeningReasons");
            result.Remove("ScreeningReason");
            // A single ScreeningReason takes precedence over the list. Otherwise each listed
            // reason is mapped to its code and the codes are joined with commas, so reasons 'R1'
            // and 'R2' give their two codes. A null list sends null, and an empty list leaves the
            // key out because both keys were removed above.
            if (!string.IsNullOrEmpty(order.ScreeningReason))
            {
                var displayValue = StaticTranslator.GetStaticCode("ScreeningReason", order.ScreeningReason);
                result.Add("ScreeningReason", displayValue);
            }
            else if (order.ScreeningReasons != null)
            {
                if (order.ScreeningReasons.Count > 0)
                {
                    var codeValues = new List<string>();
                    foreach (var item in order.ScreeningReasons)
                    {
                        var displayValue = StaticTranslator.GetStaticCode("ScreeningReason", item);
                        codeValues.Add(displayValue);
                    }
                    if (result.ContainsKey("ScreeningReason")) result["ScreeningReason"] = string.Join(",", codeValues.ToArray());
                    else result.Add("ScreeningReason", string.Join(",", codeValues.ToArray()));
                }
            }
            else
            {
                result.Add("ScreeningReason", null);
            }

            // OrderedBy value to properly stuff the "Test Ordered By:" fields
            if (!string.IsNullOrEmpty(order.CreatedByFirstName))
            {
                // The two name parts are trimmed after joining, so a first name with no last name
                // gives just the first name.
                var name = (order.CreatedByFirstName + " " + order.CreatedByLastName).Trim();
                result.Add("OrderedBy", name);
            }
            //CarbapenemaseResistanceGene
            result.Remove("CarbapenemaseResistanceGene");
            // Gene lists are joined with commas, and a null list sends an empty string instead of
            // null.
            if (order.CarbapenemaseResistanceGene != null)
                result.Add("CarbapenemaseResistanceGene", string.Join(",", order.CarbapenemaseResistanceGene?.ToArray()));
            else
                result.Add("CarbapenemaseResistanceGene", "");

            // GeneSpecies
            result.Remove("GeneSpecies");
            if (order.GeneSpecies != null)
                result.Add("GeneSpecies", string.Join(",", order.GeneSpecies?.ToArray()));
            else
                result.Add("GeneSpecies", "");

            // Remove RecordType if it exists
            if (result.ContainsKey("recordType")) result.Remove("recordType");
            // recordType is always RepoName, whatever the order carried.
            result.Add("recordType", RepoName);

            return result.SortDictionary();
        }

        Dictionary<string, object> CreateOrderForClientV2(TestOrderInfo order)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            var model = Core.GetFormModel(order.ModelKey);
            // process fields
            var modelField = JSON.Deserialize<Dictionary<string, ModelFieldInfo>>(model.Fields);

            CreateMapping(modelField);

            var objectProperties = JObject.FromObject(order);
            foreach (var vmProperty in objectProperties.Properties())
            {
                if (vmProperty.Value.Type == JTokenType.Null)
                    result.Add(vmProperty.Name, null);
                else
                    result.Add(vmProperty.Name, vmProperty.Value);
            }

            if (!result.ContainsKey("PortalKey")) result.Add("PortalKey", order.Key);
            if (result.ContainsKey("ClientKey")) result.Remove("ClientKey");
            result.Add("ClientKey", order.GetKey(Common.ClientId).ToUpper());
            result.Add("ClientAccessionId", order.LimsAccessionId);
            result.Add("ClientFolderNo", order.SpecimenId);
            result.Add("ClientExternalId", order.LimsAccessionId);
            result["Status"] = order.StatusString;

            // Facility that ordered Stuff
            var facility = Core.Get<FacilityInfo>("Facility", order.FacilityKey);
            if (facility == null) return null;
            if (string.IsNullOrEmpty(facility.LimsId)) facility.LimsId = "Unknown"; // Default the Lims id if it's null
            AddObjectToDictionary(result, facility, "Facility");
            if (result.ContainsKey("FacilityClientKey")) result.Remove("FacilityClientKey");
            result.Add("FacilityClientKey", facility.GetKey(Common.ClientId).ToUpper());

            if (!string.IsNullOrEmpty(order.PatientKey))
            {
                var patient = Core.Get<PatientInfo>("Patient", order.PatientKey);
                if (patient == null)
                    throw new Exception("CORE Error:  The Patient does not Exist for this order anymore? Please contact support personal to figure this out?\nFacility: " + facility.LimsId + "\nPatient: " + order.PatientKey + "\nOrder: " + order.Key);

                var orderPatient = PatientTranslator.ConvertToClient(patient);
                if (orderPatient == null)
                    throw new Exception("StopError Core Error:  The Patient has some issues that need to be address? Please contact support personal?\nFacility: " + facility.LimsId + "\nPatient: " + order.PatientKey + "\nOrder: " + order.Key);

                foreach (var keyValue in orderPatient)
                {
                    var propertyName = keyValue.Key.Substring(0, 1).ToUpper() + keyValue.Key.Substring(1);
                    var properNamedKey = "Patient" + propertyName;
                    if (result.ContainsKey(properNamedKey)) result.Remove(properNamedKey);
                    result.Add(properNamedKey, keyValue.Value);
                }
            }

            if (!string.IsNullOrEmpty(order.PhysicianKey))
            {
                var physician = Core.Get<ContactInfo>("Contact", order.PhysicianKey);
                if (physician == null)
                    throw new Exception("CORE Error:  The Physician does not Exist for this order anymore? Please contact support personal to figure this out?\nFacility: " + facility.LimsId + "\nPhysician: " + order.PhysicianKey + "\nOrder: " + order.Key);

                AddObjectToDictionary(result, physician, "Physician");
                if (result.ContainsKey("PhysicianKeysAsDictionary")) result.Remove("PhysicianKeysAsDictionary");
                result.Remove("PhysicianClientKey");
                result.Add("PhysicianClientKey", physician.GetKey(Common.ClientId).ToUpper());
                result["PhysicianName"] = physician.FullName;
            }

            if (!string.IsNullOrEmpty(order.ContactKey))
            {
                var contact = Core.Get<ContactInfo>("Contact", order.ContactKey);
                if (contact == null)
                    throw new Exception("CORE Error: While generating order for client! The Contact does not Exist for this order anymore? Please contact support personal to figure this out?\nStack: TestOrder.CreateOrderForClient\nFacility: " + facility.LimsId + "\nContact: " + order.ContactKey + "\nOrder: " + order.Key);
                AddObjectToDictionary(result, contact, "ReportingContact");
                if (result.ContainsKey("ReportingContactClientKey")) result.Remove("ReportingContactClientKey");
                result.Add("ReportingContactClientKey", contact.GetKey(Common.ClientId).ToUpper());
                result.Add("ReportingContactName", contact.FullName);
            }


            result["TimeCollected"] = order.DateCollected;
            result.Add("TimeReceived", order.DateReceived);
            if (order.DateCollected.HasValue)
                if (order.DateCollected.Value.ToString("HH:mm:ss") == "00:00:00")
                {
                    result["TimeCollected"] = Common.ConvertDateToSL(order.DateCollected);
                    result["DateCollected"] = Common.ConvertDateToSL(order.DateCollected);
                }

            if (order.DateShipped.HasValue)
                if (order.DateShipped.Value.ToString("HH:mm:ss") == "00:00:00")
                    result["DateShipped"] = Common.ConvertDateToSL(order.DateShipped);

            result["DateOnset"] = Common.ConvertDateToSL(order.DateOnset);

            if (order.SpecimenSource != null)
                if (order.SpecimenSource.Count > 0)
                {
                    var displayValue = StaticTranslator.GetStaticCode("SpecimenSource", order.SpecimenSource[0]);
                    result["SpecimenSource"] = displayValue;
                    result.Add("SpecimenSourceDisplay", order.SpecimenSource[0]);
                }
            if (!result.ContainsKey("SpecimenSourceDisplay")) result.Add("SpecimenSourceDisplay", result["SpecimenSourceString"]);

            if (order.SpecimenType != null)
            {
                var displayValue = StaticTranslator.GetStaticCode("SpecimenType", order.SpecimenType);
                result["SpecimenType"] = displayValue;
                result.Add("SpecimenTypeDisplay", order.SpecimenType);
            }

            if (order.SpecimenSourceSite != null)
                if (order.SpecimenSourceSite.Count > 0)
                {
                    var displayValue = StaticTranslator.GetStaticCode("SpecimenSourceSite", order.SpecimenSourceSite[0]);
                    result["SpecimenSourceSite"] = displayValue;
                    result.Add("SpecimenSourceSiteDisplay", order.SpecimenSourceSite[0]);
                }

            // Tests
            var tests = new List<string>();
            var codes = new List<string>();
            if (order.Tests?.Count() > 0)
            {
                foreach (var test in order.Tests)
                {
                    tests.Add(test.ToString());
                    codes.Add(StaticTranslator.GetStaticCode("Test", test.ToString()));
                }
            }
            else if (order.TestsSelected?.Count > 0) order.TestsSelected.ForEach(x => tests.Add(x.Name));
            result["TestsSelected"] = tests;
            result.Add("V9Tests", string.Join(",", tests.ToArray()));
            result.Add("V9TestCodes", string.Join(",", codes.ToArray()));

            // ICD Issues
            result.Remove("IcdCodes");
            if (order.IcdCodes != null && order.IcdCodes.Any())
            {
                var icdCodes = new List<string>();
                foreach (var code in order.IcdCodes)
                {
                    if (code.Trim().IndexOf(" ") == -1) icdCodes.Add(code.Replace(",", "").Trim());
                    else
                    {
                        var newCode = code.Trim().Substring(0, code.Trim().IndexOf(" "));
                        icdCodes.Add(newCode.Replace(",", "").Trim());
                    }
                }

                result.Add("IcdCodes", string.Join(",", icdCodes.ToArray()));
            }
            else
                result.Add("IcdCodes", string.Empty);

            // Lab Location Key
            var labLocationKey = StaticTranslator.GetStaticCode("LabLocation", order.LabLocationName);
            if (result.ContainsKey("LabLocationClientKey")) result.Remove("LabLocationClientKey");
            result.Add("LabLocationClientKey", labLocationKey);

            // Lab Contact Hai
            if (!result.ContainsKey("LabContacthaiCoordinatorID")) result.Add("LabContacthaiCoordinatorID", string.Empty);

            // Lab Contact
            if (!string.IsNullOrEmpty(order.LabContactKey))
            {
                var labContact = Core.Get<LabContactInfo>("LabContact", order.LabContactKey);
                if (labContact == null) labContact = new LabContactInfo();
                AddObjectToDictionary(result, labContact, "LabContact");
                if (result.ContainsKey("LabContactKeysAsDictionary")) result.Remove("LabContactKeysAsDictionary");
                result.Remove("LabContactClientKey");
                result.Add("LabContactClientKey", labContact.GetKey(Common.ClientId).ToUpper());
                result["LabContactName"] = labContact.FullName;
            }

            // Collection Facility
            if (!string.IsNullOrEmpty(order.CollectionFacilityKey))
            {
                var collectionFacility = Core.Get<FacilityInfo>("Facility", order.CollectionFacilityKey);
                if (collectionFacility == null) collectionFacility = new FacilityInfo();
                AddObjectToDictionary(result, collectionFacility, "CollectionFacility");
                if (result.ContainsKey("CollectionFacilityClientKey")) result.Remove("CollectionFacilityClientKey");
                result.Add("CollectionFacilityClientKey", collectionFacility.GetKey(Common.ClientId));
            }

            // Screening Reasons - map from CORE to Client
            result.Remove("ScreeningReasons");
            result.Remove("ScreeningReason");
            if (!string.IsNullOrEmpty(order.ScreeningReason))
            {
                var displayValue = StaticTranslator.GetStaticCode("ScreeningReason", order.ScreeningReason);
                result.Add("ScreeningReason", displayValue);
            }
            else if (order.ScreeningReasons != null)
            {
                if (order.ScreeningReasons.Count > 0)
                {
                    var codeValues = new List<string>();
                    foreach (var item in order.ScreeningReasons)
                    {
                        var displayValue = StaticTranslator.GetStaticCode("ScreeningReason", item);
                        codeValues.Add(displayValue);
                    }
                    if (result.ContainsKey("ScreeningReason")) result["ScreeningReason"] = string.Join(",", codeValues.ToArray());
                    else result.Add("ScreeningReason", string.Join(",", codeValues.ToArray()));
                }
            }
            else
            {
                result.Add("ScreeningReason", null);
            }

            // OrderedBy value to properly stuff the "Test Ordered By:" fields
            if (!string.IsNullOrEmpty(order.CreatedByFirstName))
            {
                var name = (order.CreatedByFirstName + " " + order.CreatedByLastName).Trim();
                result.Add("OrderedBy", name);
            }
            //CarbapenemaseResistanceGene
            result.Remove("CarbapenemaseResistanceGene");
            if (order.CarbapenemaseResistanceGene != null)
                result.Add("CarbapenemaseResistanceGene", string.Join(",", order.CarbapenemaseResistanceGene?.ToArray()));
            else
                result.Add("CarbapenemaseResistanceGene", "");

            // GeneSpecies
            result.Remove("GeneSpecies");
            if (order.GeneSpecies != null)
                result.Add("GeneSpecies", string.Join(",", order.GeneSpecies?.ToArray()));
            else
                result.Add("GeneSpecies", "");

            // Remove RecordType if it exists
            if (result.ContainsKey("recordType")) result.Remove("recordType");
            result.Add("recordType", RepoName);

            return result.SortDictionary();
        }

        void CreateMapping(Dictionary<string, ModelFieldInfo> fields)
        {
            var testOrderMapping = new Dictionary<string, string>();
            foreach (var field in fields)
            {
                var key = field.Key;
                var value = field.Value;
            }
        }

        /// <summary>
        /// Adds each serialized property of obj under the prefix plus the name with its first
        /// letter upper-cased; prefix 'Facility' with 'limsId' gives 'FacilityLimsId'. An existing
        /// key of that name is removed first, in any casing when result ignores case, so Add does
        /// not fail on a repeat.
        /// </summary>
        void AddObjectToDictionary(Dictionary<string, object> result, object obj, string prefix)
        {
            var serialized = JSON.ToDictionary(obj);
            foreach (var kv in serialized)
            {
                var propertyName = kv.Key.Substring(0, 1).ToUpper() + kv.Key.Substring(1);
                var prefixedKey = prefix + propertyName;
                if (result.ContainsKey(prefixedKey)) result.Remove(prefixedKey);
                result.Add(prefixedKey, kv.Value);
            }
        }

        /// <summary>
        /// Finds the core order a lab row belongs to. A given model that has a key is used as it
        /// is. Otherwise the portal key comes from PortalKey, then Key, and, while still empty,
        /// from PLACERORDERNUMBER with 'A' appended, so '10045' becomes '10045A'. A key found in
        /// core returns the stored order; a key not in core is set on the order so it is created
        /// under that key.
        /// </summary>
        private TestOrderInfo CheckForPortalOrder(DataRow row, TestOrderInfo coreModel)
        {
            var item = new TestOrderInfo();

            // A model passed without a key is still the object filled, unless a stored order
            // matches the row's portal key; in that case the stored order replaces it.
            if (coreModel != null) item = coreModel;
            if (!string.IsNullOrEmpty(item.Key)) return item;

            var portalKey = string.Empty;
            if (row.Table.Columns.Contains("PortalKey")) portalKey = Convert.ToString(row["PortalKey"].DbNullToNull())?.Trim();
            else if (row.Table.Columns.Contains("Key")) portalKey = Convert.ToString(row["Key"].DbNullToNull())?.Trim();

            if (string.IsNullOrEmpty(portalKey))
            {
 		        if (row.Table.Columns.Contains("PLACERORDERNUMBER"))
                {
                    portalKey = Convert.ToString(row["PLACERORDERNUMBER"].DbNullToNull())?.Trim();
                    if(!string.IsNullOrEmpty(portalKey))
                    portalKey = portalKey + "A";
                }
            }
            
            // With no portal key from any column, the order goes back with an empty key, and
            // ConvertToCore then marks it as new.
            if (string.IsNullOrEmpty(portalKey)) return item;

            var coreResult = Core.Get<TestOrderInfo>("TestOrder", portalKey);
            if (coreResult == null) item.Key = portalKey;
            else item = coreResult;
            return item;
        }

        /// <summary>
        /// Derives status and outcome from the lab status columns. Completed orders keep their
        /// status and only have OutcomePending rebuilt. Released orders take the lab Outcome only
        /// when APPRSTS is Released. All other orders start at Logged, and each later matching
        /// check overrides an earlier one, so FLDSTS wins over STATUS: STATUS 'Draft' with FLDSTS
        /// 'Logged' ends as Accessioning.
        /// </summary>
        private void SetStatus(DataRow row, TestOrderInfo item)
        {
            #region Status

            var assignedStatus = TestOrderStatus.Logged;

            if (item.Status != TestOrderStatus.Completed)
            {
                if (item.Status != TestOrderStatus.Released)
                {
                    if (Convert.ToString(row["STATUS"].DbNullToNull())?.Trim() == "Draft") assignedStatus = TestOrderStatus.Draft;
                    if (Convert.ToString(row["STATUS"].DbNullToNull())?.Trim() == "Prelogged") assignedStatus = TestOrderStatus.Draft;

                    if (Convert.ToString(row["FLDSTS"].DbNullToNull())?.Trim() == "Logged") assignedStatus = TestOrderStatus.Accessioning;
                    if (Convert.ToString(row["FLDSTS"].DbNullToNull())?.Trim() == "Active") assignedStatus = TestOrderStatus.InProcess;
                    if (Convert.ToString(row["FLDSTS"].DbNullToNull())?.Trim() == "OOS") assignedStatus = TestOrderStatus.InProcess;
                    if (Convert.ToString(row["FLDSTS"].DbNullToNull())?.Trim() == "Done") assignedStatus = TestOrderStatus.InProcess;
                    if (Convert.ToString(row["APPRSTS"].DbNullToNull())?.Trim() == "Released") assignedStatus = TestOrderStatus.InProcess;
                    if (Convert.ToString(row["FLDSTS"].DbNullToNull())?.Trim() == "Cancel") assignedStatus = TestOrderStatus.InProcess;

                    // A true HasTestingStarted forces InProcess, even over Draft or Accessioning.
                    // ConvertSLToBool decides how the text is read.
                    if (row.Table.Columns.Contains("HasTestingStarted"))
                    {
                        var hasStarted = Convert.ToString(row["HasTestingStarted"].DbNullToNull())?.Trim();
                        if (hasStarted != null)
                            if (hasStarted.ConvertSLToBool()) assignedStatus = TestOrderStatus.InProcess;
                    }
                    item.Status = assignedStatus;
                }
                else
                {
                    if (Convert.ToString(row["APPRSTS"].DbNullToNull())?.Trim() == "Released")
                    {
                        item.Outcome = Convert.ToString(row["Outcome"].DbNullToNull())?.Trim();
                    }
                }

                // APPRSTS 'Released' moves any order that is not Released to InProcess with
                // Outcome 'Pending', overriding the assignment above. With NoFinal true as well,
                // the next block takes it further, to Completed with the lab Outcome and a
                // DateCompleted taken from the release date and time.
                if (Convert.ToString(row["APPRSTS"].DbNullToNull())?.Trim() == "Released")
                {
                    if (item.Status != TestOrderStatus.Released)
                    {
                        item.Status = TestOrderStatus.InProcess;
                        item.Outcome = "Pending";
                    }
                }

                if (Convert.ToString(row["APPRSTS"].DbNullToNull())?.Trim() == "Released")
                {
                    if (row.Table.Columns.Contains("NoFinal"))
                    {
                        var noFinal = Convert.ToString(row["NoFinal"].DbNullToNull())?.Trim();
                        if (noFinal != null)
                        {
                            if (noFinal.ConvertSLToBool())
                            {
                                item.Status = TestOrderStatus.Completed;
                                item.Outcome = Convert.ToString(row["Outcome"].DbNullToNull())?.Trim();
                                var releaseDate = GetReleaseDate(row);
                                item.DateCompleted = releaseDate;
                            }
                        }
                    }
                }
            }

            // OutcomePending is rebuilt for every order, Completed ones included, as the outcome
            // and the release date joined by '|', with any '|' inside the outcome turned into '&'.
            // For example, outcome 'A|B' with no DateReleased column gives 'A&B|', because a null
            // release date prints as an empty string.
            var outcomePending = new List<string>();
            outcomePending.Add(Convert.ToString(row["Outcome"].DbNullToNull())?.Trim().Replace("|", "&"));
            var dateReleased = GetReleaseDate(row);
            outcomePending.Add(dateReleased.ToString());
            item.OutcomePending = string.Join("|", outcomePending.ToArray());

            #endregion
        }

        /// <summary>
        /// Returns null when the row has no DateReleased column, and also when the value converts
        /// to MinValue, which CombineDateTimeFromStarlims rejects. TimeReleased is optional;
        /// without it, the time is midnight.
        /// </summary>
        private DateTime? GetReleaseDate(DataRow row)
        {
            if (row.Table.Columns.Contains("DateReleased"))
            {
                var date = Convert.ToDateTime(row["DateReleased"].DbNullToNull());
                var time = string.Empty;
                if (row.Table.Columns.Contains("TimeReleased")) time = Convert.ToString(row["TimeReleased"].DbNullToNull())?.Trim();
                return CombineDateTimeFromStarlims(date, time);
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Builds a UTC instant from a lab date and a separate time text. The date is brought to
        /// UTC and then into the lab's time zone, and only its calendar day is kept. The time is
        /// normalized to HH:mm, and the two are joined as lab-local time and converted back to UTC.
        /// A null or MinValue date gives null, and time text that still cannot be parsed makes
        /// ParseExact throw, which callers wrap in their own errors.
        /// </summary>
        private DateTime? CombineDateTimeFromStarlims(DateTime? dateFromSL, string timeFromSL)
        {
            var tz = DataAccess.TimeZone;

            if (dateFromSL == null) return null;
            if (dateFromSL == DateTime.MinValue) return null;
            DateTime dateTimeValue = dateFromSL.Value;
            // ToUniversalTime treats a date of Unspecified or Local kind as machine-local time and
            // leaves a Utc date unchanged.
            DateTime convertedDateTime = dateTimeValue.ToUniversalTime();

            string time = timeFromSL;
            // Normalization examples: a blank time becomes '00:00'; '930' is padded to '0930' and
            // split into '09:30'; '1345' becomes '13:45'; '9:30' has its hour padded to '09:30'.
            // Five digits such as '12345' become '12:345', which ParseExact rejects.
            if (string.IsNullOrEmpty(time)) time = "00:00";
            if (!time.Contains(":"))
            {
                if (time.Length < 4) time = time.PadLeft(4, '0');
                time = string.Format("{0:t}", time);
                time = time.Insert(2, ":");
            }
            string[] timeSplit = time.Split(':');
            var hh = timeSplit[0].ToString().PadLeft(2, '0');
            var mm = timeSplit[1].ToString().PadRight(2, '0');
            time = hh + ":" + mm;

            var hourMin = DateTime.ParseExact(time, "HH:mm", CultureInfo.InvariantCulture);
            // The date as seen in the lab's time zone. Only its Year, Month and Day are used.
            var labDate = TimeZoneInfo.ConvertTimeFromUtc(convertedDateTime, tz);
            // Seconds are always zero here, because the HH:mm format carries none. The kind is set
            // to Unspecified because ConvertTimeToUtc with an explicit zone throws for a Local
            // value when that zone is not the local one. For example, 14:30 in a zone five hours
            // behind UTC yields 19:30 UTC on the lab's calendar day.
            var result = new DateTime(labDate.Year, labDate.Month, labDate.Day, hourMin.Hour, hourMin.Minute, hourMin.Second,
                DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(result, tz);
        }

        #region Resyncing Data
        /// <summary>
        /// Re-converts every portal order flagged NeedsReSynced from its lab row. The query stays
        /// on page 1, because each order processed normally has its flag cleared and drops out of
        /// the filter. A page on which every order failed keeps its flags for the next run, so the
        /// next page is read. The loop ends at the first empty page.
        /// </summary>
        internal void ResyncNeeded()
        {
            // CurrentFacility and CurrentKey in FullSyncInfo are shared progress markers. They are
            // updated per order below and cleared when the loop ends.
            Common.FullSyncInfo.CurrentFacility = string.Empty;
            var queryFilter = new QueryFilterInfo();
            queryFilter.NumberPerPage = 300;
            queryFilter.PageNumber = 1;
            queryFilter.UseFacilityAccess = false;
            queryFilter.UseHotDate = false;
            queryFilter.ResourceName = RepoName;
            queryFilter.Filters.Add(QueryFieldFilterInfo.EqualsValue("NeedsReSynced", true));

            var firstRun = false;
            // Progress is logged at most once per five minutes, counted from the previous report.
            var reportTime = DateTime.Now.AddMinutes(5);

            int counter = 0;
            long totalItems = 0;
            while (true)
            {
                var results = Core.Query(queryFilter);
                var dataToProcess = results.Data;
                var failures = 0;
                // TotalItems is captured only from the first query, so the 'n of total' progress
                // line keeps the starting count while flags are cleared. The counter also counts
                // orders read again after failures.
                if (!firstRun)
                {
                    totalItems = results.TotalItems;
                    Common.Logger.LogEvent($"BEGIN - ResyncNeededOrders a Total of {totalItems} records");
                    firstRun = true;
                }

                foreach (var item in dataToProcess)
                {
                    TestOrderInfo order = null;
                    var clientId = string.Empty;
                    var portalKey = string.Empty;

                    try
                    {
                        counter = counter + 1;
                        if (DateTime.Now > reportTime)
                        {
                            Common.Logger.LogEvent($"Running - ResyncNeededOrders ({counter} of {totalItems})");
                            reportTime = DateTime.Now.AddMinutes(5);
                        }

                        order = ((JObject)item).ToObject<TestOrderInfo>();
                        clientId = order.GetKey(Common.ClientId);
                        portalKey = order.Key;
                        // An order with no key for this client cannot be looked up in the lab. Its
                        // flag is cleared so it drops out of the query, and it is logged for
                        // removal.
                        if (string.IsNullOrEmpty(clientId.Trim()))
                        {
                            order.NeedsReSynced = false;
                            Core.Upsert(RepoName, order, false);
                            Common.Logger.LogEvent($"ISSUE: Order {order.Key} attached to item {clientId} should be removed as it is not able to be synced!");
                            continue;
                        }

                        var updatedOrder = GetCoreModel(clientId, order);
                        if (updatedOrder == null)
                        {
                            // The order is read again from the query item because the failed
                            // conversion may have changed the object passed to it. Only the flag
                            // is changed before this copy is saved.
                            order = ((JObject)item).ToObject<TestOrderInfo>();
                            order.NeedsReSynced = false;
                            Core.Upsert(RepoName, order, false);
                            Common.Logger.LogEvent($"Order {order.Key} attached to item {clientId} should be removed as it is not able to be synced!");
                            continue;
                        }

                        Common.FullSyncInfo.CurrentFacility = updatedOrder.FacilityKey;
                        Common.FullSyncInfo.CurrentKey = portalKey;
                        // The converted order, whose NeedsReSynced flag ConvertToCore has already
                        // cleared, is saved. Its reports and results are then refreshed from the
                        // saved copy.
                        var orderResult = Core.Upsert(RepoName, updatedOrder, false);
                        AfterUpdateCoreJournalItem(updatedOrder.Key, JObject.FromObject(orderResult));

                        Common.Logger.LogMessage("Resynced Order " + order.Key + " with item " + clientId);
                    }
                    catch (Exception e)
                    {
                        // if FK violation, then we know we have a problem upserting Order
                        if (e.Message.StartsWith("Error 801"))
                        {
                            // Errors whose message starts with 'Error 801' clear the flag, so the
                            // order is not retried, and they are not counted as failures.
                            order.NeedsReSynced = false;
                            Core.Upsert(RepoName, order, false);
                            Common.Logger.LogEvent($"Order {order.Key} attached to item {clientId} should be removed as it is not able to be synced because of no Contacts for the sample!");
                            continue;
                        }
                        else  // all other unhandled errors 
                        {
                            // Any other error leaves the flag set and counts toward this page's
                            // failure total. Only a page on which every order failed moves the
                            // query on to the next page.
                            failures++;
                            Common.Logger.LogError(new Exception("Could not Resync the TestOrder!!! Core Error: " + e.Message));
                        }
                    }
                }

                if (dataToProcess.Count() == 0) break;
                if (failures == dataToProcess.Count()) queryFilter.PageNumber += 1;
            }

            Common.FullSyncInfo.CurrentFacility = string.Empty;
            Common.FullSyncInfo.CurrentKey = string.Empty;
            Common.Logger.LogEvent("FINISH - ResyncNeededOrders");
        }
        #endregion

        #region First Time Sync
        /// <summary>
        /// Runs the first-time import once per repository, returning at once when the saved sync
        /// details say Complete or still running. It walks active facilities not yet marked
        /// DataSynchronized, imports each facility's orders through GetRecordsForFacility, then
        /// marks the facility synchronized. Facilities without a key for this client are marked
        /// too, with nothing imported. details.Complete runs after the last empty page.
        /// </summary>
        public void GetEachRecord(Action<string, object> runForEachRecord)
        {
            Common.FullSyncInfo.CurrentFacility = string.Empty;
            var details = FirstTimeSyncInfo.Load(RepoName);
            if (details.Status == "Complete") return; // Do not run if it's already done!
            if (details.IsStillRunning) return; // Do not run if it's already running
            details.Status = "Syncing";
            // We want to get this from the CORE database, as it will get the ORDER not the TESTS

            var queryFilter = new QueryFilterInfo();
            queryFilter.NumberPerPage = 300;
            queryFilter.PageNumber = 1;
            queryFilter.UseFacilityAccess = false;
            queryFilter.UseHotDate = false;
            queryFilter.ResourceName = "Facility";
            queryFilter.Filters.Add(QueryFieldFilterInfo.EqualsValue("InternalStatus", PortalStatus.Active));
            queryFilter.Filters.Add(QueryFieldFilterInfo.EqualsValue("DataSynchronized", false));

            while (true)
            {
                var facilities = Core.Query(queryFilter);
                var dataToProcess = facilities.Data;
                var failures = 0;
                foreach (var item in dataToProcess)
                {
                    Common.FullSyncInfo.LastReportedTime = DateTime.Now;
                    var facility = ((JObject)item).ToObject<FacilityInfo>();
                    var clientId = facility.GetKey(Common.ClientId);
                    Common.FullSyncInfo.CurrentFacility = facility.Key;
                    // Errors on single orders are caught and journaled inside
                    // GetRecordsForFacility, so a facility is still marked synchronized when some
                    // of its orders failed.
                    if (!string.IsNullOrEmpty(clientId)) GetRecordsForFacility(clientId, runForEachRecord, details);
                    try
                    {
                        facility.DataSynchronized = true;
                        Core.Upsert("Facility", facility, false);
                    }
                    catch (Exception e)
                    {
                        failures++;
                        details.LogError(new Exception("Could not upsert the Facility!!! Core Error: " + e.Message));
                    }
                }

                if (dataToProcess.Count() == 0) break;
                // A synchronized facility drops out of the filter, so the same page is read again
                // unless every facility on it failed to be marked.
                if (failures == dataToProcess.Count()) queryFilter.PageNumber += 1;
            }

            Common.FullSyncInfo.CurrentFacility = string.Empty;
            Common.FullSyncInfo.CurrentKey = string.Empty;
            details.Complete();
        }

        /// <summary>
        /// Imports every lab order for one facility key, page by page, until a page is empty. For
        /// each row, the core order is looked up by lab key. Orders already Completed are left
        /// alone; all others are converted, handed to runForEachRecord, read back from core, and
        /// pushed to the lab with UpdateItem. An exception on any row is saved as a journal file
        /// with its error text, and the loop moves on.
        /// </summary>
        public void GetRecordsForFacility(string rasClientId, Action<string, object> runForEachRecord, FirstTimeSyncInfo details = null)
        {
            if (details == null) details = FirstTimeSyncInfo.Load(RepoName);
            Common.FullSyncInfo.LastReportedTime = DateTime.Now;
            var reportTime = DateTime.Now.AddMinutes(5);

            var counter = 0;
            var pagingNumber = 1;
            string uniqueKey = string.Empty;

            // Force it to run even if it already existed in the CORE system!
            details.OverwriteExisting = true;
            details.LogEvent("Retrieving orders for " + rasClientId + ".");
            while (true)
            {
                var testOrderData = DataAccess.GetTestOrdersForFacility(rasClientId, pagingNumber);
                details.LogEvent(string.Format("Page: {0} We got {1} orders.", pagingNumber, testOrderData.Rows.Count));

                foreach (DataRow row in testOrderData.Rows)
                {
                    try
                    {
                        Common.FullSyncInfo.LastReportedTime = DateTime.Now;
                        if (reportTime < DateTime.Now)
                        {
                            details.LogEvent(string.Format("........Reporting in:  Still working {0}, we got {1} {2} so far.", rasClientId, counter, RepoName));
                            reportTime = DateTime.Now.AddMinutes(5);
                        }


                        // The raw, untrimmed value of the unique-key column is used both for the
                        // core lookup and for the journal saved if this row fails.
                        uniqueKey = row[UniqueKeyField].DbNullToNull()?.ToString();

                        // check if this Order already exists in Core
                        details.LogEvent("Checking Core for order " + uniqueKey + ".");
                        var coreOrder = Core.GetByClientKey(RepoName, Common.ClientId, uniqueKey);

                        var keyToUse = string.Empty;
                        if (coreOrder != null)
                        {
                            keyToUse = coreOrder.ToObject<TestOrderInfo>().Key;
                            details.LogEvent("Order " + uniqueKey + " Existed, tied to Key " + keyToUse);
                            Common.FullSyncInfo.CurrentKey = keyToUse;
                        }

                        // This will cause the routine to skip over the porting of entities, essentially skipping over existing Orders.
                        if (!details.OverwriteExisting)
                        {
                            // Record Exists already? Do not overwrite it!
                            if (coreOrder != null)
                            {
                                details.LogEvent("We are not overridding the existing order. Overexisting flag is false.");
                                AfterUpdateCoreJournalItem(keyToUse, coreOrder);
                                continue;
                            }
                        }

                        TestOrderInfo existingOrder = null;
                        if (coreOrder != null) existingOrder = coreOrder.ToObject<TestOrderInfo>();

                        if (coreOrder != null)
                        {
                            // A Completed core order is skipped entirely, so neither conversion
                            // nor the lab update runs for it.
                            if (existingOrder.Status == TestOrderStatus.Completed)
                            {
                                details.LogEvent("This order existed already and is released, we do nothing.");
                                continue;
                            }
                        }

                        details.LogEvent("Converting this order (" + uniqueKey + ")to a Core Order.");
                        var order = ConvertToCore(row, existingOrder);
                        if (order != null)
                        {
                            details.LogEvent("done: Converting this order (" + uniqueKey + ")to a Core Order.");
                            // IsNew is cleared before the order is handed to runForEachRecord,
                            // even when ConvertToCore set it for a row that had no portal key.
                            order.IsNew = false;
                            runForEachRecord.Invoke(uniqueKey, order);
                            // After the callback, the order is read back by lab key and sent
                            // through UpdateItem. If nothing was saved under that key, the read
                            // gives null and ToString throws, which the catch turns into a
                            // journal. A lab failure inside UpdateItem does not throw and is
                            // recorded only in SynchronizionInfo.
                            var jobject = Core.GetByClientKey(RepoName, Common.ClientId, uniqueKey);
                            UpdateItem(uniqueKey, jobject.ToString());
                            counter++;
                        }
                    }
                    catch (Exception e)
                    {
                        // The journal gets CreateJournalIndex's location and priority plus the
                        // full exception text. SaveJournal leaves an existing file with the same
                        // title untouched.
                        var journal = CreateJournalIndex(uniqueKey, DateTime.Now);
                        journal.LastError = e.ToString();
                        SaveJournal(journal);
                    }
                }

                // The empty-page test follows the row loop, so every facility's paging ends with
                // one request that returned no rows.
                if (testOrderData.Rows.Count == 0) break;
                pagingNumber += 1;
            }
            details.LogEvent($"........{rasClientId} Completed: we got {counter} total {RepoName}.");
        }
        #endregion
    }
}
