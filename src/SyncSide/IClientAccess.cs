/*
 * Declares the lab-side operations the sync side calls, with no implementation here. Reads come in
 * two shapes: a single record returned as a DataRow looked up by a client unique key, and lists
 * returned as a DataTable fetched one page at a time by an int page number. Change tracking uses
 * an untyped hot stamp, which GetNextHotStamp returns and the update queries accept. Journal
 * records are marked as processing or archived by key. Writes go through ModifyRecords and
 * SubmitNewOrder, which take a slim and a full dictionary form of the same item and answer with a
 * MessageResponse.
 */
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using LWP.Business;
using LWP.Business.Entity;
using System;
using System.Collections.Generic;
using System.Data;

namespace CysaFen.SyncSide {
	public interface IClientAccess {
		TimeZoneInfo TimeZone { get; }
		string ModelKey { get; }
		bool MustHaveContact { get; }
		bool SyncAllPatients { get; }
		void InformLabPersonal(CORE.Synchronizing.SynchronizeProcessInfo info);
		object GetNextHotStamp();
		CORE.RequestAndResponses.MessageResponse IsOnline();
		CORE.RequestAndResponses.MessageResponse ModifyRecords(string repoName, Dictionary<string, object> slimModel, Dictionary<string, object> fullModel);
		DataTable GetUpdatesFor(string tableName, string uniqueKeyField, object hotStamp, int pageNumber);
		DataTable GetUpdatesForTest(object hotStamp, int pageNumber);

		void SetProcessingJournalRecord(string journalKey);
		void SetArchiveJournalRecord(string journalKey);
		void CleanUpIfNeeded();

		bool TestOrderContainsPatient { get; }
		MessageResponse BeforeUpdateToTestOrder(string clientKey);
		DataRow GetTestOrder(string clientUniqueKey);
		DataTable GetTestOrdersForFacility(string rasClientId, int page);
		MessageResponse SubmitNewOrder(Dictionary<string, object> slimOrder, Dictionary<string, object> fullOrder);
		DataTable GetContactsForTestOrder(string folderNo);
		DataTable GetTestsForTestOrder(TestOrderInfo to);
		DataTable GetPatientsForFacility(string rasClientId, int pageNumber);
		DataRow GetPatientInfo(string clientUniqueKey);
		DataTable GetPatientInsurance(string pid);
		DataRow GetTestInfo(string clientUniqueKey);
		DataTable GetAllTests(int pageNumber);
		DataRow GetFacilityInfo(string uniqueKey);
		DataTable GetActiveFacilities(int pageNumber);
		DataTable GetContactsForFacility(string rasClientID, int page);
		DataTable GetSamplePoints(string rasClientID, int page);
		DataRow GetReportInfo(string clientUniqueKey);
		DataTable GetReportsForTestOrder(TestOrderInfo to);
		string GetReport(string starDoc);
		DataRow GetContactInfo(string clientUniqueKey);
		DataTable GetStaticDataFor(string category);
		DataRow GetStaticDataInfo(string clientUniqueKey);
		bool CanProcessRecord(DataRow row, object item);
		DataRow GetOrderResultInfo(string clientUniqueKey);
		DataTable GetOrderResultsForTestOrder(TestOrderInfo to);
		bool CanProcessWithoutPatient(DataRow row);
		DataRow GetSupplyOrderInfo(string clientUniqueKey);
	}
}
