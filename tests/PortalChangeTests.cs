using CysaFen;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

public class PortalChangeTests
{
    [Fact]
    public void AddingAContactWritesItToTheLims()
    {
        var lab = new Lab();
        // ActiveFacility links the core facility to LIMS client F1, which is what the contact's
        // RASCLIENTID becomes.
        var json = Store(lab, "Contact", new ContactInfo { FacilityKey = lab.ActiveFacility("F1").Key, FirstName = "Rosa", LastName = "Diaz", ContactType = "Report To", Email = "rosa@example.org" });

        var added = lab.PlugIn.AddNewItem("Contact", json);

        Assert.True(added.Compete);
        // The key the LIMS gives the new contact is also the ORIGREC of its row in
        // RASCLIENTCONTACTSEXT.
        Assert.Equal("106", added.UniqueId);
        var row = Row(lab, "RASCLIENTCONTACTSEXT", "ORIGREC", "106");
        Assert.Equal(new[] { "F1", "Rosa", "Report To", "rosa@example.org" }, Cells(row, "RASCLIENTID", "FIRST_NAME", "CONTACTTYPE", "EMAIL"));
    }

    [Fact]
    public void AddingAPatientGivesItItsLimsKeyFirstAndWritesOneRow()
    {
        var lab = new Lab();
        var json = Store(lab, "Patient", new PatientInfo { FacilityKey = lab.ActiveFacility("F1").Key, FirstName = "Sam", LastName = "Ortiz", Gender = "Male" });

        var added = lab.PlugIn.AddNewItem("Patient", json);

        Assert.True(added.Compete);
        Assert.Equal("3004", added.UniqueId);
        // Four rows means exactly one was added to the three patients in the sample data.
        Assert.Equal(4, lab.Lims.Data.Tables["PATIENTS"].Rows.Count);
        var row = Row(lab, "PATIENTS", "PatientClientKey", "3004");
        Assert.Equal(new[] { "F1", "Sam", "M" }, Cells(row, "RASCLIENTID", "FirstName", "Gender"));
        // The core record found by the new client key has the same core key as the stored one, so
        // the LIMS key was attached to the existing record and no second patient was created.
        Assert.Equal((string)JObject.Parse(json)["key"], (string)lab.ByClientKey("Patient", "3004")["key"]);
    }

    [Fact]
    public void AddingAnOrderSubmitsANewLimsOrderWithItsPatientContactsAndTests()
    {
        var lab = new Lab();
        var json = Store(lab, "TestOrder", Order(lab));

        var added = lab.PlugIn.AddNewItem("TestOrder", json);

        Assert.True(added.Compete);
        Assert.Equal("5004", added.UniqueId);
        // The plug-in also records the key of the last item it wrote in SyncInformation.
        Assert.Equal("5004", lab.PlugIn.SyncInformation.ClientKey);
        var row = Row(lab, "CENTRALRECEIVING", "ORIGREC", "5004");
        // The new order gets folder FOLD5004 from its ORIGREC, starts in "Entry" status, and
        // carries the LimsAccessionId as External_Id.
        Assert.Equal(new[] { "FOLD5004", "Entry", "F1", "3001", "ACC-NEW" }, Cells(row, "FOLDERNO", "DATAENTRYSTATUS", "FacilityClientKey", "PatientClientKey", "External_Id"));
        // The contacts linked to the folder are the physician and then the reporting contact.
        Assert.Equal(new[] { "101", "102" }, Linked(lab, "FOLDERCONTACTS", "ORIGREC"));
        Assert.Equal(new[] { "SARS-COV-2 PCR" }, Linked(lab, "FOLDERTESTS", "PortalTestName"));
    }

    /// <summary>
    /// InTransit is paired with IsPending set, so the pending flag on its own is enough to keep an
    /// order from being sent, by both the add and the update call.
    /// </summary>
    [Theory]
    [InlineData(TestOrderStatus.Canceled, false)]
    [InlineData(TestOrderStatus.Deleted, false)]
    [InlineData(TestOrderStatus.CompletedPending, false)]
    [InlineData(TestOrderStatus.Rejected, false)]
    [InlineData(TestOrderStatus.InTransit, true)]
    public void OrdersCancelledDeletedPendingOrRejectedAreNotSent(TestOrderStatus status, bool pending)
    {
        var lab = new Lab();
        var order = Order(lab);
        order.Status = status;
        order.IsPending = pending;
        // The client key makes the update aim at an existing LIMS order, so a refusal here comes
        // from the status, not from a missing key.
        order.UpsertKey(Lab.ClientId, "5001");
        var json = Store(lab, "TestOrder", order);
        var stamp = lab.Lims.GetNextHotStamp();

        Assert.False(lab.PlugIn.AddNewItem("TestOrder", json).Compete);
        Assert.False(lab.PlugIn.UpdateItem("TestOrder", "5001", json).Compete);
        Assert.Equal(stamp, lab.Lims.GetNextHotStamp());
    }

    [Theory]
    [InlineData("Facility")]
    [InlineData("CollectionFacility")]
    public void AddingASamplePointKeepsItsEnvKeySoItsNextLimsChangeUpdatesTheSameFacility(string repo)
    {
        var lab = new Lab();
        // Marking the installation done and running one scan first uses up the startup work, so
        // the later scan returns only the LIMS change made by this add.
        Lab.MarkInstalled();
        lab.Scan();
        var json = Store(lab, "Facility", new FacilityInfo { Name = "Mobile Unit", ParentFacilityKey = lab.ActiveFacility("F1").Key, InternalType = FacilityType.Collection, FacilityType = "Collection" });

        var added = lab.PlugIn.AddNewItem(repo, json);

        // Both repository names give the same key: the "[env]" prefix followed by the new
        // ENVSAMPOINTID.
        Assert.Equal("[env]703", added.UniqueId);
        Assert.Equal("F1", Row(lab, "ENVSAMPLEPOINTS", "ENVSAMPOINTID", "703")["RASCLIENTID"]);
        var journal = Assert.Single(lab.Scan());
        Assert.Equal("[env]703", journal.ItemKey);
        var translator = lab.PlugIn.Translators[journal.RepoName];
        // The journal is applied to core as the host would: through its translator's repository,
        // onto the record already holding that client key, or onto an empty object if none does.
        lab.Core.Upsert("Facility", lab.PlugIn.UpdateCoreJournalItem(journal, lab.ByClientKey(translator.RepoName, journal.ItemKey) ?? new JObject()));
        // Two facilities, F1 and the sample point, show that the LIMS change updated the stored
        // point instead of adding a copy.
        Assert.Equal(2, lab.Core.Query("Facility").TotalItems);
        Assert.Equal((string)JObject.Parse(json)["key"], (string)lab.ByClientKey("Facility", "[env]703")["key"]);
    }

    [Fact]
    public void AddingASupplyOrderWritesAMediaOrder()
    {
        var lab = new Lab();
        var order = new SupplyOrderInfo { FacilityKey = lab.ActiveFacility("F1").Key, CreatedByName = "Rosa Diaz" };
        order.OrderItems["SWABKITS"] = 40;
        var json = Store(lab, "SupplyOrder", order);

        var added = lab.PlugIn.AddNewItem("SupplyOrder", json);

        Assert.Equal("9503", added.UniqueId);
        var row = Row(lab, "MediaOrders", "OrderNumber", "9503");
        // The quantity is written as text into the column named by the item key, and the core key
        // goes into PortalKey.
        Assert.Equal(new[] { "F1", "40", (string)JObject.Parse(json)["key"] }, Cells(row, "RASCLIENTID", "SWABKITS", "PortalKey"));
    }

    /// <summary>
    /// An unknown repository, a facility given with no LIMS key, and a contact whose facility key
    /// is not in core all come back with no key, not completed, and no LIMS write.
    /// </summary>
    [Theory]
    [InlineData("Nothing", "{}")]
    [InlineData("Facility", "{\"name\":\"Clinic\",\"internalType\":3}")]
    [InlineData("Contact", "{\"facilityKey\":\"FAC999999\",\"firstName\":\"No\",\"lastName\":\"Facility\"}")]
    public void AddsTheLimsDoesNotTakeGiveNoKeyAndWriteNothing(string repo, string json)
    {
        var lab = new Lab();
        var stamp = lab.Lims.GetNextHotStamp();

        var added = lab.PlugIn.AddNewItem(repo, json);

        Assert.False(added.Compete);
        Assert.Null(added.UniqueId);
        Assert.Equal(stamp, lab.Lims.GetNextHotStamp());
    }

    [Fact]
    public void ALimsRefusalGivesCompeteFalseWithItsMessage()
    {
        var lab = new Lab();
        // F9 is active in core but not in the LIMS sample data, so the LIMS refuses the contact
        // and its message is passed back.
        var json = Store(lab, "Contact", new ContactInfo { FacilityKey = lab.ActiveFacility("F9").Key, FirstName = "Rosa", LastName = "Diaz" });

        var added = lab.PlugIn.AddNewItem("Contact", json);

        Assert.False(added.Compete);
        Assert.Equal("There is no facility with RASCLIENTID F9.", added.ErrorMessage);
        Assert.Contains(added.ErrorMessage, lab.PlugIn.SyncInformation.Message);
    }

    [Fact]
    public void UpdatingAContactWritesItsLimsRowAndAnUpdateThatChangesNothingLeavesItSyncPending()
    {
        var lab = new Lab();
        var contact = new ContactInfo { FacilityKey = lab.ActiveFacility("F1").Key, FirstName = "Ann", LastName = "Lee", ContactType = "Physician", Npi = "1234567890", Email = "ann@example.org" };
        contact.UpsertKey(Lab.ClientId, "101");
        var json = Store(lab, "Contact", contact);

        // The first update writes the changed email and sets the core contact back to Active.
        Assert.Equal("101", lab.PlugIn.UpdateItem("Contact", "101", json).UniqueId);
        Assert.Equal("ann@example.org", Row(lab, "RASCLIENTCONTACTSEXT", "ORIGREC", "101")["EMAIL"]);
        Assert.Equal(PortalStatus.Active, lab.ByClientKey("Contact", "101").ToObject<ContactInfo>().InternalStatus);

        // Sending the same JSON again changes nothing, which gives "-1" and leaves the core
        // contact SyncPending.
        Assert.Equal("-1", lab.PlugIn.UpdateItem("Contact", "101", json).UniqueId);
        Assert.Equal(PortalStatus.SyncPending, lab.ByClientKey("Contact", "101").ToObject<ContactInfo>().InternalStatus);
    }

    [Fact]
    public void UpdatingAPatientWritesItsLimsRow()
    {
        var lab = new Lab();
        var patient = new PatientInfo { FacilityKey = lab.ActiveFacility("F1").Key, FirstName = "Maria", LastName = "Gomez", Gender = "Female", Address = "8 New St" };
        patient.UpsertKey(Lab.ClientId, "3001");
        var json = Store(lab, "Patient", patient);

        var updated = lab.PlugIn.UpdateItem("Patient", "3001", json);

        Assert.Equal("3001", updated.UniqueId);
        // The row count stays at three, so the update changed the existing patient row and added
        // none.
        Assert.Equal(3, lab.Lims.Data.Tables["PATIENTS"].Rows.Count);
        Assert.Equal("8 New St", Row(lab, "PATIENTS", "PatientClientKey", "3001")["Address"]);
    }

    [Fact]
    public void UpdatingAnOrderWritesItsLimsRow()
    {
        var lab = new Lab();
        var order = Order(lab);
        order.UpsertKey(Lab.ClientId, "5001");
        var json = Store(lab, "TestOrder", order);

        var updated = lab.PlugIn.UpdateItem("TestOrder", "5001", json);

        Assert.Equal("5001", updated.UniqueId);
        Assert.Equal(3, lab.Lims.Data.Tables["CENTRALRECEIVING"].Rows.Count);
        var row = Row(lab, "CENTRALRECEIVING", "ORIGREC", "5001");
        // An update sets the data-entry status to "Done", where an add leaves it at "Entry".
        Assert.Equal(new[] { "ACC-NEW", "Done" }, Cells(row, "External_Id", "DATAENTRYSTATUS"));
    }

    [Fact]
    public void UpdatingAnActiveFacilityNotYetSynchronizedDeletesTheFirstTimeMarkers()
    {
        var lab = new Lab();
        // These first-time markers are expected to go; the facility's own completion marker is
        // written as well and must stay.
        var markers = new[] { "Contact.Synchronization.Complete", "TestOrder.Synchronization.Complete", "Patient.Synchronization.Complete", "AllFirstTime.Synchronization.Complete", "_AllFirstTime.Synchronization.Pending" };
        foreach (var marker in markers.Append("Facility.Synchronization.Complete"))
            File.WriteAllText(Lab.AppFile(marker), "{}");
        var facility = lab.ActiveFacility("F1");

        Assert.False(lab.PlugIn.UpdateItem("Facility", "F1", Store(lab, "Facility", facility)).Compete);

        Assert.DoesNotContain(markers, m => File.Exists(Lab.AppFile(m)));
        Assert.True(File.Exists(Lab.AppFile("Facility.Synchronization.Complete")));
        // The kept marker is removed here so it does not linger beside the assembly after the
        // test.
        File.Delete(Lab.AppFile("Facility.Synchronization.Complete"));
    }

    [Fact]
    public void UpdatingAFacilityNoLongerActiveClearsDataSynchronizedInCore()
    {
        var lab = new Lab();
        var facility = lab.ActiveFacility("F1");
        // The stored facility is inactive yet still flagged as synchronized, and the update has to
        // clear that flag in core.
        facility.InternalStatus = PortalStatus.Inactive;
        facility.DataSynchronized = true;

        lab.PlugIn.UpdateItem("Facility", "F1", Store(lab, "Facility", facility));

        Assert.False(lab.ByClientKey("Facility", "F1").ToObject<FacilityInfo>().DataSynchronized);
    }

    [Theory]
    [InlineData("Facility")]
    [InlineData("CollectionFacility")]
    public void UpdatingASamplePointWritesItsLimsRowAndKeepsItsKeyWhenNothingChanged(string repo)
    {
        var lab = new Lab();
        var point = new FacilityInfo { Name = "Riverside Drive-Up", ParentFacilityKey = lab.ActiveFacility("F1").Key, InternalType = FacilityType.Collection, FacilityType = "Collection", City = "Lincoln" };
        point.UpsertKey(Lab.ClientId, "[env]701");
        var json = Store(lab, "Facility", point);

        Assert.Equal("[env]701", lab.PlugIn.UpdateItem(repo, "[env]701", json).UniqueId);
        Assert.Equal("Lincoln", Row(lab, "ENVSAMPLEPOINTS", "ENVSAMPOINTID", "701")["CITY"]);
        // The stamp taken after the first update lets the second, identical update show that it
        // sent nothing.
        var stamp = lab.Lims.GetNextHotStamp();

        var again = lab.PlugIn.UpdateItem(repo, "[env]701", json);

        // Unlike an unchanged contact, an unchanged sample point counts as completed and keeps its
        // own key.
        Assert.True(again.Compete);
        Assert.Equal("[env]701", again.UniqueId);
        Assert.Equal(stamp, lab.Lims.GetNextHotStamp());
    }

    [Fact]
    public void UpdatingASamplePointWithNoParentSendsNothingToTheLims()
    {
        var lab = new Lab();
        // Without ParentFacilityKey the point has no facility to hang from in the LIMS.
        var point = new FacilityInfo { Name = "Riverside Drive-Up", InternalType = FacilityType.Collection, FacilityType = "Collection" };
        point.UpsertKey(Lab.ClientId, "[env]701");

        var updated = lab.PlugIn.UpdateItem("CollectionFacility", "[env]701", Store(lab, "Facility", point));

        // The call is not completed, yet it reports no error message.
        Assert.Equal((false, null), (updated.Compete, updated.ErrorMessage));
    }

    [Fact]
    public void UpdatingASupplyOrderWritesItsMediaOrder()
    {
        var lab = new Lab();
        var order = new SupplyOrderInfo { FacilityKey = lab.ActiveFacility("F1").Key, CreatedByName = "Mark Diaz" };
        order.OrderItems["SWABKITS"] = 75;
        order.UpsertKey(Lab.ClientId, "9501");

        var updated = lab.PlugIn.UpdateItem("SupplyOrder", "9501", Store(lab, "SupplyOrder", order));

        Assert.Equal("9501", updated.UniqueId);
        Assert.Equal("75", Row(lab, "MediaOrders", "OrderNumber", "9501")["SWABKITS"]);
    }

    [Fact]
    public void DeletingAnswersSuccessAndChangesNothing()
    {
        var lab = new Lab();
        var facility = lab.ActiveFacility("F1");
        var stamp = lab.Lims.GetNextHotStamp();

        // Delete reports success, while the LIMS keeps all three clients and core still has the
        // facility.
        Assert.True(lab.PlugIn.DeleteItem("Facility", "F1").IsGood);

        Assert.Equal(stamp, lab.Lims.GetNextHotStamp());
        Assert.Equal(3, lab.Lims.Data.Tables["RASCLIENTS"].Rows.Count);
        Assert.NotNull(lab.Core.Get("Facility", facility.Key));
    }

    /// <summary>
    /// Stores the record in core as the portal does and gives its JSON as the host hands it over.
    /// </summary>
    private static string Store(Lab lab, string repo, object item) => lab.Core.Upsert(repo, item).ToString();

    /// <summary>
    /// A portal order of F1 for patient 3001 with physician 101, reporting contact 102 and one test.
    /// </summary>
    private static TestOrderInfo Order(Lab lab)
    {
        // Client key 3001 points the order at a patient already in the LIMS sample data.
        var patient = new PatientInfo { FacilityKey = lab.ActiveFacility("F1").Key, FirstName = "Maria", LastName = "Gomez", Gender = "Female" };
        patient.UpsertKey(Lab.ClientId, "3001");
        var order = new TestOrderInfo { FacilityKey = patient.FacilityKey, PatientKey = lab.Core.Upsert("Patient", patient).Key, LimsAccessionId = "ACC-NEW" };
        order.PhysicianKey = Contact(lab, "101", patient.FacilityKey);
        order.ContactKey = Contact(lab, "102", patient.FacilityKey);
        order.TestsSelected.Add(new TestInfo { Name = "SARS-COV-2 PCR" });
        return order;
    }

    private static string Contact(Lab lab, string clientKey, string facilityKey)
    {
        // Stores a contact with the given client key on the facility and returns its core key,
        // which the order refers to.
        var contact = new ContactInfo { FacilityKey = facilityKey, FirstName = "C", LastName = clientKey };
        contact.UpsertKey(Lab.ClientId, clientKey);
        return lab.Core.Upsert("Contact", contact).Key;
    }

    private static DataRow Row(Lab lab, string table, string column, string key) =>
        lab.Lims.Data.Tables[table].Rows.Cast<DataRow>().Single(r => (string)r[column] == key);

    /// <summary>
    /// The "as string" cast gives null for a cell that is empty or holds something other than text,
    /// so such a cell shows up as a null element in the comparison.
    /// </summary>
    private static string[] Cells(DataRow row, params string[] columns) => columns.Select(c => row[c] as string).ToArray();

    private static string[] Linked(Lab lab, string table, string column) =>
        lab.Lims.Data.Tables[table].Rows.Cast<DataRow>().Where(r => (string)r["FOLDERNO"] == "FOLD5004").Select(r => (string)r[column]).ToArray();
}
