/*
 * Supplies lookup values, grouped by category, to the sync process. It loads value-list rows for a
 * fixed set of categories from the client, converts them to StaticValueInfo, keeps them in the
 * shared Common.StaticData cache and writes each category to a JSON file. The lookup helpers
 * translate between display text, value and client key within one category, and hand back their
 * input when nothing matches. GetNextJournals and GetEachRecord only make sure the cache is
 * filled, while AddNewItem and UpdateItem do nothing. Single items can still reach the core
 * "StaticData" repository through GetOrAdd or UpdateCoreJournalItem.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LWP.Business;
using LWP.Business.Entity;
using CORE.Synchronizing;
using CORE.RequestAndResponses;
using CORE.Support;

namespace CysaFen.SyncSide.Translators
{
  // Gets all Value Drops to StaticValueInfo
  public class StaticData : ITranslator
  {
    public SynchronizeProcessInfo SynchronizionInfo { get { return Common.SyncProcessInfo; } }

    private SynchronizerSettings SyncSettings { get { return Common.SyncSettings; } }
    private CoreConnectionV8 Core { get { return Common.Core; } }
    private IClientAccess DataAccess { get { return Common.DataAccess; } }

    public string RepoName { get { return "StaticData"; } }

    public StaticData() { }

    /// <summary>
    /// Fills the cache as a side effect and never yields journals.
    /// </summary>
    public List<JournalIndex> GetNextJournals(object hotStamp)
    {
      CheckStaticCache();
      return new List<JournalIndex>();
    }

    public KeyResponse AddNewItem(string jsonString)
    {
      return KeyResponse.NoKey();
    }

    public KeyResponse UpdateItem(string uniqueKey, string itemJson)
    {
      return KeyResponse.NoKey();
    }

    /// <summary>
    /// Overlays fields converted from the client row onto coreItem, copying back each property that
    /// reports HasValues. Returns null when the client has no row for the key.
    /// </summary>
    public JObject UpdateCoreJournalItem(string uniqueKey, JObject coreItem)
    {
      var model = coreItem.ToObject<StaticValueInfo>();
      var staticValue = GetCoreModel(uniqueKey, model);
      if (staticValue == null) return null;

      JObject jModel = JObject.FromObject(staticValue);
      foreach (JProperty jProperty in jModel.Properties())
      {
        if (jProperty.HasValues)
          coreItem[jProperty.Name] = jProperty.Value;
      }

      return coreItem;
    }

    public void AfterUpdateCoreJournalItem(string key, JObject coreItem)
    {
    }

    /// <summary>
    /// Returns an existing core record untouched; otherwise it upserts a model built from the
    /// client row with the flag true.
    /// </summary>
    public JObject GetOrAdd(string clientUniqueKey)
    {
      var existing = Core.GetByClientKey(RepoName, Common.ClientId, clientUniqueKey);
      if (existing != null) return existing;

      var model = GetCoreModel(clientUniqueKey);
      if (model == null) return null;

      var stored = Core.Upsert(RepoName, model, true);
      if (stored == null) return null;

      return JObject.FromObject(stored);
    }

    private StaticValueInfo GetCoreModel(string clientUniqueKey, StaticValueInfo coreModel = null)
    {
      var staticValueRow = DataAccess.GetStaticDataInfo(clientUniqueKey);
      if (staticValueRow == null) return null;

      var model = ConvertToCore(staticValueRow, coreModel);
      return model;
    }

    /// <summary>
    /// Uses "StaticData" as item location, journal record key "0" and priority 800.
    /// </summary>
    public JournalIndex CreateJournalIndex(string uniqueKey, DateTime stamp)
    {
      var index = new JournalIndex();
      index.ItemLocation = "StaticData";
      index.RepoName = RepoName;
      index.ItemKey = uniqueKey;
      index.JournalRecordKey = "0";
      index.Priority = 800;
      index.Stamp = stamp;

      return index;
    }
    public void SaveJournal(JournalIndex journal)
    {
      var record = JObject.FromObject(journal).ToObject<JournalRecord>();
      SaveJournal(record);
    }
    /// <summary>
    /// Writes to JournalLocation/ServiceCode/Title.Journal, creating the folder if needed and never
    /// replacing an existing file.
    /// </summary>
    public void SaveJournal(JournalRecord journal)
    {
      string serviceName = Core.ServiceCode;
      string fileName = journal.Title + ".Journal";
      string journalFileDir = System.IO.Path.Combine(SyncSettings.JournalLocation, serviceName);

      if (!System.IO.Directory.Exists(journalFileDir))
        System.IO.Directory.CreateDirectory(journalFileDir);

      string journalFile = System.IO.Path.Combine(journalFileDir, fileName);
      journal.From = Common.ClientId;
      journal.To = serviceName;
      journal.JournalFilePath = journalFile;
      if (!System.IO.File.Exists(journalFile))
        JSON.DumpToFile(journalFile, journal);
    }


    #region - Conversion
    private StaticValueInfo ConvertToCore(DataRow row, StaticValueInfo coreModel = null)
    {
      StaticValueInfo info = new StaticValueInfo();
      if (coreModel != null)
        info = coreModel;

      // The key comes from the "value" column when the table has one, else from "key". It is read
      // before the try block so that the error subject can show it.
      var uniqueKey = string.Empty;
      if (row.Table.Columns.Contains("value"))
        uniqueKey = Convert.ToString(row["value"].DbNullToNull());
      else
        uniqueKey = Convert.ToString(row["key"].DbNullToNull());

      try
      {
        info.UpsertKey(Common.ClientId, uniqueKey);

        // Code is set only when the column exists, so otherwise a passed-in model keeps its Code.
        if (row.Table.Columns.Contains("Code"))
        {
          info.Code = Convert.ToString(row["Code"].DbNullToNull()).Trim();
        }
        // Value and Display both come from the Display column, so GetStaticValue returns the
        // stored display text.
        info.Value = Convert.ToString(row["Display"].DbNullToNull()).Trim();
        info.Display = Convert.ToString(row["Display"].DbNullToNull()).Trim();
        info.Category = Convert.ToString(row["Category"].DbNullToNull()).Trim();
        info.Order = Convert.ToInt32(row["Sorter"].DbNullToNull());

        return info;
      }
      catch
      {
        SynchronizionInfo.StepName = "(StaticValueInfo.ConvertToCore) Converting from StarLims to Portal";
        SynchronizionInfo.Subject = "Error!  Conversion from StarLims to Portal [value: " + uniqueKey + "]";
        SynchronizionInfo.ResponseObject = info;
        throw;
      }



    }
    #endregion

    /// <summary>
    /// Returns null for empty text, an empty category or no match. Display text is compared
    /// ignoring case, and the first match in cache order wins.
    /// </summary>
    public StaticValueInfo GetInfo(string category, string text)
    {
      if (string.IsNullOrEmpty(text)) return null;
      var list = GetAllInfo(category);
      if (list.Count < 1) return null;

      return list.FirstOrDefault(x => x.Display.ToLower() == text.ToLower());
    }

    /// <summary>
    /// The category must match exactly, including case.
    /// </summary>
    public List<StaticValueInfo> GetAllInfo(string category)
    {
      CheckStaticCache();
      return Common.StaticData.Where(x => x.Category == category).ToList();
    }

    /// <summary>
    /// For example, text equal to a Gender display returns that entry's client key, and unknown
    /// text is returned as given.
    /// </summary>
    public string GetStaticCode(string category, string text)
    {
      var answer = GetInfo(category, text);
      if (answer == null) return text;

      return answer.GetKey(Common.ClientId);
    }

    public string GetStaticValue(string category, string text)
    {
      var answer = GetInfo(category, text);
      if (answer == null) return text;

      return answer.Value;
    }

    /// <summary>
    /// Reverse lookup from client key to Display, ignoring case. Whitespace-only input returns an
    /// empty string, and an unmatched key is returned as given.
    /// </summary>
    public string GetStaticDisplay(string category, string key)
    {
      if (string.IsNullOrEmpty(key.Trim())) return key.Trim();
      var list = GetAllInfo(category);
      if (list.Count < 1) return key;

      foreach (var i in list)
      {
        var uniqKey = i.GetKey(Common.ClientId);
        if (uniqKey.ToLower() == key.ToLower()) return i.Display;
      }

      return key;
    }

    // loads the static values of every category into the cache and dumps each category to a file
    private void CheckStaticCache()
    {
      // Returns early only when the cache holds more than one entry; otherwise every category is
      // read again.
      if (Common.StaticData != null)
        if (Common.StaticData.Count > 1) return;

      var serviceName = Common.Core.ServiceCode;
      // The paths are relative. With ServiceCode "ABC" the Gender file is
      // "StaticData.ABC\Gender.StaticData.ABC".
      var directory = "StaticData." + serviceName + "\\";
      JSON.DumpToFile(directory + "Race.StaticData." + serviceName, GetStaticValues("Race"));
      JSON.DumpToFile(directory + "InsuranceProvider.StaticData." + serviceName, GetStaticValues("InsuranceProvider"));
      JSON.DumpToFile(directory + "LabLocation.StaticData." + serviceName, GetStaticValues("LabLocation"));
      JSON.DumpToFile(directory + "Ethnicity.StaticData." + serviceName, GetStaticValues("Ethnicity"));
      JSON.DumpToFile(directory + "MaritalStatus.StaticData." + serviceName, GetStaticValues("MaritalStatus"));
      JSON.DumpToFile(directory + "Gender.StaticData." + serviceName, GetStaticValues("Gender"));
      JSON.DumpToFile(directory + "SpecimenType.StaticData." + serviceName, GetStaticValues("SpecimenType"));
      JSON.DumpToFile(directory + "SpecimenSource.StaticData." + serviceName, GetStaticValues("SpecimenSource"));
      JSON.DumpToFile(directory + "ScreeningReason.StaticData." + serviceName, GetStaticValues("ScreeningReason"));
      JSON.DumpToFile(directory + "ShippingProvider.StaticData." + serviceName, GetStaticValues("ShippingProvider"));
      JSON.DumpToFile(directory + "SpecimenSourceSite.StaticData." + serviceName, GetStaticValues("SpecimenSourceSite"));
      JSON.DumpToFile(directory + "CountyCode.StaticData." + serviceName, GetStaticValues("CountyCode"));
      JSON.DumpToFile(directory + "IcdCode.StaticData." + serviceName, GetStaticValues("IcdCode"));
      JSON.DumpToFile(directory + "OutbreakCode.StaticData." + serviceName, GetStaticValues("OutbreakCode"));

      // Each category is queried again here, and the combined list replaces the shared cache.
      List<StaticValueInfo> list = GetStaticValues("Race");
      list.AddRange(GetStaticValues("IcdCode"));
      list.AddRange(GetStaticValues("InsuranceProvider"));
      list.AddRange(GetStaticValues("Ethnicity"));
      list.AddRange(GetStaticValues("MaritalStatus"));
      list.AddRange(GetStaticValues("Gender"));
      list.AddRange(GetStaticValues("SpecimenType"));
      list.AddRange(GetStaticValues("SpecimenSource"));
      list.AddRange(GetStaticValues("ScreeningReason"));
      list.AddRange(GetStaticValues("CountyCode"));
      list.AddRange(GetStaticValues("ShippingProvider"));
      list.AddRange(GetStaticValues("SpecimenSourceSite"));
      list.AddRange(GetStaticValues("LabLocation"));
      list.AddRange(GetStaticValues("OutbreakCode"));

      Common.StaticData = list;
    }

    /// <summary>
    /// Each row is converted without an existing model, so every entry is a new instance.
    /// </summary>
    private List<StaticValueInfo> GetStaticValues(string category)
    {
      var answer = new List<StaticValueInfo>();
      var table = DataAccess.GetStaticDataFor(category);
      foreach (DataRow row in table.Rows)
      {
        var staticValue = ConvertToCore(row);
        if (staticValue != null)
          answer.Add(staticValue);
      }

      return answer;
    }

    /// <summary>
    /// Only fills the cache; the callback is never invoked.
    /// </summary>
    public void GetEachRecord(Action<string, object> runForEachRecord)
    {
      CheckStaticCache();
    }
  }
}
