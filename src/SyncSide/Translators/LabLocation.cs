/*
 * Brings contact rows from the client data source into the core "Contact" repository.
 * GetNextJournals pages through rows changed since a stamp and makes an Upsert journal index for
 * each one. UpdateCoreJournalItem and GetOrAdd read one contact row through DataAccess, convert it
 * with ConvertToCore, and then either merge it into a core item or upsert it. GetEachRecord walks
 * active facilities that are not yet synchronized and passes their contacts that aren't stored yet
 * to a callback, saving failures as journal files. Settings, the core repository, data access,
 * client id and sync info all come from the shared Common object.
 */
using CORE.Repositories;
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CysaFen.SyncSide.RepositoryItems;

namespace CysaFen.SyncSide.Translators
{

    /// <summary>
    /// Also does the work of the 'Contact' repository
    /// </summary>
    internal class LabLocation : ITranslator
    {

        #region Interface Methods

        public SynchronizeProcessInfo SynchronizionInfo => Common.SyncProcessInfo;

        private SynchronizerSettings SyncSettings => Common.SyncSettings;

        private CORE.Interfaces.IRepositoryManager Core => Common.Core;

        private IClientAccess DataAccess => Common.DataAccess;

        public string RepoName => "Contact";

        /// <summary>
        /// Serves both as the table queried for updates and as the ItemLocation of every journal
        /// index built here.
        /// </summary>
        private string TableName => "RASCLIENTCONTACTSEXT";// For Journal Index

        /// <summary>
        /// Column that holds each contact's client key; it is passed to the update query and read
        /// from contact rows by the folder, facility and conversion methods.
        /// </summary>
        private string UniqueKeyField => "ORIGREC";

        /// <summary>
        /// Requests pages 1, 2, 3 and so on of rows changed since hotStamp and makes an Upsert
        /// index at priority 100 from each row's KeyField. With pages of 3, 2 and 0 rows, it makes
        /// three queries and returns five indexes.
        /// </summary>
        public List<JournalIndex> GetNextJournals(object hotStamp)
        {
            int page = 1;

            var journalIndexes = new List<JournalIndex>();
            while (true)
            {
                DataTable dtUpdates = DataAccess.GetUpdatesFor(TableName, UniqueKeyField, hotStamp, page);

                foreach (DataRow row in dtUpdates.Rows)
                {
                    // The ?. keeps a null value from throwing, and the same trimmed key is used as
                    // both ItemKey and JournalRecordKey.
                    var starlimsId = row["KeyField"].DbNullToNull()?.ToString().Trim();

                    var journalIndex = new JournalIndex
                    {
                        CrudAction = "Upsert",
                        ItemKey = starlimsId,
                        ItemLocation = TableName,
                        JournalRecordKey = starlimsId,
                        Priority = 100,
                        RepoName = RepoName
                    };
                    journalIndexes.Add(journalIndex);
                }

                // The test comes after the rows are added, so paging goes on until the first page
                // that has no rows.
                if (dtUpdates.Rows.Count == 0) { break; }

                page++;
            }

            return journalIndexes;
        }
        /// <summary>
        /// AddNewItem and UpdateItem both ignore their input and return KeyResponse.NoKey().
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
        /// Sets non-indexed fields (from here)
        /// </summary>
        /// <param name="uniqueKey"></param>
        /// <param name="coreItem"></param>
        /// <returns></returns>
        public JObject UpdateCoreJournalItem(string uniqueKey, JObject coreItem)
        {
            // The incoming item is turned into a ContactInfo so that ConvertToCore fills that same
            // object; fields that ConvertToCore doesn't set keep the core item's values.
            var portalModel = coreItem.ToObject<ContactInfo>();
            var coreModel = GetCoreModel(uniqueKey, portalModel);
            // Null comes back when the contact row is missing, the facility isn't stored, or the
            // type is empty or begins with "Invoice"; the caller then gets null instead of the
            // item.
            if (coreModel == null) { return null; }

            // Serializes every public property of the converted model, so the loop below copies
            // fields into coreItem by their JSON names and leaves coreItem's other properties as
            // they were.
            var jObject = JObject.FromObject(coreModel);
            foreach (var property in jObject.Properties())
            {
                // HasValues is true for every property, so each one of the converted model,
                // nulls included, overwrites the core item.
                if (property.HasValues)
                    coreItem[property.Name] = property.Value;
            }

            return coreItem;
        }

        public void AfterUpdateCoreJournalItem(string key, JObject coreItem)
        {
            // Nothing Special
        }

        /// <summary>
        /// Returns the cached contact or converts and upserts it
        /// </summary>
        /// <param name="clientUniqueKey"></param>
        /// <returns></returns>
        public JObject GetOrAdd(string clientUniqueKey)
        {
            // A contact already stored under this client key is returned as it is, without reading
            // the data source; only a miss leads to conversion and an upsert.
            var cached = Core.GetByClientKey(RepoName, Common.ClientId, clientUniqueKey);
            if (cached != null) return cached;

            var contactModel = GetCoreModel(clientUniqueKey);
            if (contactModel == null) return null;

            var contactInfo = Core.Upsert(RepoName, contactModel, true);
            // The result is whatever Upsert returned; null at any step along the way ends the call
            // with null.
            if (contactInfo == null) return null;

            return contactInfo;
        }

        /// <summary>
        /// Reads one contact row by client key and converts it; passing a model makes ConvertToCore
        /// fill that object. A missing row gives null.
        /// </summary>
        private ContactInfo GetCoreModel(string clientUniqueKey, ContactInfo coreModel = null)
        {
            var labContactRow = DataAccess.GetContactInfo(clientUniqueKey);
            if (labContactRow == null) return null;

            var labLocationContactInfo = ConvertToCore(labContactRow, coreModel);
            return labLocationContactInfo;
        }

        /// <summary>
        /// Unlike the indexes from GetNextJournals, this one sets no CrudAction and uses priority
        /// 800 with JournalRecordKey "0"; GetContactsForFacility uses it to record a failed row.
        /// </summary>
        public JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp)
        {
            var journalIndex = new JournalIndex
            {
                ItemLocation = TableName,
                RepoName = RepoName,
                ItemKey = uniqueKey,
                JournalRecordKey = "0",
                Priority = 800,
                Stamp = stamp
            };

            return journalIndex;
        }

        public void SaveJournal(JournalIndex journal)
        {
            // Converts the index to a JournalRecord through JSON, so only properties with matching
            // names carry over, then saves it with the overload below.
            var journalRecord = JObject.FromObject(journal).ToObject<JournalRecord>();
            SaveJournal(journalRecord);
        }

        public void SaveJournal(JournalRecord journal)
        {
            // The path is JournalLocation, then the service code folder, then Title plus
            // ".Journal"; the folder is created the first time it is needed.
            var serviceCode = Core.ServiceCode;
            var fileName = journal.Title + ".Journal";
            var journalPath = Path.Combine(SyncSettings.JournalLocation, serviceCode);

            if (!Directory.Exists(journalPath))
            {
                Directory.CreateDirectory(journalPath);
            }

            var filePath = Path.Combine(journalPath, fileName);

            journal.From = Common.ClientId;
            journal.To = serviceCode;
            journal.JournalFilePath = filePath;

            // The record is written only when no file exists at that path, so a later journal with
            // the same Title is not saved over it.
            if (!File.Exists(filePath))
                CORE.FileStorage.DumpToFile(filePath, journal);
        }

        #endregion Interface

        #region Additional Portal Stuffs

        /// <summary>
        /// Takes each contact linked to the folder from the core repository, or converts and adds
        /// it through GetOrAdd. A contact that can't be found or converted throws and ends the
        /// whole call.
        /// </summary>
        public List<ContactInfo> GetContactsForFolder(string folderNo)
        {
            var dtContacts = DataAccess.GetContactsForTestOrder(folderNo);
            var coreContactsInfo = new List<ContactInfo>();
            foreach (DataRow row in dtContacts.Rows)
            {
                var limsId = Convert.ToString(row[UniqueKeyField].DbNullToNull());

                var jo = GetOrAdd(limsId);
                if (jo == null)
                {
                    throw new Exception($"Could not find a contact for CONTACTID: '{limsId}'");
                }

                var coreContactInfo = jo.ToObject<ContactInfo>();
                coreContactsInfo.Add(coreContactInfo);
            }

            return coreContactsInfo;
        }

        /// <summary>
        /// Pages through a facility's contacts until it reaches an empty page, skipping keys
        /// already stored and passing each converted contact with its key to the callback. Rows
        /// that ConvertToCore returns as null are skipped. Any exception from conversion or from
        /// the callback is saved as a journal for that key, and the loop moves on to the next row.
        /// </summary>
        private void GetContactsForFacility(string rasClientID, Action<string, object> runForEachRecord)
        {
            // Declared outside the loops so the catch can name the failing row; if reading the key
            // itself throws, the previous row's key is journaled.
            string key = string.Empty;

            var pageNo = 1;
            while (true)
            {
                DataTable dtContacts = DataAccess.GetContactsForFacility(rasClientID, pageNo);

                // Checked before the rows, so the first empty page ends the method.
                if (dtContacts.Rows.Count == 0) return;

                foreach (DataRow row in dtContacts.Rows)
                {
                    try
                    {
                        key = row[UniqueKeyField].DbNullToNull()?.ToString();

                        var jo = Core.GetByClientKey(RepoName, Common.ClientId, key);
                        if (jo != null)
                        {
                            continue;
                        }

                        var coreContactInfo = ConvertToCore(row);

                        if (coreContactInfo != null)
                            runForEachRecord(key, coreContactInfo);
                    }
                    catch (Exception e)
                    {
                        var journal = CreateJournalIndex(key, DateTime.Now);
                        journal.LastError = e.ToString();
                        SaveJournal(journal);
                    }
                }

                pageNo++;
            }
        }

        /// <summary>
        /// Returns at once when the loaded status is "Complete" or IsStillRunning is true.
        /// Otherwise it marks the status "Syncing", queries active facilities whose
        /// DataSynchronized is false, 300 per page, and gathers contacts facility by facility.
        /// </summary>
        public void GetEachRecord(Action<string, object> runForEachRecord)
        {
            var firstTimeSync = FirstTimeSyncInfo.Load(RepoName);

            if (firstTimeSync.Status == "Complete") return;
            if (firstTimeSync.IsStillRunning) return;

            firstTimeSync.Status = "Syncing";

            var qf = new QueryFilterInfo();
            qf.NumberPerPage = 300;
            qf.PageNumber = 1;
            qf.UseFacilityAccess = false;
            qf.UseHotDate = false;
            qf.ResourceName = "Facility";
            qf.Filters.Add(CORE.Repositories.QueryFieldFilterInfo.EqualsValue("InternalStatus", CORE.Enums.PortalStatus.Active));
            qf.Filters.Add(QueryFieldFilterInfo.EqualsValue("DataSynchronized", false));

            while (true)
            {
                var q = Core.Query(qf);

                var facilityitemsNow = q.Data;

                foreach (JObject obj in facilityitemsNow)
                {
                    var fac = obj.ToObject<FacilityInfo>();
                    var rasClientId = fac.GetClientKey(Common.ClientId);

                    firstTimeSync.LogEvent($"Getting Contacts for {fac.Name} ({rasClientId})");

                    GetContactsForFacility(rasClientId, runForEachRecord);
                }

                // Pages hold up to 300 items, but the test is fewer than 299: a page of 299 or 300
                // items leads to another query. For example, 650 matching facilities give pages of
                // 300, 300 and 50.
                if (facilityitemsNow.Count() < 299)
                {
                    break;
                }

                qf.PageNumber += 1;
            }

            // Reached only after every page has been processed; an exception from the query or
            // from a page read leaves the run without Complete.
            firstTimeSync.Complete();
        }

        /// <summary>
        /// Maps one contact row onto a ContactInfo, filling coreModel when one is given. Returns
        /// null when the row's facility isn't stored, or when the contact type is empty or begins
        /// with "Invoice".
        /// </summary>
        private ContactInfo ConvertToCore(DataRow row, ContactInfo coreModel = null)
        {
            var portalContact = new ContactInfo();
            if (coreModel != null)
                portalContact = coreModel;

            var starLimsId = Convert.ToString(row[UniqueKeyField].DbNullToNull())?.Trim();

            try
            {
                // Find the FacilityKey
                var rasClientId = Convert.ToString(row["RASCLIENTID"].DbNullToNull())?.Trim();

                // The contact's facility has to be stored under the same client id already; if it
                // isn't, the row is dropped.
                var jo = Core.GetByClientKey("Facility", Common.ClientId, rasClientId);
                if (jo == null) return null;

                var fac = jo.ToObject<FacilityInfo>();
                portalContact.FacilityKey = fac.Key;

                portalContact.UpsertClientKey(Common.ClientId, starLimsId);

                // A LICENSE_NO that is non-empty after trimming becomes the Npi and sets the type
                // to "Physician". Without that column, or when it is blank, Npi comes from
                // ORGANIZATIONFUNCTION and the type from CONTACTTYPE; for example, "  " trims to
                // empty and takes the else branch.
                if (row.Table.Columns.Contains("LICENSE_NO"))
                {
                    var npi = Convert.ToString(row["LICENSE_NO"].DbNullToNull())?.Trim();
                    if (!string.IsNullOrEmpty(npi))
                    {
                        portalContact.Npi = Convert.ToString(row["LICENSE_NO"].DbNullToNull())?.Trim();
                        portalContact.ContactType = "Physician";
                    }
                    else
                    {
                        portalContact.Npi = Convert.ToString(row["ORGANIZATIONFUNCTION"].DbNullToNull())?.Trim();
                        portalContact.ContactType = Convert.ToString(row["CONTACTTYPE"].DbNullToNull())?.Trim();
                    }
                }
                else
                {
                    portalContact.Npi = Convert.ToString(row["ORGANIZATIONFUNCTION"].DbNullToNull())?.Trim();
                    portalContact.ContactType = Convert.ToString(row["CONTACTTYPE"].DbNullToNull())?.Trim();
                }

                // These checks run after the type is settled by either branch, so a row typed
                // "Physician" always gets past them.
                if (portalContact.ContactType?.StartsWith("Invoice") == true) return null;
                if (string.IsNullOrEmpty(portalContact.ContactType)) return null;


                portalContact.Address = Convert.ToString(row["ADRESS"].DbNullToNull())?.Trim();
                portalContact.Address2 = Convert.ToString(row["ADRESS_A"].DbNullToNull())?.Trim();
                portalContact.City = Convert.ToString(row["CITY"].DbNullToNull())?.Trim();
                portalContact.State = Convert.ToString(row["STATE"].DbNullToNull())?.Trim();
                portalContact.ZipCode = Convert.ToString(row["ZIP"].DbNullToNull())?.Trim();
                portalContact.PhoneMain = Convert.ToString(row["CONTACTPHONE"].DbNullToNull())?.Trim();

                portalContact.Country = Convert.ToString(row["COUNTRY"].DbNullToNull())?.Trim();
                portalContact.Email = Convert.ToString(row["EMAIL"].DbNullToNull())?.Trim();
                portalContact.PhoneFax = Convert.ToString(row["FAX"].DbNullToNull())?.Trim();
                portalContact.FirstName = Convert.ToString(row["FIRST_NAME"].DbNullToNull())?.Trim();
                portalContact.LastName = Convert.ToString(row["LAST_NAME"].DbNullToNull())?.Trim();

                // LimsId comes from the CONTACTID column, while the client key above comes from
                // the UniqueKeyField column.
                portalContact.LimsId = Convert.ToString(row["CONTACTID"].DbNullToNull())?.Trim();
                portalContact.Status = Convert.ToString(row["STATUS"].DbNullToNull())?.Trim();

                return portalContact;

            }
            catch
            {
                // Records the step, a subject with the row key and the partly filled contact on
                // the shared sync info; the bare throw rethrows the original exception with its
                // stack trace.
                SynchronizionInfo.StepName = "(Contact.ConvertToCore) Converting from StarLims to Portal";
                SynchronizionInfo.Subject = $"Error!  Conversion from StarLims to Portal [{UniqueKeyField}: {starLimsId}]";
                SynchronizionInfo.ResponseObject = portalContact;
                throw;
            }
        }

        #endregion


    }
}
