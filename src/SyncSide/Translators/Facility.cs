using CORE.RequestAndResponses;
using CORE.Support;
using CORE.Synchronizing;
using LWP.Business;
using LWP.Business.Entity;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using static CORE.Synchronizing.SynchronizerSettings;

namespace CysaFen.SyncSide.Translators
{
	class Facility : ITranslator
	{
		
		// Spin up your own instances of the needed dependencies
		public SynchronizeProcessInfo SynchronizionInfo => Common.SyncProcessInfo;
		SynchronizerSettings SyncSettings => Common.SyncSettings;
		CoreConnectionV8 Core => Common.Core;
		IClientAccess DataAccess => Common.DataAccess;
		
		// This method allows the code to sort the translator list based on the coreRepo name
		public string RepoName => "Facility";

		// SL Table name
		string TableName => "RASCLIENTS";
		// Client Primary Key
		string UniqueKeyField => "RASCLIENTID";

		public Facility()
		{
		}

		// This method takes the last date/time record you got from the 'GetNextJournals' method,
		// and uses it to search for new items to sync out since that time.
		// It returns a list of 'JournalIndexes' which inform the syncer about which
		// items need to be sync'd 
		public List<JournalIndex> GetNextJournals(object hotStamp)
		{
			var page = 1;  // pages start at 1 not 0
			var result = new List<JournalIndex>();
			
			do
			{
				// hotStamp is passed through unchanged for every page; only the page number
				// advances.
				var data = DataAccess.GetUpdatesFor(TableName, UniqueKeyField, hotStamp, page);
				foreach (DataRow item in data.Rows)
				{
					// Rows with a null, DBNull or blank key are skipped, so they never produce a
					// journal index.
					var key = item["KeyField"].DbNullToNull()?.ToString().Trim();
					if (string.IsNullOrEmpty(key)) //or if the format is wrong ignore this specific record.
						continue;
					var index = new JournalIndex
					{
						CrudAction = "Upsert",
						ItemKey = key,
						ItemLocation = TableName,
						JournalRecordKey = key,
						Priority = 100,
						RepoName = RepoName
					};
					result.Add(index);
				}
				// Paging stops only on the first empty page, so the source must return an empty
				// table past the last page or this loop never ends.
				if (data.Rows.Count == 0) { break; }
				page++;
			}
			while(true);
			
			return result;
		}

		// This method takes a Json string that typically represents an item you would have returned from a previous
		// Get method like 'GetByPortalCode' or 'GetByClientKey', 
		// and adds it to the StarLims database.
		// Adds need to look for existing items first to avoid creating duplicates.
		// (You can not use Create objects b/c they always automatically create a new client key)
		// To get a list of valid ways to search for items in The CoreRepo, you can review
		// the CoreClientDal c# class and look for class based methods that access the coreRepo tables 
		// directly.
		public KeyResponse AddNewItem(string jsonString)
		{
			// Convert to a core type
			var facilityInfo = JSON.Deserialize<FacilityInfo>(jsonString);
			
			// Only 'Collection' facilities are added from here
			if (facilityInfo.InternalType != FacilityType.Collection)
				return KeyResponse.NoKey();

			// Create from screen (Manage from collection facility [CS Web Page Script: pnpsmpcf001])
			var collection = new CollectionFacility();
			return collection.AddNewItem(jsonString);
		}

		// This system has multiple types of Facility entities.
		// This method takes the local facility, which has already been converted
		// into a core model, and updates the core database.
		public KeyResponse UpdateItem(string uniqueKey, string itemJson)
		{
			var facilityInfo = JSON.Deserialize<FacilityInfo>(itemJson);
			// Only non-collection facilities are handled here; collection sites go to
			// CollectionFacility, which supplies its own key response.
			if (facilityInfo.InternalType != FacilityType.Collection)
			{
				if (facilityInfo.InternalStatus == PortalStatus.Active)
				{
					// An active facility that is not yet synchronized triggers a forced resync of
					// the related repositories through the marker files below.
					if(!facilityInfo.DataSynchronized)
						SetupTestOrderSync();
				}
				else
				{
					if (facilityInfo.DataSynchronized)
					{
						// Upserting with DataSynchronized cleared records the inactive state once;
						// on the next pass the flag is already false, so no further upsert is
						// made.
						facilityInfo.DataSynchronized = false; // This prevents the "journal" from being created again
						Core.Upsert("Facility", facilityInfo, false);
					}
				}
			}
			else
			{
				// Update from Starlims to Portal (Manage from collection facility)
				var collection = new CollectionFacility();
				return collection.UpdateItem(uniqueKey, itemJson);
			}
			return KeyResponse.NoKey();
		}

		// A new facility has shown up for the first time, We need to FORCE a initial sync on
		// this facility that's getting sent to the web portal.
		private void SetupTestOrderSync()
		{
			// Deleting these marker files resets the first-time sync state for contacts, test
			// orders and patients, so the next run resends everything for the new facility.
			// Missing files are ignored.
			var filePath = Path.Combine(Common.AppPath, "Contact.Synchronization.Complete");
			if (File.Exists(filePath))
				File.Delete(filePath);
			
			filePath = Path.Combine(Common.AppPath, "TestOrder.Synchronization.Complete");
			if (File.Exists(filePath))
				File.Delete(filePath);

			filePath = Path.Combine(Common.AppPath, "_AllFirstTime.Synchronization.Pending");
			if (File.Exists(filePath))
				File.Delete(filePath);

			filePath = Path.Combine(Common.AppPath, "AllFirstTime.Synchronization.Complete");
			if (File.Exists(filePath))
				File.Delete(filePath);

			filePath = Path.Combine(Common.AppPath, "Patient.Synchronization.Complete");
			if (File.Exists(filePath))
				File.Delete(filePath);
		}

		// This method enables you to add custom sync'able attributes to the json that is being constructed
		// to send as a 'core journal file to another spoke' (then inialized as  core object on the other side).
		// 'coreItem' is something you got back from a previous 'Get' method and contains values that you can
		//   use to search for item.
		// Return null if you want to skip syncing this item, typically because it doesn't exist
		// Otherwise change the json values or add anything you want, and return it
		public JObject UpdateCoreJournalItem(string uniqueKey, JObject coreItem)
		{
			var original = coreItem.ToObject<FacilityInfo>();
			// This compares the string FacilityType, while AddNewItem and UpdateItem compare the
			// InternalType enum.
			if (original.FacilityType == "Collection")
			{
				var collection = new CollectionFacility();
				return collection.UpdateCoreJournalItem(uniqueKey, coreItem);
			}
				
			var coreModel = GetCoreModel(uniqueKey, original);
			
			//do database search to replace values on the outgoing object with ones from the core database
			if (coreModel == null)
				return null;
			var json = JObject.FromObject(coreModel);
			foreach (JProperty item in json.Properties())
			{
				// Only properties that carry a value overwrite the incoming item; empty ones leave
				// what the caller sent.
				if (item.HasValues)
					coreItem[item.Name] = item.Value;
			}

			return coreItem;
		}

		// Get's called after a client sends 'uniqueKey's that refer to this repo
		// You should use the uniqueKeys to search lims for items and move
		// the items to the core database
		// uniqueKey is a Key in the client Repo (i.e. "RATCLIENTS.RASCLIENTID")
		// you have to use the 'coreItem' to search for items
		public void AfterUpdateCoreJournalItem(string key, JObject coreItem)
		{
			// Allows you to update collection information AFTER
			// the facility has been sync'd to the remote collection site.
		}

		//This one creates a core object from a local object of the same type. 
		//(i.e.  Creates a LwpPatient entity that we will save to the core database, instead of a StarLims patient object which the
		// core dll doesn't know how to use. We have this translator classes to Translate between the two.)
		public JObject GetOrAdd(string clientUniqueKey)
		{
			//What is the 'portal model' of this item that this client has sent us?
			var check = Core.GetByClientKey(RepoName, Common.ClientId, clientUniqueKey);
			// An item already known to the core is returned as-is without rereading the database.
			if (check != null)
				return check; // Looks like this item exists in the lwp core system, return it's core model.

			//Check SL for the Lims model of this object
			//The Client Key is the proper ID in LIMS to get the record.
			var lwp = GetCoreModel(clientUniqueKey);
			if (lwp == null)
				return null;
			
			// A null from Upsert is passed on as null, as is a missing or unconvertible row.
			var item = Core.Upsert(RepoName, lwp, true); //upsert it if you can 
			if (item == null)
				return null;
			return JObject.FromObject(item); //Return it as a json object
			
		}

		// Limsless method that takes a 'uniquekey' found in this repository and no other
		// and gets the data from lims and converts it into 
		// the core model that the CoreRepository system accepts
		// The second parameter is there to allow us to keep all the information between Starlims/Portal
		// when we run functions like the "UpdateCoreJournalItem" method.
		//<param name="coreModel">
		// When updating a JSON object we need to be able to insert more values than just the locational 'clientUniqueKey'.
		// <param>
		private FacilityInfo GetCoreModel(string clientUniqueKey, FacilityInfo coreModel = null)
		{
			//Try to get client object from database
			var data = DataAccess.GetFacilityInfo(clientUniqueKey);
			if (data == null)
				return null;

			//Convert to entity
			var item = ConvertToCore(data, coreModel);
			return item;
		}

		/// <summary>
		/// Priority 800 and JournalRecordKey "0" set these retry records apart from change records,
		/// which use priority 100 and the row key.
		/// </summary>
		public JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp) {
			return new JournalIndex
			{
				ItemLocation = TableName,
				RepoName = RepoName,
				ItemKey = uniqueKey,
				JournalRecordKey = "0",
				Priority = 800,
				Stamp = stamp
			};
		}

		//This method turns a core item in the outbox folder into an Lwp routing file
		public void SaveJournal(JournalIndex journal)
		{
			// The index is round-tripped through JSON so fields with matching names are copied
			// onto a JournalRecord.
			var item = JObject.FromObject(journal).ToObject<JournalRecord>();
			SaveJournal(item);
		}
		public void SaveJournal(JournalRecord journal)
		{
			var clientKey = Core.ServiceCode;
			// The file name comes from the record title, so records sharing a title share one
			// file.
			var filename = journal.Title + ".Journal";
			var synchOutLocation = Path.Combine(SyncSettings.JournalLocation, clientKey);
			if (!Directory.Exists(synchOutLocation))
				Directory.CreateDirectory(synchOutLocation);
			var outFile = Path.Combine(synchOutLocation, filename);
			//Add client key to file
			journal.From = Common.ClientId;
			journal.To = clientKey;
			journal.JournalFilePath = outFile;
			// An existing journal file is never overwritten; the first saved error for a title is
			// kept.
			if (!File.Exists(outFile))
				JSON.DumpToFile(outFile, journal);
		}

		//Used to keep services on a to a very similar format with a constant columns attribute names and clientUniqueKeys 
		//This is the method you could use to handle the conversion of a local sql client
		//item from a database dataRow to a core LWP model
		//The second parameter is there to allow us to keep all the information between Starlims/Portal
		// when we run functions like the "UpdateCoreJournalItem" method.
		private FacilityInfo ConvertToCore(DataRow row,  FacilityInfo coreModel = null)
		{
			var item = new FacilityInfo(); // create Core model object
			// When an existing model is passed in, its values (including Key) are kept and only
			// the columns read below are overwritten, which is how UpdateCoreJournalItem keeps
			// portal-side fields.
			if (coreModel != null)
				item = coreModel;
			var unique = Convert.ToString(row[UniqueKeyField].DbNullToNull())?.Trim();
			try
			{
				item.UpsertKey(Common.ClientId, unique);
				item.Name = Convert.ToString(row["COMPNAME"].DbNullToNull())?.Trim();
				// A row without a company name is treated as unusable; callers get null and skip
				// it instead of syncing a nameless facility.
				if (String.IsNullOrEmpty(item.Name))
					return null;
				item.Address = Convert.ToString(row["ADRESS"].DbNullToNull())?.Trim();
				item.Address2 = Convert.ToString(row["ADRESS_A"].DbNullToNull())?.Trim();
				item.Category = Convert.ToString(row["CATEGORY"].DbNullToNull())?.Trim();
				item.City = Convert.ToString(row["CITY"].DbNullToNull())?.Trim();
				item.Name = Convert.ToString(row["COMPNAME"].DbNullToNull())?.Trim();
				item.Country = Convert.ToString(row["COUNTRY"].DbNullToNull())?.Trim();
				item.County = Convert.ToString(row["COUNTY"].DbNullToNull())?.Trim();
				// DataSynchronized is cleared here, so a facility whose status is retired or that
				// has no key never stays marked as synchronized, and UpdateItem then treats it as
				// needing action.
				item.PhoneMain = Convert.ToString(row["PRIMARYPHONE"].DbNullToNull())?.Trim();
				item.PhoneFax = Convert.ToString(row["PRIMARYFAX"].DbNullToNull())?.Trim();
				item.State = Convert.ToString(row["STATE"].DbNullToNull())?.Trim();
				item.ZipCode = Convert.ToString(row["ZIP"].DbNullToNull())?.Trim();
				item.Url = Convert.ToString(row["URL"].DbNullToNull())?.Trim();
				item.Email = Convert.ToString(row["EMAIL"].DbNullToNull())?.Trim();
				// These two columns are optional in the result set, so they are checked before
				// reading to avoid an ArgumentException from the row indexer.
				if(row.Table.Columns.Contains("EXTERNALCLIENTID"))
					item.AgencyNumber = Convert.ToString(row["EXTERNALCLIENTID"].DbNullToNull())?.Trim();
				if(row.Table.Columns.Contains("STATUS"))
					item.Status = Convert.ToString(row["STATUS"].DbNullToNull())?.Trim();
				else
					item.Status = "Unknown - From Client";

				
				item.DefaultContactLastName = Convert.ToString(row["DEFAULTCONTACT"].DbNullToNull())?.Trim();
				item.Owner = Convert.ToString(row["OWNER"].DbNullToNull())?.Trim();
				item.LimsId = unique; // Standardize the lims field
				item.InternalType = FacilityType.FacilityBusiness;

				// Status is never null here: when the STATUS column is absent it is set to the
				// placeholder text, but a present column holding DBNull leaves it null and ToLower
				// throws into the catch below.
				if (item.Status.ToLower() == "retired")
				{
					item.InternalStatus = PortalStatus.RetiredInLims;
					item.DataSynchronized = false;
				}
				// If we don't have a re-sync key, (from the CoreReposityr) then that implies that this
				// is a new facility we haven't seen before.
				if (item.Key == null || item.Key.Equals(string.Empty))
				{
					item.InternalStatus = PortalStatus.NotInLims;
					item.DataSynchronized = false;
				}

				return item;
			}
			catch
			{
				SynchronizionInfo.StepName = $"(Facility.ConvertToCore) Converting from StarLims to Portal";
				SynchronizionInfo.Subject = $"Error!  Conversion from StarLims to Portal [{UniqueKeyField}: {unique}]";
				SynchronizionInfo.ResponseObject = item;
				throw;
			}
		}

		//Convert from an LwpModel Test Result To a old CoreService TestResult... so it can be processed by a the Starlims URC import script.
		//The "DataSource" field == The "Key"
		private Dictionary<string, object> ConvertToSL(FacilityInfo item)
		{
			// Keys are case-insensitive, and Add throws on a duplicate column name, which lands in
			// the catch below.
			var sl = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			var unique = item.GetKey(Common.ClientId); //get client key
			try
			{
				sl.Add(UniqueKeyField, item.GetKey(Common.ClientId));
				sl.Add("ADRESS", item.Address);
				sl.Add("ADRESS_A", item.Address2);
				sl.Add("CATEGORY", item.Category);
				sl.Add("CITY", item.City);
				sl.Add("COMPNAME", item.Name);
				sl.Add("COUNTRY", item.Country);
				sl.Add("DEFAULTCONTACT", item.DefaultContactLastName);
				sl.Add("DEPT", item.Department);
				sl.Add("OWNER", item.Owner);
				sl.Add("PRIMARYPHONE", item.PhoneMain);
				sl.Add("STATE", item.State);
				sl.Add("STATUS", item.Status);
				sl.Add("ZIP", item.ZipCode);
				sl.Add("EMAIL", item.Email);
				return sl;
			}
			catch
			{
				SynchronizionInfo.StepName = $"(Facility.ConvertToSL) Converting from Portal to StarLims";
				SynchronizionInfo.Subject = $"Error!  Conversion from Portal to StarLims [{UniqueKeyField}: {unique}]";
				SynchronizionInfo.ResponseObject = sl;
				throw;
			}
		}

		public void GetEachRecord(Action<string, object> runForEachRecord)
		{
			var firstTimeSync = FirstTimeSyncInfo.Load(RepoName);
			// A completed or already running first-time sync is not started again.
			if (firstTimeSync.Status == "Complete")
				return;
			
			if (firstTimeSync.IsStillRunning)
				return;

			firstTimeSync.Status = "Syncing";
			string unique = string.Empty;
			firstTimeSync.LogEvent("Running script: iConnect.GetFacilitiesActive");

			var page = 1;
			do
			{
				var itemData = DataAccess.GetActiveFacilities(page);
				foreach (DataRow itemRow in itemData.Rows)
				{
					try
					{
						unique = itemRow[UniqueKeyField].DbNullToNull()?.ToString().Trim();

						var json = Core.GetByClientKey(RepoName, Common.ClientId, unique);
						// Facilities already present in the core are skipped, so this pass only
						// adds new ones.
						if (json != null)
						{
							// skip it
							continue;
						}

						FacilityInfo item;

						// Create core object it it does not exist
						if (json != null)
							item = ConvertToCore(itemRow, json.ToObject<FacilityInfo>());
						else
							item = ConvertToCore(itemRow);

						if (item == null)
						{
							continue; //must be a bad record or something
						}

						firstTimeSync.LogEvent("About to upsert: " + item.Name);
						runForEachRecord.Invoke(unique, item);
					}
					catch (Exception e)
					{
						// unique still holds the key of the row that failed, or of an earlier row
						// if reading the key itself threw.
						var journal = CreateJournalIndex(unique, DateTime.Now);
						journal.LastError = e.ToString();
						// Errors are saved as journal files for retry and logged, and the loop
						// continues with the next row.
						SaveJournal(journal);
						//We are going to drop all errors on the floor for this service
						// we will catch it the next time evey thing re-syncs.
						firstTimeSync.LogError(e);
					}
				}
				if (itemData.Rows.Count == 0) { break; }
				page++;
			}
			while (true);
			// Complete is reached only after every page is read; an exception thrown outside the
			// per-row catch leaves the status at "Syncing".
			firstTimeSync.Complete();
		}
	}
}
