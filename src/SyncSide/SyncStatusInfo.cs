/*
 * Plain data holder for a sync run's progress: the action called, when it started, last reported
 * and finished, whether it is done, and the facility and key being processed.
 */
using System;
using Newtonsoft.Json;
using LWP.Business;
using CORE.Synchronizing;

namespace CysaFen.SyncSide
{
    public class SyncStatusInfo
    {
        public string CalledAction { get; set; }
        public DateTime LastReportedTime { get; set; }

        public DateTime DateStarted { get; set; }
        public DateTime DateFinished { get; set; }
        public bool IsFinished { get; set; }

        public string CurrentFacility { get; set; }
        public string CurrentKey { get; set; }
    }
}
