/*
 * Moves contact records between the client database and the portal store (Core) in both
 * directions. GetNextJournals turns changed database rows into upsert journal entries.
 * UpdateCoreJournalItem and GetOrAdd build portal contacts from database rows through
 * ConvertToCore. AddNewItem and UpdateItem push portal contacts to the client through
 * ConvertToClient and ModifyRecords. GetEachRecord runs a first-time load per facility, and
 * RefreshContacts reconciles each Active facility's contact list. Both conversions need the
 * contact's facility to exist in the portal store, and all shared connections and sync-error
 * details live in Common.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CORE.Repositories;
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using LWP.Business;
using LWP.Business.Entity;
using Newtonsoft.Json.Linq;

namespace CysaFen.SyncSide.Translators
{
    /// <summary>
    /// Translator for the "Contact" repository. It holds no state of its own: every connection,
    /// setting and error slot is read from Common on each access.
    /// </summary>
    class Contact : ITranslator
    {
        #region fields, properties
        /// <summary>
        /// Error text, subject and request or response objects written here by the failing methods
        /// are how failures reach whoever reads Common.SyncProcessInfo.
        /// </summary>
        public SynchronizeProcessInfo SynchronizionInfo
        {
            get { return Common.SyncProcessInfo; }
        }

        private SynchronizerSettings SyncSettings
        {
            get { return Common.SyncSettings; }
        }

        private CORE.Support.CoreConnectionV8 Core
        {
            get { return Common.Core; }
        }

        private IClientAccess DataAccess
        {
            get { return Common.DataAccess; }
        }

        /// <summary>
        /// Used as the repository name in every Core call, as the journal RepoName, and as the
        /// recordType value sent to the client.
        /// </summary>
        public string RepoName
        {
            get { return "Contact"; }
        }

        /// <summary>
        /// Database table whose changes are polled, also stored as ItemLocation on every journal
        /// this class creates.
        /// </summary>
        private string TableName
        {
            get { return "RASCLIENTCONTACTSEXT"; }
        }

        /// <summary>
        /// Column holding the client-side unique key of a contact row, used both to read rows and
        /// in error subjects.
        /// </summary>
        private string UniqueKeyField
        {
            get { return "ORIGREC"; }
        }
        #endregion

        #region Client Side Functions (Get client journals, make client calls)
        /// <summary>
        /// Collects one upsert journal per changed row since hotStamp by reading the table one page
        /// at a time until a page comes back empty.
        /// </summary>
        public List<JournalIndex> GetNextJournals(object hotStamp)
        {
            int page = 1;
            List<JournalIndex> nextJournals = new List<JournalIndex>();

            while (true)
            {
                // Example: if pages 1 and 2 return rows and page 3 returns none, three queries run
                // and the rows of pages 1 and 2 are returned.
                DataTable updates = DataAccess.GetUpdatesFor(TableName, this.UniqueKeyField, hotStamp, page);

                foreach (DataRow row in updates.Rows)
                {
                    // The key is trimmed; a DBNull key becomes a null ItemKey and
                    // JournalRecordKey.
                    string key = Extensions.DbNullToNull(row["KeyField"])?.ToString().Trim();
                    JournalIndex journal = new JournalIndex();
                    journal.CrudAction = "Upsert";
                    journal.ItemKey = key;
                    journal.ItemLocation = TableName;
                    journal.JournalRecordKey = key;
                    // Journals from this polling path use priority 200, while CreateJournalIndex
                    // uses 800 for error journals.
                    journal.Priority = 200;
                    journal.RepoName = RepoName;

                    nextJournals.Add(journal);
                }

                // Checked after the loop, so the empty page that ends paging adds nothing.
                if (updates.Rows.Count == 0)
                {
                    break;
                }

                page++;
            }

            return nextJournals;
        }


        /// <summary>
        /// Sends request to create new item in client system.
        /// </summary>
        public KeyResponse AddNewItem(string jsonString)
        {
            // Flow: convert to a client dictionary, send it with the raw JSON fields, then record
            // either the error or the returned id.
            KeyResponse response = new KeyResponse();
            ContactInfo info = LWP.Business.JSON.Deserialize<ContactInfo>(jsonString);
            // A null result means the facility key is empty or the facility is not in the portal
            // store, and nothing is sent.
            Dictionary<string, object> clientObject = ConvertToClient(info);

            if (clientObject == null) return KeyResponse.NoKey();
            // The raw JSON fields go alongside the converted object; recordType is added only when
            // the JSON lacks it, so a caller-supplied value is kept.
            Dictionary<string, object> clientFields = LWP.Business.JSON.Deserialize<Dictionary<string, object>>(jsonString);
            if (!clientFields.ContainsKey("recordType")) clientFields.Add("recordType", RepoName);
            MessageResponse modified = DataAccess.ModifyRecords(this.RepoName, clientObject, clientFields);
            string key = info.GetKey(Common.ClientId);
            response.Compete = modified.IsGood;
            if (!response.Compete)
            {
                response.ErrorMessage = modified.Message;
                ContactInfo contactInfo = LWP.Business.JSON.Deserialize<ContactInfo>(jsonString);
                // On failure the sync info gets message, subject and the converted request object,
                // and the response carries the client's error text.
                this.SynchronizionInfo.Message = RepoName + " did not add in StarLims [PortalKey: " + contactInfo.Key + ", Name: " + contactInfo.FullName + "] do to the Error: " + response.ErrorMessage;
                this.SynchronizionInfo.Subject = "Error adding item From the Portal with key: " + contactInfo.Key;
                this.SynchronizionInfo.RequestObject = clientObject;
            }
            else
            {
                // On success the client's message is taken as the new unique id.
                response.UniqueId = modified.Message;
                if (response.UniqueId == "-1")
                {
                    // When the returned id is "-1", the portal copy is marked SyncPending and
                    // saved back to the portal store.
                    info.InternalStatus = PortalStatus.SyncPending;
                    Core.Upsert(RepoName, info, false);
                }
            }
            return response;
        }

        /// <summary>
        /// Sends request to update existing item in client system.
        /// </summary>
        public KeyResponse UpdateItem(string uniqueKey, string itemJson)
        {
            // Same flow as AddNewItem; uniqueKey is not used, the target record is identified by
            // the contents of itemJson.
            KeyResponse response = new KeyResponse();

            ContactInfo info = LWP.Business.JSON.Deserialize<ContactInfo>(itemJson);
            Dictionary<string, object> clientObject = ConvertToClient(info);
            // As in the add, a contact without a facility in the portal store is not sent.
            if (clientObject == null) return KeyResponse.NoKey();
            Dictionary<string, object> clientFields = LWP.Business.JSON.Deserialize<Dictionary<string, object>>(itemJson);
            if (!clientFields.ContainsKey("recordType")) clientFields.Add("recordType", RepoName);

            MessageResponse modified = DataAccess.ModifyRecords(this.RepoName, clientObject, clientFields);

            response.Compete = modified.IsGood;
            if (!response.Compete)
            {
                response.ErrorMessage = modified.Message;
                // The error message names the client key from info.GetKey, while the subject uses
                // the portal key.
                string uniqueIdKey = info.GetKey(Common.ClientId);
                this.SynchronizionInfo.Message = RepoName + " did not update in StarLims [" + UniqueKeyField + ": " + uniqueIdKey + ", Name: " + info.FullName + "] do to the Error: " + response.ErrorMessage;
                this.SynchronizionInfo.Subject = "Error updating item From the Portal with key: " + info.Key;
                this.SynchronizionInfo.RequestObject = clientObject;
            }
            else
            {
                response.UniqueId = modified.Message;
                // As in the add, an id of "-1" marks the portal contact SyncPending and upserts
                // it.
                if (response.UniqueId == "-1")
                {
                    info.InternalStatus = PortalStatus.SyncPending;
                    Core.Upsert(RepoName, info, false);
                }
            }
            return response;
        }

        #endregion

        #region Core Journaling Functions
        /// <summary>
        /// Rebuilds a portal contact from its current database row and merges the result into the
        /// incoming JSON. Returns null when the row is missing or ConvertToCore rejects the
        /// contact.
        /// </summary>
        public JObject UpdateCoreJournalItem(string clientUniqueKey, JObject coreItem)
        {
            ContactInfo cachedItem = coreItem.ToObject<ContactInfo>();
            // The cached item is passed as the base model, so ConvertToCore fills fields onto that
            // object rather than a fresh one.
            ContactInfo coreModel = GetCoreModel(clientUniqueKey, cachedItem);

            if (coreModel == null) return null;
            JObject updatedObject = JObject.FromObject(coreModel);

            // Properties are copied one by one onto coreItem, so JSON properties that ContactInfo
            // does not model stay in the returned object.
            foreach (var updatedProperty in updatedObject.Properties())
            {
                if (updatedProperty.HasValues)
                    coreItem[updatedProperty.Name] = updatedProperty.Value;
            }

            return coreItem;
        }

        public void AfterUpdateCoreJournalItem(string key, JObject coreItem) { }

        /// <summary>
        /// Returns the portal contact for a client key, creating it from the database row when the
        /// portal store has none.
        /// </summary>
        public JObject GetOrAdd(string clientUniqueKey)
        {
            JObject coreContact = Core.GetByClientKey(this.RepoName, Common.ClientId, clientUniqueKey);
            if (coreContact != null) return coreContact;
            ContactInfo coreModel = GetCoreModel(clientUniqueKey);
            // Null here means no database row, or a facility or contact type that ConvertToCore
            // rejects.
            if (coreModel == null) return null;

            ContactInfo info = Core.Upsert<ContactInfo>(RepoName, coreModel, false);
            // A null from the upsert is passed on as null rather than an empty object.
            if (info == null) return null;

            return JObject.FromObject(info);
        }

        /// <summary>
        /// Reads the database row for one client key and converts it, optionally onto an existing
        /// model; a missing row gives null without calling ConvertToCore.
        /// </summary>
        private ContactInfo GetCoreModel(string clientUniqueKey, ContactInfo coreModel = null)
        {
            DataRow row = DataAccess.GetContactInfo(clientUniqueKey);

            if (row == null) return null;
            ContactInfo info = this.ConvertToCore(row, coreModel);
            
            return info;
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Builds a journal for one client key with JournalRecordKey "0" and priority 800;
        /// GetContactsForFacility uses it to record a row that failed to convert.
        /// </summary>
        public JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp)
        {
            JournalIndex journal = new JournalIndex();
            journal.ItemLocation = TableName;
            journal.RepoName = RepoName;
            journal.ItemKey = uniqueKey;
            journal.JournalRecordKey = "0";
            journal.Priority = 800;
            journal.Stamp = stamp;

            return journal;
        }

        /// <summary>
        /// The index is turned into a JournalRecord through a JSON round trip, so only properties
        /// with matching names carry over.
        /// </summary>
        public void SaveJournal(JournalIndex journal)
        {
            JournalRecord journalRecord = JObject.FromObject(journal).ToObject<JournalRecord>();
            SaveJournal(journalRecord);
        }

        /// <summary>
        /// Writes the journal as JSON to JournalLocation/ServiceCode/Title.Journal, creating the
        /// folder when needed. Example: Title "X" gives a file named "X.Journal" in the
        /// service-code folder.
        /// </summary>
        public void SaveJournal(JournalRecord journal)
        {
            string serviceKey = Core.ServiceCode;
            string journalTitle = journal.Title + ".Journal";
            string folderPath = System.IO.Path.Combine(SyncSettings.JournalLocation, serviceKey);

            if (!System.IO.Directory.Exists(folderPath)) System.IO.Directory.CreateDirectory(folderPath);
            string journalPath = System.IO.Path.Combine(folderPath, journalTitle);

            // From, To and JournalFilePath are set on the record before it is written, and so are
            // set even when no file is written.
            journal.From = Common.ClientId;
            journal.To = serviceKey;
            journal.JournalFilePath = journalPath;

            // An existing file with the same name is left untouched, so a later journal with the
            // same title is not saved.
            if (!System.IO.File.Exists(journalPath)) LWP.Business.JSON.DumpToFile(journalPath, journal);
        }

        /// <summary>
        /// Returns null instead of a contact when the facility is not yet in the portal store, when
        /// the facility's InternalStatus is not Active, or when the contact type is empty or starts with
        /// "Invoice". Any exception is rethrown after the step and key are recorded in the sync
        /// info.
        /// </summary>
        private ContactInfo ConvertToCore(DataRow row, ContactInfo coreModel = null)
        {
            // With a base model the fields are written onto that object, so the caller's instance
            // is changed too.
            ContactInfo info = new ContactInfo();

            if (coreModel != null) info = coreModel;
            // Read before the try so the catch block can name the failing key.
            string uniqueIdKey = Convert.ToString(Extensions.DbNullToNull(row[UniqueKeyField]))?.Trim();

            try
            {
                // RASCLIENTID identifies the facility; it is looked up by client key in the portal
                // store.
                string clientId = Convert.ToString(Extensions.DbNullToNull(row["RASCLIENTID"]))?.Trim();
                JObject facilityObject = Core.GetByClientKey("Facility", Common.ClientId, clientId);
                if (facilityObject == null) return null;

                FacilityInfo facility = facilityObject.ToObject<FacilityInfo>();
                // FacilityKey is set before the Active check, so a base model gets it even when
                // null is returned.
                info.FacilityKey = facility.Key;

                if (facility.InternalStatus != PortalStatus.Active) return null;

                // Records the database key under this client's id on the portal contact.
                info.UpsertKey(Common.ClientId, uniqueIdKey);

                // A non-empty LICENSE_NO makes the contact a Physician with the license as Npi.
                // Example: LICENSE_NO "12345" gives Npi "12345" and ContactType "Physician"; an
                // empty one falls back to ORGANIZATIONFUNCTION and CONTACTTYPE.
                if (row.Table.Columns.Contains("LICENSE_NO"))
                {
                    string licenseNo = Convert.ToString(Extensions.DbNullToNull(row["LICENSE_NO"]))?.Trim();
                    if (!string.IsNullOrEmpty(licenseNo))
                    {
                        info.Npi = Convert.ToString(Extensions.DbNullToNull(row["LICENSE_NO"]))?.Trim();
                        info.ContactType = "Physician";
                    }
                    else
                    {
                        // When LICENSE_NO exists but is empty, Npi comes from ORGANIZATIONFUNCTION
                        // only if that column exists; otherwise Npi keeps its earlier value.
                        if (row.Table.Columns.Contains("ORGANIZATIONFUNCTION")) info.Npi = Convert.ToString(Extensions.DbNullToNull(row["ORGANIZATIONFUNCTION"]))?.Trim();
                        info.ContactType = Convert.ToString(Extensions.DbNullToNull(row["CONTACTTYPE"]))?.Trim();
                    }
                }
                else
                {
                    // Without a LICENSE_NO column, ORGANIZATIONFUNCTION and CONTACTTYPE are read
                    // directly.
                    info.Npi = Convert.ToString(Extensions.DbNullToNull(row["ORGANIZATIONFUNCTION"]))?.Trim();
                    info.ContactType = Convert.ToString(Extensions.DbNullToNull(row["CONTACTTYPE"]))?.Trim();
                }

                // Example: ContactType "Invoice Copy" is rejected here and the contact is not
                // created.
                if (info.ContactType.StartsWith("Invoice")) return null;
                if (string.IsNullOrEmpty(info.ContactType)) return null;

                info.Address = Convert.ToString(Extensions.DbNullToNull(row["ADRESS"]))?.Trim();
                info.Address2 = Convert.ToString(Extensions.DbNullToNull(row["ADRESS_A"]))?.Trim();
                info.City = Convert.ToString(Extensions.DbNullToNull(row["CITY"]))?.Trim();
                info.State = Convert.ToString(Extensions.DbNullToNull(row["STATE"]))?.Trim();
                info.ZipCode = Convert.ToString(Extensions.DbNullToNull(row["ZIP"]))?.Trim();
                info.PhoneMain = Convert.ToString(Extensions.DbNullToNull(row["CONTACTPHONE"]))?.Trim();
                info.Country = Convert.ToString(Extensions.DbNullToNull(row["COUNTRY"]))?.Trim();
                info.Email = Convert.ToString(Extensions.DbNullToNull(row["EMAIL"]))?.Trim();
                info.PhoneFax = Convert.ToString(Extensions.DbNullToNull(row["FAX"]))?.Trim();
                info.FirstName = Convert.ToString(Extensions.DbNullToNull(row["FIRST_NAME"]))?.Trim();
                // A trailing comma causes every comma to be removed. Example: "Smith," becomes
                // "Smith", and "A,B," becomes "AB".
                if (info.FirstName.EndsWith(",")) info.FirstName = info.FirstName.Replace(",", "");
                info.LastName = Convert.ToString(Extensions.DbNullToNull(row["LAST_NAME"]))?.Trim();
                if (info.LastName.EndsWith(",")) info.LastName = info.LastName.Replace(",", "");
                info.LimsId = Convert.ToString(Extensions.DbNullToNull(row["CONTACTID"]))?.Trim();
                // METH, SUFFIX and TITLE are optional columns and are read only when the row's
                // table has them.
                if (row.Table.Columns.Contains("METH")) info.DeliveryType = Convert.ToString(Extensions.DbNullToNull(row["METH"]))?.Trim();
                if (row.Table.Columns.Contains("SUFFIX")) info.Suffix = Convert.ToString(Extensions.DbNullToNull(row["SUFFIX"]))?.Trim();
                if (row.Table.Columns.Contains("TITLE")) info.Title = Convert.ToString(Extensions.DbNullToNull(row["TITLE"]))?.Trim();
                info.Status = Convert.ToString(Extensions.DbNullToNull(row["STATUS"]))?.Trim();
                // A Retired status marks the portal contact SyncPending.
                if (info.Status == "Retired") info.InternalStatus = PortalStatus.SyncPending;

                return info;
            }
            catch (Exception exception)
            {
                // Step, subject and the partly filled contact are recorded in the sync info before
                // the exception goes to the caller.
                this.SynchronizionInfo.StepName = "(Contact.ConvertToCore) Converting from StarLims to Portal";
                this.SynchronizionInfo.Subject = "Error!  Conversion from StarLims to Portal [" + UniqueKeyField + ": " + uniqueIdKey + "]";
                this.SynchronizionInfo.ResponseObject = info;
                throw exception;
            }
        }


        /// <summary>
        /// Builds the field dictionary sent to the client: the contact's JSON properties, minus
        /// portal-only fields, plus client keys and facility details. Returns null when the
        /// facility key is empty or the facility is not in the portal store.
        /// </summary>
        public Dictionary<string, object> ConvertToClient(ContactInfo info)
        {
            // ContactInfo is serialized to JSON and read back as a dictionary, so the keys are the
            // serialized property names.
            Dictionary<string, object> coreObject = JObject.FromObject(info).ToObject<Dictionary<string, object>>();
            // The case-insensitive comparer lets the removals below match a property whatever the
            // casing of its serialized name.
            Dictionary<string, object> clientObject = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            //  Fix for the Some properties not being recognized.  For Contacts
            foreach (var kvp in coreObject)
            {
                clientObject.Add(kvp.Key, kvp.Value);
            }

            // clientKey, facilityClientKey, facilityName and recordType are removed here and added
            // again below, so the later Add calls do not hit duplicate keys.
            if (clientObject.ContainsKey("prefix")) clientObject.Remove("prefix");
            if (clientObject.ContainsKey("id")) clientObject.Remove("id");
            if (clientObject.ContainsKey("keyEncoded")) clientObject.Remove("keyEncoded");
            if (clientObject.ContainsKey("hasErrors")) clientObject.Remove("hasErrors");
            if (clientObject.ContainsKey("errors")) clientObject.Remove("errors");
            if (clientObject.ContainsKey("commentListing")) clientObject.Remove("commentListing");
            if (clientObject.ContainsKey("commentsCount")) clientObject.Remove("commentsCount");
            if (clientObject.ContainsKey("isDirty")) clientObject.Remove("isDirty");
            if (clientObject.ContainsKey("keysAsDictionary")) clientObject.Remove("keysAsDictionary");
            if (clientObject.ContainsKey("facilityClientKey")) clientObject.Remove("facilityClientKey");
            if (clientObject.ContainsKey("facilityName")) clientObject.Remove("facilityName");
            if (clientObject.ContainsKey("clientKey")) clientObject.Remove("clientKey");
            if (clientObject.ContainsKey("recordType")) clientObject.Remove("recordType");
            if (clientObject.ContainsKey("countyCode")) clientObject.Remove("countyCode");


            // The contact's key for this client is sent upper-cased.
            clientObject.Add("clientKey", info.GetKey(Common.ClientId).ToUpper());

            // Both null returns come after clientKey is added, so the partly built dictionary is
            // dropped.
            if (string.IsNullOrEmpty(info.FacilityKey)) return null;
            JObject fObj = Core.Get("Facility", info.FacilityKey);

            if (fObj == null) return null;
            FacilityInfo facilityInfo = fObj.ToObject<FacilityInfo>();

            // The facility's client key is upper-cased like the contact's.
            clientObject.Add("facilityClientKey", facilityInfo.GetKey(Common.ClientId).ToUpper());
            clientObject.Add("facilityName", facilityInfo.Name);
            clientObject.Add("recordType", RepoName);
            // DeliveryType is sent under the name "meth", the name of the database column it is
            // read from.
            clientObject.Add("meth", info.DeliveryType);

            return clientObject;
        }

        /// <summary>
        /// Returns the portal contacts for a test order's folder, creating any that are missing;
        /// rows that cannot be found or converted are skipped.
        /// </summary>
        public List<ContactInfo> GetContactsForFolder(string folderNo)
        {
            DataTable contactsTable = DataAccess.GetContactsForTestOrder(folderNo);
            List<ContactInfo> entities = new List<ContactInfo>();

            foreach (DataRow contactRow in contactsTable.Rows)
            {
                // The key is not trimmed here, unlike in GetNextJournals.
                string clientKey = Convert.ToString(Extensions.DbNullToNull(contactRow[UniqueKeyField]));
                JObject coreObj = GetOrAdd(clientKey);

                if (coreObj == null)
                {
                    continue;
                }

                ContactInfo contact = coreObj.ToObject<ContactInfo>();

                entities.Add(contact);
            }
            
            return entities;
        }

        /// <summary>
        /// Pages through one facility's database contacts and passes each not-yet-stored,
        /// convertible contact to the callback with its key. Stops at the first empty page.
        /// </summary>
        private void GetContactsForFacility(string rasClientID, Action<string,object> runForEachRecord)
        {
            string uniqueIdKey = string.Empty;
            int page = 1;
            while (true)
            {
                DataTable contactsTable = this.DataAccess.GetContactsForFacility(rasClientID, page);

                if (contactsTable.Rows.Count == 0) return;

                foreach (DataRow contactRow in contactsTable.Rows)
                {
                    try
                    {
                        uniqueIdKey = Extensions.DbNullToNull(contactRow[UniqueKeyField])?.ToString();
                        // Contacts already in the portal store are skipped, so the callback sees
                        // only new ones.
                        JObject coreObj = Core.GetByClientKey(RepoName, Common.ClientId, uniqueIdKey);

                        if (coreObj != null)
                        {
                            continue;
                        }

                        ContactInfo contact = ConvertToCore(contactRow);

                        if (contact != null) runForEachRecord.Invoke(uniqueIdKey, contact);
                    }
                    catch (Exception ex)
                    {
                        // A failing row does not stop the loop: it is written as an error journal
                        // with the exception text, keyed by the last key read.
                        JournalIndex journal = CreateJournalIndex(uniqueIdKey, DateTime.Now);

                        journal.LastError = ex.ToString();
                        this.SaveJournal(journal);
                    }
                }

                page++;
            }
        }

        /// <summary>
        /// Runs the first-time load at most once. It returns at once if a previous run completed or
        /// is still running. It covers only Active facilities that are not yet
        /// marked DataSynchronized.
        /// </summary>
        public void GetEachRecord(Action<string, object> runForEachRecord)
        {
            // Load state for this repository decides whether the run starts; it is set to
            // "Syncing" before paging begins.
            FirstTimeSyncInfo firstInfo = FirstTimeSyncInfo.Load(RepoName);
            if (firstInfo.Status == "Complete") return;
            if (firstInfo.IsStillRunning) return;

            firstInfo.Status = "Syncing";

            QueryFilterInfo filterInfo = new QueryFilterInfo();
            filterInfo.NumberPerPage = 300;
            filterInfo.PageNumber = 1;
            filterInfo.UseFacilityAccess = false;
            filterInfo.UseHotDate = false;
            filterInfo.ResourceName = "Facility";
            // Facilities are read 300 at a time, filtered to Active and DataSynchronized false.
            filterInfo.Filters.Add(QueryFieldFilterInfo.EqualsValue("InternalStatus", PortalStatus.Active));
            filterInfo.Filters.Add(QueryFieldFilterInfo.EqualsValue("DataSynchronized", false));

            while (true)
            {
                QueryResult result = Core.Query(filterInfo);

                IEnumerable<object> data = result.Data;

                foreach (JObject dataRow in data)
                {
                    FacilityInfo facility = dataRow.ToObject<FacilityInfo>();
                    string clientId = facility.GetKey(Common.ClientId);
                    firstInfo.LogEvent("Getting Contacts for " + facility.Name + " ("+ clientId + ")");

                    // A facility with no key for this client is logged but has no contacts loaded.
                    if (!string.IsNullOrEmpty(clientId)) GetContactsForFacility(clientId, runForEachRecord);
                }

                // Example: a page of 300 or 299 facilities asks for the next page; 298 or fewer
                // ends the loop.
                if (data.Count() < 299) break;
                filterInfo.PageNumber++;
            }

            // Reached only when paging ends normally; an exception from the loop leaves Complete
            // uncalled.
            firstInfo.Complete();
        }

        /// <summary>
        /// Refreshes every Active facility, using the same 300-per-page paging and the
        /// same stop at fewer than 299 rows.
        /// </summary>
        public void RefreshContacts()
        {
            QueryFilterInfo filterInfo = new QueryFilterInfo();
            filterInfo.NumberPerPage = 300;
            filterInfo.PageNumber = 1;
            filterInfo.UseFacilityAccess = false;
            filterInfo.UseHotDate = false;
            filterInfo.ResourceName = "Facility";
            // Unlike GetEachRecord, DataSynchronized is not filtered, so every Active facility is
            // refreshed.
            filterInfo.Filters.Add(QueryFieldFilterInfo.EqualsValue("InternalStatus", PortalStatus.Active));

            while (true)
            {
                QueryResult result = Core.Query(filterInfo);

                IEnumerable<object> data = result.Data;

                foreach (JObject dataRow in data)
                {
                    FacilityInfo facility = dataRow.ToObject<FacilityInfo>();

                    // An exception from one facility ends the whole refresh, leaving later
                    // facilities and pages unprocessed.
                    RefreshContactsForFacility(facility);
                }

                if (data.Count() < 299) return;
                filterInfo.PageNumber++;
            }
        }

        /// <summary>
        /// Starts from the facility's current portal contacts and removes each one the database
        /// still returns, creating it first if it is missing. Whatever remains afterwards is
        /// deleted from the portal. Any failure, a row's included, ends this facility's refresh
        /// without deleting anything and is passed on to the caller.
        /// </summary>
        public void RefreshContactsForFacility(FacilityInfo facility)
        {
            string uniqueIdKey = string.Empty;
            try
            {
                // Example: the portal store lists A, B and C and the database returns A and C, so
                // only B is deleted at the end.
                List<ContactInfo> currentContacts = GetCurrentContactsListing(facility);
                string clientId = facility.GetKey(Common.ClientId);
                int page = 1;

                while (true)
                {
                    DataTable contactsTable = this.DataAccess.GetContactsForFacility(clientId, page);

                    if (contactsTable.Rows.Count == 0)
                    {
                        break;
                    }

                    foreach (DataRow contactRow in contactsTable.Rows)
                    {
                        try
                        {
                            uniqueIdKey = Extensions.DbNullToNull(contactRow[UniqueKeyField])?.ToString();
                            // A row missing from the portal store is converted and upserted, so it
                            // is kept rather than deleted.
                            JObject coreObj = Core.GetByClientKey(RepoName, Common.ClientId, uniqueIdKey);
                            string key = string.Empty;

                            if (coreObj == null)
                            {
                                ContactInfo contact = ConvertToCore(contactRow);

                                if (contact != null)
                                {
                                    ContactInfo update = Core.Upsert(RepoName, contact, false);
                                    coreObj = JObject.FromObject(update);
                                }
                            }

                            // A row that is not converted (an invoice contact, for example) has
                            // no portal contact to keep.
                            if (coreObj == null) continue;
                            // The portal key, not the database key, identifies the contact to keep
                            // in the current list.
                            key = coreObj["key"].Value<string>();
                            currentContacts.RemoveAll(x => x.Key == key);
                        }
                        catch (Exception ex)
                        { throw; }
                    }

                    page++;
                }

                //  Remove Deleted contacts
                foreach (ContactInfo contact in currentContacts)
                {
                    // Deletion runs only after every database page has been read.
                    this.Core.Delete(RepoName, contact.Key);
                }
            }
            catch (Exception ex)
            { throw; }
        }

        /// <summary>
        /// Lists the portal contacts whose FacilityKey matches the given facility, as the starting
        /// set for RefreshContactsForFacility.
        /// </summary>
        private List<ContactInfo> GetCurrentContactsListing(FacilityInfo facility)
        {
            List<QueryFieldFilterInfo> filters = new List<QueryFieldFilterInfo>();
            filters.Add(QueryFieldFilterInfo.EqualsValue("FacilityKey", facility.Key));
            // The query runs outside the try, so its failure goes straight to the caller; only the
            // conversion of results is inside.
            QueryResult currents = this.Core.Query("Contact", filters);

            try
            {
                List<ContactInfo> contacts = new List<ContactInfo>();
                IEnumerable<object> data = currents.Data;

                foreach (JObject obj in data)
                {
                    ContactInfo info = obj.ToObject<ContactInfo>();
                    contacts.Add(info);
                }

                return contacts;
            }
            catch (Exception ex)
            {
                throw;
            }

        }
        #endregion
    }
}
