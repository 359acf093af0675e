/*
 * Holds settable text fields for an action, repository, table, client and core keys, subject,
 * message and stack, with no logic of its own.
 */
using System;

namespace Dorneto.SyncSide
{
    public class xInformLabPersonalInfo
    {
        public string Action { get; set; }
        public string RepoName { get; set; }
        public string ClientKeyField { get; set; }
        public string TableName { get; set; }
        public string ClientKey { get; set; }
        public string CoreKey { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string Stack { get; set; }
        /// <summary>
        /// Both payloads are typed object, so readers must cast them.
        /// </summary>
        public object RequestObject { get; set; }
        public object ResponseObject { get; set; }
    }
}
