/*
 * Translates patient records in both directions between the client database reached through
 * DataAccess and the core repository reached through Core. Client changes are found by paging
 * GetUpdatesFor into journal indexes, and each is later rebuilt as a core record by ConvertToCore
 * through GetCoreModel. Core records go back to the client through ConvertToClient and
 * ModifyRecords. GetEachRecord drives a resumable first-time load that walks facilities page by
 * page, hands each new patient to a caller's callback and writes failed rows as journal files
 * through SaveJournal. Connections, settings and progress state are shared static members of
 * Common, and the DEBUG define keeps the Debug.WriteLine trace in ConvertToClient compiled in
 * every build.
 */
#define DEBUG

using CORE;
using CORE.RequestAndResponses;
using CORE.Repositories;
using CORE.Support;
using CORE.Synchronizing;
using LWP.Business;
using LWP.Business.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CysaFen.SyncSide.Translators
{
	class Patient : ITranslator
	{
		/// <summary>
		/// Client table queried for updates, and the ItemLocation stamped on every journal index
		/// built here.
		/// </summary>
		private const string TableName = "PATIENTS";
		/// <summary>
		/// Client column that holds the patient's client key. ConvertToCore also copies it into
		/// LimsPID.
		/// </summary>
		private const string UniqueKeyField = "PatientClientKey";

		/// <summary>
		/// These properties only forward to Common, so every translator reads and writes the same
		/// sync info, settings and connections.
		/// </summary>
		public SynchronizeProcessInfo SynchronizionInfo { get { return Common.SyncProcessInfo; } }
		private SynchronizerSettings SyncSettings { get { return Common.SyncSettings; } }
		private CoreConnectionV8 Core { get { return Common.Core; } }

		private IClientAccess DataAccess { get { return Common.DataAccess; } }

		public string RepoName { get { return "Patient"; } }
		/// <summary>
		/// Translates between client codes and display values for Race, Ethnicity, Gender,
		/// Religion, MaritalStatus and CountyCode.
		/// </summary>
		StaticData StaticTranslator { get; }
		public Patient()
		{
			StaticTranslator = new StaticData();
		}

		/// <summary>
		/// Pages through client updates newer than hotStamp, starting at page 1 and stopping at the
		/// first empty page. Each row becomes an Upsert index with priority 300. A DBNull
		/// "keyfield" gives a null ItemKey.
		/// </summary>
		public List<JournalIndex> GetNextJournals(object hotStamp)
		{
			var pageNumber = 1;

			var returnValue = new List<JournalIndex>();
			while (true)
			{
				var slValues = DataAccess.GetUpdatesFor(TableName, UniqueKeyField, hotStamp, pageNumber);
				foreach (DataRow row in slValues.Rows)
				{
					var itemKey = Extensions.DbNullToNull(row["keyfield"])?.ToString().Trim();
					var index = new JournalIndex();
					index.CrudAction = "Upsert";
					index.ItemKey = itemKey;
					index.ItemLocation = TableName;
					index.JournalRecordKey = itemKey;
					index.Priority = 300;
					index.RepoName = RepoName;

					returnValue.Add(index);
				}

				// The break is checked after the page is processed, so the loop always costs one
				// extra query that returns no rows.
				if (slValues.Rows.Count == 0)
				{
					break;
				}

				pageNumber++;
			}
			return returnValue;
		}

		/// <summary>
		/// Deserializes the JSON twice. The typed PatientInfo is converted to the client field
		/// layout, and the raw dictionary carries every original field as extra info. On success
		/// the client's reply message becomes UniqueId. On failure the error, a subject and the
		/// request are left on the shared sync info for the caller to report.
		/// </summary>
		public KeyResponse AddNewItem(string jsonString)
		{
			var response = new KeyResponse();
			var patient = jsonString.Deserialize<PatientInfo>();
			var clientObject = ConvertToClient(patient);
			var otherInfo = jsonString.Deserialize<Dictionary<string, object>>();
			// recordType is added only when the incoming JSON lacks it, so a value sent by the
			// caller is kept.
			if (!otherInfo.ContainsKey("recordType")) otherInfo.Add("recordType", RepoName);
			var msgResponse = DataAccess.ModifyRecords(RepoName, clientObject, otherInfo);

			response.Compete = msgResponse.IsGood;

			if (!response.Compete)
			{
				response.ErrorMessage = msgResponse.Message;
				SynchronizionInfo.Message = $"{RepoName} did not add in StarLims [PortalKey: {patient.Key}, Name: {patient.FullName}] do to the Error: {response.ErrorMessage}";
				SynchronizionInfo.Subject = $"Error adding item From the Portal with key: {patient.Key}";
				SynchronizionInfo.RequestObject = clientObject;
			}
			else
				response.UniqueId = msgResponse.Message;
			return response;
		}
		/// <summary>
		/// Follows the same path as AddNewItem. The patient's client key for Common.ClientId is
		/// looked up only so it can appear in the failure message.
		/// </summary>
		public KeyResponse UpdateItem(string uniqueKey, string itemJson)
		{
			var response = new KeyResponse();
			var patient = itemJson.Deserialize<PatientInfo>();
			var clientKey = patient.GetKey(Common.ClientId);
			var clientObject = ConvertToClient(patient);
			var otherInfo = itemJson.Deserialize<Dictionary<string, object>>();
			if (!otherInfo.ContainsKey("recordType")) otherInfo.Add("recordType", RepoName);
			var msgResponse = DataAccess.ModifyRecords(RepoName, clientObject, otherInfo);

			response.Compete = msgResponse.IsGood;

			if (!response.Compete)
			{
				response.ErrorMessage = msgResponse.Message;
				SynchronizionInfo.Message = $"{RepoName} did not update in StarLims [PatientClientKey: {clientKey}, Name: {patient.FullName}] do to the Error: {response.ErrorMessage}";
				SynchronizionInfo.Subject = $"Error updating item From the Portal with key: {patient.Key}";
				SynchronizionInfo.RequestObject = clientObject;
			}
			else
				response.UniqueId = msgResponse.Message;
			return response;
		}
		/// <summary>
		/// Rebuilds the patient from the current client row and writes each of its serialized
		/// properties over the same-named entry of coreItem. The passed JObject is changed in place
		/// and returned. Fields that exist only in coreItem are kept. Null comes back when the item
		/// has no key, or when the client has no row or the row has no name.
		/// </summary>
		public JObject UpdateCoreJournalItem(string uniqueKey, JObject coreItem)
		{
			var model = coreItem.ToObject<PatientInfo>();
			if (string.IsNullOrEmpty(model.Key)) return null;

			var patientCore = GetCoreModel(uniqueKey, model);
			if (patientCore == null) return null;

			var jpatient = JObject.FromObject(patientCore);
			foreach (var property in jpatient.Properties())
			{
				if (property.HasValues)
					coreItem[property.Name] = property.Value;
			}
			return coreItem;
		}

		public void AfterUpdateCoreJournalItem(string key, JObject coreItem)
		{
		}

		/// <summary>
		/// Builds a patient from a row whose columns carry a "patient" prefix. It starts from the
		/// existing core record for the client key, when there is one, so fields not set here keep
		/// their stored values.
		/// </summary>
		public JObject CreateFromData(DataRow data, FacilityInfo facility)
		{
			var patientCore = new PatientInfo();
			var patientClientKey = Convert.ToString(data["patientClientKey"]?.DbNullToNull())?.Trim();

			var jPatient = Core.GetByClientKey(RepoName, Common.ClientId, patientClientKey);
			if (jPatient != null)
				patientCore = jPatient.ToObject<PatientInfo>();

			patientCore.Address = Convert.ToString(data["patientAddress"].DbNullToNull())?.Trim();
			patientCore.City = Convert.ToString(data["patientCity"].DbNullToNull())?.Trim();
			patientCore.County = Convert.ToString(data["patientCounty"].DbNullToNull())?.Trim();
			patientCore.DateOfBirth = Convert.ToString(data["patientDob"].DbNullToNull())?.Trim();
			patientCore.Race = StaticTranslator.GetStaticDisplay("Race", Convert.ToString(data["patientRace"].DbNullToNull())?.Trim());
			patientCore.Ethnicity = StaticTranslator.GetStaticDisplay("Ethnicity", Convert.ToString(data["patientEthnicity"].DbNullToNull())?.Trim());
			patientCore.Gender = StaticTranslator.GetStaticDisplay("Gender", Convert.ToString(data["patientGender"].DbNullToNull())?.Trim());
			patientCore.FirstName = Convert.ToString(data["patientFirstName"].DbNullToNull())?.Trim();
			patientCore.Mrn = Convert.ToString(data["patientMrn"].DbNullToNull())?.Trim();
			patientCore.LastName = Convert.ToString(data["patientLastName"].DbNullToNull())?.Trim();

			// A row without a last name gives null before anything is linked or upserted, so
			// nothing reaches the core repository for it.
			if (string.IsNullOrEmpty(patientCore.LastName)) return null;

			patientCore.PhoneMain = Convert.ToString(data["patientPhone"].DbNullToNull())?.Trim();
			patientCore.State = Convert.ToString(data["patientState"].DbNullToNull())?.Trim();
			patientCore.ZipCode = Convert.ToString(data["patientZip"].DbNullToNull())?.Trim();

			// The client key and facility are attached only after the name check passes, and the
			// merged record is then upserted.
			patientCore.UpsertKey(Common.ClientId, patientClientKey);
			patientCore.FacilityKey = facility.Key;
			patientCore.FacilityName = facility.Name;
			var retItem = Core.Upsert<PatientInfo>(RepoName, patientCore, false);
			return JObject.FromObject(retItem);
		}
		/// <summary>
		/// Loads any existing core record for the client key, refreshes it from the client row and
		/// upserts it. Null comes back if the client has no row, the row has no name, or the upsert
		/// returns nothing.
		/// </summary>
		public JObject GetOrAdd(string clientUniqueKey)
		{
			PatientInfo oldItem = null;
			var jObject = Core.GetByClientKey(RepoName, Common.ClientId, clientUniqueKey);
			if (jObject != null)
				oldItem = jObject.ToObject<PatientInfo>();

			var newItem = GetCoreModel(clientUniqueKey, oldItem);
			if (newItem == null) return null;

			var upserted = Core.Upsert<PatientInfo>(RepoName, newItem, false);
			if (upserted == null) return null;

			return JObject.FromObject(upserted);
		}
		/// <summary>
		/// Passing coreModel makes ConvertToCore fill in that same instance rather than a new one.
		/// </summary>
		private PatientInfo GetCoreModel(string clientUniqueKey, PatientInfo coreModel = null)
		{
			var row = DataAccess.GetPatientInfo(clientUniqueKey);
			if (row == null) return null;

			var results = ConvertToCore(row, coreModel);
			return results;
		}

		/// <summary>
		/// Builds an index for a single key with priority 800 and JournalRecordKey "0".
		/// GetRecordsForFacility uses it to record rows that failed to convert. No CrudAction is
		/// set here.
		/// </summary>
		public JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp)
		{
			var index = new JournalIndex();
			index.ItemLocation = TableName;
			index.RepoName = RepoName;
			index.ItemKey = uniqueKey;
			index.JournalRecordKey = "0";
			index.Priority = 800;
			index.Stamp = stamp;
			return index;
		}
		public void SaveJournal(JournalIndex journal)
		{
			// Converts through a JSON round trip, so JournalIndex properties reach JournalRecord
			// only where the names match.
			var record = JObject.FromObject(journal).ToObject<JournalRecord>();
			SaveJournal(record);
		}
		/// <summary>
		/// Writes the journal as JSON to JournalLocation/ServiceCode/Title.Journal and creates the
		/// folder on first use.
		/// </summary>
		public void SaveJournal(JournalRecord journal)
		{
			var destinationId = Core.ServiceCode;
			var fileName = journal.Title + ".Journal";
			var pathName = Path.Combine(SyncSettings.JournalLocation, destinationId);

			if (!Directory.Exists(pathName))
				Directory.CreateDirectory(pathName);

			var fullPathFileName = Path.Combine(pathName, fileName);

			// From, To and the path are set on the passed record even when the file already exists
			// and nothing is written.
			journal.From = Common.ClientId;
			journal.To = destinationId;
			journal.JournalFilePath = fullPathFileName;

			// An existing file is never overwritten, so the first journal saved with a given Title
			// is kept and later ones with the same Title are dropped.
			if (!File.Exists(fullPathFileName))
				JSON.DumpToFile(fullPathFileName, journal);
		}
		/// <summary>
		/// Maps a client row onto a patient. When coreModel is given, that object is changed in
		/// place. FirstName, LastName, the key column, DateOfBirth, Gender, Address2, City, State
		/// and ZipCode are read without a column check and must exist. The other columns are copied
		/// only when present.
		/// </summary>
		private PatientInfo ConvertToCore(DataRow row, PatientInfo coreModel = null)
		{
			var patient = new PatientInfo();
			if (coreModel != null) patient = coreModel;
			var clientKey = Convert.ToString(row[UniqueKeyField].DbNullToNull())?.Trim();
			try
			{
				// The key is linked before the name check, so a passed coreModel already carries
				// the client key even when null is returned.
				patient.UpsertKey(Common.ClientId, clientKey);
				patient.FirstName = Convert.ToString(row["FirstName"].DbNullToNull())?.Trim();
				patient.LastName = Convert.ToString(row["LastName"].DbNullToNull())?.Trim();
				patient.LimsPID = Convert.ToString(row[UniqueKeyField].DbNullToNull())?.Trim();
				// Any status other than exactly "Active" after trimming, including a null status,
				// marks the patient Inactive.
				if (row.Table.Columns.Contains("Status"))
					if (Convert.ToString(row["Status"].DbNullToNull())?.Trim() != "Active")
						patient.InternalStatus = PortalStatus.Inactive;
					else
						patient.InternalStatus = PortalStatus.Active;

				if (row.Table.Columns.Contains("MiddleName"))
					patient.MiddleName = Convert.ToString(row["MiddleName"].DbNullToNull())?.Trim();

				// A row with neither a first nor a last name gives null, and every caller treats
				// that as "skip this patient".
				if (string.IsNullOrEmpty(patient.FirstName) && string.IsNullOrEmpty(patient.LastName)) return null;

				// The DBNull value becomes null, and Convert.ToDateTime(null) gives
				// DateTime.MinValue, so an empty birth date is skipped and no earlier value is
				// overwritten. The date is kept as the lab gives it, with no zone conversion.
				var dob = Convert.ToDateTime(row["DateOfBirth"].DbNullToNull());
				if (dob != DateTime.MinValue)
					patient.DateOfBirth = Convert.ToDateTime(row["DateOfBirth"].DbNullToNull()).ToShortDateString();

				// StripMask is applied to SSN, phone and zip values. Religion and MaritalStatus go
				// through the static display lookup.
				if (row.Table.Columns.Contains("SocialSecurityNumber"))
					patient.SocialSecurityNumber = Convert.ToString(row["SocialSecurityNumber"].DbNullToNull())?.Trim()?.StripMask();
				if (row.Table.Columns.Contains("Height"))
					patient.Height = Convert.ToString(row["Height"].DbNullToNull())?.Trim();
				if (row.Table.Columns.Contains("Weight"))
					patient.Weight = Convert.ToString(row["Weight"].DbNullToNull())?.Trim();
				if (row.Table.Columns.Contains("PhoneMain"))
					patient.PhoneMain = Convert.ToString(row["PhoneMain"].DbNullToNull())?.Trim()?.StripMask();
				if (row.Table.Columns.Contains("PhoneSecondary"))
					patient.PhoneSecondary = Convert.ToString(row["PhoneSecondary"].DbNullToNull())?.Trim()?.StripMask();
				if (row.Table.Columns.Contains("PhoneWork"))
					patient.PhoneWork = Convert.ToString(row["PhoneWork"].DbNullToNull())?.Trim()?.StripMask();
				if (row.Table.Columns.Contains("PhoneFax"))
					patient.PhoneFax = Convert.ToString(row["PhoneFax"].DbNullToNull())?.Trim()?.StripMask();
				if (row.Table.Columns.Contains("Religion"))
					patient.Religion = StaticTranslator.GetStaticDisplay("Religion", Convert.ToString(row["Religion"].DbNullToNull())?.Trim());
				if (row.Table.Columns.Contains("MaritalStatus"))
					patient.MaritalStatus = StaticTranslator.GetStaticDisplay("MaritalStatus", Convert.ToString(row["MaritalStatus"].DbNullToNull())?.Trim());
				patient.Gender = StaticTranslator.GetStaticDisplay("Gender", Convert.ToString(row["Gender"].DbNullToNull())?.Trim());
				if (row.Table.Columns.Contains("Race"))
				{
					var races = Convert.ToString(row["Race"].DbNullToNull())?.Trim();
					patient.Races = new List<string>();
					// Races is rebuilt from the row. A comma-separated value goes into Races as
					// translated entries, with blanks and duplicates dropped, so "A,B,A" gives two
					// entries. A single value goes into Race and leaves Races empty.
					if (!string.IsNullOrEmpty(races) && races.Contains(","))
					{
						var raceSplit = races.Split(new char[] { ',' });
						foreach (var r in raceSplit)
						{
							var newRace = StaticTranslator.GetStaticDisplay("Race", r).Trim();
							if (!string.IsNullOrEmpty(newRace))
								if (!patient.Races.Contains(newRace))
									patient.Races.Add(newRace);
						}
					}
					else
						patient.Race = StaticTranslator.GetStaticDisplay("Race", Convert.ToString(row["Race"].DbNullToNull())?.Trim());
				}

				if (row.Table.Columns.Contains("Ethnicity"))
					patient.Ethnicity = StaticTranslator.GetStaticDisplay("Ethnicity", Convert.ToString(row["Ethnicity"].DbNullToNull())?.Trim());
				if (row.Table.Columns.Contains("Comment"))
					patient.Comment = Convert.ToString(row["Comment"].DbNullToNull())?.Trim();

				if (row.Table.Columns.Contains("Address"))
					patient.Address = Convert.ToString(row["Address"].DbNullToNull())?.Trim();
				patient.Address2 = Convert.ToString(row["Address2"].DbNullToNull())?.Trim();
				patient.City = Convert.ToString(row["City"].DbNullToNull())?.Trim();
				patient.State = Convert.ToString(row["State"].DbNullToNull())?.Trim();
				if (row.Table.Columns.Contains("Country"))
					patient.Country = Convert.ToString(row["Country"].DbNullToNull())?.Trim();
				// County is first taken as text in proper case. When a CountyCode is present, the
				// code's display value replaces it.
				if (row.Table.Columns.Contains("County"))
					patient.County = Convert.ToString(row["County"].DbNullToNull())?.Trim().ToProperCase();
				if (row.Table.Columns.Contains("CountyCode"))
				{
					patient.CountyCode = Convert.ToString(row["CountyCode"].DbNullToNull())?.Trim();
					if (!string.IsNullOrEmpty(patient.CountyCode))
					{
						patient.County = StaticTranslator.GetStaticDisplay("CountyCode", patient.CountyCode);
						patient.CountyCode = Convert.ToString(row["CountyCode"].DbNullToNull())?.Trim();
					}
				}
				patient.ZipCode = Convert.ToString(row["ZipCode"].DbNullToNull())?.Trim()?.StripMask();
				if (row.Table.Columns.Contains("Pregnant"))
					patient.Pregnant = Convert.ToString(row["Pregnant"].DbNullToNull())?.Trim();
				if (row.Table.Columns.Contains("Mrn"))
				{
					patient.Mrn = Convert.ToString(row["Mrn"].DbNullToNull())?.Trim();
				}
				if (row.Table.Columns.Contains("MedicaidNumber"))
					patient.MedicaidNumber = Convert.ToString(row["MedicaidNumber"].DbNullToNull())?.Trim();
				if (row.Table.Columns.Contains("Occupation"))
				{
					patient.Occupation = Convert.ToString(row["Occupation"].DbNullToNull())?.Trim();
				}

				// An empty due date gives DateTime.MinValue in the same way as the birth date, so
				// it leaves any earlier value in place.
				if (row.Table.Columns.Contains("EstimatedDueDate"))
				{
					var edd = Convert.ToDateTime(row["EstimatedDueDate"].DbNullToNull());
					if (edd != DateTime.MinValue)
						patient.EstimatedDueDate = Convert.ToDateTime(row["EstimatedDueDate"].DbNullToNull());
				}

				return patient;
			}
			catch
			{
				SynchronizionInfo.StepName = "(Patient.ConvertToCore) Converting from StarLims to Portal";
				SynchronizionInfo.Subject = $"Error!  Conversione from SL for {RepoName} [PatientClientKey: {clientKey}]";
				SynchronizionInfo.ResponseObject = JObject.FromObject(patient).ToString();
				throw;
			}
		}

		/// <summary>
		/// Turns a core patient into the dictionary the client expects. The dictionary is
		/// case-insensitive, so removing "DateOfBirth" also drops a serialized "dateOfBirth".
		/// Internal fields are removed, and so are fields re-added below in client form, because
		/// Dictionary.Add throws on a key that already exists.
		/// </summary>
		public Dictionary<string, object> ConvertToClient(PatientInfo patient)
		{
			var coreInfo = JObject.FromObject(patient).ToObject<Dictionary<string, object>>();
			var clientInfo = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (var item in coreInfo)
			{
				clientInfo.Add(item.Key, item.Value);
			}
			if (clientInfo.ContainsKey("prefix"))
				clientInfo.Remove("prefix");

			if (clientInfo.ContainsKey("id"))
				clientInfo.Remove("id");
			if (clientInfo.ContainsKey("keyEncoded"))
				clientInfo.Remove("keyEncoded");
			if (clientInfo.ContainsKey("hasErrors"))
				clientInfo.Remove("hasErrors");
			if (clientInfo.ContainsKey("errors"))
				clientInfo.Remove("errors");
			if (clientInfo.ContainsKey("commentListing"))
				clientInfo.Remove("commentListing");
			if (clientInfo.ContainsKey("commentsCount"))
				clientInfo.Remove("commentsCount");
			if (clientInfo.ContainsKey("isDirty"))
				clientInfo.Remove("isDirty");
			if (clientInfo.ContainsKey("patientKeysAsDictionary"))
				clientInfo.Remove("patientKeysAsDictionary");
			if (clientInfo.ContainsKey("keysAsDictionary"))
				clientInfo.Remove("keysAsDictionary");
			if (clientInfo.ContainsKey("DateOfBirth"))
				clientInfo.Remove("DateOfBirth");
			if (clientInfo.ContainsKey("DateOfDeath"))
				clientInfo.Remove("DateOfDeath");
			if (clientInfo.ContainsKey("DiagnosesCodes"))
				clientInfo.Remove("DiagnosesCodes");
			if (clientInfo.ContainsKey("Tests"))
				clientInfo.Remove("Tests");
			if (clientInfo.ContainsKey("facilityClientKey"))
				clientInfo.Remove("facilityClientKey");
			if (clientInfo.ContainsKey("facilityName"))
				clientInfo.Remove("facilityName");
			if (clientInfo.ContainsKey("clientKey"))
				clientInfo.Remove("clientKey");
			if (clientInfo.ContainsKey("ethnicity"))
				clientInfo.Remove("ethnicity");
			if (clientInfo.ContainsKey("gender"))
				clientInfo.Remove("gender");
			if (clientInfo.ContainsKey("race"))
				clientInfo.Remove("race");
			if (clientInfo.ContainsKey("maritalStatus"))
				clientInfo.Remove("maritalStatus");
			if (clientInfo.ContainsKey("recordType"))
				clientInfo.Remove("recordType");
			if (clientInfo.ContainsKey("countyCode"))
				clientInfo.Remove("countyCode");


			// The client key is upper-cased. When it is empty, a new client record is created near
			// the end.
			var key = patient.GetKey(Common.ClientId).ToUpper();
			clientInfo.Add("clientKey", key);
			// The birth date string is parsed, moved to UTC and passed through
			// Common.ConvertDateToSL. The original text is kept as DateOfBirthString.
			if (!string.IsNullOrEmpty(patient.DateOfBirth))
			{
				var d = Convert.ToDateTime(patient.DateOfBirth).ToUniversalTime();
				DateTime? dob = Common.ConvertDateToSL(d);
				clientInfo.Add("DateOfBirth", dob);
				clientInfo.Add("DateOfBirthString", patient.DateOfBirth);
			}

			// These two entries are always added, even with null values, unlike the converted
			// dates above.
			clientInfo.Add("patientDateOfBirthString", patient.DateOfBirth);
			clientInfo.Add("patientDateOfDeathString", patient.DateOfDeath);

			if (!string.IsNullOrEmpty(patient.DateOfDeath))
			{
				var d = Convert.ToDateTime(patient.DateOfDeath).ToUniversalTime();
				DateTime? dod = Common.ConvertDateToSL(d);
				clientInfo.Add("DateOfDeath", dod);
				clientInfo.Add("DateOfDeathString", patient.DateOfDeath);
			}

			// A patient without a facility is given one by FixPatientFacility from its test
			// orders. When no test order is found, the conversion throws.
			if (string.IsNullOrEmpty(patient.FacilityKey))
			{
				if (!FixPatientFacility(patient))
				{
					throw new Exception($"Core Error: This Patient does not have a facility assigned!\nPatient: {patient.Key}\nStack: Patient.ConvertToClient");
				}
			}
			else
			{
				Debug.WriteLine($"Patient: {patient.Key}\nFacility: {patient.FacilityKey}\n***********");
			}

			// The facility is loaded again from the core repository so that its client key and
			// name are current.
			var jFacility = Core.Get("Facility", patient.FacilityKey);
			var facility = jFacility.ToObject<FacilityInfo>();
			clientInfo.Add("facilityClientKey", facility.GetKey(Common.ClientId).ToUpper());

			clientInfo.Add("facilityName", facility.Name);

			// An empty gender is saved as "Unknown", and the conversion starts over from the
			// upserted record. On the second pass the gender is set, so this branch is not taken
			// again.
			if (string.IsNullOrEmpty(patient.Gender))
			{
				patient.Gender = "Unknown";
				var updatedPatient = Core.Upsert<PatientInfo>("Patient", patient, false);
				return ConvertToClient(updatedPatient);
			}

			var tempStaticCode = StaticTranslator.GetStaticCode("Gender", patient.Gender);
			clientInfo.Add("gender", tempStaticCode.Trim());
			clientInfo.Add("genderDescription", patient.Gender);

			// With several races, only the combined RacesString is sent and there is no
			// raceDescription. Otherwise the single race goes through as code plus description.
			if (patient.Races != null && patient.Races.Any())
			{
				clientInfo.Add("race", patient.RacesString);
			}
			else
			{
				tempStaticCode = StaticTranslator.GetStaticCode("Race", patient.Race);
				clientInfo.Add("race", tempStaticCode);
				clientInfo.Add("raceDescription", patient.Race);
			}

			tempStaticCode = StaticTranslator.GetStaticCode("MaritalStatus", patient.MaritalStatus);
			clientInfo.Add("maritalStatus", tempStaticCode);
			clientInfo.Add("maritalStatusDescription", patient.MaritalStatus);
			tempStaticCode = StaticTranslator.GetStaticCode("Ethnicity", patient.Ethnicity);
			clientInfo.Add("ethnicity", tempStaticCode);
			clientInfo.Add("ethnicityDescription", patient.Ethnicity);
			// A lookup that returns the county unchanged is taken to mean no code exists. For
			// example "Foo" with no mapping comes back as "Foo", and an empty countyCode is sent.
			tempStaticCode = StaticTranslator.GetStaticCode("CountyCode", patient.County);
			if (tempStaticCode == patient.County)
				tempStaticCode = "";
			clientInfo.Add("countyCode", tempStaticCode);

			clientInfo.Add("recordType", RepoName);

			// With no client key yet, the record is created on the client first. A good reply with
			// a non-empty message gives the new key, which is stored in the core repository, and
			// the conversion runs again so the result carries that key. Any other reply falls
			// through and the dictionary is returned without a key.
			if (string.IsNullOrEmpty(key))
			{
				var otherInfo = JSON.CloneAs<Dictionary<string, object>>(patient);
				var response = DataAccess.ModifyRecords("Patient", clientInfo, otherInfo);
				if (response.IsGood)
				{
					if (!string.IsNullOrEmpty(response.Message))
					{
						patient.UpsertKey(Common.ClientId, response.Message);
						Core.Upsert<PatientInfo>("Patient", patient, false);
						return ConvertToClient(patient);
					}
				}
			}
			// recordType is replaced with "Patient" just before the dictionary is sorted and
			// returned.
			if (clientInfo.ContainsKey("recordType")) clientInfo.Remove("recordType");
			clientInfo.Add("recordType", "Patient");

			return clientInfo.SortDictionary();
		}
		/// <summary>
		/// Looks for the patient's test orders up to five times and waits 30 seconds after each
		/// empty result, so the calling thread can block for about two and a half minutes. Setting
		/// i to 7 ends the loop as soon as orders are found.
		/// </summary>
		private bool FixPatientFacility(PatientInfo patient)
		{
			try
			{
				QueryResult tests = new QueryResult();
				for (int i = 0; i < 5; i++)
				{
					tests = Core.Query("TestOrder", QueryFieldFilterInfo.EqualsValue("PatientKey", patient.Key));
					if (tests.TotalItems == 0 || tests.Data.Count() == 0)
					{
						// it is possible the test order did not arrive yet in the cycle!
						Task.Delay(30000).GetAwaiter().GetResult();
					}
					else
					{
						i = 7;
					}
				}
				// With no orders, false is returned and ConvertToClient throws its
				// missing-facility error.
				if (tests.TotalItems == 0) return false;

				// The facility comes from the last order in the query result. The patient and that
				// order are dumped to a JSON file under a relative path that carries both keys
				// before the patient is updated.
				var testOrder = ((JObject)tests.Data.Last()).ToObject<TestOrderInfo>();
				var jsoner = new Jsoner() { Patient = patient, TestOrder = testOrder };
				var missedFile = $"_OrderMissedPatient.{patient.Key}-{testOrder.FacilityKey}.json";
				JSON.DumpToFile(missedFile, jsoner);
				patient.FacilityKey = testOrder.FacilityKey;
				patient.FacilityName = testOrder.FacilityName;
				Core.Upsert<PatientInfo>("Patient", patient, true);
				return true;
			}
			catch (Exception)
			{
				throw;
			}
		}
		private void AddInsurances(PatientInfo patient)
		{

		}
		/// <summary>
		/// Runs the first-time load for patients once. It returns at once when the stored state is
		/// Complete or still running. Facilities are read 300 per page, either every facility with
		/// a key or only active facilities not yet synchronized, depending on SyncAllPatients.
		/// </summary>
		public void GetEachRecord(Action<string, object> runForEachRecord)
		{
			var details = FirstTimeSyncInfo.Load(RepoName);
			if (details.Status == "Complete") return;
			if (details.IsStillRunning) return;
			details.Status = "Syncing";

			var newFilter = new QueryFilterInfo();
			newFilter.NumberPerPage = 300;
			newFilter.PageNumber = 1;
			newFilter.UseFacilityAccess = false;
			newFilter.UseHotDate = false;
			newFilter.ResourceName = "Facility";

			if (DataAccess.SyncAllPatients)
			{
				newFilter.Filters.Add(QueryFieldFilterInfo.IsNotNull("Key"));
			}
			else
			{
				newFilter.Filters.Add(QueryFieldFilterInfo.EqualsValue("InternalStatus", PortalStatus.Active));
				newFilter.Filters.Add(QueryFieldFilterInfo.EqualsValue("DataSynchronized", false));
			}

			while (true)
			{
				var facilityJList = Core.Query(newFilter);
				var myDocs = facilityJList.Data;
				foreach (var doc in myDocs)
				{
					var facility = ((JObject)doc).ToObject<FacilityInfo>();
					var facilityKey = facility.GetKey(Common.ClientId);
					// Facilities already listed as completed are skipped, so a load that was
					// interrupted resumes where it stopped.
					if (details.FacilitiesCompleted.Contains(facility.Key))
					{
						continue;
					}

					// A facility without a client key for this client has no patients fetched, but
					// it is still marked completed.
					if (!string.IsNullOrEmpty(facilityKey))
						GetRecordsForFacility(facility, runForEachRecord, details);
					details.AddToCompletedFacilityList(facility.Key);
				}
				if (myDocs.Count() == 0)
				{
					break;
				}
				newFilter.PageNumber += 1;
			}
			// Complete is reached only after a facility page comes back empty.
			details.Complete();
		}
		/// <summary>
		/// Pages through the facility's client patients until a page is empty. Only patients not
		/// already in the core repository are converted, given the facility and passed to the
		/// callback with their key.
		/// </summary>
		public void GetRecordsForFacility(FacilityInfo facility, Action<string, object> runForEachRecord, FirstTimeSyncInfo details = null)
		{
			if (details == null) details = FirstTimeSyncInfo.Load(RepoName);

			// A progress line is logged at most every five minutes. The shared LastReportedTime is
			// updated on every row.
			var lastReport = DateTime.Now.AddMinutes(5);
			var totalCount = 0;
			var pageNumber = 1;

			var patientKey = "";
			var facilityKey = facility.GetKey(Common.ClientId);
			details.LogEvent($"Getting Patients for {facilityKey}.");
			while (true)
			{
				var dataTable = DataAccess.GetPatientsForFacility(facilityKey, pageNumber);
				foreach (DataRow row in dataTable.Rows)
				{
					try
					{
						Common.FullSyncInfo.LastReportedTime = DateTime.Now;
						if (lastReport < DateTime.Now)
						{
							details.LogEvent($"........Reporting in:  Still working {facilityKey}, we got {totalCount} {RepoName} so far.");
							lastReport = DateTime.Now.AddMinutes(5);
						}

						patientKey = Extensions.DbNullToNull(row[UniqueKeyField])?.ToString();

						var existing = Core.GetByClientKey(RepoName, Common.ClientId, patientKey);
						if (existing != null)
						{
							// never update
							continue;
						}
						else
						{
							var thePatient = ConvertToCore(row);

							if (thePatient != null)
							{
								thePatient.FacilityKey = facility.Key;
								thePatient.FacilityName = facility.Name;
								runForEachRecord(patientKey, thePatient);
								totalCount++;
							}
						}
					}
					catch (Exception ex)
					{
						// A failed row is written as a priority-800 journal with the exception
						// text, and the loop moves on to the next row instead of stopping the
						// facility.
						var index = CreateJournalIndex(patientKey, DateTime.Now);
						index.LastError = ex.ToString();
						SaveJournal(index);
					}
				}
				if (dataTable.Rows.Count == 0)
				{
					break;
				}
				pageNumber = pageNumber + 1;
			}
			details.LogEvent($"........{facilityKey} Completed: we got {totalCount} total {RepoName}.");
		}
		/// <summary>
		/// Pairs a patient with the test order whose facility was copied to it, for the dump file
		/// written by FixPatientFacility.
		/// </summary>
		public class Jsoner
		{
			public PatientInfo Patient { get; set; }
			public TestOrderInfo TestOrder { get; set; }
		}
	}
}
