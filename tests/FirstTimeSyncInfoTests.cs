using CysaFen.SyncSide;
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
}
