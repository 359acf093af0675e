/*
 * Most tests build a fresh Lab over in-memory LIMS tables, edit rows or columns in place to reach
 * a case, then act as the host would. Scan yields the journals; Process marks, converts, upserts,
 * runs the after-step on and archives one of them; ByClientKey reads the result. ConvertOrder
 * calls UpdateCoreJournalItem directly to see a converted order without storing it. The saved hot
 * stamp decides which rows a scan treats as changed, and Touch pushes a row past the LIMS's next
 * stamp so the following scan finds it.
 */
using CORE.Synchronizing;
using CysaFen;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// LIMS changes reaching core: the change scan, journal processing as the host does it, and the
/// journal housekeeping.
/// </summary>
public class JournalTests
{
    static readonly string StampFile = Lab.AppFile("HOTSTAMP." + Lab.ClientId + ".bin");
    /// <summary>
    /// The release time the tests place after "Negative|" in OutcomePending and expect back as
    /// DateCompleted.
    /// </summary>
    static readonly DateTime Released = new DateTime(2026, 12, 3, 13, 0, 0);

    [Fact]
    public void ScanGivesAJournalForEveryRowChangedSinceTheSavedStamp()
    {
        var lab = new Lab();
        Lab.MarkInstalled();
        // A saved stamp of 0 makes every row count as changed.
        File.WriteAllText(StampFile, "{\"Hot\":0}");

        var journals = lab.Scan();

        // Grouping by repo, table and priority puts the routing and the order of keys into one
        // string. TestOrder keys repeat, one journal each time.
        Assert.Equal("Facility/RASCLIENTS/100:F1 F2 F3, Contact/RASCLIENTCONTACTSEXT/200:101 102 103 104 105, "
            + "Patient/PATIENTS/300:3001 3002 3003, TestOrder/CENTRALRECEIVING/800:5001 5002 5003 5001 5002 5003 5001 5002 5001 5002, "
            + "CollectionFacility/ENVSAMPLEPOINTS/100:[env]701 [env]702",
            string.Join(", ", journals.GroupBy(j => $"{j.RepoName}/{j.ItemLocation}/{j.Priority}").Select(g => g.Key + ":" + string.Join(" ", g.Select(j => j.ItemKey)))));
        Assert.All(journals, j => Assert.Equal(j.ItemKey, j.JournalRecordKey));
        // The stamp advances to 66, and a second scan from there finds nothing.
        Assert.Equal(66L, SavedStamp());
        Assert.Empty(lab.Scan());
    }

    [Fact]
    public void StampComesFromTheLimsAndMovesOnlyWhenSomethingWasFound()
    {
        var lab = new Lab();
        Lab.MarkInstalled();
        // With "_NO SYNC.bin" present, GetNextJournals gives nothing and saves no stamp. The
        // finally block removes the file even if an assert fails.
        File.WriteAllText(Lab.AppFile("_NO SYNC.bin"), "");
        try
        {
            Assert.Empty(lab.PlugIn.GetNextJournals());
            Assert.False(File.Exists(StampFile));
        }
        finally
        {
            File.Delete(Lab.AppFile("_NO SYNC.bin"));
        }

        // With no saved stamp, the first scan returns no journals but saves the LIMS's stamp of
        // 66.
        Assert.Empty(lab.Scan());
        Assert.Equal(66L, SavedStamp());

        // A touched TESTS row gives no journal and leaves the stamp unchanged.
        Touch(lab, "TESTS", 0);
        Assert.Empty(lab.Scan());
        Assert.Equal(66L, SavedStamp());

        // A touched PATIENTS row gives one journal, and the saved stamp moves on to 68.
        Touch(lab, "PATIENTS", 2);
        Assert.Equal("Patient 3003", string.Join(", ", lab.Scan().Select(j => j.RepoName + " " + j.ItemKey)));
        Assert.Equal(68L, SavedStamp());
    }

    [Fact]
    public void ALimsThatGivesNoStampOnALaterScanGivesNoJournals()
    {
        var lab = new Lab();
        Lab.MarkInstalled();
        Assert.Empty(lab.Scan());

        // With every table empty the LIMS has no stamp to give, so the scan returns nothing and 66
        // stays saved.
        foreach (DataTable table in lab.Lims.Data.Tables) table.Rows.Clear();

        Assert.Empty(lab.Scan());
        Assert.Equal(66L, SavedStamp());
    }

    [Theory]
    [InlineData("Facility", "F1", "name", "Riverside Clinic")]
    [InlineData("CollectionFacility", "[env]701", "name", "Riverside Drive-Up")]
    [InlineData("Contact", "101", "npi", "1234567890")]
    [InlineData("Patient", "3001", "gender", "Female")]
    [InlineData("Report", "8001", "typeOfReport", "Final")]
    [InlineData("OrderResult", "9002", "alertText", "Abnormal")]
    [InlineData("StaticData", "F", "display", "Female")]
    [InlineData("Test", "HCV ANTIBODY", "testGroup", "Serology")]
    public void AJournalStoresTheLimsRowInCore(string repo, string key, string field, string value)
    {
        var lab = LabWithOrder();

        Assert.NotNull(Process(lab, repo, key));

        // The field is read from the repository the translator names, which need not match the
        // journal's repo name. Each journal is marked processing and then archived exactly once.
        Assert.Equal(value, (string)lab.ByClientKey(lab.PlugIn.Translators[repo].RepoName, key)[field]);
        Assert.Equal(new[] { key }, lab.Lims.ProcessingJournals);
        Assert.Equal(new[] { key }, lab.Lims.ArchivedJournals);
    }

    [Theory]
    [InlineData("Facility", "F9")]
    [InlineData("Contact", "103")]
    [InlineData("Report", "8002")]
    [InlineData("SupplyOrder", "9502")]
    [InlineData("Shipment", "1")]
    public void NoRowNoOrderOrNoTranslatorGivesNothingToStore(string repo, string key)
    {
        var lab = LabWithOrder();

        // The cases cover a key with no LIMS row, an order not in core, and a repo without a
        // translator. Each gives null instead of an item.
        Assert.Null(lab.PlugIn.UpdateCoreJournalItem(Journal(repo, key), new JObject()));
    }

    [Fact]
    public void AnUnchangedSupplyOrderGivesNothingToStore()
    {
        var lab = LabWithOrder();

        // Passing the supply order exactly as core holds it gives null when nothing has changed.
        Assert.Null(lab.PlugIn.UpdateCoreJournalItem(Journal("SupplyOrder", "9501"), lab.ByClientKey("SupplyOrder", "9501")));
    }

    [Fact]
    public void APatientJournalDropsRacesTheLimsRowNoLongerHolds()
    {
        var lab = LabWithOrder();
        var patient = lab.ByClientKey("Patient", "3001").ToObject<PatientInfo>();
        // Core is given two races. The LIMS row holds only White, so Race ends as White and
        // RacesString as empty.
        patient.Races = new List<string> { "White", "Black or African American" };
        lab.Core.Upsert("Patient", patient);

        var stored = Process(lab, "Patient", "3001").ToObject<PatientInfo>();

        Assert.Equal(("White", ""), (stored.Race, stored.RacesString));
    }

    [Fact]
    public void APatientsBirthDateKeepsItsDayWhereTheServiceRunsAheadOfUtc()
    {
        var lab = LabWithOrder();
        // The stored date of birth must still read as the LIMS day while the machine's zone is
        // ahead of UTC.
        InZone("Asia/Tokyo", () => Assert.Equal(new DateTime(1980, 4, 12).ToShortDateString(), (string)Process(lab, "Patient", "3001")["dateOfBirth"]));
    }

    [Fact]
    public void AnOrderJournalBringsItsPatientContactsTestsReportAndResults()
    {
        var lab = LabWithOrder();
        var rows = lab.Lims.Data.Tables["CENTRALRECEIVING"];
        // These two columns are added to the receiving table so the order can carry an
        // investigation id and code.
        rows.Columns.Add("InvestigationId");
        rows.Columns.Add("InvestigationCode");
        rows.Rows[0]["InvestigationId"] = "INV-1";
        rows.Rows[0]["InvestigationCode"] = "OB-7";

        var key = (string)Process(lab, "TestOrder", "5001")["key"];

        var order = lab.ByClientKey("TestOrder", "5001");
        var info = order.ToObject<TestOrderInfo>();
        Assert.Equal(("ACC-5001", "INV-1", "OB-7"), (info.LimsAccessionId, info.InvestigationId, info.InvestigationCode));
        Assert.Equal((string)lab.ByClientKey("Patient", "3001")["key"], info.PatientKey);
        Assert.Equal((string)lab.ByClientKey("Contact", "101")["key"], info.PhysicianKey);
        Assert.Equal((string)lab.ByClientKey("Contact", "102")["key"], info.ContactKey);
        Assert.Equal(new object[] { "SARS-COV-2 PCR" }, info.Tests);
        Assert.Equal("Molecular", (string)lab.ByClientKey("Test", "SARS-COV-2 PCR")["testGroup"]);
        var report = Assert.Single(lab.Core.Query("Reporting").Data.Cast<JObject>());
        Assert.Equal(key, (string)report["attachedToKey"]);
        // Processing the report's own journal against the stored report also yields an item.
        Assert.NotNull(lab.PlugIn.UpdateCoreJournalItem(Journal("Reporting", "8001"), report));
        Assert.Equal(key, (string)lab.ByClientKey("OrderResult", "9001")["orderKey"]);
        Assert.Equal((TestOrderStatus.Released, "Negative"), (info.Status, info.Outcome));
    }

    [Fact]
    public void ANewReportForAnOrderInCoreReachesCoreThroughTheOrderJournal()
    {
        var lab = LabWithOrder();
        Lab.MarkInstalled();
        var key = (string)Process(lab, "TestOrder", "5001")["key"];
        // The stored order plus an empty scan leave no pending change. A copied report row with a
        // new ORIGREC, then touched, becomes the only change.
        Assert.Empty(lab.Scan());
        var reports = lab.Lims.Data.Tables["RR_REPORT_DELIVERY_QUEUE"];
        reports.Rows.Add(reports.Rows[0].ItemArray)["ORIGREC"] = "8003";
        Touch(lab, "RR_REPORT_DELIVERY_QUEUE", reports.Rows.Count - 1);

        // Scan gives exactly one journal, and processing it attaches report 8003 to the stored
        // order.
        var journal = Assert.Single(lab.Scan());
        Process(lab, journal.RepoName, journal.ItemKey);

        Assert.Equal(key, (string)lab.ByClientKey("Reporting", "8003")["attachedToKey"]);
    }

    [Fact]
    public void AReportSentMoreThanEightHoursAgoIsOldWhateverTheMachinesZone()
    {
        var lab = LabWithOrder();
        var sent = DateTime.UtcNow.AddHours(-12);
        var report = lab.Lims.Data.Tables["RR_REPORT_DELIVERY_QUEUE"].Rows[0];
        // The send time is twelve hours ago in UTC, written as date and time strings. Etc/GMT+10
        // is ten hours behind UTC, so read as local time there the strings would be only two hours
        // old, under the eight-hour limit.
        report["SENT_DATE"] = sent.ToString("yyyy-MM-dd");
        report["SENT_TIME"] = sent.ToString("HH:mm");
        InZone("Etc/GMT+10", () => Process(lab, "TestOrder", "5001"));

        Assert.True((bool)lab.ByClientKey("Reporting", "8001")["isOld"]);
    }

    [Fact]
    public void JournalHousekeepingAndErrorNoticesReachTheLims()
    {
        var lab = new Lab();
        var info = new SynchronizeProcessInfo(null) { Subject = "Order 5001", Message = "No patient" };

        // CleanUpArchives reaches the LIMS once. InformPersonal hands the same info object to the
        // LIMS and reports its subject and message to core without blocking, hence the wait.
        lab.PlugIn.CleanUpArchives();
        lab.PlugIn.InformPersonal(info);

        Assert.Equal(1, lab.Lims.CleanUps);
        Assert.True(lab.PlugIn.IsOnline.IsGood);
        Lab.WaitFor(() => lab.Core.ReportedErrors.Count == 1);
        Assert.Same(info, Assert.Single(lab.Lims.Informed));
        Assert.Equal(new KeyValuePair<string, string>("Order 5001", "No patient"), lab.Core.ReportedErrors[0]);
    }

    [Fact]
    public void AJournalIsSavedOnceUnderTheServiceCode()
    {
        var lab = new Lab();
        var file = Path.Combine(lab.Settings.JournalLocation, "PORTAL", "Contact.101.Journal");
        try
        {
            lab.PlugIn.SaveJournal(new JournalIndex { RepoName = "Contact", ItemKey = "101", LastError = "first" });
            // Saving the same repo and key a second time leaves the first file alone, so lastError
            // stays "first".
            lab.PlugIn.SaveJournal(new JournalIndex { RepoName = "Contact", ItemKey = "101", LastError = "second" });

            var saved = JObject.Parse(File.ReadAllText(file));
            Assert.Equal(("first", "LAB1", "PORTAL", file), ((string)saved["lastError"], (string)saved["from"], (string)saved["to"], (string)saved["journalFilePath"]));
        }
        finally
        {
            Directory.Delete(lab.Settings.JournalLocation, true);
        }
    }

    /// <summary>
    /// For example, "Logged" with a folder status of "Logged" gives Accessioning, but with no
    /// folder status it gives Logged. Approval "Released" with NoFinal "Y" gives Completed with
    /// outcome Negative.
    /// </summary>
    [Theory]
    [InlineData("Prelogged", null, null, null, TestOrderStatus.Draft, null)]
    [InlineData("Draft", "Active", null, null, TestOrderStatus.InProcess, null)]
    [InlineData("Logged", "Logged", null, null, TestOrderStatus.Accessioning, null)]
    [InlineData("Logged", null, null, null, TestOrderStatus.Logged, null)]
    [InlineData("Logged", "Logged", "Released", "N", TestOrderStatus.InProcess, "Pending")]
    [InlineData("Logged", "Done", "Released", "Y", TestOrderStatus.Completed, "Negative")]
    public void OrderStatusFollowsTheLabStatusColumns(string status, string folder, string approval, string noFinal, TestOrderStatus expected, string outcome)
    {
        var lab = new Lab();
        lab.ActiveFacility("F1");
        var row = lab.Lims.Data.Tables["CENTRALRECEIVING"].Rows[0];
        row["STATUS"] = status;
        // DataRow columns do not take null, so a missing value is written as DBNull.
        row["FLDSTS"] = (object)folder ?? DBNull.Value;
        row["APPRSTS"] = (object)approval ?? DBNull.Value;
        row["NoFinal"] = (object)noFinal ?? DBNull.Value;

        var order = ConvertOrder(lab).ToObject<TestOrderInfo>();

        Assert.Equal(expected, order.Status);
        if (outcome != null) Assert.Equal(outcome, order.Outcome);
        // Only a Completed order gets DateCompleted, and it equals Released.
        Assert.Equal(expected == TestOrderStatus.Completed ? Released : (DateTime?)null, order.DateCompleted);
    }

    [Theory]
    [InlineData("ReleaseDone", true)]
    [InlineData("Verify", true)]
    [InlineData("done", false)]
    [InlineData(null, false)]
    public void OnlyOrdersWhoseDataEntryIsDoneAreTaken(string dataEntry, bool taken)
    {
        var lab = new Lab();
        lab.ActiveFacility("F1");
        // "ReleaseDone" and "Verify" are taken. Lower-case "done" and a missing status are not.
        lab.Lims.Data.Tables["CENTRALRECEIVING"].Rows[0]["DATAENTRYSTATUS"] = (object)dataEntry ?? DBNull.Value;

        Assert.Equal(taken, ConvertOrder(lab) != null);
    }

    [Theory]
    [InlineData("09:30", 9, 30)]
    [InlineData("930", 9, 30)]
    [InlineData("1415", 14, 15)]
    [InlineData("9:3", 9, 30)]
    [InlineData(null, 0, 0)]
    public void LabDateAndTimeAreJoined(string time, int hour, int minute)
    {
        var lab = new Lab();
        lab.ActiveFacility("F1");
        // With or without a colon and with three or four digits, the time is read as hours and
        // minutes; "9:3" reads as 9:30. A null time gives midnight and sets HasBlankTimeCollected.
        lab.Lims.Data.Tables["CENTRALRECEIVING"].Rows[0]["TimeCollected"] = (object)time ?? DBNull.Value;
        var expected = new DateTime(2026, 12, 1, hour, minute, 0, DateTimeKind.Utc);

        var order = ConvertOrder(lab).ToObject<TestOrderInfo>();

        Assert.Equal((expected, time == null), (order.DateCollected.Value, order.HasBlankTimeCollected));
        // The combining helper is checked directly against the same expected value.
        Assert.Equal(expected, CysaFen.SyncSide.Common.CombineDateTimeFromStarlims(new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc), time));
    }

    [Theory]
    [InlineData("Final", TestOrderStatus.InProcess, "Pending", TestOrderStatus.Released, "Negative")]
    [InlineData(null, TestOrderStatus.InProcess, "Pending", TestOrderStatus.Released, "Negative")]
    [InlineData("Final", TestOrderStatus.Canceled, "Pending", TestOrderStatus.Canceled, "Negative")]
    [InlineData("Final", TestOrderStatus.InProcess, "Positive", TestOrderStatus.InProcess, "Negative")]
    [InlineData("Preliminary", TestOrderStatus.InProcess, "Pending", TestOrderStatus.InProcess, "Preliminary Report Available")]
    [InlineData("Preliminary", TestOrderStatus.Completed, "Pending", TestOrderStatus.Completed, "Pending")]
    [InlineData("Accessioning", TestOrderStatus.InProcess, "Pending", TestOrderStatus.InProcess, "Pending")]
    public void AReportMovesItsOrderOn(string type, TestOrderStatus status, string outcome, TestOrderStatus expected, string expectedOutcome)
    {
        var lab = new Lab();
        // OutcomePending carries the pending outcome and its time, which a final report applies to
        // the order.
        var order = lab.Core.Upsert("TestOrder", new TestOrderInfo { Status = status, Outcome = outcome, OutcomePending = "Negative|" + Released });
        var report = new ReportInfo { AttachedToEntity = "TestOrder", AttachedToKey = order.Key, TypeOfReport = type, DateReceived = Released.AddHours(1) };

        lab.PlugIn.AfterUpdateToCoreItemJournal("Reporting", "REP1", JObject.FromObject(report));

        order = lab.Core.Get<TestOrderInfo>("TestOrder", order.Key);
        // A null type counts as final, like "Final". "Preliminary" sets HasPrelimReport only on an
        // order that is not Completed.
        var final = type != "Preliminary" && type != "Accessioning";
        Assert.Equal((expected, expectedOutcome), (order.Status, order.Outcome));
        Assert.Equal((final ? Released : (DateTime?)null, expectedOutcome.StartsWith("Preliminary")), (order.DateCompleted, order.HasPrelimReport));
    }

    /// <summary>
    /// F1, order 5001 (FOLD5001) and patient 3001 as core holds them once the portal has them,
    /// and supply order 9501 made in the portal.
    /// </summary>
    private static Lab LabWithOrder()
    {
        var lab = new Lab();
        lab.ActiveFacility("F1");
        var order = new TestOrderInfo { SpecimenId = "FOLD5001", OutcomePending = "Negative|" + Released };
        order.UpsertKey(Lab.ClientId, "5001");
        lab.Core.Upsert("TestOrder", order);
        var patient = new PatientInfo();
        patient.UpsertKey(Lab.ClientId, "3001");
        lab.Core.Upsert("Patient", patient);
        var supplies = new SupplyOrderInfo { CreatedByName = "Mark Diaz" };
        supplies.UpsertKey(Lab.ClientId, "9501");
        lab.Core.Upsert("SupplyOrder", supplies);
        return lab;
    }

    /// <summary>
    /// The record key equals the item key, and the action is always "Upsert".
    /// </summary>
    private static JournalIndex Journal(string repo, string key) => new JournalIndex { RepoName = repo, ItemKey = key, JournalRecordKey = key, CrudAction = "Upsert" };

    /// <summary>
    /// One journal as the host handles it (stubs/SyncHost/Program.cs, RunCycle); the stored
    /// item, or null.
    /// </summary>
    private static JObject Process(Lab lab, string repo, string key)
    {
        var journal = Journal(repo, key);
        lab.PlugIn.ProcessingJournal(journal.JournalRecordKey);
        var translator = lab.PlugIn.Translators[journal.RepoName];
        // The current core item is passed in, or an empty JObject when core has none.
        var item = lab.PlugIn.UpdateCoreJournalItem(journal, lab.ByClientKey(translator.RepoName, journal.ItemKey) ?? new JObject());
        JObject stored = null;
        if (item != null)
        {
            stored = lab.Core.Upsert(translator.RepoName, item);
            // The after-step gets the journal's repo name but the key core gave the stored item.
            lab.PlugIn.AfterUpdateToCoreItemJournal(journal.RepoName, (string)stored["key"], stored);
        }
        // The journal is archived whether or not anything was stored.
        lab.PlugIn.ArchieveJournal(journal.JournalRecordKey);
        return stored;
    }

    /// <summary>
    /// Order 5001 converted from its LIMS row as a new core item.
    /// </summary>
    private static JObject ConvertOrder(Lab lab) => lab.PlugIn.UpdateCoreJournalItem(Journal("TestOrder", "5001"), new JObject());

    /// <summary>
    /// Sets the row's STAMP one past the LIMS's next stamp, so the next scan counts that row as
    /// changed.
    /// </summary>
    private static void Touch(Lab lab, string table, int row) => lab.Lims.Data.Tables[table].Rows[row]["STAMP"] = (long)lab.Lims.GetNextHotStamp() + 1;

    /// <summary>
    /// Runs the step with the machine's time zone set to the given one, then puts it back.
    /// </summary>
    private static void InZone(string zone, Action step)
    {
        var before = Environment.GetEnvironmentVariable("TZ");
        // TimeZoneInfo.Local follows TZ where the runtime reads it, and the cache is cleared so
        // the new zone takes effect. The finally block restores the old value even if the step
        // throws.
        Environment.SetEnvironmentVariable("TZ", zone);
        TimeZoneInfo.ClearCachedData();
        try
        {
            step();
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", before);
            TimeZoneInfo.ClearCachedData();
        }
    }

    /// <summary>
    /// The property is looked up without regard to case, so "Hot" and "hot" both read.
    /// </summary>
    private static long SavedStamp() => (long)JObject.Parse(File.ReadAllText(StampFile)).GetValue("hot", StringComparison.OrdinalIgnoreCase);
}
