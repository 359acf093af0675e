/*
 * Turns result rows read from the client data source into OrderResultInfo models and stores them
 * in the core "OrderResult" repository. Data moves one way: AddNewItem and UpdateItem return no
 * key, and GetNextJournals returns an empty list. GetCoreModel reads a row by its ORIGREC key and
 * ConvertToCore maps its columns onto a new or existing model. GetOrAdd, UpdateCoreJournalItem and
 * UpsertOrderResultsForTestOrder then push that model to core. Connections, settings and sync
 * status are read from the shared Common state on every access.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CORE;
using CORE.Synchronizing;
using CORE.RequestAndResponses;
using CORE.Support;
using LWP.Business;
using LWP.Business.Entity;
using CORE.Repositories;

namespace CysaFen.SyncSide.Translators
{
  internal class OrderResult : ITranslator
  {

    /// <summary>
    /// A conversion failure writes its step, subject and partly filled model here before the
    /// exception is rethrown.
    /// </summary>
    public SynchronizeProcessInfo SynchronizionInfo { get { return Common.SyncProcessInfo; } }

    private SynchronizerSettings SyncSettings { get { return Common.SyncSettings; } }
    private CoreConnectionV8 Core { get { return Common.Core; } }
    private IClientAccess DataAccess { get { return Common.DataAccess; } }

    /// <summary>
    /// RepoName is both the core repository name and the journal RepoName, TableName becomes the
    /// journal ItemLocation, and the ORIGREC column holds the client unique key.
    /// </summary>
    public string RepoName { get { return "OrderResult"; } }
    private string TableName { get { return "RESULTS"; } }
    private string UniqueKeyField { get { return "ORIGREC"; } }

    public OrderResult() { }

    public List<JournalIndex> GetNextJournals(object hotStamp)
    {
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
    /// Deserializing coreItem first lets the converter overwrite fields on the existing model
    /// rather than on a blank one. Properties that report HasValues are then copied back onto
    /// coreItem. Returns null when the client has no row for the key.
    /// </summary>
    public JObject UpdateCoreJournalItem(string clientUniqueKey, JObject coreItem)
    {
      var model = coreItem.ToObject<OrderResultInfo>();
      var resultModel = GetCoreModel(clientUniqueKey, model);
      if (resultModel == null) return null;

      JObject jModel = JObject.FromObject(resultModel);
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
    /// A record already in core under this client key is returned untouched. Only otherwise is one
    /// built from the client row and upserted with the flag false. Returns null when the row is
    /// missing or the upsert returns nothing.
    /// </summary>
    public JObject GetOrAdd(string clientUniqueKey)
    {
      var existing = Core.GetByClientKey(RepoName, Common.ClientId, clientUniqueKey);
      if (existing != null) return existing;

      var model = GetCoreModel(clientUniqueKey);
      if (model == null) return null;

      var stored = Core.Upsert(RepoName, model, false);
      if (stored == null) return null;

      return JObject.FromObject(stored);
    }

    /// <summary>
    /// Uses a single equality filter on OrderKey and converts each returned JObject in query order.
    /// </summary>
    public List<OrderResultInfo> GetAllResults(string key)
    {
      var coreQuery = QueryFieldFilterInfo.EqualsValue("OrderKey", key);
      var results = Core.GetData(RepoName, new QueryFieldFilterInfo[] { coreQuery }).Data;

      var list = new List<OrderResultInfo>();
      foreach (JObject o in results)
      {
        var result = o.ToObject<OrderResultInfo>();
        list.Add(result);
      }
      return list;
    }

    /// <summary>
    /// Returns null when there is no client row. coreModel is passed through so that conversion
    /// fills an existing model.
    /// </summary>
    private OrderResultInfo GetCoreModel(string clientUniqueKey, OrderResultInfo coreModel = null)
    {
      var resultRow = DataAccess.GetOrderResultInfo(clientUniqueKey);
      if (resultRow == null) return null;

      var model = ConvertToCore(resultRow, coreModel);
      return model;
    }


    /// <summary>
    /// Uses the RESULTS table as item location, journal record key "0" and a fixed priority of 800.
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
    /// <summary>
    /// Round-trips through JSON so that JournalIndex properties land on JournalRecord properties
    /// with the same names.
    /// </summary>
    public void SaveJournal(JournalIndex journal)
    {
      var record = JObject.FromObject(journal).ToObject<JournalRecord>();
      SaveJournal(record);
    }
    /// <summary>
    /// Writes to JournalLocation/ServiceCode/Title.Journal and creates the folder on demand. An
    /// existing file is never overwritten, so a second journal with the same title is not written,
    /// although From, To and JournalFilePath are still set on the object.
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
    private OrderResultInfo ConvertToCore(DataRow row, OrderResultInfo coreModel = null)
    {
      OrderResultInfo info = new OrderResultInfo();
      if (coreModel != null)
        info = coreModel;

      // The key is read before the try block so that the catch can name it in the error subject.
      var uniqueKey = Convert.ToString(row[UniqueKeyField].DbNullToNull())?.Trim();
      try
      {
        // Ties the model to this client's id together with the trimmed ORIGREC value.
        info.UpsertKey(Common.ClientId, uniqueKey);

        info.TestName = Convert.ToString(row["TESTNAME"].DbNullToNull())?.Trim();
        info.AnalyteName = Convert.ToString(row["AnalyteName"].DbNullToNull())?.Trim();
        info.ResultText = Convert.ToString(row["ResultText"].DbNullToNull())?.Trim();
        info.Interpretation = Convert.ToString(row["Interpretation"].DbNullToNull())?.Trim();
        // Convert.ToDateTime(null) yields DateTime.MinValue, so a missing DateAnalyzed becomes
        // MinValue and not null.
        info.DateAnalyzed = Convert.ToDateTime(row["DateAnalyzed"].DbNullToNull());
        info.Tester = Convert.ToString(row["Tester"].DbNullToNull())?.Trim();
        info.Reference = Convert.ToString(row["Reference"].DbNullToNull())?.Trim();
        info.AlertText = Convert.ToString(row["AlertText"].DbNullToNull())?.Trim();
        info.Method = Convert.ToString(row["Method"].DbNullToNull())?.Trim();
        info.ResultCode = Convert.ToString(row["ResultCode"].DbNullToNull())?.Trim();
        // A null Sorter becomes 0.
        info.Sorter = Convert.ToInt32(row["Sorter"].DbNullToNull());

        // Optional columns are applied only when present, so a row without them leaves an existing
        // model's values unchanged. A null or empty code is stored as an empty string.
        if (row.Table.Columns.Contains("TestLoincCode"))
        {
          if (string.IsNullOrEmpty(Convert.ToString(row["TestLoincCode"].DbNullToNull())))
          {
            info.TestLoincCode = string.Empty;
          }
          else
          {
            info.TestLoincCode = Convert.ToString(row["TestLoincCode"].DbNullToNull());
          }
        }

        
        if (row.Table.Columns.Contains("AnalyteLoincCode"))
        {
          if (string.IsNullOrEmpty(Convert.ToString(row["AnalyteLoincCode"].DbNullToNull())))
          {
            info.AnalyteLoincCode = string.Empty;
          }
          else
          {
            info.AnalyteLoincCode = Convert.ToString(row["AnalyteLoincCode"].DbNullToNull());
          }
        }

        
        // Only "y" or "Y" gives true. Any other non-empty text, for example "N" or "yes", gives
        // false.
        if (row.Table.Columns.Contains("blocal"))
        {
          if (string.IsNullOrEmpty(Convert.ToString(row["blocal"].DbNullToNull())))
          {
            info.IsCodeLocal = false;
          }
          else
          {
            var blocal = Convert.ToString(row["blocal"].DbNullToNull());
            info.IsCodeLocal = blocal.ToUpper() == "Y" ? true : false;
          }
        }

        
        if (row.Table.Columns.Contains("DateSetup"))
        {
          // The null test runs first, so the direct Convert.ToDateTime is reached only for real
          // values. MinValue is treated like null.
          if (row["DateSetup"].DbNullToNull() == null || Convert.ToDateTime(row["DateSetup"]) == DateTime.MinValue)
          {
            info.DateSetup = null;
          }
          else
          {
            info.DateSetup = Convert.ToDateTime(row["DateSetup"].DbNullToNull());
          }
        }

        
        if (row.Table.Columns.Contains("DateReported"))
        {
          if (row["DateReported"].DbNullToNull() == null || Convert.ToDateTime(row["DateReported"]) == DateTime.MinValue)
          {
            info.DateReported = null;
          }
          else
          {
            info.DateReported = Convert.ToDateTime(row["DateReported"].DbNullToNull());
          }
        }

        return info;
      }
      catch (Exception e)
      {
        // Records context on the shared sync info, then rethrows to the caller.
        SynchronizionInfo.StepName = "(OrderResult.ConvertToCore) Converting from StarLims to Portal";
        SynchronizionInfo.Subject = "Error!  Conversion from StarLims to Portal [" + UniqueKeyField + ": " + uniqueKey + "]";
        SynchronizionInfo.ResponseObject = info;
        throw e;
      }



    }
    #endregion
    /// <summary>
    /// For each client result row of the test order, GetOrderResult finds any matching core model
    /// and conversion overwrites its fields. OrderKey and FacilityKey are then forced from the test
    /// order, and the model is upserted with the flag false.
    /// </summary>
    public void UpsertOrderResultsForTestOrder(TestOrderInfo to)
    {
      var dt = DataAccess.GetOrderResultsForTestOrder(to);
      
      foreach (DataRow row in dt.Rows)
      {
        var dbModel = GetOrderResult(row, to);
        var convModel = ConvertToCore(row, dbModel);
        convModel.OrderKey = to.Key;
        convModel.FacilityKey = to.FacilityKey;

        if (convModel == null) continue;

        Common.Core.Upsert<OrderResultInfo>(RepoName, convModel, false);
      }


    }

    /// <summary>
    /// Matches by client key first. If none exists, it pages through core results with the same
    /// OrderKey and TestName, 100 per page, and returns the first one whose AnalyteName matches
    /// ignoring case. For example, 100 non-matching results on page 1 and none on page 2 return
    /// null after the second query.
    /// </summary>
    public OrderResultInfo GetOrderResult(DataRow row, TestOrderInfo to)
    {
      var key = Convert.ToString(row[UniqueKeyField].DbNullToNull());
      var existing = Core.GetByClientKey(RepoName, Common.ClientId, key);
      if (existing != null) return existing.ToObject<OrderResultInfo>();

      var testName = Convert.ToString(row["TESTNAME"].DbNullToNull());
      var analyteName = Convert.ToString(row["AnalyteName"].DbNullToNull());



      #region query argument stuff
      var filters = new List<QueryFieldFilterInfo>();
      filters.Add(QueryFieldFilterInfo.EqualsValue("OrderKey", to.Key));
      filters.Add(QueryFieldFilterInfo.EqualsValue("TestName", testName));

      var info = new QueryFilterInfo
      {
        NumberPerPage = 100,
        PageNumber = 1,
        UseFacilityAccess = false,
        UseHotDate = false,
        ResourceName = "OrderResult",
      };

      #endregion

      info.Filters = filters;

      // Ends only on a match or when a page comes back empty.
      while (true)
      {
        var qr = Common.Core.Query(info);
        if (qr.Data.Any() == false) return null;

        foreach (JObject jObject in qr.Data)
        {
          var answer = jObject.ToObject<OrderResultInfo>();



          if (answer.AnalyteName.ToUpper() == analyteName.ToUpper())
            return answer;
        }

        info.PageNumber++;
      }
    }
    public void GetEachRecord(Action<string, object> runForEachRecord)
    {

    }

  }
}
