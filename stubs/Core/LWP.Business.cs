// Stand-in for the maker's LWP.Business library (JSON helpers and string/dictionary extensions),
// which is not available. Only the members the plug-in calls are here.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LWP.Business
{
    /// <summary>
    /// JSON with camelCase property names, used for files and for the core's records.
    /// </summary>
    public static class JSON
    {
        public static JsonSerializerSettings Settings { get; } = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
        };

        public static JsonSerializer Serializer { get; } = JsonSerializer.Create(Settings);

        /// <summary>
        /// A missing file gives the type's default (null for classes).
        /// </summary>
        public static T LoadFromFile<T>(string path)
        {
            if (!File.Exists(path)) return default(T);
            return Deserialize<T>(File.ReadAllText(path));
        }

        /// <summary>
        /// Overwrites the file and creates its folder when missing.
        /// </summary>
        public static void DumpToFile(string path, object item)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, Serialize(item));
        }

        public static T Deserialize<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        public static string Serialize(object item)
        {
            return JsonConvert.SerializeObject(item, Formatting.Indented, Settings);
        }

        /// <summary>
        /// Copies an object into another type through JSON, for example a list of records into a
        /// typed list.
        /// </summary>
        public static T CloneAs<T>(this object item)
        {
            return JToken.FromObject(item, Serializer).ToObject<T>(Serializer);
        }

        /// <summary>
        /// The object's serialized properties by their camelCase names.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, object>> ToDictionary(object item)
        {
            return JObject.FromObject(item, Serializer).Properties()
                .Select(p => new KeyValuePair<string, object>(p.Name, p.Value is JValue v ? v.Value : p.Value));
        }
    }

    public static class BusinessExtensions
    {
        /// <summary>
        /// A copy ordered by key that keeps the dictionary's comparer.
        /// </summary>
        public static Dictionary<string, object> SortDictionary(this Dictionary<string, object> dictionary)
        {
            var sorted = new Dictionary<string, object>(dictionary.Comparer);
            foreach (var kv in dictionary.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                sorted.Add(kv.Key, kv.Value);
            return sorted;
        }

        /// <summary>
        /// Drops the input-mask characters, so "(555) 123-4567" gives "5551234567".
        /// </summary>
        public static string StripMask(this string value)
        {
            return new string(value.Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// "SAINT LOUIS" gives "Saint Louis".
        /// </summary>
        public static string ToProperCase(this string value)
        {
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());
        }
    }
}

namespace LWP.Business.Entity
{
    /// <summary>
    /// A core record: its portal Key and the keys it has in each client system.
    /// </summary>
    public class EntityRecord
    {
        public virtual string Prefix => "";
        public string Key { get; set; }
        public DateTime CreationDate { get; set; }
        public bool NeedsReSynced { get; set; }
        public Dictionary<string, string> KeysAsDictionary { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The record's key in the client system, or "" when it has none.
        /// </summary>
        public string GetKey(string clientId)
        {
            return KeysAsDictionary.TryGetValue(clientId, out var key) && key != null ? key : "";
        }

        public void UpsertKey(string clientId, string clientKey)
        {
            KeysAsDictionary[clientId] = clientKey;
        }
    }

    public class FormModelInfo
    {
        /// <summary>
        /// JSON of the form's fields by name.
        /// </summary>
        public string Fields { get; set; }
    }

    public class ModelFieldInfo
    {
        public string Type { get; set; }
        public ModelFieldOptions Options { get; set; }
        public ModelDataParams DataParams { get; set; }
        public List<ModelLookupField> LookupFields { get; set; }
    }

    public class ModelFieldOptions
    {
        public string Label { get; set; }
    }

    public class ModelDataParams
    {
        public string DataRequestKey { get; set; }
    }

    public class ModelLookupField
    {
        public string EntityField { get; set; }
    }
}

namespace LWP.Business.DataRequest
{
    public class DataRequest
    {
        public string Key { get; set; }
        public string RepoName { get; set; }
    }
}
