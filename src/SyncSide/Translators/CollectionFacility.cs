/*
 * Translates sample points between the StarLims table ENVSAMPLEPOINTS and portal Facility records
 * of collection type, and keeps LIMS-side keys with an "[env]" prefix. GetNextJournals pages LIMS
 * updates into upsert journals. AddNewItem and UpdateItem convert a portal record with ConvertToSL
 * and write it to the LIMS. GetOrAdd and UpdateCoreJournalItem read a LIMS row through
 * GetCoreModel and ConvertToCore. Both conversions need the parent facility to be known already,
 * and return null otherwise. GetEachRecord runs a one-time walk over active, unsynchronized
 * facilities, feeding each new sample point to a callback and tracking progress in a
 * FirstTimeSyncInfo file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CORE;
using CORE.Interfaces;
using CORE.Repositories;
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using LWP.Business;
using LWP.Business.DataRequest;
using LWP.Business.Entity;

namespace CysaFen.SyncSide.Translators
{
    class CollectionFacility : ITranslator
    {
        /// <summary>
        /// These properties read Common on every access, so they follow whatever Common holds at
        /// the time of the call.
        /// </summary>
        public SynchronizeProcessInfo SynchronizionInfo => Common.SyncProcessInfo;
        SynchronizerSettings SyncSettings => Common.SyncSettings;
        CORE.Support.CoreConnectionV8 Core => Common.Core;
        IClientAccess DataAccess => Common.DataAccess;

        public string RepoName => "Facility";
        string TableName => "ENVSAMPLEPOINTS";
        string UniqueKeyField => "ENVSAMPOINTID";

        public CollectionFacility()
        {
        }

        /// <summary>
        /// Pages start at 1 and stop at the first empty page, so each call issues one query past
        /// the last row. Example: a KeyField of " 123 " becomes "[env]123".
        /// </summary>
        public List<JournalIndex> GetNextJournals(object hotStamp)
        {
            int pageNumber = 1;
            List<JournalIndex> retVal = new List<JournalIndex>();

            while (true)
            {
                var dt = DataAccess.GetUpdatesFor(TableName, UniqueKeyField, hotStamp, pageNumber);

                foreach (DataRow row in dt.Rows)
                {
                    var uniqueKeyValue = row["KeyField"].DbNullToNull()?.ToString().Trim();
                    uniqueKeyValue = $"[env]{uniqueKeyValue}";

                    // A null or blank key leaves only the bare prefix, and that row is skipped.
                    if (string.IsNullOrEmpty(uniqueKeyValue) || uniqueKeyValue == "[env]")
                        continue;

                    var newJournal = new JournalIndex
                    {
                        CrudAction = "Upsert",
                        ItemKey = uniqueKeyValue,
                        ItemLocation = TableName,
                        JournalRecordKey = uniqueKeyValue,
                        Priority = 100,
                        RepoName = "CollectionFacility"
                    };
                    retVal.Add(newJournal);
                }

                if (dt.Rows.Count == 0)
                    break;

                pageNumber++;
            }

            return retVal;
        }

        #region Add	
        public KeyResponse AddNewItem(string jsonString)
        {
            KeyResponse retVal = new KeyResponse();

            // The JSON is read twice: once as a FacilityInfo to convert, and once as a plain
            // dictionary passed along with the converted fields.
            var item = JSON.Deserialize<FacilityInfo>(jsonString);
            var newItem = ConvertToSL(item);

            // A null conversion means no parent facility was found, so nothing is sent to the LIMS
            // and no key is returned.
            if (newItem == null)
                return KeyResponse.NoKey();

            var dictionary = JSON.Deserialize<Dictionary<string, object>>(jsonString);
            // "recordType" is filled with "Facility" only when the incoming JSON lacks it.
            if (!dictionary.ContainsKey("recordType"))
                dictionary.Add("recordType", RepoName);

            var response = DataAccess.ModifyRecords(RepoName, newItem, dictionary);
            retVal.Compete = response.IsGood;

            if (!retVal.Compete)
            {
                retVal.ErrorMessage = response.Message;

                // Reads the same JSON again only to get Key and Name for the message.
                var selected = JSON.Deserialize<FacilityInfo>(jsonString);
                SynchronizionInfo.Message = $"Sample Point did not add in StarLims " +
                    $"[PortalKey: {selected.Key}, Name: {selected.Name}] " +
                    $"do to the Error: {retVal.ErrorMessage}";
                SynchronizionInfo.Subject = $"Error adding item From the Portal with key: {selected.Key}";
                SynchronizionInfo.RequestObject = newItem;
            }
            else
            {
                // On success the response message holds the new LIMS id. Example: "123" becomes
                // "[env]123", while an id already prefixed is kept as is.
                retVal.UniqueId = response.Message;
                if (!retVal.UniqueId.StartsWith("[env]"))
                    retVal.UniqueId = $"[env]{retVal.UniqueId}";
                // On success the new LIMS id, with the "[env]" prefix every sample point key
                // carries, is stored as this client's key and the portal record is upserted.
                item.UpsertKey(Common.ClientId, retVal.UniqueId);
                Core.Upsert<FacilityInfo>(RepoName, item, false);
            }

            return retVal;
        }
        #endregion
        #region Update
        public KeyResponse UpdateItem(string uniqueKey, string itemJson)
        {
            KeyResponse retVal = new KeyResponse();
            var item = JSON.Deserialize<FacilityInfo>(itemJson);
            var newItem = ConvertToSL(item);
            // As in the add, no parent facility means nothing is sent and no key is given.
            if (newItem == null)
                return KeyResponse.NoKey();

            var dictionary = JSON.Deserialize<Dictionary<string, object>>(itemJson);
            if (!dictionary.ContainsKey("recordType"))
                dictionary.Add("recordType", RepoName);

            var response = DataAccess.ModifyRecords(RepoName, newItem, dictionary);
            retVal.Compete = response.IsGood;

            if (!retVal.Compete)
            {
                retVal.ErrorMessage = response.Message;

                // The message names the LIMS key for this client, while the subject names the
                // portal key.
                var id = item.GetKey(Common.ClientId);
                SynchronizionInfo.Message = $"Sample Point - Did not update in StarLims " +
                    $"[{UniqueKeyField}: {id}, Name: {item.Name}] " +
                    $"do to the Error: {retVal.ErrorMessage}";
                SynchronizionInfo.Subject = $"Error updating item From the Portal with key: {item.Key}";
                SynchronizionInfo.RequestObject = newItem;
            }
            else
            {
                retVal.UniqueId = response.Message;
                // When the response message is "-1", the item's existing client key is returned in
                // place of a new id.
                if (retVal.UniqueId == "-1")
                {
                    retVal.UniqueId = item.GetKey(Common.ClientId);
                }
                else
                {
                    if (!retVal.UniqueId.StartsWith("[env]"))
                        retVal.UniqueId = $"[env]{retVal.UniqueId}";
                }
            }

            return retVal;
        }
        #endregion
        #region UpdateCoreJournalItem
        public JObject UpdateCoreJournalItem(string uniqueKey, JObject coreItem)
        {
            // The deserialized portal model is passed as coreModel, so ConvertToCore fills that
            // same object. Properties it does not set keep the values coreItem already had when
            // copied back below.
            var portalModel = coreItem.ToObject<FacilityInfo>();
            var slModel = GetCoreModel(uniqueKey, portalModel);
            if (slModel == null)
                return null;

            var converted = JObject.FromObject(slModel);

            foreach (var item in converted.Properties())
            {
                if (item.HasValues)
                    coreItem[item.Name] = item.Value;
            }

            return coreItem;
        }
        #endregion
        #region AfterUpdateCoreItem
        public void AfterUpdateCoreJournalItem(string key, JObject coreItem)
        {

        }
        #endregion
        #region GetOrAdd
        public JObject GetOrAdd(string clientUniqueKey)
        {
            // An existing portal record with this client key is returned without touching the
            // LIMS.
            var retVal = Core.GetByClientKey(RepoName, Common.ClientId, clientUniqueKey);
            if (retVal != null)
                return retVal;

            // Null results here cover a missing LIMS row, an empty name and an unknown parent
            // facility.
            var item = GetCoreModel(clientUniqueKey);
            if (item == null)
                return null;

            var updatedItem = Core.Upsert(RepoName, item, true);
            if (updatedItem == null)
                return null;

            retVal = JObject.FromObject(updatedItem);
            return retVal;
        }
        #endregion
        #region GetCoreModel
        private FacilityInfo GetCoreModel(string clientUniqueKey, FacilityInfo coreModel = null)
        {
            // No LIMS row for the key gives null before any conversion.
            var row = DataAccess.GetFacilityInfo(clientUniqueKey);

            if (row == null)
                return null;

            var item = ConvertToCore(row, coreModel);
            return item;
        }
        #endregion

        #region CreateJournalIndex
        /// <summary>
        /// Record key "0" and priority 800 mark a journal built here. GetSamplePointsForFacility
        /// uses this to record rows that failed to convert.
        /// </summary>
        public JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp)
        {
            var journal = new JournalIndex
            {
                ItemLocation = TableName,
                RepoName = RepoName,
                ItemKey = uniqueKey,
                JournalRecordKey = "0",
                Priority = 800,
                Stamp = stamp
            };

            return journal;
        }
        #endregion
        #region SaveJournal
        public void SaveJournal(JournalIndex journal)
        {
            // The index becomes a record by a round trip through JObject, which copies values
            // between properties of the same name.
            var newJournal = JObject.FromObject(journal).ToObject<JournalRecord>();
            SaveJournal(newJournal);
        }
        /// <summary>
        /// Journals go to JournalLocation\ServiceCode\{Title}.Journal. An existing file is left
        /// untouched, so the first journal for a title is kept.
        /// </summary>
        public void SaveJournal(JournalRecord journal)
        {
            var portalKey = Core.ServiceCode;
            var writeFile = $"{journal.Title}.Journal";
            var writePath = Path.Combine(SyncSettings.JournalLocation, portalKey);
            if (!Directory.Exists(writePath))
                Directory.CreateDirectory(writePath);

            var writeString = Path.Combine(writePath, writeFile);

            journal.From = Common.ClientId;
            journal.To = portalKey;
            journal.JournalFilePath = writeString;
            if (!File.Exists(writeString))
                JSON.DumpToFile(writeString, journal);
        }
        #endregion

        #region ConvertToCore  - StarLims VS to Portal (CORE)
        private FacilityInfo ConvertToCore(DataRow row, FacilityInfo coreModel = null)
        {
            FacilityInfo retVal = new FacilityInfo();
            if (coreModel != null)
                retVal = coreModel;

            // Example: "ABC" becomes "[env]ABC". A column that already holds "[env]ABC" gets the
            // doubled prefix collapsed. A null column leaves the bare "[env]".
            var uniqueKey = $"[env]{Convert.ToString(row[UniqueKeyField].DbNullToNull())?.Trim()}";
            uniqueKey = uniqueKey.Replace("[env][env]", "[env]");


            try
            {
                retVal.UpsertKey(Common.ClientId, uniqueKey);
                retVal.Name = Convert.ToString(row["SAMPLEPOINTNAME"].DbNullToNull())?.Trim();

                // A row without a sample point name is not converted.
                if (string.IsNullOrEmpty(retVal.Name))
                    return null;

                retVal.Address = Convert.ToString(row["ADRESS"].DbNullToNull())?.Trim();
                retVal.Address2 = Convert.ToString(row["ADRESS_A"].DbNullToNull())?.Trim();
                retVal.City = Convert.ToString(row["CITY"].DbNullToNull())?.Trim();
                retVal.County = Convert.ToString(row["COUNTY"].DbNullToNull())?.Trim();
                retVal.State = Convert.ToString(row["STATE"].DbNullToNull())?.Trim();
                retVal.ZipCode = Convert.ToString(row["ZIP"].DbNullToNull())?.Trim();
                retVal.FacilityType = Convert.ToString(row["Type"].DbNullToNull())?.Trim();

                //Find Lookup REFERENCE Keys
                var rasClientID = Convert.ToString(row["RASCLIENTID"].DbNullToNull())?.Trim();
                var facility = Core.GetByClientKey<FacilityInfo>("Facility", Common.ClientId, rasClientID);
                if (facility == null)
                    return null;

                retVal.ParentFacilityKey = facility.Key;

                // The record is marked as collection type, active and synchronized, with LimsId
                // equal to the prefixed client key.
                retVal.InternalType = FacilityType.Collection;
                retVal.LimsId = uniqueKey;
                retVal.InternalStatus = PortalStatus.Active;

                retVal.DataSynchronized = true;
                return retVal;
            }
            catch
            {
                SynchronizionInfo.StepName = "(CollectionFacility.ConvertToCore) Converting from StarLims to Portal";
                SynchronizionInfo.Subject = $"Error!  Conversion from StarLims to Portal [{UniqueKeyField}: {uniqueKey}]";
                SynchronizionInfo.ResponseObject = retVal;
                throw;
            }
        }
        #endregion
        #region ConvertToSL  - Portal (Core) to StarLims
        private Dictionary<string, object> ConvertToSL(FacilityInfo item)
        {
            // Column names are compared ignoring case, so adding a second key that differs only in
            // case would throw.
            Dictionary<string, object> retVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var uniqueKey = item.GetKey(Common.ClientId);

            try
            {
                // The client key is sent as stored, prefix included.
                retVal.Add(UniqueKeyField, item.GetKey(Common.ClientId));
                retVal.Add("EntityRecordType", "Facility");

                retVal.Add("SAMPLEPOINTNAME", item.Name);
                retVal.Add("ADRESS", item.Address);
                retVal.Add("ADRESS_A", item.Address2);
                retVal.Add("CITY", item.City);
                retVal.Add("COUNTY", item.County);
                retVal.Add("STATE", item.State);
                retVal.Add("ZIP", item.ZipCode);
                retVal.Add("TYPE", item.FacilityType);

                //Find Lookup REFERENCE Keys
                FacilityInfo parentFacility = null;
                // With no parent key set, the submitter facility stands in as the parent.
                if (string.IsNullOrEmpty(item.ParentFacilityKey))
                {
                    parentFacility = Core.Get<FacilityInfo>("Facility", item.SubmitterFacilityKey);
                }
                else
                {
                    parentFacility = Core.Get<FacilityInfo>("Facility", item.ParentFacilityKey);
                }

                if (parentFacility == null)
                {
                    Common.Logger.LogError("ERROR: Collection Facility does not have a parent facility. \nCollectionFacility: " + item.Name);
                    return null;
                }

                // This mirrors ConvertToCore: RASCLIENTID carries the parent facility's key for
                // this client.
                retVal.Add("RASCLIENTID", parentFacility.GetKey(Common.ClientId));

                return retVal;
            }
            catch
            {
                SynchronizionInfo.StepName = "(SamplePoint.ConvertToSL) Converting from Portal to StarLims";
                SynchronizionInfo.Subject = $"Error!  Conversion from Portal to StarLims [{UniqueKeyField}: {uniqueKey}]";
                SynchronizionInfo.ResponseObject = retVal;
                throw;
            }
        }
        #endregion

        #region First Time Sync
        /// <summary>
        /// This returns at once if the "SamplePoint" run is already complete, or if another run
        /// reported within the last ten minutes.
        /// </summary>
        public void GetEachRecord(Action<string, object> runForEachRecord)
        {
            FirstTimeSyncInfo status = FirstTimeSyncInfo.Load("SamplePoint");
            if (status.Status == "Complete")
                return;
            if (status.IsStillRunning)
                return;

            // The status exists only in memory until the first LogEvent writes the pending file.
            status.Status = "Syncing";

            QueryFilterInfo filter = new QueryFilterInfo();
            filter.NumberPerPage = 300;
            filter.PageNumber = 1;
            filter.UseFacilityAccess = false;
            filter.UseHotDate = false;
            filter.ResourceName = "Facility";
            // Only active facilities not yet marked synchronized are walked, 300 per page.
            filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("InternalStatus", PortalStatus.Active));
            filter.Filters.Add(QueryFieldFilterInfo.EqualsValue("DataSynchronized", false));

            while (true)
            {
                var result = Core.Query(filter);
                var facilityList = result.Data;

                foreach (var item in facilityList)
                {
                    var selected = ((JObject)item).ToObject<FacilityInfo>();
                    var facilityKeyId = selected.GetKey(Common.ClientId);
                    status.LogEvent($"Getting Sample Points for {selected.Name} ({facilityKeyId})");

                    // A facility with no key for this client is logged but yields no sample
                    // points.
                    if (!string.IsNullOrEmpty(facilityKeyId))
                        GetSamplePointsForFacility(facilityKeyId, runForEachRecord);
                }

                // Example: a full page of 300 continues and a page of 298 stops. A page of exactly
                // 299 also continues and fetches one more page.
                if (facilityList.Count() < 299)
                    break;

                filter.PageNumber++;
            }

            // Complete renames the pending file, so later calls return at the first check.
            status.Complete();
        }

        /// <summary>
        /// Sample points are paged from 1 until an empty page. Rows already in the portal are
        /// skipped, so a rerun does not hand the same record to the callback twice.
        /// </summary>
        private void GetSamplePointsForFacility(string rasClientID, Action<string, object> runForEachRecord)
        {
            string uniqueKey = string.Empty;
            int pageCount = 1;

            while (true)
            {
                var table = DataAccess.GetSamplePoints(rasClientID, pageCount);
                if (table.Rows.Count == 0)
                    return;

                foreach (DataRow row in table.Rows)
                {
                    try
                    {
                        uniqueKey = row[UniqueKeyField].DbNullToNull()?.ToString().Trim();
                        if (!uniqueKey.StartsWith("[env]"))
                            uniqueKey = "[env]" + uniqueKey;

                        var item = Core.GetByClientKey(RepoName, Common.ClientId, uniqueKey);
                        if (item != null)
                        {
                            continue;
                        }

                        var newItem = ConvertToCore(row);
                        if (newItem != null)
                            runForEachRecord(uniqueKey, newItem);
                    }
                    catch (Exception ex)
                    {
                        // A failing row is saved as a journal carrying the exception text, and the
                        // loop goes on with the next row.
                        var journal = CreateJournalIndex(uniqueKey, DateTime.Now);
                        journal.LastError = ex.ToString();
                        SaveJournal(journal);
                    }
                }

                pageCount++;
            }
        }
        #endregion
    }
}
