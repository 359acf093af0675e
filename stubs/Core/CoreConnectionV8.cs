// Stand-in for the maker's CORE.Support library: CoreConnectionV8 is an in-process replacement
// for the core (web portal) server, CommandLog a record of the commands run. Only the members the
// plug-in calls are here.
using CORE.Repositories;
using LWP.Business;
using LWP.Business.DataRequest;
using LWP.Business.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CORE.Support
{
    /// <summary>
    /// Keeps the records of each repository in memory as camelCase JSON and answers from them.
    /// </summary>
    public class CoreConnectionV8
    {
        private readonly Dictionary<string, List<JObject>> store = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        private long lastKey;

        public CoreConnectionV8(string serviceCode)
        {
            ServiceCode = serviceCode;
            // Records reach the plug-in as camelCase JSON, and its own JObject.FromObject calls
            // give the same names.
            JsonConvert.DefaultSettings = () => JSON.Settings;
        }

        public string ServiceCode { get; }

        /// <summary>
        /// The errors reported, as subject and message.
        /// </summary>
        public List<KeyValuePair<string, string>> ReportedErrors { get; } = new List<KeyValuePair<string, string>>();

        private List<JObject> Records(string repoName)
        {
            if (!store.TryGetValue(repoName, out var records))
                store[repoName] = records = new List<JObject>();
            return records;
        }

        private JObject Find(string repoName, Func<JObject, bool> match)
        {
            lock (store)
                return (JObject)Records(repoName).FirstOrDefault(match)?.DeepClone();
        }

        private static T As<T>(JObject record)
        {
            return record == null ? default(T) : record.ToObject<T>(JSON.Serializer);
        }

        public QueryResult Query(QueryFilterInfo filter)
        {
            lock (store)
            {
                var matches = Records(filter.ResourceName).Where(r => filter.Filters.All(f => f.Matches(r))).ToList();
                var page = filter.NumberPerPage == 0 ? matches
                    : matches.Skip((filter.PageNumber - 1) * filter.NumberPerPage).Take(filter.NumberPerPage);
                return new QueryResult { Data = page.Select(r => r.DeepClone()).ToList(), TotalItems = matches.Count };
            }
        }

        public QueryResult Query(string repoName, IEnumerable<QueryFieldFilterInfo> filters)
        {
            return Query(new QueryFilterInfo { ResourceName = repoName, Filters = filters.ToList() });
        }

        public QueryResult Query(string repoName, params QueryFieldFilterInfo[] filters)
        {
            return Query(repoName, filters.AsEnumerable());
        }

        public QueryResult GetData(string repoName, QueryFieldFilterInfo[] filters)
        {
            return Query(repoName, filters);
        }

        /// <summary>
        /// The record with this portal key, or null.
        /// </summary>
        public JObject Get(string repoName, string key)
        {
            return Find(repoName, r => (string)r["key"] == key);
        }

        public T Get<T>(string repoName, string key)
        {
            return As<T>(Get(repoName, key));
        }

        /// <summary>
        /// The record that has this key in the client system, or null.
        /// </summary>
        public JObject GetByClientKey(string repoName, string clientId, string clientKey)
        {
            return Find(repoName, r => string.Equals((string)r["keysAsDictionary"]?.Children<JProperty>()
                .FirstOrDefault(p => string.Equals(p.Name, clientId, StringComparison.OrdinalIgnoreCase))?.Value,
                clientKey, StringComparison.OrdinalIgnoreCase));
        }

        public T GetByClientKey<T>(string repoName, string clientId, string clientKey)
        {
            return As<T>(GetByClientKey(repoName, clientId, clientKey));
        }

        public JObject FirstOrDefault(string repoName, List<QueryFieldFilterInfo> filters)
        {
            return Find(repoName, r => filters.All(f => f.Matches(r)));
        }

        /// <summary>
        /// Replaces the record with the item's Key, or adds it; an item without a Key gets a new
        /// one made of its Prefix and a number. The flag is not used here.
        /// </summary>
        public JObject Upsert(string repoName, object item, bool flag = false)
        {
            var record = JObject.FromObject(item, JSON.Serializer);
            lock (store)
            {
                var records = Records(repoName);
                var key = (string)record["key"];
                var index = records.FindIndex(r => !string.IsNullOrEmpty(key) && (string)r["key"] == key);
                if (string.IsNullOrEmpty(key))
                {
                    var prefix = (string)record["prefix"];
                    record["key"] = (string.IsNullOrEmpty(prefix) ? repoName.Substring(0, 3).ToUpper() : prefix) + (++lastKey).ToString("D6");
                }
                if (index < 0)
                {
                    record["creationDate"] = DateTime.Now;
                    records.Add(record);
                }
                else
                {
                    record["creationDate"] = records[index]["creationDate"];
                    records[index] = record;
                }
                return (JObject)record.DeepClone();
            }
        }

        public T Upsert<T>(string repoName, T item, bool flag = false)
        {
            return As<T>(Upsert(repoName, (object)item, flag));
        }

        public void Delete(string repoName, string key)
        {
            lock (store)
                Records(repoName).RemoveAll(r => (string)r["key"] == key);
        }

        /// <summary>
        /// The form model stored under this key in the "FormModel" repository.
        /// </summary>
        public FormModelInfo GetFormModel(string modelKey)
        {
            return Get<FormModelInfo>("FormModel", modelKey);
        }

        public List<DataRequest> GetAllDataRequest()
        {
            return Query("DataRequest").Data.Select(r => As<DataRequest>((JObject)r)).ToList();
        }

        public void ReportError(string subject, string message)
        {
            lock (ReportedErrors)
                ReportedErrors.Add(new KeyValuePair<string, string>(subject, message));
        }
    }

    /// <summary>
    /// A command's run: when it started and finished and the errors it met. Every run is kept in
    /// History.
    /// </summary>
    public class CommandLog
    {
        public static List<CommandLog> History { get; } = new List<CommandLog>();

        public string CommandName { get; private set; }
        public DateTime Started { get; private set; }
        public DateTime? Finished { get; private set; }
        public List<string> Errors { get; } = new List<string>();

        public static CommandLog Start(string commandName)
        {
            var log = new CommandLog { CommandName = commandName, Started = DateTime.Now };
            lock (History) History.Add(log);
            return log;
        }

        public void LogError(Exception ex)
        {
            Errors.Add(ex.ToString());
        }

        public void Finish()
        {
            Finished = DateTime.Now;
        }
    }
}
