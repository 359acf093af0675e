// Stand-in for the maker's CORE library (repository items, queries, synchronizing contracts,
// responses, logging and settings types), which is not available. Only the members the plug-in
// calls are here; CoreConnectionV8 is in CoreConnectionV8.cs.
using LWP.Business.Entity;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CORE.Repositories
{
    public abstract class BaseRepositoryItem : EntityRecord
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IndexPropertyAttribute : Attribute
    {
        public IndexPropertyAttribute(bool value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NoJournalAttribute : Attribute
    {
    }

    /// <summary>
    /// One page of a query: Filters are all met; PageNumber counts from 1; NumberPerPage 0 means
    /// every match.
    /// </summary>
    public class QueryFilterInfo
    {
        public string ResourceName { get; set; }
        public int NumberPerPage { get; set; }
        public int PageNumber { get; set; }
        public bool UseFacilityAccess { get; set; }
        public bool UseHotDate { get; set; }
        public List<QueryFieldFilterInfo> Filters { get; set; } = new List<QueryFieldFilterInfo>();
    }

    public class QueryFieldFilterInfo
    {
        public string FieldName { get; set; }
        public string Operator { get; set; }
        public object Value { get; set; }

        public static QueryFieldFilterInfo EqualsValue(string fieldName, object value)
        {
            return new QueryFieldFilterInfo { FieldName = fieldName, Operator = "=", Value = value };
        }

        public static QueryFieldFilterInfo IsNotNull(string fieldName)
        {
            return new QueryFieldFilterInfo { FieldName = fieldName, Operator = "IsNotNull" };
        }

        /// <summary>
        /// The field is found whatever its case; an enum value matches its number.
        /// </summary>
        public bool Matches(JObject record)
        {
            var token = record.GetValue(FieldName, StringComparison.OrdinalIgnoreCase) ?? JValue.CreateNull();
            if (Operator == "IsNotNull") return token.Type != JTokenType.Null;
            var value = Value == null ? JValue.CreateNull() : JToken.FromObject(Value);
            return JToken.DeepEquals(token, value);
        }
    }

    public class QueryResult
    {
        public IEnumerable<object> Data { get; set; } = new List<object>();
        public long TotalItems { get; set; }
    }
}

namespace CORE.Synchronizing
{
    using CORE.Interfaces;
    using CORE.Support;

    public interface IClientSynchronizer
    {
    }

    /// <summary>
    /// What the host hands the plug-in in Setup.
    /// </summary>
    public class ClientSynchronizerSetup
    {
        public string AppId { get; set; }
        public SynchronizerSettings Settings { get; set; }
        public CoreConnectionV8 CoreConnection { get; set; }
        public ILogger Logger { get; set; }
    }

    public class SynchronizerSettings
    {
        public string JournalLocation { get; set; }
        public int AllowedProcessorCount { get; set; }
        public string SlackUserName { get; set; }
        public string SlackHook { get; set; }
        public bool UseProxy { get; set; }
    }

    /// <summary>
    /// What a step did and what went wrong, with a trace of its events.
    /// </summary>
    public class SynchronizeProcessInfo
    {
        /// <summary>
        /// Takes the journal being processed; the stand-in keeps nothing of it.
        /// </summary>
        public SynchronizeProcessInfo(JournalIndex journal)
        {
        }

        public string StepName { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public object RequestObject { get; set; }
        public object ResponseObject { get; set; }
        public string ClientKey { get; set; }
        public bool HasError { get; set; }
        public List<string> Events { get; } = new List<string>();

        public void LogEvent(string message)
        {
            lock (Events) Events.Add(message);
        }
    }

    public class JournalIndex
    {
        public string CrudAction { get; set; }
        public string RepoName { get; set; }
        public string ItemKey { get; set; }
        public string ItemLocation { get; set; }
        public string JournalRecordKey { get; set; }
        public int Priority { get; set; }
        public DateTime Stamp { get; set; }
        public string LastError { get; set; }
    }

    /// <summary>
    /// A journal as it is saved; its Title names the file, one per item.
    /// </summary>
    public class JournalRecord : JournalIndex
    {
        public string Title => RepoName + "." + ItemKey;
        public string From { get; set; }
        public string To { get; set; }
        public string JournalFilePath { get; set; }
    }

    public class RunnerInfo
    {
    }
}

namespace CORE.RequestAndResponses
{
    public class KeyResponse
    {
        public bool Compete { get; set; }
        public string UniqueId { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Nothing was done, so there is no key.
        /// </summary>
        public static KeyResponse NoKey()
        {
            return new KeyResponse { Compete = false };
        }
    }

    public class MessageResponse
    {
        public bool IsGood { get; set; }
        public string Message { get; set; }

        public static MessageResponse IsSuccessful()
        {
            return new MessageResponse { IsGood = true };
        }
    }
}

namespace CORE.Interfaces
{
    public interface ILogger
    {
        void LogError(string message);
        void LogError(Exception ex);
        void LogEvent(string message);
        void LogMessage(string message);
    }

    public interface ILogManager
    {
    }
}

namespace CORE.Settings
{
    public class LogSettings
    {
    }

    public class ProxySettings
    {
        public string Url { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}

namespace CORE.Exceptions
{
    /// <summary>
    /// An error the client system answered with.
    /// </summary>
    public class ClientException : Exception
    {
        public ClientException(string message) : base(message)
        {
        }

        public static ClientException Fill(string clientId, string message, string clientMessage)
        {
            return new ClientException($"{message} {clientId} answered: {clientMessage}");
        }
    }
}
