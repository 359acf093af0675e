// Stand-in for the lab's LIMS (the client system), which cannot be had here. LimsAccess does the
// LIMS's side of IClientAccess from named tables (RASCLIENTS, CENTRALRECEIVING, ...) loaded from a
// JSON data file, together with the lab's settings and time zone. It pages and filters those rows,
// reports the rows changed after a change stamp, writes portal changes and new orders into the
// tables with a new stamp, and records the journal, clean-up and inform calls it gets.
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using CysaFen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Lims
{
    /// <summary>
    /// The LIMS over the tables of one data file. Every row has a STAMP column (a long) that a
    /// write raises above every other stamp, so the change scan finds it. Key matching ignores
    /// case. Tables handed out are copies, so callers cannot change the store.
    /// </summary>
    public class LimsAccess : CysaFen.SyncSide.IClientAccess
    {
        private const string Stamp = "STAMP";

        /// <summary>
        /// Tables whose changes are changes of the order with the same FOLDERNO.
        /// </summary>
        private static readonly string[] OrderTables = { "FOLDERS", "RUNS", "RR_REPORT_DELIVERY_QUEUE" };

        /// <summary>
        /// Columns of an order that only the lab sets; portal writes leave them alone.
        /// </summary>
        private static readonly string[] LabOrderColumns =
        {
            "FOLDERNO", "DATAENTRYSTATUS", "STATUS", "FLDSTS", "APPRSTS", "DISPSTS", "Outcome", "NoFinal",
            "HasTestingStarted", "DateReleased", "TimeReleased"
        };

        /// <summary>
        /// Portal names that differ from the LIMS column names.
        /// </summary>
        private static readonly Dictionary<string, string> ContactNames = new Dictionary<string, string>
        {
            { "facilityClientKey", "RASCLIENTID" }, { "firstName", "FIRST_NAME" }, { "lastName", "LAST_NAME" },
            { "address", "ADRESS" }, { "address2", "ADRESS_A" }, { "zipCode", "ZIP" }, { "phoneMain", "CONTACTPHONE" },
            { "phoneFax", "FAX" }, { "contactType", "CONTACTTYPE" }, { "meth", "METH" }, { "limsId", "CONTACTID" }
        };
        private static readonly Dictionary<string, string> PatientNames = new Dictionary<string, string>
        {
            { "facilityClientKey", "RASCLIENTID" }
        };
        private static readonly Dictionary<string, string> OrderNames = new Dictionary<string, string>
        {
            { "ClientAccessionId", "External_Id" }
        };
        private static readonly Dictionary<string, string> SupplyOrderNames = new Dictionary<string, string>
        {
            { "key", "PortalKey" }, { "FacilityClientKey", "RASCLIENTID" }
        };

        private readonly bool canProcessRecord;
        private readonly bool canProcessWithoutPatient;
        private readonly bool online;
        private readonly int pageSize;
        private int cleanUps;

        /// <summary>
        /// Loads the settings and the tables of the data file. Every value is kept as a string,
        /// except STAMP, and a column exists when any row of its table has it.
        /// </summary>
        public LimsAccess(string dataFile)
        {
            JObject file;
            using (var reader = new JsonTextReader(new StreamReader(dataFile)) { DateParseHandling = DateParseHandling.None })
                file = JObject.Load(reader);

            TimeZone = TimeZoneInfo.FindSystemTimeZoneById((string)file["TimeZone"] ?? "UTC");
            ModelKey = (string)file["ModelKey"];
            MustHaveContact = (bool?)file["MustHaveContact"] ?? false;
            SyncAllPatients = (bool?)file["SyncAllPatients"] ?? false;
            TestOrderContainsPatient = (bool?)file["TestOrderContainsPatient"] ?? false;
            canProcessWithoutPatient = (bool?)file["CanProcessWithoutPatient"] ?? false;
            canProcessRecord = (bool?)file["CanProcessRecord"] ?? true;
            online = (bool?)file["Online"] ?? true;
            pageSize = (int?)file["PageSize"] ?? 100;

            Data = new DataSet("LIMS");
            foreach (var table in ((JObject)file["Tables"]).Properties())
                Data.Tables.Add(LoadTable(table.Name, (JArray)table.Value));
        }

        public DataSet Data { get; }

        public List<string> ProcessingJournals { get; } = new List<string>();

        public List<string> ArchivedJournals { get; } = new List<string>();

        public List<SynchronizeProcessInfo> Informed { get; } = new List<SynchronizeProcessInfo>();

        public int CleanUps => cleanUps;

        public TimeZoneInfo TimeZone { get; }

        public string ModelKey { get; }

        public bool MustHaveContact { get; }

        public bool SyncAllPatients { get; }

        public bool TestOrderContainsPatient { get; }

        #region Loading
        private static DataTable LoadTable(string name, JArray rows)
        {
            var table = new DataTable(name);
            foreach (JObject row in rows)
                foreach (var field in row.Properties())
                    if (!table.Columns.Contains(field.Name))
                        table.Columns.Add(field.Name, field.Name == Stamp ? typeof(long) : typeof(string));
            if (!table.Columns.Contains(Stamp)) table.Columns.Add(Stamp, typeof(long));
            table.Columns[Stamp].DefaultValue = 0L;

            foreach (JObject row in rows)
            {
                var dataRow = table.NewRow();
                foreach (var field in row.Properties())
                {
                    if (field.Value.Type == JTokenType.Null) continue;
                    dataRow[field.Name] = field.Name == Stamp ? (object)(long)field.Value : (string)field.Value;
                }
                table.Rows.Add(dataRow);
            }
            return table;
        }
        #endregion

        #region Settings and records of calls
        public void InformLabPersonal(SynchronizeProcessInfo info)
        {
            lock (Informed) Informed.Add(info);
        }

        public MessageResponse IsOnline()
        {
            return Answer(online, online ? "The LIMS is online." : "The LIMS is offline.");
        }

        public void SetProcessingJournalRecord(string journalKey)
        {
            lock (ProcessingJournals) ProcessingJournals.Add(journalKey);
        }

        public void SetArchiveJournalRecord(string journalKey)
        {
            lock (ArchivedJournals) ArchivedJournals.Add(journalKey);
        }

        public void CleanUpIfNeeded()
        {
            Interlocked.Increment(ref cleanUps);
        }

        public bool CanProcessRecord(DataRow row, object item)
        {
            return canProcessRecord;
        }

        public bool CanProcessWithoutPatient(DataRow row)
        {
            return canProcessWithoutPatient;
        }

        /// <summary>
        /// Good when the LIMS has the order.
        /// </summary>
        public MessageResponse BeforeUpdateToTestOrder(string clientKey)
        {
            lock (Data)
            {
                var found = Find("CENTRALRECEIVING", "ORIGREC", clientKey) != null;
                return Answer(found, found ? clientKey : "There is no order with ORIGREC " + clientKey + ".");
            }
        }
        #endregion

        #region Change stamps
        /// <summary>
        /// The highest stamp of every table, or null when no table holds a row.
        /// </summary>
        public object GetNextHotStamp()
        {
            lock (Data) return Data.Tables.Cast<DataTable>().Any(t => t.Rows.Count > 0) ? HighestStamp() : (object)null;
        }

        /// <summary>
        /// The rows of the table stamped after hotStamp, as one KeyField column. A folder, run or
        /// report row is keyed by the ORIGREC of the order with its FOLDERNO.
        /// </summary>
        public DataTable GetUpdatesFor(string tableName, string uniqueKeyField, object hotStamp, int pageNumber)
        {
            lock (Data)
            {
                var result = new DataTable(tableName);
                result.Columns.Add("KeyField", typeof(string));
                var ofOrder = OrderTables.Contains(tableName, StringComparer.OrdinalIgnoreCase);
                foreach (var row in OnPage(ChangedRows(tableName, hotStamp), pageNumber))
                {
                    var key = ofOrder ? Find("CENTRALRECEIVING", "FOLDERNO", Text(row["FOLDERNO"]))?["ORIGREC"] : row[uniqueKeyField];
                    result.Rows.Add(key ?? DBNull.Value);
                }
                return result;
            }
        }

        /// <summary>
        /// The tests stamped after hotStamp, as one PortalTestName column.
        /// </summary>
        public DataTable GetUpdatesForTest(object hotStamp, int pageNumber)
        {
            lock (Data)
            {
                var result = new DataTable("TESTS");
                result.Columns.Add("PortalTestName", typeof(string));
                foreach (var row in OnPage(ChangedRows("TESTS", hotStamp), pageNumber))
                    result.Rows.Add(row["PortalTestName"]);
                return result;
            }
        }

        private IEnumerable<DataRow> ChangedRows(string tableName, object hotStamp)
        {
            var since = hotStamp == null ? long.MinValue : Convert.ToInt64(hotStamp, CultureInfo.InvariantCulture);
            return RowsOf(tableName).Where(r => (long)r[Stamp] > since);
        }

        private long HighestStamp()
        {
            return Data.Tables.Cast<DataTable>().SelectMany(t => t.Rows.Cast<DataRow>()).Select(r => (long)r[Stamp]).DefaultIfEmpty(0L).Max();
        }
        #endregion

        #region Paged reads
        public DataTable GetAllTests(int pageNumber)
        {
            lock (Data) return Copy("TESTS", OnPage(RowsOf("TESTS"), pageNumber));
        }

        /// <summary>
        /// The facilities whose STATUS is not retired.
        /// </summary>
        public DataTable GetActiveFacilities(int pageNumber)
        {
            lock (Data)
            {
                var active = RowsOf("RASCLIENTS").Where(r => !string.Equals(Text(r["STATUS"]), "retired", StringComparison.OrdinalIgnoreCase));
                return Copy("RASCLIENTS", OnPage(active, pageNumber));
            }
        }

        public DataTable GetContactsForFacility(string rasClientID, int page)
        {
            lock (Data) return Copy("RASCLIENTCONTACTSEXT", OnPage(Where("RASCLIENTCONTACTSEXT", "RASCLIENTID", rasClientID), page));
        }

        public DataTable GetSamplePoints(string rasClientID, int page)
        {
            lock (Data) return Copy("ENVSAMPLEPOINTS", OnPage(Where("ENVSAMPLEPOINTS", "RASCLIENTID", rasClientID), page));
        }

        public DataTable GetPatientsForFacility(string rasClientId, int pageNumber)
        {
            lock (Data) return Copy("PATIENTS", OnPage(Where("PATIENTS", "RASCLIENTID", rasClientId), pageNumber));
        }

        public DataTable GetTestOrdersForFacility(string rasClientId, int page)
        {
            lock (Data) return Copy("CENTRALRECEIVING", OnPage(Where("CENTRALRECEIVING", "FacilityClientKey", rasClientId), page));
        }
        #endregion

        #region Reads of one order's rows
        /// <summary>
        /// The contacts linked to the folder, with the contact key in ORIGREC.
        /// </summary>
        public DataTable GetContactsForTestOrder(string folderNo)
        {
            lock (Data) return Copy("FOLDERCONTACTS", Where("FOLDERCONTACTS", "FOLDERNO", folderNo));
        }

        public DataTable GetTestsForTestOrder(TestOrderInfo to)
        {
            lock (Data) return Copy("FOLDERTESTS", Where("FOLDERTESTS", "FOLDERNO", to.SpecimenId));
        }

        public DataTable GetReportsForTestOrder(TestOrderInfo to)
        {
            lock (Data) return Copy("RR_REPORT_DELIVERY_QUEUE", Where("RR_REPORT_DELIVERY_QUEUE", "FOLDERNO", to.SpecimenId));
        }

        public DataTable GetOrderResultsForTestOrder(TestOrderInfo to)
        {
            lock (Data) return Copy("RESULTS", Where("RESULTS", "FOLDERNO", to.SpecimenId));
        }

        public DataTable GetPatientInsurance(string pid)
        {
            lock (Data) return Copy("PATIENTINSURANCE", Where("PATIENTINSURANCE", "PatientClientKey", pid));
        }

        /// <summary>
        /// The document stored for the STARDOC_ID, as Base64 text, or null.
        /// </summary>
        public string GetReport(string starDoc)
        {
            lock (Data) return Text(Find("DOCUMENTS", "STARDOC_ID", starDoc)?["DOCUMENT"]);
        }

        public DataTable GetStaticDataFor(string category)
        {
            lock (Data) return Copy("STATICDATA", Where("STATICDATA", "Category", category));
        }
        #endregion

        #region Reads of one row
        public DataRow GetTestOrder(string clientUniqueKey)
        {
            lock (Data) return One("CENTRALRECEIVING", "ORIGREC", clientUniqueKey);
        }

        public DataRow GetPatientInfo(string clientUniqueKey)
        {
            lock (Data) return One("PATIENTS", "PatientClientKey", clientUniqueKey);
        }

        public DataRow GetTestInfo(string clientUniqueKey)
        {
            lock (Data) return One("TESTS", "PortalTestName", clientUniqueKey);
        }

        /// <summary>
        /// A facility by RASCLIENTID, or a sample point by "[env]" + ENVSAMPOINTID.
        /// </summary>
        public DataRow GetFacilityInfo(string uniqueKey)
        {
            lock (Data)
            {
                if (uniqueKey != null && uniqueKey.StartsWith("[env]", StringComparison.OrdinalIgnoreCase))
                    return One("ENVSAMPLEPOINTS", "ENVSAMPOINTID", uniqueKey.Substring(5));
                return One("RASCLIENTS", "RASCLIENTID", uniqueKey);
            }
        }

        public DataRow GetReportInfo(string clientUniqueKey)
        {
            lock (Data) return One("RR_REPORT_DELIVERY_QUEUE", "ORIGREC", clientUniqueKey);
        }

        public DataRow GetContactInfo(string clientUniqueKey)
        {
            lock (Data) return One("RASCLIENTCONTACTSEXT", "ORIGREC", clientUniqueKey);
        }

        public DataRow GetStaticDataInfo(string clientUniqueKey)
        {
            lock (Data) return One("STATICDATA", "key", clientUniqueKey);
        }

        public DataRow GetOrderResultInfo(string clientUniqueKey)
        {
            lock (Data) return One("RESULTS", "ORIGREC", clientUniqueKey);
        }

        public DataRow GetSupplyOrderInfo(string clientUniqueKey)
        {
            lock (Data) return One("MediaOrders", "OrderNumber", clientUniqueKey);
        }
        #endregion

        #region Writes
        /// <summary>
        /// Writes a portal record into its table: the row with the key the slim model carries, or a
        /// new row when the key is empty. Message is the row's key, or "-1" when a contact or sample
        /// point already held every value. Patients, orders and supply orders always answer their
        /// key, because their callers take Message as the key (a new patient is written twice).
        /// </summary>
        public MessageResponse ModifyRecords(string repoName, Dictionary<string, object> slimModel, Dictionary<string, object> fullModel)
        {
            if (slimModel == null) return Answer(false, "There is nothing to write for the " + repoName + ".");
            var slim = CaseInsensitive(slimModel);
            lock (Data)
            {
                switch (repoName)
                {
                    case "Contact":
                        Rename(slim, ContactNames);
                        // The NPI of a physician is its licence number.
                        var npiColumn = Text(Value(slim, "contactType")) == "Physician" ? "LICENSE_NO" : "ORGANIZATIONFUNCTION";
                        slim[npiColumn] = Value(slim, "npi");
                        return Write(slim, "RASCLIENTCONTACTSEXT", "ORIGREC", Text(Value(slim, "clientKey")), "RASCLIENTID", true);
                    case "Patient":
                        Rename(slim, PatientNames);
                        return Write(slim, "PATIENTS", "PatientClientKey", Text(Value(slim, "clientKey")), "RASCLIENTID", false);
                    case "TestOrder":
                        return WriteOrder(slim, Text(Value(slim, "ClientKey")));
                    case "Facility":
                        var id = Text(Value(slim, "ENVSAMPOINTID"))?.Replace("[env]", "");
                        return Write(slim, "ENVSAMPLEPOINTS", "ENVSAMPOINTID", id, "RASCLIENTID", true);
                    case "SupplyOrder":
                        Rename(slim, SupplyOrderNames);
                        return Write(slim, "MediaOrders", "OrderNumber", Text(Value(slim, "ClientKey")), "RASCLIENTID", false);
                    default:
                        return Answer(false, "The LIMS keeps no " + repoName + " records.");
                }
            }
        }

        /// <summary>
        /// Adds a portal order as a new CENTRALRECEIVING row that waits for data entry, with its
        /// contacts and tests linked to its new folder. Message is the new ORIGREC.
        /// </summary>
        public MessageResponse SubmitNewOrder(Dictionary<string, object> slimOrder, Dictionary<string, object> fullOrder)
        {
            if (slimOrder == null) return Answer(false, "There is no order to submit.");
            lock (Data) return WriteOrder(CaseInsensitive(slimOrder), null);
        }

        private MessageResponse Write(Dictionary<string, object> slim, string tableName, string keyColumn, string key, string facilityColumn, bool minusOneWhenSame)
        {
            var refusal = Refusal(slim, tableName, keyColumn, key, facilityColumn);
            if (refusal != null) return Answer(false, refusal);

            var row = FindOrAdd(tableName, keyColumn, key);
            var changed = SetColumns(row, slim, keyColumn, new string[0]) || string.IsNullOrEmpty(key);
            if (changed) row[Stamp] = HighestStamp() + 1;
            return Answer(true, changed || !minusOneWhenSame ? Text(row[keyColumn]) : "-1");
        }

        /// <summary>
        /// Updates the order with the key, or adds one with a new ORIGREC and FOLDERNO and the
        /// data-entry status "Entry". The physician, reporting contact and tests are linked to
        /// the folder when they are not linked yet.
        /// </summary>
        private MessageResponse WriteOrder(Dictionary<string, object> slim, string key)
        {
            var refusal = Refusal(slim, "CENTRALRECEIVING", "ORIGREC", key, "FacilityClientKey");
            if (refusal != null) return Answer(false, refusal);

            Rename(slim, OrderNames);
            var row = FindOrAdd("CENTRALRECEIVING", "ORIGREC", key);
            var changed = SetColumns(row, slim, "ORIGREC", LabOrderColumns);
            if (string.IsNullOrEmpty(key))
            {
                row["FOLDERNO"] = "FOLD" + row["ORIGREC"];
                row["DATAENTRYSTATUS"] = "Entry";
                changed = true;
            }

            var folderNo = Text(row["FOLDERNO"]);
            changed |= Link("FOLDERCONTACTS", folderNo, "ORIGREC", Text(Value(slim, "PhysicianClientKey")));
            changed |= Link("FOLDERCONTACTS", folderNo, "ORIGREC", Text(Value(slim, "ReportingContactClientKey")));
            if (Value(slim, "TestsSelected") is IEnumerable tests && !(tests is string))
                foreach (var test in tests)
                    changed |= Link("FOLDERTESTS", folderNo, "PortalTestName", Text(test, "PortalTestName"));

            if (changed) row[Stamp] = HighestStamp() + 1;
            return Answer(true, Text(row["ORIGREC"]));
        }

        /// <summary>
        /// Why the write cannot be done, or null: the key names no row, or the facility named is
        /// not a RASCLIENTS row.
        /// </summary>
        private string Refusal(Dictionary<string, object> slim, string tableName, string keyColumn, string key, string facilityColumn)
        {
            if (Data.Tables[tableName] == null) return "The LIMS has no " + tableName + " table.";
            if (!string.IsNullOrEmpty(key) && Find(tableName, keyColumn, key) == null)
                return "There is no " + tableName + " row with " + keyColumn + " " + key + ".";
            if (slim.ContainsKey(facilityColumn) && Find("RASCLIENTS", "RASCLIENTID", Text(Value(slim, facilityColumn))) == null)
                return "There is no facility with RASCLIENTID " + Text(Value(slim, facilityColumn)) + ".";
            return null;
        }

        /// <summary>
        /// The row with the key, or a new row in the table with the next free number as its key.
        /// </summary>
        private DataRow FindOrAdd(string tableName, string keyColumn, string key)
        {
            var table = Data.Tables[tableName];
            if (!string.IsNullOrEmpty(key)) return table.Rows.Cast<DataRow>().First(r => Matches(r[keyColumn], key));

            var numbers = table.Rows.Cast<DataRow>().Select(r => long.TryParse(Text(r[keyColumn]), out var n) ? n : 0L);
            var row = table.NewRow();
            row[keyColumn] = (numbers.DefaultIfEmpty(0L).Max() + 1).ToString(CultureInfo.InvariantCulture);
            table.Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Sets every column named by a slim entry, except the key, the stamp and the columns kept
        /// by the lab. True when a value changed; null and empty count as the same.
        /// </summary>
        private bool SetColumns(DataRow row, Dictionary<string, object> slim, string keyColumn, string[] labColumns)
        {
            var changed = false;
            foreach (var entry in slim)
            {
                var column = row.Table.Columns[entry.Key];
                if (column == null || column.ColumnName == keyColumn || column.ColumnName == Stamp) continue;
                if (labColumns.Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase)) continue;

                var text = Text(entry.Value, column.ColumnName);
                if ((Text(row[column]) ?? "") == (text ?? "")) continue;
                row[column] = (object)text ?? DBNull.Value;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Links a contact or test to a folder, unless it is linked already. True when a link was
        /// added.
        /// </summary>
        private bool Link(string tableName, string folderNo, string column, string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            if (Where(tableName, "FOLDERNO", folderNo).Any(r => Matches(r[column], value))) return false;

            var table = Data.Tables[tableName];
            var row = table.NewRow();
            row["FOLDERNO"] = folderNo;
            row[column] = value;
            row[Stamp] = HighestStamp() + 1;
            table.Rows.Add(row);
            return true;
        }

        /// <summary>
        /// Copies the values of portal names to the LIMS column names they stand for.
        /// </summary>
        private static void Rename(Dictionary<string, object> slim, Dictionary<string, string> names)
        {
            foreach (var name in names)
                if (slim.TryGetValue(name.Key, out var value)) slim[name.Value] = value;
        }
        #endregion

        #region Helpers
        private static MessageResponse Answer(bool isGood, string message)
        {
            return new MessageResponse { IsGood = isGood, Message = message };
        }

        private static Dictionary<string, object> CaseInsensitive(Dictionary<string, object> model)
        {
            var copy = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in model) copy[entry.Key] = entry.Value;
            return copy;
        }

        private static object Value(Dictionary<string, object> slim, string name)
        {
            return slim.TryGetValue(name, out var value) ? value : null;
        }

        private IEnumerable<DataRow> RowsOf(string tableName)
        {
            return Data.Tables[tableName]?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>();
        }

        private IEnumerable<DataRow> Where(string tableName, string column, string value)
        {
            return RowsOf(tableName).Where(r => Matches(r[column], value));
        }

        private DataRow Find(string tableName, string column, string value)
        {
            return Where(tableName, column, value).FirstOrDefault();
        }

        private IEnumerable<DataRow> OnPage(IEnumerable<DataRow> rows, int page)
        {
            return rows.Skip((page - 1) * pageSize).Take(pageSize);
        }

        /// <summary>
        /// A copy of the rows in a table shaped like the named one (an empty table when the LIMS
        /// has no such table).
        /// </summary>
        private DataTable Copy(string tableName, IEnumerable<DataRow> rows)
        {
            var copy = Data.Tables[tableName]?.Clone() ?? new DataTable(tableName);
            foreach (var row in rows) copy.ImportRow(row);
            return copy;
        }

        /// <summary>
        /// A copy of the row with the key, in a table of its own, or null.
        /// </summary>
        private DataRow One(string tableName, string column, string key)
        {
            var copy = Copy(tableName, Where(tableName, column, key).Take(1));
            return copy.Rows.Count == 0 ? null : copy.Rows[0];
        }

        /// <summary>
        /// A key matches a value whatever its case; an empty key matches nothing.
        /// </summary>
        private static bool Matches(object value, string key)
        {
            return !string.IsNullOrEmpty(key) && string.Equals(Text(value), key, StringComparison.OrdinalIgnoreCase);
        }

        private static string Text(object value)
        {
            if (value is JValue jValue) value = jValue.Value;
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A portal value as the LIMS keeps it in the column: a date as "yyyy-MM-dd" in the lab's
        /// zone, or "HH:mm" for a Time column; a list as its items joined with ",".
        /// </summary>
        private string Text(object value, string column)
        {
            if (value is JValue jValue) value = jValue.Value;
            if (value is DateTime date)
            {
                if (date.Kind != DateTimeKind.Unspecified) date = TimeZoneInfo.ConvertTime(date, TimeZone);
                return date.ToString(column.StartsWith("Time", StringComparison.OrdinalIgnoreCase) ? "HH:mm" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            if (value is IEnumerable list && !(value is string))
                return string.Join(",", list.Cast<object>().Select(item => Text(item, column)));
            return Text(value);
        }
        #endregion
    }
}
