/*
 * Runs one-off repair jobs on patients, test orders, contacts, facilities, reports and users
 * reached through Common.Core. Most jobs page through a QueryFilterInfo until an empty page comes
 * back, upserting or deleting as they go. Where a change drops records out of the filter, they
 * hold the page number still instead of advancing it. The merge jobs share one flow: group by name
 * and facility, sort by Key, pick a survivor, convert DRAFT keys with DraftContactReplace, move
 * orders with the ReplaceAllOrders methods, then delete the rest. Old-to-new key pairs live in a
 * case-insensitive map saved as <ClientId>_KeySet.json. Some jobs pass data through JSON files, so
 * the writing job must run before the reading one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using LWP.Business;
using LWP.Business.Entity;
using LWP.Business.Enums;
using CORE.Repositories;
using CORE.Synchronizing;

namespace CysaFen.SyncSide
{
    /// <summary>
    /// Each public method is a separate job called on its own. The only instance state is the
    /// cached key map behind KeySet, which FixTestOrder reads, extends and passes to the two
    /// GetOrAdd methods.
    /// </summary>
    public class OrderFixer
    {
        /// <summary>
        /// Stays null until KeySet is first read. After that, the same dictionary instance is read
        /// and extended by FixTestOrder, and SaveKeySet writes it out.
        /// </summary>
        private Dictionary<string, string> _keySet = null;
        /// <summary>
        /// Short alias for Common.Core; the methods below use the alias and Common.Core
        /// interchangeably, and both reach the same connection.
        /// </summary>
        private CORE.Support.CoreConnectionV8 Core => Common.Core;
        /// <summary>
        /// Loads the old-to-new key map once per OrderFixer instance. The entries are copied into a
        /// new dictionary so that lookups use OrdinalIgnoreCase, where "abc" and "ABC" find the
        /// same entry. A load that yields null gives an empty map. Two stored keys that differ only
        /// by case would make Add throw ArgumentException during the copy.
        /// </summary>
        private Dictionary<string, string> KeySet
        {
            get
            {
                if( _keySet == null )
                {
                    // Relative path, so the file is resolved against the process working
                    // directory. The merge jobs below read and write the same file name.
                    var filePath = Common.ClientId + "_KeySet.json";
                    _keySet = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
                    var tmp = JSON.LoadFromFile<Dictionary<string, string>>( filePath );
                    if( tmp != null )
                    {
                        foreach( var item in tmp )
                            _keySet.Add( item.Key, item.Value );
                    }
                }

                return _keySet;
            }
        }

        /// <summary>
        /// Turns the active-without-client-key list written by FixDuplicateFacilities into a plain
        /// text listing, one "Key - Name" line per facility joined by newlines.
        /// FixDuplicateFacilities has to run first so that the file exists.
        /// </summary>
        public void OrdersMessedUp()
        {
            var lines = new List<string>();
            var activeWithoutKey = JSON.LoadFromFile<List<FacilityInfo>>( @"T:\Temp\_MD\SubmittersWithoutClientKeysButActive.json" );
            var inactiveWithoutKey = JSON.LoadFromFile<List<FacilityInfo>>( @"T:\Temp\_MD\SubmittersWithoutClientKeysInactive.json" );
            foreach( var item in activeWithoutKey )
            {
                var newLine = item.Key + " - " + item.Name;
                lines.Add( newLine );
            }

            File.WriteAllText( @"T:\Temp\_MD\Listing.txt", string.Join( "\n", lines ) );
        }

        /// <summary>
        /// Scans all facilities that have a Key and sorts them by whether they carry a key for the
        /// current client. Only the two lists of facilities without a client key are written out,
        /// to the files that OrdersMessedUp reads.
        /// </summary>
        public void FixDuplicateFacilities()
        {
            var allFacilities = new Dictionary<string, FacilityInfo>();
            var activeWithoutKey = new List<FacilityInfo>();
            var inactiveWithoutKey = new List<FacilityInfo>();
            var dups = new List<FacilityInfo>();
            var pageNumber = 1;
            while( true )
            {
                // Each call asks for one page of 100 facilities with a non-null Key. Nothing is
                // saved during the scan, so advancing the page number reads the next block.
                var qResult = Common.Core.Query(
                    "Facility",
                    new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.IsNotNull( "Key" ) },
                    100,
                    pageNumber
                        );

                var data = qResult.Data;
                if( data.Count() == 0 )
                    break;
                foreach( JObject jo in data )
                {
                    var item = jo.ToObject<FacilityInfo>();
                    // GetKey(Common.ClientId) yields this client's key for the facility. A null or
                    // empty value puts the facility in one of the two without-key lists.
                    var clientKey = item.GetKey( Common.ClientId );
                    if( string.IsNullOrEmpty( clientKey ) )
                    {
                        // Physician facilities are left out of both without-key lists entirely.
                        if( item.InternalType == FacilityType.Physician )
                            continue;
                        if( item.InternalStatus == PortalStatus.Active )
                            activeWithoutKey.Add( item );
                        else
                            inactiveWithoutKey.Add( item );
                    }
                    else
                    {
                        // The first active facility seen for a client key claims it. A later
                        // active one with the same key, or a non-active one whose key was already
                        // claimed, counts as a duplicate. Results depend on page order: with A
                        // active and B inactive on key 7, A then B keeps A and marks B a
                        // duplicate, while B then A skips B and keeps A.
                        if( item.InternalStatus == PortalStatus.Active )
                        {
                            if( allFacilities.ContainsKey( clientKey ) )
                                dups.Add( item );
                            else
                                allFacilities.Add( clientKey, item );
                        }
                        else
                        {
                            if( allFacilities.ContainsKey( clientKey ) )
                                dups.Add( item );
                        }
                    }
                }

                // No filter here changes with the work done, so the page always advances, and the
                // loop stops at the first empty page.
                pageNumber++;
            }

            JSON.DumpToFile( @"T:\Temp\_MD\SubmittersWithoutClientKeysButActive.json", activeWithoutKey );
            JSON.DumpToFile( @"T:\Temp\_MD\SubmittersWithoutClientKeysInactive.json", inactiveWithoutKey );
        }

        /// <summary>
        /// Returns every Test record with a non-null Key, reading 100 per page until an empty page.
        /// An empty repository returns an empty list rather than null.
        /// </summary>
        public List<TestInfo> GetAllTests()
        {
            var pageNumber = 1;
            var allTests = new List<TestInfo>();
            while( true )
            {
                var qResult = Common.Core.Query(
                    "Test",
                    new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.IsNotNull( "Key" ) },
                    100,
                    pageNumber
                        );

                var data = qResult.Data;
                if( data.Count() == 0 )
                    break;
                foreach( JObject jo in data )
                {
                    var item = jo.ToObject<TestInfo>();
                    allTests.Add( item );
                }

                pageNumber++;
            }

            return allTests;
        }

        /// <summary>
        /// Deletes patients that have no order, reading pages in ascending key order and deleting
        /// in batches once more than chunkSize keys are collected.
        /// </summary>
        public void RemovePatientsWithNoOrderAcending()
        {
            // A batch is deleted once more than 100 orderless keys are held, so each batch holds
            // at least 101 keys. Example with pages of 200 where 60 patients per page lack orders:
            // page 1 gives 60, page 2 brings the total to 120, and those 120 are deleted.
            var chunkSize = 100;
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 200,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Patient"
            };
            // Sorting by Key keeps page contents in a fixed order between queries. Advancing the
            // page number then neither skips nor repeats rows while nothing is being deleted.
            qf.Ordering.Add( QueryOrderingInfo.AcendingOrder( "Key" ) );
            var pats = new List<string>();
            while( true )
            {
                while( true )
                {
                    var qr = Common.Core.Query( qf );
                    // An empty page ends the method once no keys are held. Keys still held in pats
                    // are deleted first.
                    if( qr.Data.Count() == 0 )
                    { if( pats.Count == 0 ) return; break; }
                    var data = qr.Data;
                    foreach( JObject jo in data )
                    {
                        var pat = jo.ToObject<PatientInfo>();
                        var patKey = pat.Key;
                        // One lookup per patient: any TestOrder carrying this PatientKey keeps the
                        // patient, whatever the order's status.
                        var orderJO = Common.Core.FirstOrDefault(
                            "TestOrder",
                            new List<QueryFieldFilterInfo>
                            {
                                QueryFieldFilterInfo.EqualsValue( "PatientKey", patKey )
                            }
                                );
                        if( orderJO != null )
                            continue;
                        pats.Add( patKey );
                    }

                    if( pats.Count > chunkSize )
                        break;
                    // The page advances only while collecting, before any delete has shifted rows.
                    qf.PageNumber++;
                }

                // Deletion waits until the batch is full, so the paging above runs over an
                // unchanged set of patients.
                foreach( var delPatKey in pats )
                {
                    Common.Core.Delete( "Patient", delPatKey );
                }

                pats.Clear();
                // After deleting, scanning restarts at page 1 because removed rows let later
                // patients move onto earlier pages. Patients that have orders are read and checked
                // again on every pass.
                qf.PageNumber = 1;
            }
        }

        /// <summary>
        /// Works like the ascending job but walks keys from highest to lowest and deletes in
        /// batches of more than 1000. With 200 per page and every patient orderless, five pages
        /// make exactly 1000, so at least six pages are read before the first delete.
        /// </summary>
        public void RemovePatientsWithNoOrderDecending()
        {
            var chunkSize = 1000;
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 200,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Patient"
            };
            qf.Ordering.Add( QueryOrderingInfo.DecendingOrder( "Key" ) );
            var pats = new List<string>();
            while( true )
            {
                while( true )
                {
                    var qr = Common.Core.Query( qf );
                    // An empty page ends the job only when no keys are pending. Otherwise the
                    // pending keys are deleted, scanning restarts at page 1, and the next empty
                    // page ends it.
                    if( qr.Data.Count() == 0 )
                    { if( pats.Count == 0 ) return; break; }
                    var data = qr.Data;
                    foreach( JObject jo in data )
                    {
                        var pat = jo.ToObject<PatientInfo>();
                        var patKey = pat.Key;
                        var orderJO = Common.Core.FirstOrDefault(
                            "TestOrder",
                            new List<QueryFieldFilterInfo>
                            {
                                QueryFieldFilterInfo.EqualsValue( "PatientKey", patKey )
                            }
                                );
                        if( orderJO != null )
                            continue;
                        pats.Add( patKey );
                    }

                    if( pats.Count > chunkSize )
                        break;
                    qf.PageNumber++;
                }

                foreach( var delPatKey in pats )
                {
                    Common.Core.Delete( "Patient", delPatKey );
                }

                pats.Clear();
                qf.PageNumber = 1;
            }
        }

        /// <summary>
        /// Reads one fixed-name order file from the per-client temp folder, then the patient file
        /// named after that order's PatientKey. Only the patient record is upserted.
        /// </summary>
        public void PutOrdersInPortal()
        {
            var tmpFolder = @"T:\Temp\_" + Common.ClientId;
            if( !Directory.Exists( tmpFolder ) )
                Directory.CreateDirectory( tmpFolder );

            var order = JSON.LoadFromFile<TestOrderInfo>( Path.Combine( tmpFolder, "TestOrder-OIDAR220042479.Upsert" ) );
            var pat = JSON.LoadFromFile<PatientInfo>( Path.Combine( tmpFolder, "Patient-" + order.PatientKey + ".Upsert" ) );
            Core.Upsert<PatientInfo>( "Patient", pat, false );
        }

        /// <summary>
        /// Saves every Reporting record stamped within the last hour, 300 per page, as a
        /// "Report-&lt;Key&gt;.Upsert" JSON file in the per-client temp folder with the report's
        /// content embedded. PutBackIntoArmor reads these files back.
        /// </summary>
        public void GetOrderFromPortal( string oid )
        {
            var tmpFolder = @"T:\Temp\_" + Common.ClientId;
            if( !Directory.Exists( tmpFolder ) )
                Directory.CreateDirectory( tmpFolder );
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Reporting"
            };
            // The cutoff is computed once, from local time one hour before the call, and stays
            // fixed for the whole scan.
            qf.Filters.Add( QueryFieldFilterInfo.GreaterThanOrEqualsValue( "Stamp", DateTime.Now.AddHours( -1 ) ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    var report = jo.ToObject<ReportInfo>();
                    // GetReport returns a file path, and that file's bytes are read into
                    // AttachmentFileBytes. The saved JSON therefore carries the document itself,
                    // not just the record.
                    var path = Core.GetReport( report.Key );
                    report.AttachmentFileBytes = File.ReadAllBytes( path );
                    JSON.DumpToFile( Path.Combine( tmpFolder, "Report-" + report.Key + ".Upsert" ), report );
                }

                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Re-creates reports from the .Upsert files in the per-client temp folder. A file whose
        /// report key still exists in Reporting is skipped and left on disk. A missing one is
        /// upserted with StorageLocation cleared and its file deleted, so a rerun only tries the
        /// files still there.
        /// </summary>
        public void PutBackIntoArmor()
        {
            var removeCount = 0;
            var tmpFolder = @"T:\Temp\_" + Common.ClientId;
            if( !Directory.Exists( tmpFolder ) )
                Directory.CreateDirectory( tmpFolder );
            string[] files = Directory.GetFiles( tmpFolder, "*.Upsert" );
            foreach( var file in files )
            {
                var report = JSON.LoadFromFile<ReportInfo>( file );
                var portalReport = Core.Get<ReportInfo>( "Reporting", report.Key );
                if( portalReport != null )
                    continue;
                // Clearing StorageLocation leaves the record without its old location, while
                // AttachmentFileBytes still holds the content that GetOrderFromPortal read.
                report.StorageLocation = string.Empty;
                removeCount++;
                Debug.WriteLine( report.AttachedToKey + " - " + report.TypeOfReport + " - " + file );
                Core.Upsert<ReportInfo>( "Reporting", report, false );
                // The file is removed only after the upsert returns, so a failing upsert throws
                // and leaves the file for the next run.
                File.Delete( file );
            }
        }

        /// <summary>
        /// Walks orders submitted in the last three days, 100 per page. It clears
        /// HasAccessioningReport on each Accepted order that has no attached report of type
        /// Accessioning. The flag change does not affect the DateSubmitted filter, so the page
        /// always advances.
        /// </summary>
        public void FixMissingAccessioningReports()
        {
            var pageNumber = 1;
            while( true )
            {
                var qr = Common.Core.Query(
                    "TestOrder",
                    new List<QueryFieldFilterInfo>
                    {
                        QueryFieldFilterInfo.GreaterThanOrEqualsValue( "DateSubmitted", DateTime.Now.AddDays( -3 ) )
                    },
                    100,
                    pageNumber
                        );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in qr.Data )
                {
                    var order = jo.ToObject<TestOrderInfo>();
                    if( order.Status != TestOrderStatus.Accepted )
                        continue;

                    // Both conditions must match: a report attached to this order with
                    // TypeOfReport exactly "Accessioning". Any such match leaves the order
                    // untouched.
                    var qr2 = Common.Core.Query(
                        "Reporting",
                        new List<QueryFieldFilterInfo>
                        {
                            QueryFieldFilterInfo.EqualsValue( "AttachedToKey", order.Key ),
                            QueryFieldFilterInfo.EqualsValue( "TypeOfReport", "Accessioning" )
                        }
                            );
                    if( qr2.Data.Count() > 0 )
                        continue;
                    order.HasAccessioningReport = false;
                    Common.Core.Upsert<TestOrderInfo>( "TestOrder", order, false );
                }

                pageNumber++;
            }
        }

        /// <summary>
        /// Runs in two phases. First it records, for every T created on or after date, its Key and
        /// its key under repoType, and saves that map as a JSON backup. Then it clears the repoType
        /// key on each entity. Collecting first means no update runs while the CreationDate pages
        /// are being read.
        /// </summary>
        public void RemovePatientKeysFromDate<T>( string repo, DateTime date ) where T : EntityRecord
        {
            var keys = new Dictionary<string, string>();
            var repoType = "jaltavex";
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 200,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = repo
            };
            qf.Filters = new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.GreaterThanOrEqualsValue( "CreationDate", date ) };
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                foreach( JObject jo in data )
                {
                    var entity = jo.ToObject<T>();
                    // Dictionary.Add throws ArgumentException if the same entity Key comes back on
                    // two pages, which stops the job before anything is changed.
                    keys.Add( entity.Key, entity.GetKey( repoType ) );
                }

                qf.PageNumber++;
            }

            // The backup file goes to a folder named after repoType, which this method does not
            // create.
            JSON.DumpToFile( @"T:\Temp\_" + repoType + @"\" + repo + "OrigDelete2.json", keys );

            foreach( var item in keys )
            {
                var key = item.Key;
                // Each entity is fetched again instead of reusing the paged copy, and an entity
                // deleted in the meantime is skipped.
                var entity = Core.Get<T>( repo, key );
                if( entity == null )
                    continue;
                entity.UpsertKey( repoType, "" );
                Core.Upsert<T>( repo, entity, false );
            }
        }

        /// <summary>
        /// Touches every order whose Key lies between startKey and endKey, both ends included, 300
        /// per page. Each order is saved with the third Upsert argument set to true.
        /// </summary>
        public void ResyncOrdersToStarLims( string startKey, string endKey )
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "TestOrder"
            };
            qf.Filters = new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.GreaterThanOrEqualsValue( "Key", startKey ), QueryFieldFilterInfo.LessThanOrEqualsValue( "Key", endKey ) };
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    var to = jo.ToObject<TestOrderInfo>();
                    // The flag is flipped, not set: false becomes true and true becomes false.
                    // Running the job twice over the same range therefore restores the flags it
                    // started with.
                    to.NeedsReSynced = !to.NeedsReSynced;
                    Core.Upsert<TestOrderInfo>( "TestOrder", to, true );
                }

                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Rebuilds the delete list first, then reads it back from the same file. Each listed order
        /// is saved as its own JSON file and only then deleted, so every deleted order has a copy
        /// on disk. The two folder spellings differ only in case, which Windows paths ignore.
        /// </summary>
        public void DeleteOrdersWithNoAccessioningReport()
        {
            CollectSamplesKeysWithNoAccessionReport();
            var list = JSON.LoadFromFile<List<string>>(@"T:\Temp\_TNDeletedSamples\_DELETELIST.json" );
            foreach( var item in list )
            {
                var to = Core.Get<TestOrderInfo>( "TestOrder", item );
                JSON.DumpToFile(@"T:\TEMP\_TNDeletedSamples\" + item + ".json", to );
                Core.Delete( "TestOrder", item );
            }
        }

        /// <summary>
        /// Lists orders, oldest Stamp first, that have no Accessioning report attached and a Stamp
        /// more than four days before now. Their keys go to the delete list that
        /// DeleteOrdersWithNoAccessioningReport reads. An order stamped five days ago with no such
        /// report is listed; one stamped two days ago is not.
        /// </summary>
        public void CollectSamplesKeysWithNoAccessionReport()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "TestOrder"
            };
            qf.Ordering = new List<QueryOrderingInfo> { QueryOrderingInfo.AcendingOrder( "Stamp" ) };
            var oidsToRemove = new List<String>();
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                foreach( JObject jo in data )
                {
                    var to = jo.ToObject<TestOrderInfo>();
                    var key = to.Key;

                    var qr3 = Core.Query(
                        "Reporting",
                        QueryFieldFilterInfo.EqualsValue( "AttachedToKey", key )
                            );
                    // FirstOrDefault returns null when no Reporting record has both this
                    // AttachedToKey and type Accessioning, and only then is the order considered.
                    var rpt = Core.FirstOrDefault<ReportInfo>( "Reporting",
                        new List<QueryFieldFilterInfo>() {
                            QueryFieldFilterInfo.EqualsValue( "AttachedToKey", key ),
                            QueryFieldFilterInfo.EqualsValue( "TypeOfReport", "Accessioning" ) } );

                    if( rpt == null )
                    {
                        // The age test uses the local clock at the moment each order is checked,
                        // not a time fixed at the start.
                        if( to.Stamp < DateTime.Now.AddDays( -4 ) )
                            oidsToRemove.Add( to.Key );
                        continue;
                    }
                }

                // Nothing is changed during the scan, so the page advances each time.
                qf.PageNumber++;
            }

            JSON.DumpToFile( @"T:\Temp\_TNDeletedSamples\_DELETELIST.json", oidsToRemove );
        }

        /// <summary>
        /// Upserts every physician contact from "&lt;ClientId&gt;-Physicians.json" in the working
        /// directory, as written by ExportPhysicians. The @ before Common.ClientId is C#'s
        /// verbatim-identifier prefix and has no effect on the value.
        /// </summary>
        public void ImportPhysicians()
        {
            var inFile = @Common.ClientId + "-" + "Physicians.json";
            var physicians = JSON.LoadFromFile<List<ContactInfo>>( inFile );
            foreach( var phy in physicians )
            {
                Core.Upsert<ContactInfo>( "Contact", phy, false );
            }
        }

        /// <summary>
        /// Saves all contacts with ContactType Physician, 300 per page, to the file that
        /// ImportPhysicians reads.
        /// </summary>
        public void ExportPhysicians()
        {
            var outFile = @Common.ClientId + "-" + "Physicians.json";
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Contact"
            };
            var filters = new List<QueryFieldFilterInfo>();
            filters.Add( QueryFieldFilterInfo.EqualsValue( "ContactType", "Physician" ) );
            qf.Filters = filters;
            var physicians = new List<ContactInfo>();
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                foreach( JObject jo in data )
                {
                    var physician = jo.ToObject<ContactInfo>();
                    // Key and Id are blanked so that importing the file makes new records rather
                    // than matching existing ones. DraftContactReplace gets a fresh key from
                    // Upsert in the same way.
                    physician.Key = string.Empty;
                    physician.Id = Guid.Empty;
                    physicians.Add( physician );
                }

                qf.PageNumber++;
            }

            JSON.DumpToFile( outFile, physicians );
        }

        /// <summary>
        /// Deletes four fixed order keys, but only those that carry no key for the current client.
        /// Each is first saved to a JSON file named with its key and the day's date in yyyyMMdd
        /// form.
        /// </summary>
        public void DeleteOldNotProcessedOrders()
        {
            var oids = new List<string>();
            oids.Add( "OIDND200451427" );
            oids.Add( "OIDND200451428" );
            oids.Add( "OIDND200453478" );
            oids.Add( "OIDND200451362" );

            foreach( var oid in oids )
            {
                var order = Core.Get<TestOrderInfo>("TestOrder", oid );
                var clientKey = order.GetKey(Common.ClientId);
                if( string.IsNullOrEmpty(clientKey ) )
                {
                    JSON.DumpToFile(@"Journals\TalviRel\DeletedSamples\" + oid + "-" + DateTime.Now.ToString( "yyyyMMdd" ) + ".json", order );
                    Core.Delete( "TestOrder", oid );
                }
            }
        }

        /// <summary>
        /// Processes old reports that are not yet flagged for resync. Every report past the IsOld
        /// check ends with NeedsReSynced set to true, which takes it out of the NeedsReSynced false
        /// filter. The page number is therefore never advanced, and page 1 is queried until nothing
        /// matches.
        /// </summary>
        public void MarkOldReportsAsBeenViewed()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Reporting"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "IsOld", true ) );
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "NeedsReSynced", false ) );
            while( true )
            {
                var qr = Core.Query( qf );
                if( qr.Data.Count() == 0 )
                    return;
                foreach( JObject jo in qr.Data )
                {
                    var report = jo.ToObject<ReportInfo>();
                    var key = report.AttachedToKey;

                    if( !report.IsOld )
                        continue;

                    // The order is read by the report's AttachedToKey, so the report must be
                    // attached to an order key.
                    var to = Common.Core.Get("TestOrder", key).ToObject<TestOrderInfo>();
                    // A report that is not Final only touches its order when the order's
                    // DateFinalReportViewed falls on one fixed calendar day and the order is not
                    // already flagged; in that case the date is cleared. The report itself is
                    // flagged either way.
                    if( report.TypeOfReport != "Final" )
                    {
                        if( to.DateFinalReportViewed != null && to.DateFinalReportViewed.Value.Month == 12 && to.DateFinalReportViewed.Value.Day == 16 && to.DateFinalReportViewed.Value.Year == 2020 )
                        {
                            if( !to.NeedsReSynced )
                            {
                                to.DateFinalReportViewed = null;
                                Common.Core.Upsert<TestOrderInfo>( "TestOrder", to, false );
                            }
                        }
                        report.NeedsReSynced = true;
                        Common.Core.Upsert<ReportInfo>( "Reporting", report, false );
                        continue;
                    }
                    // For a Final report, an order with no viewed date takes the report's
                    // DateReceived. An order whose viewed date is the same fixed day as above also
                    // takes DateReceived, while any other viewed date is kept. The order is
                    // flagged for resync in both branches.
                    if( to.DateFinalReportViewed == null )
                    {
                        to.NeedsReSynced = true;
                        to.DateFinalReportViewed = report.DateReceived;
                    }
                    else
                    {
                        if( to.DateFinalReportViewed.Value.Month == 12 && to.DateFinalReportViewed.Value.Day == 16 && to.DateFinalReportViewed.Value.Year == 2020 )
                            to.DateFinalReportViewed = report.DateReceived;
                        to.NeedsReSynced = true;
                    }
                    Common.Core.Upsert<TestOrderInfo>( "TestOrder", to, false );
                    report.NeedsReSynced = true;
                    Common.Core.Upsert<ReportInfo>( "Reporting", report, false );
                }
            }
        }

        /// <summary>
        /// Flags every active facility for resync and saves it with the third Upsert argument true;
        /// facilities already flagged are skipped without a save. The filter is on status only, so
        /// flagged facilities stay in it and the page advances normally.
        /// </summary>
        public void ResyncActiveFacilities()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Facility"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "InternalStatus", PortalStatus.Active ) );
            while( true )
            {
                var qr = Core.Query( qf );
                if( qr.Data.Count() == 0 )
                    return;
                foreach( JObject jo in qr.Data )
                {
                    var facility = jo.ToObject<FacilityInfo>();
                    if( facility.NeedsReSynced )
                        continue;
                    facility.NeedsReSynced = true;
                    Common.Core.Upsert<FacilityInfo>( "Facility", facility, true );
                }

                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Deletes the single report attached to oid with the latest Stamp. The comparison is
        /// strictly greater, so among equal stamps the first one returned wins: with stamps 10:00,
        /// 11:00 and 11:00, the first 11:00 report is deleted. With no attached reports the key
        /// stays empty and nothing is deleted.
        /// </summary>
        public void RemoveLatestReport( string oid )
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "TestOrder"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "HasAccessioningReport", false ) );
            var qr = Core.Query( "Reporting", QueryFieldFilterInfo.EqualsValue( "AttachedToKey", oid ) );
            var lastDate = DateTime.MinValue;
            var reportKeyToRemove = string.Empty;
            foreach( JObject jo in qr.Data )
            {
                var report = jo.ToObject<ReportInfo>();
                if( report.Stamp > lastDate )
                {
                    lastDate = report.Stamp;
                    reportKeyToRemove = report.Key;
                }
            }

            if( !String.IsNullOrEmpty( reportKeyToRemove ) )
                Core.Delete( "Reporting", reportKeyToRemove );
        }

        /// <summary>
        /// Deletes every report of type Accessioning attached to oid, then clears the order's
        /// HasAccessioningReport flag and saves it with the third Upsert argument true. The flag is
        /// cleared even when no report was found.
        /// </summary>
        public void RemoveAccessionReport( string oid )
        {
            var filters = new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.EqualsValue( "AttachedToKey", oid ) };


            var qr = Core.Query( "Reporting", filters );
            foreach( JObject jo in qr.Data )
            {
                var report = jo.ToObject<ReportInfo>();
                if( report.TypeOfReport == "Accessioning" )
                    Core.Delete( "Reporting", report.Key );
            }

            var order = Core.Get<TestOrderInfo>( "TestOrder", oid );
            order.HasAccessioningReport = false;
            Core.Upsert<TestOrderInfo>( "TestOrder", order, true );
        }

        /// <summary>
        /// Reads patients whose LimsKey is null, 300 per page, until an empty page, and changes no
        /// record.
        /// </summary>
        public void FixNullValueInLimsKey()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Patient"
            };
            qf.Filters.Add( QueryFieldFilterInfo.IsNull( "LimsKey" ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    var p = jo.ToObject<PatientInfo>();
                    var pKey = p.Key;
                    var name = p.FullName;
                    var dob = p.DateOfBirth;
                    var val = pKey + " - " + name + " - " + dob;
                }

                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Sets NeedsReSynced back to false on every record in repo where it is true. The page
        /// number is never advanced: the loop relies on each saved record leaving the NeedsReSynced
        /// true filter, so page 1 is read again until the query returns nothing.
        /// </summary>
        private void ResetNeedsResync( string repo )
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = repo
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "NeedsReSynced", true ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    // The change is made on the raw JObject, and that object is upserted as is, so
                    // the record's other fields are passed through without going through a typed
                    // class.
                    jo["needsReSynced"] = false;
                    Core.Upsert( repo, jo, false );
                }
            }
        }

        /// <summary>
        /// Fills FacilityKey on order results that lack one, copying it from the order named by
        /// each result's OrderKey.
        /// </summary>
        public void AddFacilityKeyToResults()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "OrderResult"
            };
            var filters = new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.IsNull( "FacilityKey" ) };

            qf.Filters = filters;
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                var leftFilter = false;
                foreach( JObject jo in data )
                {
                    var result = jo.ToObject<OrderResultInfo>();
                    // Each result's order is fetched separately. The result is saved even when the
                    // order has no facility key, and in that case it stays inside the null
                    // FacilityKey filter.
                    var to = Core.Get<TestOrderInfo>( "TestOrder", result.OrderKey );
                    result.FacilityKey = to.FacilityKey;
                    // leftFilter records that at least one result on this page got a non-empty
                    // key.
                    if( !string.IsNullOrEmpty( result.FacilityKey ) )
                        leftFilter = true;
                    Core.Upsert<OrderResultInfo>( "OrderResult", result, false );
                }

                // A result given a key leaves the filter and later rows move up, so the page is
                // advanced only when none left.
                if( !leftFilter )
                    qf.PageNumber++;
            }
        }

        /// <summary>
        /// Rewrites the stored path on Final reports received within the last three months, newest
        /// first, skipping those received in the last four days. Only the file-name part of
        /// StorageLocation changes and the directory part is kept. Only the record is updated, not
        /// any file on disk.
        /// </summary>
        public void FixReports()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Report"
            };
            var filters = new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.GreaterThanOrEqualsValue( "DateReceived", DateTime.Now.AddMonths( -3 ) ), QueryFieldFilterInfo.EqualsValue( "TypeOfReport", "Final" ) };
            qf.Ordering.Add( QueryOrderingInfo.DecendingOrder( "DateReceived" ) );
            qf.Filters = filters;
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    var report = jo.ToObject<ReportInfo>();
                    if( report.DateReceived > DateTime.Now.AddDays( -4 ) )
                        continue;

                    // For a bare file name with no folder, GetDirectoryName gives an empty string,
                    // and Path.Combine then returns just the cleaned name.
                    var fileName = Path.GetFileName(report.StorageLocation);
                    var directory = Path.GetDirectoryName(report.StorageLocation);
                    // "a b#c.pdf" becomes "a_b_c.pdf", because the space and # are both in the
                    // GetInvalidS3KeyChars list.
                    fileName = MakeStringFileNameFriendly( fileName );
                    report.StorageLocation = Path.Combine( directory, fileName );
                    Debug.WriteLine( report.AttachedToKey + " - " + report.StorageLocation );
                    Core.Upsert<ReportInfo>( "Reporting", report, false );
                }

                // Updating StorageLocation does not touch the DateReceived or TypeOfReport
                // filters, so the page advances each time.
                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars reports, then each one from
        /// GetInvalidS3KeyChars, with an underscore. The result keeps the input's length, since
        /// every replacement swaps one character for one.
        /// </summary>
        private string MakeStringFileNameFriendly( string fileName )
        {
            foreach( char value in Path.GetInvalidFileNameChars() )
            {
                fileName = fileName.Replace( value, '_' );
            }

            foreach( char value in GetInvalidS3KeyChars() )
            {
                fileName = fileName.Replace( value, '_' );
            }
            return fileName;
        }

        /// <summary>
        /// Builds a new array on each call from a fixed set of characters, including the space, so
        /// a caller may change the returned array without affecting later calls.
        /// </summary>
        public static char[] GetInvalidS3KeyChars()
        {
            return "&@:,$=+?; ^`<>{}[]#%~|\"'".ToCharArray();
        }

        /// <summary>
        /// Reads audit entries newest first, ten per page, and singles out those with Action
        /// "TestOrder Added" stamped on one fixed calendar day. Nothing is written, and the scan
        /// ends at the first empty page.
        /// </summary>
        public void Redo2AccessioningReportsFromAudit()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 10,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "AuditTrail"
            };
            qf.Ordering.Add( QueryOrderingInfo.DecendingOrder( "Stamp" ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    var entry = jo.ToObject<AuditTrailInfo>();
                    if( entry.Action != "TestOrder Added" )
                        continue;
                    if( entry.Stamp.Month == 1 && entry.Stamp.Day == 29 && entry.Stamp.Year == 2022 )
                    { }
                    else
                        continue;
                }

                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Reads audit records ten per page, newest first, turns each into a TestOrderInfo and
        /// saves it to TestOrder through EntityUpdate. The page number alternates between 1 and 2,
        /// and only an empty page 1 ends the loop: page 1 with data goes to 2, an empty page 2 goes
        /// back to 1, and so on.
        /// </summary>
        public void RedoAccessioningReports()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 10,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "AuditTrail"
            };
            qf.Ordering.Add( QueryOrderingInfo.DecendingOrder( "Stamp" ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                // An empty page 2 does not return. The foreach runs over nothing and the toggle
                // below sends the next query to page 1.
                if( data.Count() == 0 )
                { if( qf.PageNumber == 1 ) return; }
                foreach( JObject jo in data )
                {
                    var to = jo.ToObject<TestOrderInfo>();
                    Core.EntityUpdate( "TestOrder", to );
                }

                if( qf.PageNumber == 2 )
                    qf.PageNumber = 1;
                else
                    qf.PageNumber = 2;
            }
        }

        /// <summary>
        /// Reads the users matching one fixed Key, 300 per page, and changes nothing.
        /// </summary>
        public void FixUserFaciities()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Users"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "Key", "E127F78F-7248-44A8-90CB-03B2A875BE5F" ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    var u = jo.ToObject<UserInfo>();
                    var key = u.Key;
                }

                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Splits an order in two. A copy with Key, ClientKey and Id cleared is saved through
        /// EntityUpdate to get a new key, while the source order keeps its key but has its client
        /// key set to changeOrigRecTo. A journal file named after changeOrigRecTo is then written
        /// from Template.Temp, with each "&lt;origrec&gt;" replaced by that value.
        /// </summary>
        public void FixBadOrdersThatAreDuplicates( string oid, string changeOrigRecTo, bool cloneSample )
        {
            var journalFolder = @"T:\Workspace\quaroMex Consulting\SyncV8.2\Output\Synchronizer\Journals\ar";
            var to = Core.Get<TestOrderInfo>( "TestOrder", oid );
            // Blanking Key, ClientKey and Id makes EntityUpdate store the copy as a new record,
            // and the saved result carries the key it was given.
            var clone = to.CloneAs<TestOrderInfo>();
            clone.Key = "";
            clone.ClientKey = "";
            clone.Id = Guid.Empty;
            var jo = Core.EntityUpdate( "TestOrder", clone );
            var savedClone = jo.ToObject<TestOrderInfo>();
            var cloneKey = savedClone.Key;
            // The source order is changed only after the copy has been stored, so an exception
            // from EntityUpdate leaves it untouched.
            to.UpsertKey( Common.ClientId, changeOrigRecTo );
            Core.Upsert<TestOrderInfo>( "TestOrder", to, false );
            // File.ReadAllText throws if the template is missing, and File.WriteAllText replaces
            // any journal of the same name.
            var json = File.ReadAllText( journalFolder + @"\Template.Temp" );
            json = json.Replace( "<origrec>", changeOrigRecTo );
            File.WriteAllText( journalFolder + @"\" + changeOrigRecTo + ".journal", json );
        }

        /// <summary>
        /// Merges patients with identical name, facility, birth date, gender, city and state into
        /// the one with the lowest Key that is not OFF_HOLD. ResetNeedsResync runs first so every
        /// patient starts unprocessed. Each group's survivor is then saved with NeedsReSynced true
        /// and the others are deleted, which takes them out of the filter, so the loop keeps
        /// reading page 1.
        /// </summary>
        public void RemoveDuplicatePatients()
        {
            ResetNeedsResync( "Patient" );
            var repo = "Patient";
            // Progress is logged and the key map saved at most once per 30 minutes. A stopped run
            // loses at most that much of the map, while the deletes already done stay done.
            var nextCheckInDateTime = DateTime.Now.AddMinutes( 30 );
            Common.Logger.LogEvent( "Started: RemoveDuplicatePatients" );
            var filePath = Common.ClientId + "_KeySet.json";
            var removeCount = 0;
            var patsUpdatedWithNewPatientKey = 0;
            var updatedOrderJournals = 0;
            var notResyncedJournals = new List<string>();
            // Starts from the saved map, so keys merged by earlier runs, including other jobs
            // writing the same file, keep their mapping. Add throws if the file holds two keys
            // that differ only by case.
            var newKeySet = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            var tmp = JSON.LoadFromFile<Dictionary<string, string>>( filePath );
            if( tmp != null )
            {
                foreach( var item in tmp )
                    newKeySet.Add( item.Key, item.Value );
            }

            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = repo
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "InternalStatus", 0 ) );
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "NeedsReSynced", false ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                foreach( JObject jo in data )
                {
                    var item = jo.ToObject<PatientInfo>();
                    var newGood = new PatientInfo();

                    // The group is every patient matching all seven fields, which includes the
                    // patient being processed.
                    var qf2 = new QueryFilterInfo
                    {
                        NumberPerPage = 0,
                        PageNumber = 0,
                        UseFacilityAccess = false,
                        UseHotDate = false,
                        ResourceName = repo,
                        Filters = new List<QueryFieldFilterInfo>
                        {
                            QueryFieldFilterInfo.EqualsValue("FirstName", item.FirstName),
                            QueryFieldFilterInfo.EqualsValue("LastName", item.LastName),
                            QueryFieldFilterInfo.EqualsValue("FacilityKey", item.FacilityKey),
                            QueryFieldFilterInfo.EqualsValue("DateOfBirth", item.DateOfBirth),
                            QueryFieldFilterInfo.EqualsValue("Gender", item.Gender),
                            QueryFieldFilterInfo.EqualsValue("City", item.City),
                            QueryFieldFilterInfo.EqualsValue("State", item.State),
                        }
                    };


                    var qr2 = Common.Core.Query( qf2 );
                    if( qr2.TotalItems == 0 )
                        continue;
                    var gotGoodPat = false;
                    // CloneAs turns the raw rows into PatientInfo objects. sortList is a deferred
                    // LINQ query over that list, so each enumeration re-sorts the same objects and
                    // newGood keeps referring to one of them.
                    var patList = qr2.Data.CloneAs<List<PatientInfo>>();
                    var sortList = from x in patList orderby x.Key select x;
                    // Example: keys P3, P1 and P2 in one group, none OFF_HOLD, sort to P1, P2, P3.
                    // P1 survives, and P2 and P3 are mapped to P1. Their orders move to P1, they
                    // are deleted, and P1 is saved flagged.
                    if( sortList.Count() > 1 )
                    {
                        foreach( var item2 in sortList )
                        {
                            // OFF_HOLD patients are passed over when choosing the survivor, but
                            // the loop below still merges and deletes them like any other
                            // non-survivor.
                            if( item2.InternalStatus == PortalStatus.OFF_HOLD )
                                continue;
                            if( item2 == null )
                                continue;
                            if( !gotGoodPat )
                            {
                                newGood = item2;
                                gotGoodPat = true;
                                break;
                            }
                        }
                        foreach( var item2 in sortList )
                        {
                            if( item2.Key == newGood.Key )
                                continue;
                            // An existing mapping for the old key is kept, not overwritten.
                            if( !newKeySet.ContainsKey( item2.Key ) )
                                newKeySet.Add( item2.Key, newGood.Key );
                            // Orders are moved before the patient is deleted, so none is left
                            // pointing at a removed key.
                            updatedOrderJournals += ReplaceAllOrdersWithPatient( item2.Key, newGood.Key );
                            Common.Core.Delete( repo, item2.Key );
                            removeCount++;
                        }

                        newGood.NeedsReSynced = true;
                        Common.Core.Upsert<PatientInfo>( repo, newGood, false );
                        patsUpdatedWithNewPatientKey++;
                    }
                    else
                    {
                        // A group of one is just flagged and saved, which takes it out of the
                        // filter.
                        var tmpGood = sortList.First();
                        tmpGood.NeedsReSynced = true;
                        Common.Core.Upsert<PatientInfo>( repo, tmpGood, false );
                        patsUpdatedWithNewPatientKey++;
                    }

                    if( DateTime.Now > nextCheckInDateTime )
                    {
                        Common.Logger.LogEvent( string.Format( "Still Working: RemoveDuplicatePatients\nRemoved: {0}\nUpdated Orders: {1}", removeCount, updatedOrderJournals ) );
                        nextCheckInDateTime = DateTime.Now.AddMinutes( 30 );
                        JSON.DumpToFile( filePath, newKeySet );
                    }
                }
            }

            JSON.DumpToFile( filePath, newKeySet );
            Common.Logger.LogEvent( string.Format( "FINSHED: RemoveDuplicatePatients\nRemoved: {0}\nUpdated Orders: {1}", removeCount, updatedOrderJournals ) );
        }

        public void ResetAccessionReportFlag()
        {
            // Looks up one fixed order key, skips a second fixed key if it appears, and clears
            // HasAccessioningReport on what remains.
            var filters = new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.EqualsValue( "Key", "OIDIL200232590" ) };

            var qr = Core.Query( "TestOrder", filters );
            foreach( JObject jo in qr.Data )
            {
                var to = jo.ToObject<TestOrderInfo>();
                if( to.Key == "OIDAR200193133" )
                    continue;
                to.HasAccessioningReport = false;
                Core.Upsert<TestOrderInfo>( "TestOrder", to, false );
            }
        }

        /// <summary>
        /// Upserts every .json file in one fixed folder as a patient and deletes each file right
        /// after its upsert. If an upsert throws, the loop stops and the remaining files stay for a
        /// rerun.
        /// </summary>
        public void UpsertData()
        {
            var folder = @"T:\Temp\UpsertData";
            var files = Directory.GetFiles( folder, "*.json" );

            foreach( var file in files )
            {
                var data = JSON.LoadFromFile<PatientInfo>( file );
                Core.Upsert<PatientInfo>( "Patient", data, false );
                File.Delete( file );
            }
        }

        /// <summary>
        /// Writes the cached map as it stands; _keySet is null until KeySet has been read.
        /// </summary>
        private void SaveKeySet()
        {
            var filePath = Common.ClientId + "_KeySet.json";
            JSON.DumpToFile( filePath, _keySet );
        }

        /// <summary>
        /// Deletes every order key listed in "&lt;ClientId&gt;_OIDsListing.json", with no backup
        /// copy.
        /// </summary>
        public void DeleteOrders()
        {
            var fileName = Common.ClientId + "_" + "OIDsListing.json";
            var oidList = JSON.LoadFromFile<List<string>>( fileName );

            foreach( var oid in oidList )
            {
                Core.Delete( "TestOrder", oid );
            }
        }

        /// <summary>
        /// Runs FixTestOrder on each order key in the same listing that DeleteOrders uses.
        /// Debugger.Break stops in an attached debugger when an order is already flagged for
        /// resync.
        /// </summary>
        public void RePop()
        {
            var fileName = Common.ClientId + "_" + "OIDsListing.json";
            var oidList = JSON.LoadFromFile<List<string>>( fileName );

            foreach( var oid in oidList )
            {
                var to = Common.Core.Get<TestOrderInfo>( "TestOrder", oid );
                if( to.NeedsReSynced )
                    Debugger.Break();
                FixTestOrder( to );
            }
        }

        /// <summary>
        /// Reads each .Journal file in one fixed folder and takes its ItemKey as an order key. That
        /// order's NeedsReSynced flag is cleared and the order saved through EntityUpdate.
        /// </summary>
        public void RepopFolder()
        {
            var folder = @"T:\Workspace\quaroMex Consulting\SyncV8.2\Output\Synchronizer\Journals\QUABEBEX";
            var fileNames = Directory.EnumerateFiles( folder, "*.Journal" );
            foreach( var fileName in fileNames )
            {
                var rec = JSON.LoadFromFile<JournalRecord>( fileName );
                var oid = rec.ItemKey;
                var to = Core.Get<TestOrderInfo>( "TestOrder", oid );
                to.NeedsReSynced = false;
                Core.EntityUpdate( "TestOrder", to );
            }
        }

        /// <summary>
        /// Merges Reporting contacts that share first name, last name and facility. The survivor
        /// rule matches the GetOrAdd methods: the lowest Key not OFF_HOLD, replaced by the first
        /// candidate with a LimsId. Survivors are saved flagged and the others deleted after their
        /// orders move, so the page number is never advanced.
        /// </summary>
        public void RemoveDuplicateContacts()
        {
            var nextCheckInDateTime = DateTime.Now.AddMinutes( 30 );
            Common.Logger.LogEvent( "Started: RemoveDuplicateContacts" );
            var filePath = Common.ClientId + "_KeySet.json";
            var readCount = 0;
            var removedCount = 0;
            var updatedOrderJournals = 0;
            var usedContactsKeyList = new List<String>();
            var newKeySet = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            var tmp = JSON.LoadFromFile<Dictionary<string, string>>( filePath );
            if( tmp != null )
            {
                foreach( var item in tmp )
                    newKeySet.Add( item.Key, item.Value );
            }

            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Contact"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "ContactType", "Reporting" ) );
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "NeedsReSynced", false ) );
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "InternalStatus", 0 ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                // Cleared for each page, this list holds lower-cased
                // "first-last-facility-reporting" strings already handled. First name A, last name
                // B at facility F1 gives "a-b-f1-reporting", and a second row with that string on
                // the same page is skipped.
                usedContactsKeyList = new List<String>();
                foreach( JObject jo in data )
                {
                    readCount++;
                    var item = jo.ToObject<ContactInfo>();
                    var key = item.Key;
                    var combinedName = item.FirstName + "-" + item.LastName + "-" + item.FacilityKey + "-Reporting";
                    combinedName = combinedName.ToLower();
                    if( usedContactsKeyList.Contains( combinedName ) )
                        continue;
                    if( key.StartsWith( "DRAFT" ) )
                    {
                        // A draft starting contact is converted first, so that the match query and
                        // later steps use a real key. A draft with no orders comes back null and is
                        // skipped.
                        item = DraftContactReplace( item );
                        if( item == null )
                            continue;
                        key = item.Key;
                    }

                    // goodItem starts as a blank contact and is replaced only when a usable
                    // candidate is found.
                    var goodItem = new ContactInfo();
                    var qf2 = new QueryFilterInfo
                    {
                        NumberPerPage = 0,
                        PageNumber = 0,
                        UseFacilityAccess = false,
                        UseHotDate = false,
                        ResourceName = "Contact",
                        Filters = new List<QueryFieldFilterInfo>
                        {
                            QueryFieldFilterInfo.EqualsValue("FirstName", item.FirstName),
                            QueryFieldFilterInfo.EqualsValue("LastName", item.LastName),
                            QueryFieldFilterInfo.EqualsValue("FacilityKey", item.FacilityKey),
                            QueryFieldFilterInfo.EqualsValue("ContactType", "Reporting"),
                        }
                    };


                    var qr2 = Common.Core.Query( qf2 );
                    var gotSurvivor = false;
                    var contactList = new List<ContactInfo>();
                    foreach( var item2 in qr2.Data ) contactList.Add( ( (JObject)item2 ).ToObject<ContactInfo>() );
                    var sortList = from x in contactList orderby x.Key select x;

                    // A single match is the contact itself. A draft there is converted first, and
                    // a draft with no orders comes back null so nothing more is saved for it.
                    if( sortList.Count() == 1 )
                    {
                        var good = sortList.First();
                        if( good.Key.StartsWith( "DRAFT" ) )
                            good = DraftContactReplace( good );
                        if( good == null )
                            continue;
                        good.NeedsReSynced = true;
                        Common.Core.Upsert<ContactInfo>( "Contact", good, false );
                    }
                    else
                    {
                        // converted remembers each draft's replacement, or null, so the second
                        // loop never calls DraftContactReplace twice for one draft. The first call
                        // has already deleted either the draft or its copy.
                        var converted = new Dictionary<string, ContactInfo>();
                        foreach( var item2 in sortList )
                        {
                            if( item2.InternalStatus == PortalStatus.OFF_HOLD )
                                continue;
                            var candidate = item2;
                            if( item2.Key.StartsWith( "DRAFT" ) ) candidate = converted[item2.Key] = DraftContactReplace( item2 );
                            if( candidate == null )
                                continue;
                            // The first usable candidate in key order is the fallback, and the
                            // first one with a non-empty LimsId replaces it and ends the search.
                            // With C1 (no LimsId), C2 (LimsId set) and C3, C1 is taken, then C2
                            // replaces it, and C3 is not examined.
                            if( !gotSurvivor )
                            {
                                goodItem = candidate;
                                gotSurvivor = true;
                            }
                            if( !string.IsNullOrEmpty( candidate.LimsId ) )
                            {
                                goodItem = candidate;
                                break;
                            }
                        }

                        // The survivor is saved before the others are removed, so the key the
                        // orders move to exists first.
                        goodItem.NeedsReSynced = true;
                        Common.Core.Upsert<ContactInfo>( "Contact", goodItem, false );

                        // Drafts in the group are converted (or their copy from the loop above taken)
                        // before the key comparison, as the survivor holds a converted key.
                        foreach( var item2 in sortList )
                        {
                            var bad = item2;
                            if( item2.Key.StartsWith( "DRAFT" ) )
                                bad = converted.ContainsKey( item2.Key ) ? converted[item2.Key] : DraftContactReplace( item2 );
                            if( bad == null )
                                continue;
                            if( bad.Key == goodItem.Key )
                                continue;
                            var oldKeyToRemove = bad.Key;
                            // Each removed key maps to the survivor, and a key already in the map
                            // keeps its earlier target.
                            if( !newKeySet.ContainsKey( oldKeyToRemove ) )
                                newKeySet.Add( oldKeyToRemove, goodItem.Key );
                            updatedOrderJournals += ReplaceAllOrdersWithContact( oldKeyToRemove, goodItem.Key );
                            var combinedName2 = bad.FirstName + "-" + bad.LastName + "-" + bad.FacilityKey + "-Reporting";
                            combinedName2 = combinedName2.ToLower();
                            // The removed contact's name string is marked as used, so a later row
                            // for it on this page is skipped.
                            if( !usedContactsKeyList.Contains( combinedName2 ) )
                                usedContactsKeyList.Add( combinedName2 );
                            Common.Core.Delete( "Contact", oldKeyToRemove );
                            removedCount++;
                        }
                    }

                    // The processed name is marked as used only here, after the merge; the
                    // continue statements above bypass this step.
                    usedContactsKeyList.Add( combinedName );
                    if( DateTime.Now > nextCheckInDateTime )
                    {
                        Common.Logger.LogEvent( string.Format( "Still Working: RemoveDuplicateContacts\nRemoved: {0}\nUpdated Orders: {1}", removedCount, updatedOrderJournals ) );
                        nextCheckInDateTime = DateTime.Now.AddMinutes( 30 );
                        JSON.DumpToFile( filePath, newKeySet );
                    }
                }
            }

            JSON.DumpToFile( filePath, newKeySet );
            Common.Logger.LogEvent( string.Format( "FINSHED: RemoveDuplicateContacts\nRemoved: {0}\nUpdated Orders: {1}", removedCount, updatedOrderJournals ) );
        }

        /// <summary>
        /// Reads the reports attached to one fixed order key and changes nothing.
        /// </summary>
        public void GetReportKeys()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Reporting"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "AttachedToKey", "OIDPA200001125" ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    var report = jo.ToObject<ReportInfo>();
                    var reportKey = report.Key;
                }

                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Copies each order's key for the current client into SpecimenId; orders without one are
        /// left as they are. The filter is on Key not being null, which the update does not change,
        /// so the page advances.
        /// </summary>
        public void FixSpecimenId()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "TestOrder"
            };
            qf.Filters.Add( QueryFieldFilterInfo.IsNotNull( "Key" ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    var to = jo.ToObject<TestOrderInfo>();
                    var limsKey = to.GetKey(Common.ClientId);
                    if( !string.IsNullOrEmpty( limsKey ) )
                    {
                        to.SpecimenId = limsKey;
                        Core.Upsert<TestOrderInfo>( "TestOrder", to, false );
                    }
                }

                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Repoints the physician on each order listed in PhysicianMissing.json. A key already in
        /// the map is replaced by its target, and a physician that still exists is left alone.
        /// Otherwise an active physician with the order's physician names at the same facility is
        /// looked up. If found, the mapping is added, the map file is saved at once, and the order
        /// is saved with the third Upsert argument true.
        /// </summary>
        public void ReAttachPhysicians()
        {
            var list = JSON.LoadFromFile<List<string>>( "PhysicianMissing.json" );
            var filePath = Common.ClientId + "_KeySet.json";
            var keySet = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            var tmp = JSON.LoadFromFile<Dictionary<string, string>>( filePath );
            if( tmp != null )
            {
                foreach( var item in tmp )
                    keySet.Add( item.Key, item.Value );
            }

            foreach( var orderKey in list )
            {
                var order = Core.Get<TestOrderInfo>( "TestOrder", orderKey );
                var oldPhyKey = order.PhysicianKey;
                // A null PhysicianKey makes ContainsKey throw ArgumentNullException, which stops
                // the job.
                if( keySet.ContainsKey( oldPhyKey ) )
                {
                    order.PhysicianKey = keySet[oldPhyKey];
                    Core.Upsert<TestOrderInfo>( "TestOrder", order, false );
                    continue;
                }

                var phy = Core.Get<ContactInfo>( "Contact", oldPhyKey );
                if( phy != null )
                    continue;
                var filters = new List<QueryFieldFilterInfo>
                {
                    QueryFieldFilterInfo.EqualsValue("FirstName", order.PhysicianFirstName),
                    QueryFieldFilterInfo.EqualsValue("LastName", order.PhysicianLastName),
                    QueryFieldFilterInfo.EqualsValue("FacilityKey", order.FacilityKey),
                    QueryFieldFilterInfo.EqualsValue("ContactType", "Physician"),
                    QueryFieldFilterInfo.EqualsValue("InternalStatus", 0),
                };

                var newPhy = Core.FirstOrDefault<ContactInfo>( "Contact", filters );
                if( newPhy == null )
                    continue;
                // The key was just shown to be absent from the map, so Add does not throw. Saving
                // after each addition keeps the file current if a later order fails.
                keySet.Add( order.PhysicianKey, newPhy.Key );
                JSON.DumpToFile( filePath, keySet );
                order.PhysicianKey = newPhy.Key;
                Core.Upsert<TestOrderInfo>( "TestOrder", order, true );
            }
        }

        /// <summary>
        /// Works in two phases. The first takes each unflagged status-0 physician in turn and
        /// groups it with same-name physicians at its facility. Every member other than the
        /// survivor is mapped to the survivor and flagged. The second phase goes through the whole
        /// key map, including entries from earlier runs, moving orders from each old key to its new
        /// one and deleting the old contact.
        /// </summary>
        public void RemoveDuplicatePhysicians()
        {
            // Clearing every contact's flag first means the single-record loop below starts from
            // all contacts and stops once each has been flagged.
            ResetNeedsResync( "Contact" );
            var nextCheckInDateTime = DateTime.Now.AddMinutes( 5 );
            Common.Logger.LogEvent( "Started: RemoveDuplicatePhysicians" );
            var filePath = Common.ClientId + "_KeySet.json";
            var removeCount = 0;
            var updatedOrderJournals = 0;
            var newKeySet = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            var tmp = JSON.LoadFromFile<Dictionary<string, string>>( filePath );
            if( tmp != null )
            {
                foreach( var item in tmp )
                    newKeySet.Add( item.Key, item.Value );
            }

            var filters = new List<QueryFieldFilterInfo>();
            filters.Add( QueryFieldFilterInfo.EqualsValue( "ContactType", "Physician" ) );
            filters.Add( QueryFieldFilterInfo.EqualsValue( "NeedsReSynced", false ) );
            filters.Add( QueryFieldFilterInfo.EqualsValue( "InternalStatus", 0 ) );
            while( true )
            {
                // FirstOrDefault takes the first unflagged physician each time. Every branch below
                // flags the contact it read, so that contact drops out of the filter and the loop
                // moves on.
                var theContact = Common.Core.FirstOrDefault<ContactInfo>( "Contact", filters );
                if( theContact == null )
                    break;
                var key = theContact.Key;
                // A contact whose key is already mapped to another is a known duplicate. It is
                // only flagged here and is handled in the second phase.
                if( newKeySet.ContainsKey( key ) )
                {
                    theContact.NeedsReSynced = true;
                    Core.Upsert<ContactInfo>( "Contact", theContact, true );
                    continue;
                }

                // Drafts are flagged and left out of grouping, and they are never chosen as
                // survivors below either.
                if( key.StartsWith( "DRAFT" ) )
                {
                    theContact.NeedsReSynced = true;
                    Core.Upsert<ContactInfo>( "Contact", theContact, true );
                    continue;
                }
                var filters2 = new List<QueryFieldFilterInfo>
                {
                    QueryFieldFilterInfo.EqualsValue( "FirstName", theContact.FirstName),
                    QueryFieldFilterInfo.EqualsValue( "LastName", theContact.LastName),
                    QueryFieldFilterInfo.EqualsValue("FacilityKey", theContact.FacilityKey),
                    QueryFieldFilterInfo.EqualsValue("ContactType", "Physician"),
                    QueryFieldFilterInfo.EqualsValue("InternalStatus", 0),
                };
                var qf = new QueryFilterInfo
                {
                    NumberPerPage = 300,
                    PageNumber = 1,
                    UseFacilityAccess = false,
                    UseHotDate = false,
                    ResourceName = "Contact",
                    Filters = filters2
                };

                // The group is read in full, 300 per page. Nothing changes during this inner loop,
                // so the page advances.
                var allGoodContacts = new List<ContactInfo>();
                while( true )
                {
                    var qr = Common.Core.Query( qf );
                    if( qr.Data.Count() == 0)
                        break;
                    foreach( var item2 in qr.Data ) allGoodContacts.Add( ( (JObject)item2 ).ToObject<ContactInfo>() );
                    qf.PageNumber++;
                }
                // A group of one has no duplicates and is just flagged.
                if( allGoodContacts.Count == 1)
                {
                    allGoodContacts[0].NeedsReSynced = true;
                    Core.Upsert<ContactInfo>( "Contact", allGoodContacts[0], false );
                    continue;
                }
                var sortList = from x in allGoodContacts orderby x.Key select x;
                ContactInfo survivor = null;
                // The survivor is the lowest Key that is Active and not a draft. If none
                // qualifies, only the contact read is flagged, and the other members wait for
                // their own turn.
                foreach( var item2 in sortList )
                {
                    if( item2.InternalStatus != PortalStatus.Active )
                        continue;
                    if( item2.Key.StartsWith( "DRAFT" ) )
                        continue;
                    survivor = item2;
                    break;
                }
                if( survivor == null)
                {
                    theContact.NeedsReSynced = true;
                    Core.Upsert<ContactInfo>( "Contact", theContact, false );
                    continue;
                }

                if( DateTime.Now > nextCheckInDateTime )
                {
                    Common.Logger.LogEvent( string.Format( "Still Working: RemoveDuplicatePhysicians\nRemoved: {0}\nUpdated Orders: {1}", removeCount, updatedOrderJournals ) );
                    nextCheckInDateTime = DateTime.Now.AddMinutes( 5 );
                }

                foreach( var duplicate in sortList )
                {
                    if( duplicate.Key == survivor.Key )
                        continue;
                    var oldBadKey = duplicate.Key;
                    var newGoodKey = survivor.Key;
                    // Unlike the other merge jobs, an existing mapping is overwritten here, so the
                    // map points at the latest survivor. The file is saved after every mapping.
                    if( !newKeySet.ContainsKey( oldBadKey ) )
                    {
                        newKeySet.Add( oldBadKey, newGoodKey );
                    }
                    else
                    {
                        newKeySet[oldBadKey] = newGoodKey;
                    }
                    JSON.DumpToFile(filePath, newKeySet);
                    // Duplicates are only flagged in this phase; their orders move and they are
                    // deleted in the second phase.
                    duplicate.NeedsReSynced = true;
                    Core.Upsert<ContactInfo>( "Contact", duplicate, false );

                    removeCount++;
                    if( DateTime.Now > nextCheckInDateTime )
                    {
                        Common.Logger.LogEvent( string.Format( "Still Working: RemoveDuplicatePhysicians\nToBeRemoved: {0}", removeCount ) );
                        nextCheckInDateTime = DateTime.Now.AddMinutes( 5 );
                    }
                }
                // The survivor is flagged last, after every other member has been mapped and
                // flagged.
                survivor.NeedsReSynced = true;
                Core.Upsert<ContactInfo>( "Contact", survivor, false );
            }

            // mappingCount is the total number of mappings. The progress figure is entries done
            // divided by it. For example, 150 of 600 logs as 25%.
            var mappingCount = newKeySet.Count;
            var mappingsDone = 0;
            var problemCount = 0;
            foreach( var item in newKeySet )
            {
                var oldID = item.Key;
                var newID = item.Value;
                mappingsDone++;
                if( DateTime.Now > nextCheckInDateTime )
                {
                    var progress = (double)mappingsDone / mappingCount;
                    Common.Logger.LogEvent( string.Format( "Still Working: RemoveDuplicatePhysicians\nUpdated Orders: {0}\nCompleted: {1}\nProblems: {2}", updatedOrderJournals, progress.ToString("P"), problemCount ) );
                    nextCheckInDateTime = DateTime.Now.AddMinutes( 5 );
                }
                // A failure while moving orders or deleting is counted in problemCount, and the
                // loop goes on with the next mapping without rethrowing.
                try
                {
                    // The old key is upper-cased before being matched against order fields, while
                    // the map itself ignores case.
                    updatedOrderJournals += ReplaceAllOrdersWithContact( oldID.ToUpper(), newID );
                    Core.Delete( "Contact", oldID );
                }
                catch
                {
                    problemCount++;
                }
            }
        }

        /// <summary>
        /// Applies the same merge as RemoveDuplicateContacts to Physician contacts, with a
        /// "-physician" name string. A group whose TotalItems is below 2 is just flagged and saved
        /// with the third Upsert argument true. Progress is checked before and after each removal
        /// and after each row.
        /// </summary>
        public void RemoveDuplicatePhysiciansV1()
        {
            var nextCheckInDateTime = DateTime.Now.AddMinutes( 30 );
            Common.Logger.LogEvent( "Started: RemoveDuplicatePhysicians" );
            var filePath = Common.ClientId + "_KeySet.json";
            var readCount = 0;
            var removedCount = 0;
            var updatedOrderJournals = 0;
            var usedContactsKeyList = new List<String>();
            var newKeySet = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            var tmp = JSON.LoadFromFile<Dictionary<string, string>>( filePath );
            if( tmp != null )
            {
                foreach( var item in tmp )
                    newKeySet.Add( item.Key, item.Value );
            }

            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Contact"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "ContactType", "Physician" ) );
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "NeedsReSynced", false ) );
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "InternalStatus", 0 ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                usedContactsKeyList = new List<String>();
                foreach( JObject jo in data )
                {
                    readCount++;
                    var item = jo.ToObject<ContactInfo>();
                    var key = item.Key;
                    var combinedName = item.FirstName + "-" + item.LastName + "-" + item.FacilityKey + "-Physician";
                    combinedName = combinedName.ToLower();
                    if( usedContactsKeyList.Contains( combinedName ) )
                        continue;
                    if( key.StartsWith( "DRAFT" ) )
                    {
                        item = DraftContactReplace( item );
                        if( item == null )
                            continue;
                        key = item.Key;
                    }

                    var goodItem = new ContactInfo();
                    var qf2 = new QueryFilterInfo
                    {
                        NumberPerPage = 0,
                        PageNumber = 0,
                        UseFacilityAccess = false,
                        UseHotDate = false,
                        ResourceName = "Contact",
                        Filters = new List<QueryFieldFilterInfo>
                        {
                            QueryFieldFilterInfo.EqualsValue("FirstName", item.FirstName),
                            QueryFieldFilterInfo.EqualsValue("LastName", item.LastName),
                            QueryFieldFilterInfo.EqualsValue("FacilityKey", item.FacilityKey),
                            QueryFieldFilterInfo.EqualsValue("ContactType", "Physician"),
                        }
                    };


                    var qr2 = Common.Core.Query( qf2 );
                    var gotSurvivor = false;
                    // The one-row branch below is reached only when TotalItems is 2 or more while
                    // Data yields one row.
                    if( qr2.TotalItems < 2 )
                    {
                        item.NeedsReSynced = true;
                        Core.Upsert<ContactInfo>( "Contact", item, true );
                        continue;
                    }
                    var contactList = new List<ContactInfo>();
                    foreach( var item2 in qr2.Data ) contactList.Add( ( (JObject)item2 ).ToObject<ContactInfo>() );
                    var sortList = from x in contactList orderby x.Key select x;

                    if( sortList.Count() == 1 )
                    {
                        var good = sortList.First();
                        if( good.Key.StartsWith( "DRAFT" ) )
                            good = DraftContactReplace( good );
                        if( good == null )
                            continue;
                        good.NeedsReSynced = true;
                        Common.Core.Upsert<ContactInfo>( "Contact", good, false );
                    }
                    else
                    {
                        var converted = new Dictionary<string, ContactInfo>();
                        foreach( var item2 in sortList )
                        {
                            if( item2.InternalStatus == PortalStatus.OFF_HOLD )
                                continue;
                            var candidate = item2;
                            if( item2.Key.StartsWith( "DRAFT" ) ) candidate = converted[item2.Key] = DraftContactReplace( item2 );
                            if( candidate == null )
                                continue;
                            if( !gotSurvivor )
                            {
                                goodItem = candidate;
                                gotSurvivor = true;
                            }
                            if( !string.IsNullOrEmpty( candidate.LimsId ) )
                            {
                                goodItem = candidate;
                                break;
                            }
                        }

                        // The survivor is saved flagged before the others are merged into it.
                        goodItem.NeedsReSynced = true;
                        Common.Core.Upsert<ContactInfo>( "Contact", goodItem, false );

                        foreach( var item2 in sortList )
                        {
                            var bad = item2;
                            if( item2.Key.StartsWith( "DRAFT" ) )
                                bad = converted.ContainsKey( item2.Key ) ? converted[item2.Key] : DraftContactReplace( item2 );
                            // The first check-in waits 30 minutes, and each one after that waits
                            // 5.
                            if( DateTime.Now > nextCheckInDateTime )
                            {
                                Common.Logger.LogEvent( string.Format( "Still Working: RemoveDuplicatePhysicians\nRemoved: {0}\nUpdated Orders: {1}", removedCount, updatedOrderJournals ) );
                                nextCheckInDateTime = DateTime.Now.AddMinutes( 5 );
                                JSON.DumpToFile( filePath, newKeySet );
                            }
                            if( bad == null )
                                continue;
                            if( bad.Key == goodItem.Key )
                                continue;
                            var oldKeyToRemove = bad.Key;
                            if( !newKeySet.ContainsKey( oldKeyToRemove ) )
                                newKeySet.Add( oldKeyToRemove, goodItem.Key );
                            updatedOrderJournals += ReplaceAllOrdersWithContact( oldKeyToRemove, goodItem.Key );
                            var combinedName2 = bad.FirstName + "-" + bad.LastName + "-" + bad.FacilityKey + "-Physician";
                            combinedName2 = combinedName2.ToLower();
                            if( !usedContactsKeyList.Contains( combinedName2 ) )
                                usedContactsKeyList.Add( combinedName2 );
                            Common.Core.Delete( "Contact", oldKeyToRemove );
                            removedCount++;
                            if( DateTime.Now > nextCheckInDateTime )
                            {
                                Common.Logger.LogEvent( string.Format( "Still Working: RemoveDuplicatePhysicians\nRemoved: {0}\nUpdated Orders: {1}", removedCount, updatedOrderJournals ) );
                                nextCheckInDateTime = DateTime.Now.AddMinutes( 5 );
                                JSON.DumpToFile( filePath, newKeySet );
                            }
                        }
                    }

                    usedContactsKeyList.Add( combinedName );
                    if( DateTime.Now > nextCheckInDateTime )
                    {
                        Common.Logger.LogEvent( string.Format( "Still Working: RemoveDuplicatePhysicians\nRemoved: {0}\nUpdated Orders: {1}", removedCount, updatedOrderJournals ) );
                        nextCheckInDateTime = DateTime.Now.AddMinutes( 5 );
                        JSON.DumpToFile( filePath, newKeySet );
                    }
                }
            }

            JSON.DumpToFile( filePath, newKeySet );
            Common.Logger.LogEvent( string.Format( "FINSHED: RemoveDuplicatePhysicians\nRemoved: {0}\nUpdated Orders: {1}", removedCount, updatedOrderJournals ) );
        }

        /// <summary>
        /// Repairs one order's links and saves it. For ContactKey and PhysicianKey, a key found in
        /// KeySet is replaced by its target and every other order using the old key is moved too. A
        /// key not in the map whose contact no longer exists is resolved through the GetOrAdd
        /// methods, which may merge duplicates into KeySet or create a contact. A missing patient
        /// is rebuilt from the order by GetPatientsBack.
        /// </summary>
        public TestOrderInfo FixTestOrder( TestOrderInfo to )
        {
            var needsResync = false;
            var saved = to;
            try
            {
                var orgKey = to.ContactKey;
                if( !string.IsNullOrEmpty( orgKey ) )
                {
                    if( KeySet.ContainsKey( orgKey ) )
                    {
                        to.ContactKey = KeySet[orgKey];
                        needsResync = true;
                        // ReplaceAllOrdersWithContact moves the old key in both the ContactKey and
                        // the PhysicianKey fields of other orders, not only in the field being
                        // repaired.
                        ReplaceAllOrdersWithContact( orgKey, to.ContactKey );
                    }
                    else
                    {
                        // The contact is looked up only when its key is not mapped, and an
                        // existing contact leaves ContactKey as is.
                        var existing = Common.Core.Get<ContactInfo>( "Contact", orgKey );
                        if( existing == null )
                        {
                            needsResync = true;
                            var newReporting = GetOrAddReportingContactBaseOnOrder( to, KeySet );
                            // A recreated contact can take the order's old key, so a mapping is
                            // added only when the key actually changed. Otherwise the order
                            // already points at the right record.
                            if( orgKey != newReporting.Key )
                            {
                                to.ContactKey = newReporting.Key;
                                KeySet.Add( orgKey, newReporting.Key );
                            }
                        }
                    }
                }
                // Unlike the contact branch, a physician replaced through
                // GetOrAddPhysicianContactBaseOnOrder also has every other order using the old key
                // moved to it.
                orgKey = to.PhysicianKey;
                if( !string.IsNullOrEmpty( orgKey ) )
                {
                    if( KeySet.ContainsKey( orgKey ) )
                    {
                        to.PhysicianKey = KeySet[orgKey];
                        needsResync = true;
                        ReplaceAllOrdersWithContact( orgKey, to.PhysicianKey );
                    }
                    else
                    {
                        var existing = Common.Core.Get<ContactInfo>( "Contact", orgKey );
                        if( existing == null )
                        {
                            needsResync = true;
                            var newPhys = GetOrAddPhysicianContactBaseOnOrder( to, KeySet );
                            if( orgKey != newPhys.Key )
                            {
                                to.PhysicianKey = newPhys.Key;
                                KeySet.Add( orgKey, newPhys.Key );
                                ReplaceAllOrdersWithContact( orgKey, newPhys.Key );
                            }
                        }
                    }
                }
                orgKey = to.PatientKey;
                if( !string.IsNullOrEmpty( orgKey ) )
                {
                    var existing = Common.Core.Get<PatientInfo>( "Patient", orgKey );
                    if( existing == null )
                    {
                        needsResync = true;
                        // GetPatientsBack reads the patient again first, so it builds one only
                        // when the key is still missing.
                        var newPatient = GetPatientsBack( to );
                        to.PatientKey = newPatient.Key;
                    }
                }
            }
            finally
            {
                // The order is flagged and saved in finally. Even when a step above throws, the
                // changes already made to the order are saved before the exception continues
                // upward.
                to.NeedsReSynced = true;
                // Accepted and Synced orders go through EntityUpdate and all others through
                // Upsert, and either result becomes the returned copy.
                if( to.Status == TestOrderStatus.Accepted || to.Status == TestOrderStatus.Synced )
                {
                    var jo = Common.Core.EntityUpdate("TestOrder", to );
                    saved = jo.ToObject<TestOrderInfo>();
                }
                else
                    saved = Common.Core.Upsert<TestOrderInfo>( "TestOrder", to, false );
            }

            return saved;
        }

        /// <summary>
        /// Moves every order from patient sourceKey to destinationKey and returns how many were
        /// moved. Each updated order no longer matches the PatientKey filter, so page 1 is read
        /// again until it is empty. sourceKey and destinationKey must therefore differ, or the same
        /// orders come back forever.
        /// </summary>
        public int ReplaceAllOrdersWithPatient( string sourceKey, string destinationKey )
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "TestOrder"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "PatientKey", sourceKey ) );
            var count = 0;
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                foreach( JObject jo in data )
                {
                    var to = jo.ToObject<TestOrderInfo>();
                    to.PatientKey = destinationKey;
                    to.NeedsReSynced = true;
                    Common.Core.Upsert<TestOrderInfo>( "TestOrder", to, false );
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Moves orders from sourceKey to destinationKey in two passes, first on ContactKey and
        /// then on PhysicianKey, reusing one filter object, and returns the combined count. An
        /// order holding sourceKey in both fields is updated and counted once per pass, so twice.
        /// As with the patient version, the keys must differ, or a pass never ends.
        /// </summary>
        public int ReplaceAllOrdersWithContact( string sourceKey, string destinationKey )
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "TestOrder"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "ContactKey", sourceKey ) );
            var count = 0;
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                foreach( JObject jo in data )
                {
                    var to = jo.ToObject<TestOrderInfo>();
                    to.ContactKey = destinationKey;
                    to.NeedsReSynced = true;
                    Common.Core.Upsert<TestOrderInfo>( "TestOrder", to, false );
                    count++;
                }
            }
            // Clearing and refilling the filter list points the same QueryFilterInfo at the
            // physician field. PageNumber is still 1, since neither pass advances it.
            qf.Filters.Clear();
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "PhysicianKey", sourceKey ) );
            while( true )
            {
                var qr = Common.Core.Query(
                qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                foreach( JObject jo in data )
                {
                    var to = jo.ToObject<TestOrderInfo>();
                    to.PhysicianKey = destinationKey;
                    to.NeedsReSynced = true;
                    Common.Core.Upsert<TestOrderInfo>( "TestOrder", to, false );
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Gives a DRAFT-keyed contact a real key by saving a copy with Key and Id cleared and
        /// moving the draft's orders to the copy. If any order moved, the draft is deleted and the
        /// copy returned. If none did, the copy is deleted, the draft is kept with status Deleted,
        /// and null is returned, which callers take to mean the draft had no orders.
        /// </summary>
        private ContactInfo DraftContactReplace( ContactInfo draft )
        {
            var oldKey = draft.Key;
            var copy = draft.CloneAs<ContactInfo>();
            copy.Key = "";
            copy.Id = Guid.Empty;
            // The copy returned from Upsert is the one whose newly assigned Key is read next.
            copy = Common.Core.Upsert<ContactInfo>( "Contact", copy, false );
            var newKey = copy.Key;
            var count = ReplaceAllOrdersWithContact( oldKey, newKey );
            if( count > 0 )
            {
                Common.Core.Delete( "Contact", oldKey );
                return copy;
            }
            else
            {
                Common.Core.Delete( "Contact", newKey );
                draft.InternalStatus = PortalStatus.Deleted;
                Common.Core.Upsert<ContactInfo>( "Contact", draft, false );
                return null;
            }
        }

        /// <summary>
        /// Reports whether a facility exists and has status Active; a missing facility counts as
        /// inactive.
        /// </summary>
        private bool IsFacilityActive( string facilityKey )
        {
            var f = Common.Core.Get<FacilityInfo>( "Facility", facilityKey );
            if( f == null )
                return false;
            return f.InternalStatus == PortalStatus.Active;
        }

        /// <summary>
        /// Finds the active Reporting contact that matches the order's contact name and facility,
        /// merging any duplicates into one and recording their old keys in keySet. When no usable
        /// match remains, it creates a new contact from the order's contact fields.
        /// </summary>
        public ContactInfo GetOrAddReportingContactBaseOnOrder( TestOrderInfo to, Dictionary<string, string> keySet )
        {
            var qfList = new List<QueryFieldFilterInfo>();
            var goodItem = new ContactInfo();
            qfList.Add( QueryFieldFilterInfo.EqualsValue( "FirstName", to.ContactFirstName ) );
            qfList.Add( QueryFieldFilterInfo.EqualsValue( "LastName", to.ContactLastName ) );
            qfList.Add( QueryFieldFilterInfo.EqualsValue( "FacilityKey", to.FacilityKey ) );
            qfList.Add( QueryFieldFilterInfo.EqualsValue( "ContactType", "Reporting" ) );
            qfList.Add( QueryFieldFilterInfo.EqualsValue( "InternalStatus", PortalStatus.Active ) );

            var qr = Common.Core.Query(
                    "Contact",
                    qfList
                        );
            var gotSurvivor = false;
            // CloneAs converts the raw rows to ContactInfo objects, so the sort and the survivor
            // comparisons work on typed values.
            var contactList = qr.Data.CloneAs<List<ContactInfo>>();
            var sortList = from x in contactList orderby x.Key select x;
            // Zero matches fall through to the else branch. Both loops there do nothing, goodItem
            // stays the blank contact made at the start, and the check below decides whether to
            // create one.
            if( sortList.Count() == 1 )
            {
                var good = sortList.First();
                if( good.Key.StartsWith( "DRAFT" ) ) good = DraftContactReplace( good );
                // A lone draft with no orders leaves goodItem blank, so a new contact is created
                // below.
                if( good != null ) goodItem = good;
            }
            else
            {
                var converted = new Dictionary<string, ContactInfo>();
                foreach( var item in sortList )
                {
                    if( item.InternalStatus == PortalStatus.OFF_HOLD )
                        continue;
                    var candidate = item;
                    // Each draft's replacement, or null, is stored so the merge loop below reuses
                    // it instead of converting the same draft twice.
                    if( item.Key.StartsWith( "DRAFT" ) ) candidate = converted[item.Key] = DraftContactReplace( item );
                    if( candidate == null )
                        continue;
                    if( !gotSurvivor )
                    {
                        goodItem = candidate;
                        gotSurvivor = true;
                    }
                    if( !string.IsNullOrEmpty( candidate.LimsId ) )
                    {
                        goodItem = candidate;
                        break;
                    }
                }

                // Every match other than the survivor has its orders moved and is then deleted.
                // Drafts are converted first, or their copy from the loop above is taken, so the
                // key being moved is the one the orders actually hold after conversion.
                foreach( var item in sortList )
                {
                    var bad = item;
                    if( item.Key.StartsWith( "DRAFT" ) ) bad = converted.ContainsKey( item.Key ) ? converted[item.Key] : DraftContactReplace( item );
                    if( bad == null )
                        continue;
                    if( bad.Key == goodItem.Key )
                        continue;
                    var oldKeyToRemove = bad.Key;
                    if( !keySet.ContainsKey( oldKeyToRemove ) )
                        keySet.Add( oldKeyToRemove, goodItem.Key );
                    ReplaceAllOrdersWithContact( oldKeyToRemove, goodItem.Key );
                    Common.Core.Delete( "Contact", oldKeyToRemove );
                }
            }
            // A goodItem with no Key means no usable match was kept: none was found, or every
            // candidate was OFF_HOLD or a draft without orders.
            if( goodItem == null || string.IsNullOrEmpty( goodItem.Key ) )
            {
                var newContact = new ContactInfo();
                // The new contact is given the order's current ContactKey. A contact recreated
                // under the same key makes FixTestOrder see no change and add no mapping.
                newContact.Key = to.ContactKey;
                newContact.FacilityKey = to.FacilityKey;
                newContact.LastName = to.ContactLastName;
                newContact.FirstName = to.ContactFirstName;
                newContact.Address = to.ContactAddress;
                newContact.Address2 = to.ContactAddress2;
                newContact.City = to.ContactCity;
                newContact.Country = to.ContactCountry;
                newContact.Email = to.ContactEmail;
                newContact.Npi = to.ContactNpi;
                newContact.PhoneFax = to.ContactPhoneFax;
                newContact.PhoneMain = to.ContactPhoneMain;
                newContact.State = to.ContactState;
                newContact.ZipCode = to.ContactZipCode;
                newContact.ContactType = "Reporting";
                goodItem = Common.Core.Upsert<ContactInfo>( "Contact", newContact, false );
            }
            return goodItem;
        }

        /// <summary>
        /// Mirrors the reporting-contact version for the order's physician fields. It uses the same
        /// match, merge and survivor rules, with ContactType Physician and the Physician fields
        /// used to create a missing contact.
        /// </summary>
        public ContactInfo GetOrAddPhysicianContactBaseOnOrder( TestOrderInfo to, Dictionary<string, string> keySet )
        {
            var qfList = new List<QueryFieldFilterInfo>();
            var goodItem = new ContactInfo();
            qfList.Add( QueryFieldFilterInfo.EqualsValue( "FirstName", to.PhysicianFirstName ) );
            qfList.Add( QueryFieldFilterInfo.EqualsValue( "LastName", to.PhysicianLastName ) );
            qfList.Add( QueryFieldFilterInfo.EqualsValue( "FacilityKey", to.FacilityKey ) );
            qfList.Add( QueryFieldFilterInfo.EqualsValue( "ContactType", "Physician" ) );
            qfList.Add( QueryFieldFilterInfo.EqualsValue( "InternalStatus", PortalStatus.Active ) );

            var qr = Common.Core.Query(
                    "Contact",
                    qfList
                        );
            var gotSurvivor = false;
            var contactList = qr.Data.CloneAs<List<ContactInfo>>();
            var sortList = from x in contactList orderby x.Key select x;
            if( sortList.Count() == 1 )
            {
                var good = sortList.First();
                if( good.Key.StartsWith( "DRAFT" ) ) good = DraftContactReplace( good );
                // A lone draft with no orders leaves goodItem blank, so a new physician is created
                // below.
                if( good != null ) goodItem = good;
            }
            else
            {
                var converted = new Dictionary<string, ContactInfo>();
                foreach( var item in sortList )
                {
                    if( item.InternalStatus == PortalStatus.OFF_HOLD )
                        continue;
                    var candidate = item;
                    if( item.Key.StartsWith( "DRAFT" ) ) candidate = converted[item.Key] = DraftContactReplace( item );
                    if( candidate == null )
                        continue;
                    if( !gotSurvivor )
                    {
                        goodItem = candidate;
                        gotSurvivor = true;
                    }
                    if( !string.IsNullOrEmpty( candidate.LimsId ) )
                    {
                        goodItem = candidate;
                        break;
                    }
                }

                foreach( var item in sortList )
                {
                    var bad = item;
                    // Drafts are converted here, or their copy from the loop above is taken,
                    // before the comparison with the survivor's key.
                    if( item.Key.StartsWith( "DRAFT" ) ) bad = converted.ContainsKey( item.Key ) ? converted[item.Key] : DraftContactReplace( item );
                    if( bad == null )
                        continue;
                    if( bad.Key == goodItem.Key )
                        continue;
                    var oldKeyToRemove = bad.Key;
                    if( !keySet.ContainsKey( oldKeyToRemove ) )
                        keySet.Add( oldKeyToRemove, goodItem.Key );
                    ReplaceAllOrdersWithContact( oldKeyToRemove, goodItem.Key );
                    Common.Core.Delete( "Contact", oldKeyToRemove );
                }
            }
            if( goodItem == null || string.IsNullOrEmpty( goodItem.Key ) )
            {
                var newContact = new ContactInfo();
                // The order's PhysicianKey is reused for the created contact, as the reporting
                // version does with ContactKey.
                newContact.Key = to.PhysicianKey;
                newContact.FacilityKey = to.FacilityKey;
                newContact.LastName = to.PhysicianLastName;
                newContact.FirstName = to.PhysicianFirstName;
                newContact.Address = to.PhysicianAddress;
                newContact.Address2 = to.PhysicianAddress2;
                newContact.City = to.PhysicianCity;
                newContact.Country = to.PhysicianCountry;
                newContact.Email = to.PhysicianEmail;
                newContact.Npi = to.PhysicianNpi;
                newContact.PhoneFax = to.PhysicianPhoneFax;
                newContact.PhoneMain = to.PhysicianPhoneMain;
                newContact.State = to.PhysicianState;
                newContact.ZipCode = to.PhysicianZipCode;
                newContact.ContactType = "Physician";
                goodItem = Common.Core.Upsert<ContactInfo>( "Contact", newContact, false );
            }
            return goodItem;
        }

        /// <summary>
        /// Returns the patient for the order's PatientKey. When none exists, it builds one under
        /// that same key from the order's patient fields, including the PatientLimsKey value
        /// through SetLimsKey, and returns the saved result.
        /// </summary>
        private PatientInfo GetPatientsBack( TestOrderInfo to )
        {
            var pKey = to.PatientKey;
            var tmp = Common.Core.Get<PatientInfo>( "Patient", pKey );
            if( tmp != null )
                return tmp;
            // Reusing the order's PatientKey means orders that already point at it are valid again
            // once the patient is saved.
            tmp = new PatientInfo();
            tmp.Key = to.PatientKey;
            tmp.SetLimsKey( to.PatientLimsKey );
            tmp.Mrn = to.PatientMrn;
            tmp.LastName = to.PatientLastName;
            tmp.MiddleName = to.PatientMiddleName;
            tmp.FirstName = to.PatientFirstName;
            tmp.SocialSecurityNumber = to.PatientSocialSecurityNumber;
            tmp.Address = to.PatientAddress;
            tmp.Address2 = to.PatientAddressLine2;
            tmp.State = to.PatientState;
            tmp.ZipCode = to.PatientZipCode;
            tmp.County = to.PatientCounty;
            tmp.Country = to.PatientCountry;
            tmp.DateOfBirth = to.PatientDateOfBirth;
            tmp.Gender = to.PatientGender;
            tmp.GenderOther = to.PatientGenderOther;
            tmp.Race = to.PatientRace;
            tmp.RaceOther = to.PatientRaceOther;
            tmp.Races = to.PatientRaces;
            tmp.PhoneMain = to.PatientPhoneMain;
            tmp.Occupation = to.PatientOccupation;
            tmp.EstimatedDueDate = to.PatientEstimatedDueDate;
            tmp.PhoneWork = to.PatientPhoneWork;
            tmp.PhoneSecondary = to.PatientPhoneSecondary;
            tmp.PhoneFax = to.PatientPhoneFax;
            tmp.MedicaidNumber = to.PatientMedicaidNumber;
            tmp.MaritalStatus = to.PatientMaritalStatus;
            tmp.MaritalStatusOther = to.PatientMaritalStatusOther;
            tmp.Ethnicity = to.PatientEthnicity;
            tmp.EstimatedDueDate = to.PatientEstimatedDueDate;
            tmp.Email = to.PatientEmail;
            tmp.FacilityKey = to.FacilityKey;
            tmp = Common.Core.Upsert<PatientInfo>( "Patient", tmp, false );
            return tmp;
        }
        /// <summary>
        /// Resets contacts whose key for the current client is the string "-1": each is set Active,
        /// its client key cleared, and the contact saved through EntityUpdate. The Key not-null
        /// filter is unaffected, so the page advances.
        /// </summary>
        public void FixContactsNegitive()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Contact"
            };
            qf.Filters.Add( QueryFieldFilterInfo.IsNotNull( "Key" ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    var c = jo.ToObject<ContactInfo>();
                    var cKey = c.GetKey(Common.ClientId);
                    if( cKey == "-1" )
                    {
                        c.InternalStatus = PortalStatus.Active;
                        c.UpsertKey(Common.ClientId, "" );
                        Common.Core.EntityUpdate( "Contact", c );
                    }
                }

                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Sets every Reporting contact Active and saves it through EntityUpdate. Those without a
        /// LimsId also have their client key cleared, while those with one keep it.
        /// </summary>
        public void FixContacts()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Contact"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "ContactType", "Reporting" ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    return;
                foreach( JObject jo in data )
                {
                    var c = jo.ToObject<ContactInfo>();
                    var cKey = c.GetKey(Common.ClientId);
                    if( !string.IsNullOrEmpty( c.LimsId ) )
                    {
                        c.InternalStatus = PortalStatus.Active;
                        Common.Core.EntityUpdate( "Contact", c );
                    }
                    else
                    {
                        c.InternalStatus = PortalStatus.Active;
                        c.UpsertKey(Common.ClientId, "" );
                        Common.Core.EntityUpdate( "Contact", c );
                    }
                }

                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Merges physicians at one fixed facility that share first and last name. The survivor is
        /// the member with the lowest numeric client key, and it is given the lowest NPI found in
        /// the group. Old keys are mapped to the survivor in the key map, orders are moved, and the
        /// other members are deleted.
        /// </summary>
        public void Ralbevik_KillDuplicatesInGS()
        {
            var nextCheckInDateTime = DateTime.Now.AddMinutes( 30 );
            Common.Logger.LogEvent( "Started: Ralbevik_KillDuplicatesInGS" );
            var filePath = Common.ClientId + "_KeySet.json";
            var removeCount = 0;
            var updatedOrderJournals = 0;
            var usedContactsKeyList = new List<String>();
            var newKeySet = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            var tmp = JSON.LoadFromFile<Dictionary<string, string>>( filePath );
            if( tmp != null )
            {
                foreach( var item in tmp )
                    newKeySet.Add( item.Key, item.Value );
            }

            // One contact is read per page, and the page is advanced only past a contact that is
            // still there, so each query returns the next contact after earlier deletions.
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 1,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Contact"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "ContactType", "Physician" ) );
            // Both this scan and the group query below stay inside one fixed facility key.
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "FacilityKey", "FIDME200000900" ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                foreach( JObject jo in data )
                {
                    var item = jo.ToObject<ContactInfo>();
                    var key = item.GetKey(Common.ClientId);
                    var newGood = new ContactInfo();

                    var qf2 = new QueryFilterInfo
                    {
                        NumberPerPage = 0,
                        PageNumber = 0,
                        UseFacilityAccess = false,
                        UseHotDate = false,
                        ResourceName = "Contact",
                        Filters = new List<QueryFieldFilterInfo>
                        {
                            QueryFieldFilterInfo.EqualsValue("FirstName", item.FirstName),
                            QueryFieldFilterInfo.EqualsValue("LastName", item.LastName),
                            QueryFieldFilterInfo.EqualsValue("ContactType", "Physician"),
                            QueryFieldFilterInfo.EqualsValue("FacilityKey", "FIDME200000900")
                        }
                    };


                    var qr2 = Common.Core.Query( qf2 );
                    // Group rows become ContactInfo objects sorted by Key, the order in which the
                    // survivor search and the merge loop visit them.
                    var contactList = qr2.Data.CloneAs<List<ContactInfo>>();
                    var sortList = from x in contactList orderby x.Key select x;

                    if( sortList.Count() == 1 )
                    {
                        var good = sortList.First();
                        // A lone draft with no LimsKey is deleted outright, while one with a
                        // LimsKey is converted through DraftContactReplace.
                        if( good.Key.StartsWith( "DRAFT" ) )
                        {
                            if( string.IsNullOrEmpty( good.LimsKey ) )
                            {
                                Core.Delete( "Contact", good.Key );
                                continue;
                            }
                            good = DraftContactReplace( good );
                        }
                        if( good == null )
                            continue;
                        // The single-match branch merges nothing and only ends this row.
                        if( good.GetKey(Common.ClientId) == "-1" ) continue;
                        if( good == null ) continue;
                        newGood = good;
                        continue;
                    }

                    // Both minimums start at Int64.MaxValue, so a group with no usable key keeps
                    // lowestClientKey at that value and never matches a survivor below.
                    long lowestNPI = Int64.MaxValue;
                    long lowestClientKey = Int64.MaxValue;
                    foreach( var item2 in sortList )
                    {
                        if( item2.Key.StartsWith( "DRAFT" ) )
                            continue;
                        if( item2.InternalStatus == PortalStatus.OFF_HOLD )
                            continue;
                        // Only non-draft, non-OFF_HOLD members whose client key parses to
                        // something other than 0 or -1 count. Convert.ToInt64 throws
                        // FormatException on a non-numeric key and gives 0 for a null one. The
                        // Int32 conversion below throws OverflowException outside Int32 range.
                        // With client keys 12, -1, 7 and none, only 12 and 7 qualify, and 7 is
                        // lowest.
                        var clientKey = Convert.ToInt64(item2.GetKey(Common.ClientId));
                        var itemNpi = 0L;
                        // An NPI that does not parse leaves itemNpi at 0 and is not counted.
                        Int64.TryParse( item2.Npi, out itemNpi );
                        if( clientKey == 0 )
                            continue;
                        if( clientKey == -1 )
                            continue;
                        if( Convert.ToInt32( clientKey ) < lowestClientKey )
                            lowestClientKey = clientKey;
                        if( itemNpi == 0 )
                            continue;
                        if( itemNpi < lowestNPI )
                            lowestNPI = itemNpi;
                    }
                    foreach( var item2 in sortList )
                    {
                        long clientKey;
                        // A key that fails to parse becomes 0, which never equals the lowest key
                        // because 0 is excluded above, so such members are never chosen.
                        Int64.TryParse( item2.GetKey(Common.ClientId), out clientKey );
                        if( clientKey != lowestClientKey ) continue;
                        newGood = item2;
                        // The survivor's NPI is rewritten only when a numeric NPI was found among
                        // the qualifying members and differs from its own. With NPIs 300, 150 and
                        // blank, the survivor ends with 150.
                        if( lowestNPI != Int64.MaxValue && newGood.Npi != lowestNPI.ToString() )
                        {
                            newGood.Npi = lowestNPI.ToString();
                            Core.Upsert<ContactInfo>( "Contact", newGood, true );
                        }
                        break;
                    }

                    // With no survivor, only the contact read from this page is deleted, and the
                    // rest of its group stays.
                    if( string.IsNullOrEmpty( newGood.Key ) )
                    {
                        Core.Delete( "Contact", item.Key );
                    }
                    else
                    {
                        foreach( var item2 in sortList )
                        {
                            var theOneToRemove = item2;
                            if( item2.Key == newGood.Key ) continue;
                            // Drafts are converted here, one call each. A null result means the
                            // draft had no orders, and it is skipped.
                            if( item2.Key.StartsWith( "DRAFT" ) )
                                theOneToRemove = DraftContactReplace( item2 );
                            if( theOneToRemove == null )
                                continue;
                            if( !newKeySet.ContainsKey( theOneToRemove.Key ) )
                                newKeySet.Add( theOneToRemove.Key, newGood.Key );
                            updatedOrderJournals += ReplaceAllOrdersWithContact( theOneToRemove.Key, newGood.Key );
                            var combinedName = theOneToRemove.FirstName + "-" + theOneToRemove.LastName + "-" + theOneToRemove.FacilityKey + "-Physician";
                            combinedName = combinedName.ToLower();
                            if( !usedContactsKeyList.Contains( combinedName ) )
                                usedContactsKeyList.Add( combinedName );
                            Common.Core.Delete( "Contact", theOneToRemove.Key );
                            removeCount++;
                        }
                        if( DateTime.Now > nextCheckInDateTime )
                        {
                            Common.Logger.LogEvent( $"Still Working: Ralbevik_KillDuplicatesInGS\nRemoved: {removeCount}\nUpdated Orders: {updatedOrderJournals}");
                            nextCheckInDateTime = DateTime.Now.AddMinutes( 30 );
                            JSON.DumpToFile( filePath, newKeySet );
                        }
                    }
                }
                // The contact just read is fetched again, and the page advances only if it still
                // exists, since a deletion lets the next contact move into this slot.
                if( Core.Get<ContactInfo>( "Contact", ( (JObject)data.First() ).ToObject<ContactInfo>().Key ) != null )
                    qf.PageNumber++;
            }
            Common.Logger.LogEvent( $"DONE: Ralbevik_KillDuplicatesInGS\nRemoved: {removeCount}\nUpdated Orders: {updatedOrderJournals}");
        }

        /// <summary>
        /// Covers physicians at every facility except the fixed one. For each, it finds same-name
        /// physicians at the fixed facility, moves this contact's orders to the survivor there, and
        /// merges that group like the other merge jobs. It then deletes this contact.
        /// </summary>
        public void FixRalbevikContacts()
        {
            var nextCheckInDateTime = DateTime.Now.AddMinutes( 30 );
            Common.Logger.LogEvent( "Started: RemoveDuplicatePhysicians" );
            var filePath = Common.ClientId + "_KeySet.json";
            var removeCount = 0;
            var updatedOrderJournals = 0;
            var usedContactsKeyList = new List<String>();
            var newKeySet = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            var tmp = JSON.LoadFromFile<Dictionary<string, string>>( filePath );
            if( tmp != null )
            {
                foreach( var item in tmp )
                    newKeySet.Add( item.Key, item.Value );
            }

            var qf = new QueryFilterInfo
            {
                NumberPerPage = 300,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Contact"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "ContactType", "Physician" ) );
            // The scan excludes the fixed facility while the group query below looks only inside
            // it, so every match found is at a different facility from the contact being read.
            qf.Filters.Add( QueryFieldFilterInfo.NotEqualsValue( "FacilityKey", "FIDME200000900" ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                var data = qr.Data;
                if( data.Count() == 0 )
                    break;
                // removed becomes true whenever a contact is deleted during this page.
                var removed = false;
                foreach( JObject jo in data )
                {
                    var item = jo.ToObject<ContactInfo>();
                    var key = item.GetKey(Common.ClientId);
                    var newGood = new ContactInfo();

                    var qf2 = new QueryFilterInfo
                    {
                        NumberPerPage = 0,
                        PageNumber = 0,
                        UseFacilityAccess = false,
                        UseHotDate = false,
                        ResourceName = "Contact",
                        Filters = new List<QueryFieldFilterInfo>
                        {
                            QueryFieldFilterInfo.EqualsValue("FirstName", item.FirstName),
                            QueryFieldFilterInfo.EqualsValue("LastName", item.LastName),
                            QueryFieldFilterInfo.EqualsValue("ContactType", "Physician"),
                            QueryFieldFilterInfo.EqualsValue("FacilityKey", "FIDME200000900")
                        }
                    };


                    var qr2 = Common.Core.Query( qf2 );
                    var gotSurvivor = false;
                    var contactList = qr2.Data.CloneAs<List<ContactInfo>>();
                    var sortList = from x in contactList orderby x.Key select x;

                    if( sortList.Count() == 1 )
                    {
                        var good = sortList.First();
                        if( good.Key.StartsWith( "DRAFT" ) ) good = DraftContactReplace( good );
                        if( good == null )
                            continue;
                        // A lone match whose client key is "-1" is not used, and this row is left
                        // in place.
                        if( good.GetKey(Common.ClientId) == "-1" ) continue;
                        if( good == null ) continue;
                        newGood = good;
                        // Only the orders of the contact read from the page move to the lone
                        // match, and no key-map entry is added for it.
                        updatedOrderJournals += ReplaceAllOrdersWithContact( item.Key, newGood.Key );
                    }
                    else
                    {
                        var converted = new Dictionary<string, ContactInfo>();
                        foreach( var item2 in sortList )
                        {
                            if( item2.InternalStatus == PortalStatus.OFF_HOLD )
                                continue;
                            var candidate = item2;
                            if( item2.Key.StartsWith( "DRAFT" ) ) candidate = converted[item2.Key] = DraftContactReplace( item2 );
                            // The "-1" check comes after any draft conversion. A draft with that
                            // client key has its orders moved to a copy but is never the survivor,
                            // and the copy is still merged below through converted.
                            if( item2.GetKey(Common.ClientId) == "-1" ) continue;
                            if( candidate == null )
                                continue;
                            if( !gotSurvivor )
                            {
                                newGood = candidate;
                                gotSurvivor = true;
                            }
                            if( !string.IsNullOrEmpty( candidate.LimsId ) )
                            {
                                newGood = candidate;
                                break;
                            }
                        }
                        // With no survivor, the contact is deleted only when its own client key is
                        // "-1"; otherwise it is kept along with its orders.
                        if( string.IsNullOrEmpty( newGood.Key ) )
                        {
                            if( key == "-1" ) { Core.Delete( "Contact", item.Key ); removed = true; }
                            continue;
                        }
                        // Orders on the contact from the page go to the survivor before the group
                        // is merged, and the contact itself is deleted at the end of the loop
                        // body.
                        updatedOrderJournals += ReplaceAllOrdersWithContact( item.Key, newGood.Key );

                        foreach( var item2 in sortList )
                        {
                            var theOneToRemove = item2;
                            if( item2.Key == newGood.Key ) continue;
                            if( item2.Key.StartsWith( "DRAFT" ) ) theOneToRemove = converted.ContainsKey( item2.Key ) ? converted[item2.Key] : DraftContactReplace( item2 );
                            // Besides null, a converted copy that turned out to be the survivor is
                            // skipped, since the first check compared only the draft key.
                            if( theOneToRemove == null || theOneToRemove.Key == newGood.Key )
                                continue;
                            if( !newKeySet.ContainsKey( theOneToRemove.Key ) )
                                newKeySet.Add( theOneToRemove.Key, newGood.Key );
                            updatedOrderJournals += ReplaceAllOrdersWithContact( theOneToRemove.Key, newGood.Key );
                            var combinedName = theOneToRemove.FirstName + "-" + theOneToRemove.LastName + "-" + theOneToRemove.FacilityKey + "-Physician";
                            combinedName = combinedName.ToLower();
                            if( !usedContactsKeyList.Contains( combinedName ) )
                                usedContactsKeyList.Add( combinedName );
                            Common.Core.Delete( "Contact", theOneToRemove.Key );
                            removeCount++;
                        }
                    }
                    if( DateTime.Now > nextCheckInDateTime )
                    {
                        Common.Logger.LogEvent( $"Still Working: RemoveDuplicatePhysicians\nRemoved: {removeCount}\nUpdated Orders: {updatedOrderJournals}" );
                        nextCheckInDateTime = DateTime.Now.AddMinutes( 30 );
                        JSON.DumpToFile( filePath, newKeySet );
                    }
                    // Reached after every merge path that does not continue, so each contact that
                    // gave its orders to a match at the fixed facility is deleted here.
                    Core.Delete( "Contact", item.Key );
                    removed = true;
                }
                // Deleted contacts leave the filter and later ones move up, so the page is
                // advanced only when none was deleted.
                if( !removed )
                    qf.PageNumber++;
            }
            Common.Logger.LogEvent( $"DONE: RemoveDuplicatePhysiciansFromMain\nRemoved: {removeCount}\nUpdated Orders: {updatedOrderJournals}" );
        }

        /// <summary>
        /// Sets every facility that is not already Disabled to Disabled, walking keys in ascending
        /// order. The status is not part of the query, so rows do not move and the page advances
        /// each time. The job ends when a page comes back empty.
        /// </summary>
        public void DisableAllFacilities()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 200,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Facility"
            };
            qf.Ordering.Add( QueryOrderingInfo.AcendingOrder( "Key" ) );
            while( true )
            {
                while( true )
                {
                    var qr = Common.Core.Query( qf );
                    if( qr.Data.Count() == 0)
                        return;
                        var data = qr.Data;
                    foreach( JObject jo in data )
                    {
                        var facility = jo.ToObject<FacilityInfo>();
                        if( facility.InternalStatus == PortalStatus.Disabled)
                            continue;
                        facility.InternalStatus = PortalStatus.Disabled;
                        Common.Core.Upsert<FacilityInfo>( "Facility", facility, false );
                    }
                    qf.PageNumber++;
                }
            }
        }

        /// <summary>
        /// Writes the keys of all active facilities to ActiveFacilitys.json in the per-client temp
        /// folder; RemoveTestOrders reads that file.
        /// </summary>
        public void GetActiveFacilityListing()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 200,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Facility"
            };
            qf.Ordering.Add( QueryOrderingInfo.AcendingOrder( "Key" ) );
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "InternalStatus", PortalStatus.Active ) );
            var facilityKeys = new List<string>();
            while( true )
            {
                var qr = Common.Core.Query( qf );
                if( qr.Data.Count() == 0 )
                    break;
                var data = qr.Data;
                foreach( JObject jo in data )
                {
                    var facility = jo.ToObject<FacilityInfo>();
                    facilityKeys.Add( facility.Key );
                }
                qf.PageNumber++;
            }
            var folder = @"T:\Temp\_" + Common.ClientId;
            if( !Directory.Exists( folder ) )
                Directory.CreateDirectory( folder );

            JSON.DumpToFile( folder + @"\" + "ActiveFacilitys.json", facilityKeys );
        }

        /// <summary>
        /// Collects the user names of all users whose Status is Active, checked in code rather than
        /// in the query. It writes them to ActiveUsers.json in the per-client temp folder, which
        /// DeleteNonUsers reads.
        /// </summary>
        public void GetActiveUsers()
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 200,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Users"
            };
            qf.Ordering.Add( QueryOrderingInfo.AcendingOrder( "Key" ) );
            var activeUserNames = new List<string>();
            while( true )
            {
                var qr = Common.Core.Query( qf );
                if( qr.Data.Count() == 0 )
                    break;
                var data = qr.Data;
                foreach( JObject jo in data )
                {
                    var user = jo.ToObject<UserInfo>();
                    if( user.Status == UserStatus.Active)
                        activeUserNames.Add( user.UserName );
                }
                qf.PageNumber++;
            }
            var folder = @"T:\Temp\_" + Common.ClientId;
            if( !Directory.Exists( folder ) )
                Directory.CreateDirectory( folder );
            JSON.DumpToFile( folder + @"\" + "ActiveUsers.json", activeUserNames );
        }

        /// <summary>
        /// Deletes every user whose UserName is not in ActiveUsers.json. All keys are gathered
        /// before any delete, so the paging runs over an unchanged set. The name match is exact and
        /// case-sensitive, and a list file with no names means every user is deleted.
        /// </summary>
        public void DeleteNonUsers()
        {
            var usersToKeepList = JSON.LoadFromFile<List<string>>(@"T:\Temp\_" + Common.ClientId + @"\ActiveUsers.json");

            var qf = new QueryFilterInfo
            {
                NumberPerPage = 200,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "Users"
            };
            var userKeys = new List<string>();
            while( true )
            {
                var qr = Common.Core.Query( qf );
                if( qr.Data.Count() == 0 )
                    break;
                var data = qr.Data;
                foreach( JObject jo in data )
                {
                    var user = jo.ToObject<UserInfo>();
                    if( usersToKeepList.Contains( user.UserName ) )
                        continue;
                    userKeys.Add( user.Key );
                }
                qf.PageNumber++;
            }
            foreach( var item in userKeys )
            {
                Core.Delete( "Users", item );
            }
        }

        /// <summary>
        /// Deletes every order whose FacilityKey is not in ActiveFacilitys.json, gathering all keys
        /// before deleting so the pages stay in place. An order with no FacilityKey is deleted as
        /// well, unless the list holds a null entry.
        /// </summary>
        public void RemoveTestOrders()
        {
            var facilityKeysList = JSON.LoadFromFile<List<string>>(@"T:\Temp\_" + Common.ClientId + @"\ActiveFacilitys.json");

            var qf = new QueryFilterInfo
            {
                NumberPerPage = 200,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "TestOrder"
            };
            var oids = new List<string>();
            while( true )
            {
                var qr = Common.Core.Query( qf );
                if( qr.Data.Count() == 0 )
                    break;
                var data = qr.Data;
                foreach( JObject jo in data )
                {
                    var order = jo.ToObject<TestOrderInfo>();
                    var oKey = order.Key;
                    if( facilityKeysList.Contains( order.FacilityKey ) )
                        continue;
                    oids.Add( oKey );
                }
                qf.PageNumber++;
            }
            foreach( var item in oids )
            {
                Core.Delete( "TestOrder", item );
            }
        }

        /// <summary>
        /// Saves every order of one facility as "&lt;Key&gt;.TestOrder" in the per-client Orders
        /// folder, which AddOrders reads.
        /// </summary>
        public void GetOrdersForFacility(string facilityKey )
        {
            var qf = new QueryFilterInfo
            {
                NumberPerPage = 200,
                PageNumber = 1,
                UseFacilityAccess = false,
                UseHotDate = false,
                ResourceName = "TestOrder"
            };
            qf.Filters.Add( QueryFieldFilterInfo.EqualsValue( "FacilityKey", facilityKey ) );
            while( true )
            {
                var qr = Common.Core.Query( qf );
                if( qr.Data.Count() == 0 )
                    return;
                var data = qr.Data;
                foreach( JObject jo in data )
                {
                    var order = jo.ToObject<TestOrderInfo>();
                    var folder = @"T:\Temp\_" + Common.ClientId + @"\Orders";
                    if( !Directory.Exists( folder ) )
                        Directory.CreateDirectory( folder );

                    JSON.DumpToFile( folder + @"\" + order.Key + ".TestOrder", order );
                }
                qf.PageNumber++;
            }
        }

        /// <summary>
        /// Sends every .TestOrder file in the per-client Orders folder through DirectUpsert. The
        /// files are kept afterwards, so a rerun sends them again.
        /// </summary>
        public void AddOrders()
        {
            var folder = @"T:\Temp\_" + Common.ClientId + @"\Orders";
            if( !Directory.Exists( folder ) )
                Directory.CreateDirectory( folder );
            var fileNames = Directory.GetFiles(folder, "*.TestOrder" );
            foreach( var filePath in fileNames)
            {
                var order = JSON.LoadFromFile<TestOrderInfo>( filePath );
                Core.DirectUpsert( "TestOrder", order, false );
            }
        }

        /// <summary>
        /// Does nothing; the only instance state, the key map, is loaded lazily by KeySet.
        /// </summary>
        public OrderFixer()
        {
        }

        public enum DidWhatEnum
        {
            Nothing,
            NotActive,
            UpdatedNoJournal,
            UpdateResubmit
        }
    }
}
