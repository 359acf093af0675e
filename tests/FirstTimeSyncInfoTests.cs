/*
 * Tests FirstTimeSyncInfo, the progress record of one repository's first-time load, stored as JSON
 * in a runner (pending) file or a complete file. Load reads whichever exists. Recording a finished
 * facility writes the runner file, Complete removes the runner file and leaves a record whose
 * Status is "Complete", and Delete removes the complete file. Each test loads once only to learn
 * the two paths, then deletes both files so it starts from a blank record.
 */
using CysaFen.SyncSide;
using Newtonsoft.Json;
using System;
using System.IO;
using Xunit;

public class FirstTimeSyncInfoTests
{
    [Fact]
    public void ProgressIsKeptInThePendingFileUntilCompleted()
    {
        var info = FirstTimeSyncInfo.Load("UnitRepo");
        File.Delete(info.CompleteFile);
        File.Delete(info.RunnerFile);

        info = FirstTimeSyncInfo.Load("UnitRepo");
        Assert.Null(info.Status);
        Assert.False(info.IsStillRunning);

        info.AddToCompletedFacilityList("F1");
        var pending = FirstTimeSyncInfo.Load("UnitRepo");
        Assert.True(File.Exists(info.RunnerFile));
        Assert.True(pending.IsStillRunning);
        Assert.Equal(new[] { "F1" }, pending.FacilitiesCompleted);

        pending.Complete();
        Assert.False(File.Exists(info.RunnerFile));
        Assert.Equal("Complete", FirstTimeSyncInfo.Load("UnitRepo").Status);

        FirstTimeSyncInfo.Delete("UnitRepo");
        Assert.False(File.Exists(info.CompleteFile));
    }

    [Fact]
    public void ARunLoadedFromThePendingFileKeepsLoggingAfterItsEntries()
    {
        var info = FirstTimeSyncInfo.Load("UnitRepo");
        File.Delete(info.CompleteFile);
        File.Delete(info.RunnerFile);
        info = FirstTimeSyncInfo.Load("UnitRepo");
        info.LogEvent("first");
        info.LogEvent("second");

        // A record loaded from the runner file appends to its log: two entries plus one makes
        // three.
        FirstTimeSyncInfo.Load("UnitRepo").LogEvent("third");

        Assert.Equal(3, FirstTimeSyncInfo.Load("UnitRepo").Log.Count);
        File.Delete(info.RunnerFile);
    }

    /// <summary>
    /// A first-time load is left alone while another run reported within ten minutes, and taken
    /// over after that; a complete one never runs again.
    /// </summary>
    [Theory]
    [InlineData("_Test.Synchronization.Pending", 5, false)]
    [InlineData("_Test.Synchronization.Pending", 11, true)]
    [InlineData("Test.Synchronization.Complete", 60, false)]
    public void ALoadRunsUnlessItIsCompleteOrReportedInTheLastTenMinutes(string marker, int minutesAgo, bool runs)
    {
        var lab = new Lab();
        // Writes a record for Test that last reported the given number of minutes ago, as either
        // the pending or the complete marker.
        File.WriteAllText(Lab.AppFile(marker), JsonConvert.SerializeObject(new FirstTimeSyncInfo("Test") { LastReported = DateTime.Now.AddMinutes(-minutesAgo) }));

        lab.PlugIn.SynchronizeAllData("Test");

        // A run brings the three LIMS tests into core. A skipped run leaves none.
        Assert.Equal(runs ? 3 : 0, lab.Core.Query("Test").TotalItems);
    }
}
