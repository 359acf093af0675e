/*
 * Tests the first-time load that copies LIMS data into core one repository at a time. Each test
 * sets up facilities, LIMS rows or progress files, then runs Scan or SynchronizeAllData directly.
 * Results are read back through ClientKeys. Progress lives in files beside the assembly: a
 * "_<name>.Synchronization.Pending" file while a load runs and "<name>.Synchronization.Complete"
 * once it has finished.
 */
using CysaFen;
using CysaFen.SyncSide;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

public class FirstTimeLoadTests
{
    [Fact]
    public void TheFirstScanLoadsTheLimsIntoCoreAndMarksTheLoadComplete()
    {
        var lab = new Lab();
        // The one-time facility reset has run; it would otherwise clear the markers while the orders load.
        File.WriteAllText(Lab.AppFile("ResyncActiveFacilities.Complete"), "");
        var f1 = lab.ActiveFacility("F1");
        // The final report of order 5001 cannot be decoded, so storing that order fails.
        lab.Lims.Data.Tables["DOCUMENTS"].Rows[0]["DOCUMENT"] = "not base64!";
        // Contact 102 is then on no order, so only the contact load can bring it.
        lab.Lims.Data.Tables["FOLDERCONTACTS"].Rows.RemoveAt(1);

        lab.Scan();
        // The load carries on after Scan returns, so the test waits for the overall Complete
        // marker.
        Lab.WaitFor(() => File.Exists(Lab.AppFile("AllFirstTime.Synchronization.Complete")));

        Assert.Equal("Facility F1", (string)lab.ByClientKey("Facility", "F1")["name"]);
        Assert.True((bool)lab.ByClientKey("Facility", "F1")["dataSynchronized"]);
        Assert.Equal((int)PortalStatus.NotInLims, (int)lab.ByClientKey("Facility", "F2")["internalStatus"]);
        Assert.Equal(f1.Key, (string)lab.ByClientKey("Facility", "[env]701")["parentFacilityKey"]);
        Assert.Null(lab.ByClientKey("Facility", "[env]702"));
        Assert.Equal(new[] { "HCV ANTIBODY", "INFLUENZA A/B PCR", "SARS-COV-2 PCR" }, ClientKeys(lab, "Test"));
        Assert.Equal(new[] { "101", "102" }, ClientKeys(lab, "Contact"));
        Assert.Equal(new[] { "3001", "3003" }, ClientKeys(lab, "Patient"));
        Assert.Equal(new[] { "5001" }, ClientKeys(lab, "TestOrder"));
        // The failed order is left as a PORTAL journal whose LastError names the FormatException.
        Assert.Contains("FormatException", JsonConvert.DeserializeObject<CORE.Synchronizing.JournalRecord>(
            File.ReadAllText(Path.Combine(lab.Settings.JournalLocation, "PORTAL", "TestOrder.5001.Journal"))).LastError);
        // Every repository, SamplePoint included, gets its own Complete marker, and the overall
        // pending file is removed.
        foreach (var name in new[] { "Facility", "Test", "Contact", "Patient", "SamplePoint", "TestOrder" })
            Assert.True(File.Exists(Lab.AppFile(name + ".Synchronization.Complete")), name);
        Assert.False(File.Exists(Lab.AppFile("_AllFirstTime.Synchronization.Pending")));
    }

    [Fact]
    public void AResumedPatientLoadSkipsTheFacilitiesItHadFinished()
    {
        var lab = new Lab();
        var f1 = lab.ActiveFacility("F1");
        var f2 = lab.ActiveFacility("F2");
        // This Patient load last reported half an hour ago, well past ten minutes, so this run
        // takes it over with F1 already done.
        var stopped = new FirstTimeSyncInfo("Patient") { LastReported = DateTime.Now.AddMinutes(-30) };
        stopped.FacilitiesCompleted.Add(f1.Key);
        File.WriteAllText(Lab.AppFile("_Patient.Synchronization.Pending"), JsonConvert.SerializeObject(stopped));

        lab.PlugIn.SynchronizeAllData("Patient");

        // The resumed run works through F2 alone, bringing only patient 3002, and appends F2 after
        // F1 in the completed list.
        Assert.Equal(new[] { "3002" }, ClientKeys(lab, "Patient"));
        Assert.Equal(new[] { f1.Key, f2.Key }, FirstTimeSyncInfo.Load("Patient").FacilitiesCompleted);
    }

    /// <summary>
    /// A Completed order keeps its core outcome "Kept". An InProcess order is converted again and
    /// picks up "Negative". The facility is marked synchronized in both cases.
    /// </summary>
    [Theory]
    [InlineData(TestOrderStatus.Completed, "Kept")]
    [InlineData(TestOrderStatus.InProcess, "Negative")]
    public void AnOrderAlreadyInCoreIsLoadedAgainUnlessCompleted(TestOrderStatus status, string outcome)
    {
        var lab = new Lab();
        var f1 = lab.ActiveFacility("F1");
        var order = new TestOrderInfo { Status = status, Outcome = "Kept", FacilityKey = f1.Key };
        order.UpsertKey(Lab.ClientId, "5001");
        lab.Core.Upsert("TestOrder", order);

        lab.PlugIn.SynchronizeAllData("TestOrder");

        Assert.Equal(outcome, (string)lab.ByClientKey("TestOrder", "5001")["outcome"]);
        Assert.True((bool)lab.ByClientKey("Facility", "F1")["dataSynchronized"]);
    }

    [Fact]
    public void FacilitiesPastTheFirstPageAreLoadedToo()
    {
        var lab = new Lab();
        // Three hundred active facilities without LIMS keys are created before F1, so F1's order
        // is found only if the load pages past the first page of facilities.
        for (var i = 0; i < 300; i++) lab.Core.Upsert("Facility", new FacilityInfo { InternalStatus = PortalStatus.Active });
        lab.ActiveFacility("F1");

        lab.PlugIn.SynchronizeAllData("TestOrder");

        Assert.Equal(new[] { "5001" }, ClientKeys(lab, "TestOrder"));
    }

    /// <summary>
    /// Lists each item's key under the client id, sorted, so the checks do not depend on query
    /// order.
    /// </summary>
    private static string[] ClientKeys(Lab lab, string repoName)
    {
        return lab.Core.Query(repoName).Data.Select(r => (string)((JObject)r)["keysAsDictionary"][Lab.ClientId]).OrderBy(k => k).ToArray();
    }
}
