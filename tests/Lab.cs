using CORE.Support;
using CORE.Synchronizing;
using CysaFen;
using CysaFen.SyncSide;
using Lims;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
/// The plug-in as the host starts it: the core and LIMS stand-ins on the sample data, the start
/// class and Setup. The plug-in keeps its state in statics and in files beside the assembly, so
/// both are cleared first.
/// </summary>
public class Lab
{
    public const string ClientId = "LAB1";

    public CoreConnectionV8 Core { get; } = new CoreConnectionV8("PORTAL");
    public LimsAccess Lims { get; } = new LimsAccess(Path.Combine(AppContext.BaseDirectory, "sample-lims.json"));
    public ClientDataSynchronizer PlugIn { get; }
    public SynchronizerSettings Settings { get; } = new SynchronizerSettings
    {
        JournalLocation = Path.Combine(Path.GetTempPath(), "syncside-" + Guid.NewGuid().ToString("N")),
        AllowedProcessorCount = 1
    };

    public Lab(bool setup = true)
    {
        Common.Translators.Clear();
        Common.Processors.Clear();
        Common.SyncProcessInfo = null;
        Common.FullSyncInfo = new SyncStatusInfo();
        foreach (var pattern in new[] { "*.Pending", "*.Complete", "*.Completed", "*.COMMAND", "*.ACTIVE", "HOTSTAMP.*", "_NO SYNC.bin" })
            foreach (var file in Directory.GetFiles(Common.AppPath, pattern))
                File.Delete(file);
        PlugIn = new ClientDataSynchronizer(Lims, "support@lab.example");
        if (setup) Setup();
    }

    public void Setup()
    {
        PlugIn.Setup(new ClientSynchronizerSetup { AppId = ClientId, Settings = Settings, CoreConnection = Core, Logger = new Logger("Tests") });
    }

    /// <summary>
    /// A file beside the plug-in's assembly, where it keeps its markers.
    /// </summary>
    public static string AppFile(string name) => Path.Combine(Common.AppPath, name);

    /// <summary>
    /// Marks the one-time jobs as done, as on an installation that has run before.
    /// </summary>
    public static void MarkInstalled()
    {
        File.WriteAllText(AppFile("AllFirstTime.Synchronization.Complete"), "{}");
        File.WriteAllText(AppFile("ResyncActiveFacilities.Complete"), "");
    }

    /// <summary>
    /// Stores the LIMS facility in core as the portal has it once activated: Active and not yet
    /// DataSynchronized.
    /// </summary>
    public FacilityInfo ActiveFacility(string rasClientId)
    {
        var facility = new FacilityInfo { Name = "Facility " + rasClientId, LimsId = rasClientId, InternalType = FacilityType.FacilityBusiness, InternalStatus = PortalStatus.Active };
        facility.UpsertKey(ClientId, rasClientId);
        return Core.Upsert("Facility", facility);
    }

    public JObject ByClientKey(string repoName, string clientKey) => Core.GetByClientKey(repoName, ClientId, clientKey);

    /// <summary>
    /// A change scan as the host runs it, waiting for the re-sync of flagged orders that every
    /// scan starts in the background.
    /// </summary>
    public List<JournalIndex> Scan()
    {
        int before;
        lock (CommandLog.History) before = CommandLog.History.Count;
        var journals = PlugIn.GetNextJournals();
        WaitFor(() =>
        {
            lock (CommandLog.History)
            {
                var runs = CommandLog.History.Skip(before).ToList();
                return runs.Any(r => r.CommandName == "ResyncNeededOrders") && runs.All(r => r.Finished != null);
            }
        });
        return journals;
    }

    /// <summary>
    /// Waits for work the plug-in runs in the background.
    /// </summary>
    public static void WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
        if (!done()) throw new TimeoutException();
    }
}
