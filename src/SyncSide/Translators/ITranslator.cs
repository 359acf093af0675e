/*
 * Declares how one repository's items move between the lab and core: journal lookups from a hot
 * stamp, adding and updating items from JSON, and visiting every record through a callback.
 * ResyncFacilityProcessor keeps its translators in a dictionary keyed by name.
 */
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CysaFen.SyncSide.Translators {

	public interface ITranslator {
		string RepoName { get; }

		List<JournalIndex> GetNextJournals(object hotStamp);
		KeyResponse AddNewItem(string jsonString);
		KeyResponse UpdateItem(string uniqueKey, string itemJson);
		JObject GetOrAdd(string uniqueKey);
		JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp);
		void AfterUpdateCoreJournalItem(string key, JObject coreItem);
		JObject UpdateCoreJournalItem(string uniqueKey, JObject coreItem);
		void GetEachRecord(Action<string, object> runForEachRecord);
	}
}
