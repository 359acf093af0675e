/*
 * Moves supply orders between the client database and the core service. GetNextJournals pages
 * through changed MediaOrders rows and turns each into an upsert journal entry.
 * UpdateCoreJournalItem and GetOrAdd read the client row back and merge it into the core record.
 * AddNewItem and UpdateItem push a core order to the client as a flat dictionary built by
 * ConvertToClient. Connections, settings and process info all come from the static Common object,
 * so this translator works on the same shared instances as any other code that reads Common.
 */
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using LWP.Business;
using LWP.Business.Entity;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace CysaFen.SyncSide.Translators
{
    internal class SupplyOrder : ITranslator
    {
        private Facility FacilityTranslate;

        /// <summary>
        /// Each accessor below reads Common on every call instead of caching it, so the translator
        /// always uses whatever Common holds at that moment.
        /// </summary>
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

        /// <summary>
        /// RepoName is the core repository name and also the recordType value stamped into records
        /// sent to the client.
        /// </summary>
        public string RepoName
        {
            get
            {
                return "SupplyOrder";
            }
        }
        /// <summary>
        /// TableName and UniqueKeyField are passed to GetUpdatesFor, and TableName also becomes
        /// ItemLocation on every journal this class creates.
        /// </summary>
        private string TableName
        {
            get
            {
                return "MediaOrders";
            }
        }
        private string UniqueKeyField
        {
            get
            {
                return "OrderNumber";
            }
        }

        public SupplyOrder()
        {
            FacilityTranslate = new Translators.Facility();

        }
        /// <summary>
        /// Requests page 1, 2, 3 and so on, and stops at the first empty page. With two pages of
        /// rows, the third call returns nothing and the loop breaks, and all rows from both pages
        /// end up in one list.
        /// </summary>
        public List<JournalIndex> GetNextJournals(object hotStamp)
        {
            int pageNumber = 1;
            List<JournalIndex> journals = new List<JournalIndex>();
            DataTable supplyJournalsDataTable = null;
            do
            {
                supplyJournalsDataTable = DataAccess.GetUpdatesFor(TableName, UniqueKeyField, hotStamp, pageNumber);
                if (supplyJournalsDataTable.Rows.Count == 0)
                {
                    break;
                }

                foreach (DataRow journalRow in supplyJournalsDataTable.Rows)
                {
                    // The key is read from the KeyField column, not from OrderNumber. A DBNull
                    // value yields a null key, and the row still gets a journal.
                    string uniqueKey = journalRow["KeyField"].DbNullToNull()?.ToString().Trim();
                    JournalIndex ji = new JournalIndex();

                    ji.CrudAction = "Upsert";
                    ji.ItemKey = uniqueKey;
                    ji.ItemLocation = TableName;
                    ji.JournalRecordKey = uniqueKey;
                    // Change-driven journals get priority 800, while CreateJournalIndex uses 900.
                    ji.Priority = 800;
                    ji.RepoName = RepoName;
                    journals.Add(ji);
                }

                pageNumber++;

            } while (supplyJournalsDataTable.Rows.Count > 0);

            return journals;
        }

        /// <summary>
        /// Parses the same JSON twice. The typed SupplyOrderInfo builds the client dictionary, and
        /// the raw dictionary is passed alongside it, changed only by the recordType entry.
        /// </summary>
        public KeyResponse AddNewItem(string jsonString)
        {
            KeyResponse KeyResponse = new KeyResponse();
            SupplyOrderInfo supplyOrder = JSON.Deserialize<SupplyOrderInfo>(jsonString);
            var clientOrder = ConvertToClient(supplyOrder);

            var updateRec = JSON.Deserialize<Dictionary<string, object>>(jsonString);
            // recordType is only added when missing, so a value already present in the JSON is
            // kept.
            if (!updateRec.ContainsKey("recordType"))
                updateRec.Add("recordType", RepoName);

            MessageResponse msgResult = DataAccess.ModifyRecords(RepoName, clientOrder, updateRec);

            // On success the response Message becomes UniqueId, and on failure it is the error
            // text, so Message carries different content depending on IsGood.
            KeyResponse.Compete = msgResult.IsGood;
            if (!KeyResponse.Compete)
            {
                KeyResponse.ErrorMessage = msgResult.Message;
                // Failure details are written to the shared SynchronizionInfo rather than thrown,
                // so the caller only sees Compete set to false.
                SynchronizionInfo.Message = RepoName + " did not add in StarLims [PortalKey: " + supplyOrder.Key + "] do to the Error: "
                                            + KeyResponse.ErrorMessage;
                SynchronizionInfo.Subject = "Error adding item to the Client with PortalKey: "
                                           + supplyOrder.Key;

                //insert RequestObject
                SynchronizionInfo.RequestObject = clientOrder;
            }
            else
            {

                KeyResponse.UniqueId = msgResult.Message;

            }

            return KeyResponse;
        }

        /// <summary>
        /// Follows the same flow as AddNewItem. The client key shown in the error text comes from
        /// the order's own key for Common.ClientId.
        /// </summary>
        public KeyResponse UpdateItem(string uniqueKey, string itemJson)
        {

            KeyResponse KeyResponse = new KeyResponse();
            SupplyOrderInfo supplyOrder = JSON.Deserialize<SupplyOrderInfo>(itemJson);
            string clientKey = supplyOrder.GetKey(Common.ClientId);
            var clientOrder = ConvertToClient(supplyOrder);

            var updateRec = JSON.Deserialize<Dictionary<string, object>>(itemJson);
            if (!updateRec.ContainsKey("recordType"))
                updateRec.Add("recordType", RepoName);

            MessageResponse msgResult = DataAccess.ModifyRecords(RepoName, clientOrder, updateRec);

            KeyResponse.Compete = msgResult.IsGood;
            if (!KeyResponse.Compete)
            {
                KeyResponse.ErrorMessage = msgResult.Message;
                SynchronizionInfo.Message = RepoName + " did not update in StarLims [" + UniqueKeyField + ": " + clientKey + ", Key: " + supplyOrder.Key + "] do to the Error: "
                                            + KeyResponse.ErrorMessage;
                SynchronizionInfo.Subject = "Error updating item From the Portal with key: "
                                           + supplyOrder.Key;

                //insert RequestObject
                SynchronizionInfo.RequestObject = clientOrder;
            }
            else
            {

                KeyResponse.UniqueId = msgResult.Message;

            }

            return KeyResponse;
        }

        /// <summary>
        /// Returns null both when the client row no longer exists and when no property differs.
        /// Otherwise it returns the same coreItem instance with its changed properties overwritten,
        /// so a null result means there is nothing to save.
        /// </summary>
        public JObject UpdateCoreJournalItem(string clientUniqueKey, JObject coreItem)
        {
            var coreOrder = coreItem.ToObject<SupplyOrderInfo>();
            SynchronizionInfo.LogEvent("Running GetCoreModel with " + clientUniqueKey);
            // This call runs before the try, so a failure here is thrown without the step name and
            // subject that the catch fills in.
            var supplyOrder = GetCoreModel(clientUniqueKey, coreOrder);
            try
            {
                if (supplyOrder == null)
                    return null;               

                var theOrderJson = JObject.FromObject(supplyOrder);
                bool hasChanges = false;
                foreach (var property in theOrderJson.Properties())
                {
                    // HasValues is true for every property, so none is skipped here.
                    if (!property.HasValues)
                        continue;
                    // Values are compared, so a property the lab row left as it was does not
                    // count as changed.
                    if (JToken.DeepEquals(property.Value, coreItem[property.Name]))
                        continue;

                    // Each differing property is written into coreItem in place and logged with
                    // its new value.
                    coreItem[property.Name] = property.Value;
                    SynchronizionInfo.LogEvent(property.Name + " = " + property.Value?.ToString());
                    hasChanges = true;

                }
                if (!hasChanges)
                    return null; //hasn't changed

                return coreItem;

            }
            catch
            {
                SynchronizionInfo.StepName = "(TestOrder.UpdateCoreJournalItem) Conversion From StarLims To Portal";
                SynchronizionInfo.Subject = "TestOrder [" + UniqueKeyField + ": " + clientUniqueKey + "] Encountered an error while processing.";
                SynchronizionInfo.ResponseObject = coreItem.ToString();                
                // A bare throw keeps the original stack trace after the context fields are set.
                throw;
            }
        }

        public void AfterUpdateCoreJournalItem(string clientKey, JObject coreItem)
        {
        }

        /// <summary>
        /// Returns the core record for this client key if one exists. Otherwise GetCoreModel is
        /// called without a core model, and ConvertToCore returns null in that case, so an order
        /// missing from the core is not created here and null is returned.
        /// </summary>
        public JObject GetOrAdd(string clientUniqueKey)
        {
            JObject rec = Core.GetByClientKey(RepoName, Common.ClientId, clientUniqueKey);
            if (rec != null)
                return rec;

            var theDefaultOrder = GetCoreModel(clientUniqueKey);
            if (theDefaultOrder == null)
                return null;

            var theAddedOrder = Core.Upsert<SupplyOrderInfo>(RepoName, theDefaultOrder, false);
            if (theAddedOrder == null)
                return null;

            return JObject.FromObject(theAddedOrder);
        }

        /// <summary>
        /// Returns null when the client has no row for the key. Otherwise ConvertToCore decides the
        /// result from the row and the optional core model.
        /// </summary>
        private SupplyOrderInfo GetCoreModel(string clientUniqueKey, SupplyOrderInfo coreModel = null)
        {
            //Check to see if the item still exists in StarLims
            DataRow supplyOrder = DataAccess.GetSupplyOrderInfo(clientUniqueKey);

            if (supplyOrder == null)
            {
                return null;
            }
            var model = ConvertToCore(supplyOrder, coreModel);

            return model;
        }

        /// <summary>
        /// Builds an index for a single key at the given time, with record key "0", priority 900
        /// and no CrudAction set.
        /// </summary>
        public JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp)
        {

            JournalIndex jIndex = new JournalIndex();
            jIndex.ItemLocation = TableName;
            jIndex.RepoName = RepoName;
            jIndex.ItemKey = uniqueKey;
            jIndex.JournalRecordKey = "0";
            jIndex.Priority = 900;
            jIndex.Stamp = stamp;
            return jIndex;
        }
        public void SaveJournal(JournalIndex journal)
        {
            // Converts by serializing to JSON and reading it back, so only properties with
            // matching names carry over to JournalRecord.
            JournalRecord jRecord = JObject.FromObject(journal).ToObject<JournalRecord>();
            SaveJournal(jRecord);
        }
        /// <summary>
        /// Files are written to JournalLocation/ServiceCode/Title.Journal, and the folder is
        /// created on first use.
        /// </summary>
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

            // An existing file with the same title is left untouched, so the first journal written
            // under a title is kept and later ones with that title are not saved.
            if (!File.Exists(journalFilePath))
                JSON.DumpToFile(journalFilePath, journal);

        }

        /// <summary>
        /// Returns null when no core model or an empty key is given. Otherwise it returns that same
        /// core model object as passed in.
        /// </summary>
        private SupplyOrderInfo ConvertToCore(DataRow row, SupplyOrderInfo coreModel = null)
        {
            if (string.IsNullOrEmpty(coreModel?.Key))
            {
                return null; //We should never be making a new one.
            }
            try
            {
                return coreModel;
            }
            catch (Exception ex)
            {

                throw ex;
            }

        }


        /// <summary>
        /// Flattens an order into the client's field names: key, ClientKey, FacilityClientKey
        /// (added only when the facility is found in the core), CreatedBy, requestedDate, then one
        /// entry per order item under the item's own key.
        /// </summary>
        public Dictionary<string, object> ConvertToClient(SupplyOrderInfo supplyOrder)
        {

            Dictionary<string, object> clientModel = new Dictionary<string, object>();
            clientModel.Add("key", supplyOrder.Key);
            clientModel.Add("ClientKey", supplyOrder.GetKey(Common.ClientId));

            FacilityInfo facility = Core.Get<FacilityInfo>("Facility", supplyOrder.FacilityKey);
            if (facility != null)
                clientModel.Add("FacilityClientKey", facility.GetKey(Common.ClientId));

            clientModel.Add("CreatedBy", supplyOrder.CreatedByName);
            clientModel.Add("requestedDate", supplyOrder.CreationDate);

            // Dictionary.Add throws on a duplicate key, so an order item whose key equals a fixed
            // field added above, such as CreatedBy, makes the whole conversion fail.
            foreach (var prod in supplyOrder.OrderItems)
                clientModel.Add(prod.Key, prod.Value);

            return clientModel;
        }

        public void GetEachRecord(Action<string, object> runForEachRecord)
        {
            
        }

        public void GetRecordsForFacility(string rasClientId, Action<string, object> runForEachRecord, FirstTimeSyncInfo details = null)
        {
        }


    }
}
