/*
 * Tests the sync plug-in's command and marker-file work: the per-facility resync command,
 * reconversion of flagged orders, the one-time reset of synchronized facilities, and the retry of
 * error journals. Most tests build a fresh Lab and write a command or marker file beside the
 * assembly. They then call Scan and check core, the marker files and the RESYNCFACILITY logs. Work
 * started by a command keeps running after Scan returns, so tests poll the static
 * Common.Processors until none reports StillRunning. Because that list and the Logs folder outlive
 * a test, tests wait for the list to drain and delete the logs they leave.
 */
using CORE.Repositories;
using CysaFen;
using CysaFen.SyncSide;
using CysaFen.SyncSide.Processors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class CommandTests
{
    /// <summary>
    /// Whether this file still exists after a Scan tells the tests whether the command was taken or
    /// left waiting.
    /// </summary>
    static readonly string CommandFile = Lab.AppFile("RESYNCFACILITY.COMMAND");

    [Fact]
    public void ResyncFacilityCommandBringsThatFacilitysOrdersIntoCore()
    {
        var lab = Installed();
        var f1 = lab.ActiveFacility("F1");
        lab.ActiveFacility("F2");
        Command(f1.Key);

        // Inside the lock the run has started but cannot finish. The command file is already
        // consumed, RESYNCFACILITY.ACTIVE marks the run, and Assert.Single requires exactly one
        // processor in the list.
        lock (lab.Lims.Data)
        {
            // The LIMS is held busy, so the run cannot end yet.
            lab.Scan();
            Assert.False(File.Exists(CommandFile));
            Assert.True(File.Exists(Lab.AppFile("RESYNCFACILITY.ACTIVE")));
            Assert.True(Assert.Single(Common.Processors).StillRunning);
        }
        // Leaving the lock lets the run finish. The wait is needed because the run carries on
        // after Scan has returned.
        Lab.WaitFor(() => Common.Processors.All(p => !p.StillRunning));

        // The null-conditional lookup turns a missing order into a failed Assert.Equal instead of
        // a NullReferenceException.
        Assert.Equal("FOLD5001", (string)lab.ByClientKey("TestOrder", "5001")?["specimenId"]);
        Assert.Null(lab.ByClientKey("TestOrder", "5002"));
        Assert.False(Directory.Exists(lab.Settings.JournalLocation));
        Assert.False(File.Exists(Lab.AppFile("RESYNCFACILITY.ACTIVE")));
        Assert.Contains("Task Completed", File.ReadAllText(Log("Completed")));
        // Logs sit in Common.AppPath/Logs and persist between tests, so each test clears the
        // RESYNCFACILITY ones it produced.
        DeleteLogs();
    }

    [Fact]
    public void EachRunOfTheCommandKeepsItsOwnCompletedLog()
    {
        var lab = Installed();
        var f1 = lab.ActiveFacility("F1");
        // Each pass waits for its processor to end before writing the next command, so the three
        // runs never overlap.
        for (var i = 0; i < 3; i++)
        {
            Command(f1.Key);
            lab.Scan();
            Lab.WaitFor(() => Common.Processors.All(p => !p.StillRunning));
        }

        // The first run takes the plain log name. Later runs get (1) and (2) added instead of
        // overwriting it.
        Assert.True(File.Exists(Log("Completed")));
        Assert.True(File.Exists(Log("Completed(1)")));
        Assert.True(File.Exists(Log("Completed(2)")));
        DeleteLogs();
    }

    [Fact]
    public void ACommandWaitsWhileEveryProcessorSlotIsTaken()
    {
        var lab = Installed();
        var f1 = lab.ActiveFacility("F1");
        // A single unfinished Busy processor is expected to be enough to hold back the command.
        var busy = new Busy();
        Common.Processors.Add(busy);
        Command(f1.Key);

        // While Busy runs, Scan leaves the command file in place and adds nothing to
        // Common.Processors.
        lab.Scan();
        Assert.True(File.Exists(CommandFile));
        Assert.Equal(new IProcessor[] { busy }, Common.Processors);

        // Once Busy reports done, the next Scan drops it from the list and takes the command.
        busy.Done = true;
        lab.Scan();
        Assert.False(File.Exists(CommandFile));
        Assert.DoesNotContain(busy, Common.Processors);
        Lab.WaitFor(() => Common.Processors.All(p => !p.StillRunning));
        DeleteLogs();
    }

    /// <summary>
    /// An empty key is refused with MissingFieldException and an unknown key with
    /// MissingMemberException. A retired facility is refused with NotImplementedException.
    /// </summary>
    [Theory]
    [InlineData("", typeof(MissingFieldException))]
    [InlineData("FAC999999", typeof(MissingMemberException))]
    [InlineData(null, typeof(NotImplementedException))]
    public void ACommandForAMissingOrInactiveFacilityIsRefused(string key, Type refusal)
    {
        var lab = Installed();
        // InlineData cannot hold a key made at run time, so null stands for a retired facility
        // created here.
        key ??= lab.Core.Upsert("Facility", new FacilityInfo { Name = "Old", InternalStatus = PortalStatus.Retired }).Key;
        Command(key);

        // The refusal is raised by GetNextJournals itself, and no processor is added.
        Assert.IsType(refusal, Record.Exception(() => lab.PlugIn.GetNextJournals()));
        Assert.Empty(Common.Processors);
        // Deleting the command file keeps it away from the next test's scan.
        File.Delete(CommandFile);
    }

    /// <summary>
    /// Order 5001 has a LIMS row and is converted again to FOLD5001. Order 5003 and an order with
    /// no client key keep "stale". All three lose the NeedsReSynced flag.
    /// </summary>
    [Theory]
    [InlineData("5001", "FOLD5001")]
    [InlineData("5003", "stale")]
    [InlineData("", "stale")]
    public void FlaggedOrdersAreConvertedAgainAndTheFlagCleared(string limsKey, string specimenId)
    {
        var lab = Installed();
        lab.ActiveFacility("F1");
        var order = new TestOrderInfo { NeedsReSynced = true, SpecimenId = "stale" };
        if (limsKey != "") order.UpsertKey(Lab.ClientId, limsKey);
        var key = lab.Core.Upsert("TestOrder", order).Key;

        lab.Scan();

        var stored = lab.Core.Get<TestOrderInfo>("TestOrder", key);
        Assert.False(stored.NeedsReSynced);
        Assert.Equal(specimenId, stored.SpecimenId);
        // One TestOrder in total shows the flagged order was updated in place, not stored a second
        // time.
        Assert.Equal(1, lab.Core.Query("TestOrder").TotalItems);
    }

    [Fact]
    public void AFlaggedOrderThatFailsKeepsItsFlagAndTheRunEnds()
    {
        var lab = Installed();
        lab.ActiveFacility("F1");
        // The first receiving row belongs to order 5001. Changing its patient client key makes
        // that order's conversion fail.
        lab.Lims.Data.Tables["CENTRALRECEIVING"].Rows[0]["PatientClientKey"] = "3999";
        var order = new TestOrderInfo { NeedsReSynced = true };
        order.UpsertKey(Lab.ClientId, "5001");
        var key = lab.Core.Upsert("TestOrder", order).Key;

        lab.Scan();

        // The flag survives the failure, and Scan still returns.
        Assert.True(lab.Core.Get<TestOrderInfo>("TestOrder", key).NeedsReSynced);
    }

    [Fact]
    public void ResyncActiveFacilitiesClearsDataSynchronizedOnceAndRedoesTheFirstTimeLoad()
    {
        var lab = new Lab();
        // Both load markers exist up front so the test can see the reset remove them.
        File.WriteAllText(Lab.AppFile("AllFirstTime.Synchronization.Complete"), "{}");
        File.WriteAllText(Lab.AppFile("TestOrder.Synchronization.Complete"), "{}");
        Synchronized(lab, "F1");
        Synchronized(lab, "F2");

        lab.Scan();

        var synchronized = new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.EqualsValue("DataSynchronized", true) };
        // After one scan no facility is DataSynchronized, both load markers and the reset's
        // pending file are gone, and the Complete file names each facility it reset.
        Assert.Null(lab.Core.FirstOrDefault("Facility", synchronized));
        Assert.False(File.Exists(Lab.AppFile("TestOrder.Synchronization.Complete")));
        Assert.False(File.Exists(Lab.AppFile("AllFirstTime.Synchronization.Complete")));
        Assert.False(File.Exists(Lab.AppFile("_ResyncActiveFacilities.Pending")));
        Assert.Contains("\"Facility F2\" has been reset!", File.ReadAllText(Lab.AppFile("ResyncActiveFacilities.Complete")));

        // The reset runs only once. With its Complete file on disk, a facility synchronized
        // afterwards keeps its flag through the next scan.
        File.WriteAllText(Lab.AppFile("AllFirstTime.Synchronization.Complete"), "{}");
        var f3 = Synchronized(lab, "F3");
        lab.Scan();
        Assert.True(lab.Core.Get<FacilityInfo>("Facility", f3.Key).DataSynchronized);
    }

    [Fact]
    public void ErrorJournalsAreRetriedOncePerProcess()
    {
        var lab = Installed();
        // Error journals go into both the PORTAL folder and the client's folder, each as a .ERROR
        // file with a .ERRORINFO file beside it.
        var portal = Directory.CreateDirectory(Path.Combine(lab.Settings.JournalLocation, "PORTAL")).FullName;
        var client = Directory.CreateDirectory(Path.Combine(lab.Settings.JournalLocation, Lab.ClientId)).FullName;
        foreach (var file in new[] { Path.Combine(portal, "a"), Path.Combine(client, "b") })
        {
            File.WriteAllText(file + ".ERROR", "journal");
            File.WriteAllText(file + ".ERRORINFO", "error");
        }

        // The scan renames each .ERROR back to .Journal and removes the .ERRORINFO, leaving one
        // file per folder.
        lab.Scan();
        Assert.Equal(new[] { "a.Journal" }, Directory.GetFiles(portal).Select(Path.GetFileName));
        Assert.Equal(new[] { "b.Journal" }, Directory.GetFiles(client).Select(Path.GetFileName));
        Assert.True(File.Exists(Lab.AppFile("ResetErrorJournals.Completed")));

        // A new error journal is not retried by the same Lab's next scan.
        File.WriteAllText(Path.Combine(portal, "c.ERROR"), "journal");
        lab.Scan();
        Assert.True(File.Exists(Path.Combine(portal, "c.ERROR")));

        // A fresh Lab, pointed at the same journal folder, retries it on its own scan.
        var next = Installed();
        next.Settings.JournalLocation = lab.Settings.JournalLocation;
        next.Scan();
        Assert.True(File.Exists(Path.Combine(portal, "c.Journal")));
        Directory.Delete(lab.Settings.JournalLocation, true);
    }

    [Fact]
    public void BackendResyncProcessorSetsUpItsTranslatorsInTheSharedTable()
    {
        var lab = new Lab(setup: false);

        // Starting the processor alone fills lab.PlugIn.Translators, with keys in this order.
        new BackendResyncProcessor().Start();

        Assert.Equal(new[] { "StaticData", "Test", "Facility", "Contact", "Patient", "TestOrder", "Report" }, lab.PlugIn.Translators.Keys);
        // The lower-case key finds the TestOrder translator, so the table's keys compare without
        // regard to case.
        Assert.IsType<CysaFen.SyncSide.Translators.TestOrder>(lab.PlugIn.Translators["testorder"]);
    }

    /// <summary>
    /// Gives a Lab marked installed, with no RESYNCFACILITY logs left over from earlier tests.
    /// </summary>
    static Lab Installed()
    {
        var lab = new Lab();
        Lab.MarkInstalled();
        DeleteLogs();
        return lab;
    }

    /// <summary>
    /// Writes {"FacilityKey":"&lt;key&gt;"}. An empty key gives an empty string value.
    /// </summary>
    static void Command(string facilityKey) => File.WriteAllText(CommandFile, "{\"FacilityKey\":\"" + facilityKey + "\"}");

    /// <summary>
    /// For example, Log("Completed(1)") gives Logs/RESYNCFACILITY.Completed(1) under
    /// Common.AppPath.
    /// </summary>
    static string Log(string extension) => Path.Combine(Common.AppPath, "Logs", "RESYNCFACILITY." + extension);

    static void DeleteLogs()
    {
        var logs = Path.Combine(Common.AppPath, "Logs");
        if (Directory.Exists(logs))
            foreach (var file in Directory.GetFiles(logs, "RESYNCFACILITY.*"))
                File.Delete(file);
    }

    /// <summary>
    /// Creates an active facility already marked DataSynchronized and keyed by the client id. Its
    /// name "Facility &lt;id&gt;" is the text the reset log quotes.
    /// </summary>
    static FacilityInfo Synchronized(Lab lab, string rasClientId)
    {
        var facility = new FacilityInfo { Name = "Facility " + rasClientId, InternalStatus = PortalStatus.Active, DataSynchronized = true };
        facility.UpsertKey(Lab.ClientId, rasClientId);
        return lab.Core.Upsert("Facility", facility);
    }

    /// <summary>
    /// Stays running until Done is set, so a test can hold a processor slot and free it when it
    /// chooses.
    /// </summary>
    class Busy : IProcessor
    {
        public bool Done { get; set; }
        public bool StillRunning => !Done;
        public Task StartAsync() => Task.CompletedTask;
        public void Stop() { }
        public void VerifyStart() { }
    }
}
