/*
 * Holds one test order as a flat record. The Fill methods copy patient, physician, facility,
 * collection facility, contact and lab location details into it from their own info objects, so
 * the order can be shown or stored on its own. Most members are plain auto-properties. A smaller
 * set is computed on every read: display names built as "Last, First", the effective status, the
 * expected final report date, the patient's age, and the answers to eighteen review questions
 * taken from EpiQuestions. Several computed properties have empty setters, so assigning them has
 * no effect and reading them always recomputes from their source fields.
 */
using CORE.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaFen
{
    /// <summary>
    /// Key and CreationDate are not declared here, so they come from BaseRepositoryItem; ToString
    /// and DateCreated read them, and the Prefix override supplies this item type's prefix to that
    /// base.
    /// </summary>
    public class TestOrderInfo : BaseRepositoryItem
    {
        public override string ToString()
        {
            // Produces text of the form "TestOrderInfo - <Key> - (<SpecimenId>)". String
            // concatenation treats null as empty, so a missing SpecimenId leaves empty parentheses
            // rather than throwing.
            return "TestOrderInfo - " + Key + " - (" + SpecimenId + ")";
        }


        public bool IsSynced { get; set; }

        public bool IsPending { get; set; }//Check Whether Record is Pending  

        public string FormKey { get; set; }
                
        /// <summary>
        /// Fixed prefix handed to the base repository item. Every instance of this type reports the
        /// same value.
        /// </summary>
        public override string Prefix
        {
            get { return "OID"; }
        }

        public string FormName { get; set; }//For Distingushing x , y , z Test order form

        /// <summary>
        /// Key of the form model the order was entered with.
        /// </summary>
        public string ModelKey { get; set; }
       
        public string UserLocalTime { get; set; }



        #region ReportProperties 
        /// <summary>
        /// These report flags are set independently of each other. Only HasFinalReport also drives
        /// computed members: it forces Status to Released and makes DateFinalReportExpected return
        /// null.
        /// </summary>
        public bool HasAccessioningReport { get; set; }
        public bool HasPrelimReport { get; set; }
        public bool HasFinalReport { get; set; }
        public bool HasOtherReports { get; set; }
        public bool IsLocked { get; set; }

        public bool HasAnyReport
        {
            get
            {
                // True when a preliminary, final or other report flag is set.
                // HasAccessioningReport is not counted, so an order whose only report is
                // accessioning reads false here.
                return HasPrelimReport || HasFinalReport || HasOtherReports;
            }
        }
        public bool HasUnreadReport { get; set; }
        #endregion

        public bool IsNew { get; set; }
        
        public string SpecimenId { get; set; }

        public string SpecimenType { get; set; }


        public List<string> SpecimenTypes { get; set; }

        public string SpecimenTypeOther { get; set; }

        public string SpecimenCondition { get; set; }
        
        public string Comment { get; set; }

        //Dictionaty with file name as key and File bytes as values
        public Dictionary<string, byte[]> AttachedFiles { get; set; }
        public bool IsBillable { get; set; }
        public string IsFatal { get; set; }
        
        public DateTime? DateReceived { get; set; }
        /// <summary>
        /// Mirrors the inherited CreationDate. The empty setter discards any assigned value, so
        /// this date can only change through CreationDate itself.
        /// </summary>
        public DateTime DateCreated
        {
            get
            {
                return this.CreationDate;
            }
            set { }
        }
        public DateTime? DateEstimatedCompleteion { get; set; }

        public DateTime? DateApproved { get; set; }

        public DateTime? DateCanceled { get; set; }

        public DateTime? DateCollected { get; set; }

        public DateTime? TimeCollected { get; set; }


        public DateTime? DateSubmitted { get; set; }

        public DateTime? DateCompleted { get; set; }

        public DateTime? DateSentToLab { get; set; }

        public DateTime? DateInProcess { get; set; }

        public DateTime? DateOnset { get; set; }

        public DateTime? DateFrozen { get; set; }

        public DateTime? CollectionDate { get; set; }

        public DateTime? CollectionDateDisplay
        {
            get
            {
                // Prefers CollectionDate and falls back to DateCollected only when CollectionDate
                // is null; if both are null the result is null. TimeCollected is not consulted.
                return CollectionDate.HasValue ? CollectionDate : DateCollected;
            }
        }

        public DateTime? DateFinalReportReceived { get; set; }

        public DateTime? DateFinalReportViewed { get; set; }

        public DateTime? DateOtherReportReceived { get; set; }

        public DateTime? DateOtherReportViewed { get; set; }

        public DateTime? DateFinalReportExpected
        {
            get
            {
                
                // Returns null as soon as HasFinalReport is true, whatever DateReceived holds.
                if(HasFinalReport)
                {
                    return null;
                }
                else
                {
                    // A received date that is null or DateTime.MinValue counts as not received and
                    // gives null. Otherwise the result is exactly 48 hours later with the time of
                    // day kept, so an order received at 09:30 is expected at 09:30 two days on.
                    if (DateReceived != null && DateReceived != DateTime.MinValue)
                    {
                        return DateReceived.Value.AddHours(48);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Check wether time collected is blank
        /// </summary>
        public bool HasBlankTimeCollected { get; set; }
        /// <summary>
        /// Used to store test trends table from final report.
        /// </summary>        
        public List<object> Trends { get; set; }

        public string NeedCourier { get; set; }
        public DateTime? CourierPickupDate { get; set; }

        public string ExternalId { get; set; }
        public string ReferralId { get; set; }
        public string PreviousLabId { get; set; }
        public string AlienNumber { get; set; }
        public string ClinicCode { get; set; }

        public string InvestigationCode { get; set; }
        
        public string InvestigationId { get; set; }
        
        public string LimsAccessionId { get; set; }

        public IEnumerable<string> PanelList { get; set; }
        
        public string BillingMethod { get; set; }
        
        public string RecordType { get; set; }

        public bool IsHold { get; set; }

        public string ReceivedBy { get; set; }

        public string ProcessedBy { get; set; }

        public string OutcomePending { get; set; }

        public string Outcome { get; set; }

        public string DisplayStatus { get; set; }

        public string CnsOther { get; set; }

        /// <summary>
        /// Backing store for Status. It keeps the last assigned value even while HasFinalReport
        /// hides it, so clearing that flag exposes the stored status again.
        /// </summary>
        TestOrderStatus _status;

        public TestOrderStatus Status
        {
            get
            {
                // A final report overrides whatever status was assigned: the getter reports
                // Released whenever HasFinalReport is true.
                if (HasFinalReport)
                    return TestOrderStatus.Released;
                else
                    return _status;
            }
            set
            {
                // Setting Status while HasFinalReport is true still updates the stored value, but
                // reading Status back returns Released until the flag is cleared.
                _status = value;
            }
        }

        public string StatusString
        {
            get
            {
                // Uses the effective Status, so an order with a final report yields the enum name
                // of Released, not the stored status.
                return this.Status.ToString();
            }
        }



        #region Payment Detail Key
        //Payment Detail
        public string CardNumber { get; set; }

        public string CardHolderName { get; set; }

        public string CardExpireDate { get; set; }

        public string CardBillingAddress { get; set; }

        #endregion

        #region Specimen Shipping Key

        public string ShippingProvider { get; set; }

        public string ShippingLabel { get; set; }

        public string TrackingNumber { get; set; }

        public DateTime? DateShipped { get; set; }

        #endregion Shipping Key


        public List<string> ShippingConditions { get; set; }

        #region Facility Official
        public string OfficialKey { get; set; }

        public string OfficialHasApproved { get; set; }

        public string OfficialDisplayName
        {
            get
            {
                // Unlike the other name properties, this one needs both the last and first name to
                // be non-empty. If either is missing it falls back to OfficialName, which may
                // itself be null.
                if (!string.IsNullOrEmpty(OfficialLastName) && !string.IsNullOrEmpty(OfficialFirstName))
                    return OfficialLastName + ", " + OfficialFirstName;
                else
                    return OfficialName;
            }
        }

        public string OfficialName { get; set; }

        public string OfficialLastName { get; set; }

        public string OfficialFirstName { get; set; }

        public DateTime? OfficialDateOfApproval { get; set; }

        public string OfficialPhone { get; set; }

        public string OfficialEmail { get; set; }

        public string OfficialPhoneFax { get; set; }

        public string OfficialState { get; set; }

        public string OfficialFacilityType { get; set; }

        public string OfficialAddress { get; set; }

        public string OfficialAddressLine2 { get; set; }

        public string OfficialCity { get; set; }

        public string OfficialCountry { get; set; }

        public string OfficialCounty { get; set; }

        public string OfficialZipCode { get; set; }

        public string OfficialAgencyNumber { get; set; }

        public string OfficialCliaNumber { get; set; }

        public string OfficialDepartment { get; set; }

        public string OfficialTitle { get; set; }

        public string OfficialProgram { get; set; }

        public string OfficialHAICoordinatorID { get; set; }

        public string OfficialStateCode { get; set; }

        public string OfficialCountyCode { get; set; }
        #endregion

        #region DHQP Key

        public List<string> CarbapenemaseResistanceGene { get; set; }

        public string CarbapenemaseResistanceGeneOther { get; set; }

        public List<string> GeneSpecies { get; set; }

        public string GeneSpeciesOther { get; set; }

        public string ScreeningReason { get; set; }

        public string ScreeningReasonOther { get; set; }


        #endregion

        #region HHS Key
        //HHS Key
        public IEnumerable<string> IcdCodes { get; set; }

        public IEnumerable<string> IcdCodesNames { get; set; }

        public string Symptoms { get; set; }

        public string Risk { get; set; }

        public IEnumerable<string> Drugs { get; set; }

        public IEnumerable<AnalyteInfo> Analytes { get; set; }

        public IEnumerable<object> Tests { get; set; }

        public IEnumerable<object> ValidityTests { get; set; }

        public string SelectedTestNames
        {
            get
            {
                List<string> testNames = new List<string>();
                // Walks TestsSelected in list order and joins each test's Name with "; ". An empty
                // list gives an empty string, and string.Join treats a null Name as an empty entry
                // between separators. TestsSelected must be non-null here, because the foreach
                // would throw on null.
                foreach (TestInfo test in TestsSelected)
                {
                    testNames.Add(test.Name);
                }
                return string.Join("; ", testNames.ToArray());
            }
        }


        /// <summary>
        /// Starts as an empty list, so SelectedTestNames can be read on a freshly created order
        /// without setting this first.
        /// </summary>
        public List<TestInfo> TestsSelected { get; set; } = new List<TestInfo>();


        /// <summary>
        /// Initialised the same way as TestsSelected, so code reading it on a new order sees an
        /// empty list rather than null.
        /// </summary>
        public List<TestInfo> ValidityTestsSelected { get; set; } = new List<TestInfo>();
        #endregion

        #region Result Key
        public List<ResultInfo> Results { get; set; }
        #endregion

        public string CdcSpecial { get; set; }

        public string OutbreakCode { get; set; }

        public string HasPatientRecentlyBeenSampled { get; set; }

        public string HasLegalTies { get; set; }

        #region Provider Key

        public string CoordinatorName
        {
            get
            {
                // Returns an empty string only when both parts are null or empty. With just one
                // part present the separator is still added, so a last name alone becomes that
                // name followed by ", ".
                if (string.IsNullOrEmpty(CoordinatorLastName) && string.IsNullOrEmpty(CoordinatorFirstName))
                    return "";
                else
                    return CoordinatorLastName + ", " + CoordinatorFirstName;
            }
        }

        public string CoordinatorLastName { get; set; }

        public string CoordinatorFirstName { get; set; }

        public string CoordinatorTitle { get; set; }


        public string ProviderName
        {
            get
            {
                // Same rule as CoordinatorName: empty only when both name parts are empty,
                // otherwise "Last, First" with the comma always kept.
                if (string.IsNullOrEmpty(ProviderLastName) && string.IsNullOrEmpty(ProviderFirstName))
                    return "";
                else
                    return ProviderLastName + ", " + ProviderFirstName;
            }
        }

        public string ProviderLastName { get; set; }

        public string ProviderFirstName { get; set; }

        public string ProviderPhoneMain { get; set; }

        public string ProviderPhoneFax { get; set; }

        public string ProviderAddress { get; set; }

        public string ProviderState { get; set; }

        public string ProviderCounty { get; set; }

        public string ProviderCity { get; set; }

        public string ProviderZipCode { get; set; }

        #endregion

        public string PreviousResults { get; set; }

        public string IsolateId { get; set; }


        public string HasBeenAroundConfirmedCase { get; set; }

        public string OrderingPhysicianInitials { get; set; }

        public string SpecimenTemperature { get; set; }

        public string RequestSpecialRequirements { get; set; }

        public string CustomTestProfileName { get; set; }

        public List<string> MaterialSubmitted { get; set; }
        public string MaterialSubmittedOther { get; set; }

        public List<string> MaterialTypeModifier { get; set; }
        public string MaterialTypeModifierOther { get; set; }

        public string ClinicalHistory { get; set; }

        public string ReasonForCancellation { get; set; }

        public string CanceledBy { get; set; }

        public List<string> SpecimenSource { get; set; }

        public string SpecimenSourceString
        {
            get
            {
                // A null SpecimenSource gives an empty string instead of throwing. Otherwise the
                // entries are joined with ", ", so two sources A and B read as "A, B".
                if (SpecimenSource == null)
                    return string.Empty;
                return string.Join(", ", SpecimenSource);
            }
            // Assignments are discarded; the text is always rebuilt from SpecimenSource.
            set { }
        }
       
        public List<string> SpecimenSourceSite { get; set; }
        
        public List<string> SpecimenSourceText { get; set; }
         
        public string SpecimenSourceOther { get; set; }
        
        public string TBCIdentificationMethod { get; set; }
        
        public string TBCIdentificationMethodOther { get; set; }
        
        public string RIFResistance { get; set; }

        public string DSTPerformed { get; set; }

        public List<string> ScreeningReasons { get; set; }

        public string DSTMethod { get; set; }

        public List<string> TestsRequested { get; set; }

        public string ReportOfVerifiedCaseOfTuberculosis { get; set; }

        public string MaterialApproved { get; set; }

        public string Vaccine { get; set; }

        public DateTime? VaccinationDate1 { get; set; }

        public DateTime? VaccinationDate2 { get; set; }


        public string SuspectedDisease { get; set; }

        public string TravelHistory { get; set; }

        public string HasMTBCBeenIdentified { get; set; }

        public string HasPSQBeenPerformedPreviously { get; set; }

        public DateTime? PreviousDateCollection { get; set; }

        public string ReasonOfSecondTest { get; set; }


        public string PatientType { get; set; }

        public string HasPatientRecentlyBeenTestedPositiveCRE { get; set; }

        public string HasPatientRecentlyBeenTestedPositiveCandida { get; set; }


        public bool IsFlaggedForEpiReview { get; set; }

        public string EpiProgramKey { get; set; }

        public string EpiProgramName { get; set; }

        public string Priority { get; set; }

        public EpiReviewStatus EpiReviewStatus { get; set; }

        public string EpiReviewStatusString
        {
            get
            {
                // Delegates to the EnumToString extension on the current EpiReviewStatus, so it
                // follows that property on every read.
                return EpiReviewStatus.EnumToString();
            }
        }

        public string ReviewName { get; set; }

        public string ReviewKey { get; set; }


        /// <summary>
        /// Source of the Question1 to Question18 answers. GetQuestionAnswer matches entries by
        /// their one-based Index, or by list position when none of the entries carry an index.
        /// </summary>
        public List<EpiQuestionInfo> EpiQuestions { get; set; }

        public DateTime? DateOrderReviewed { get; set; }

        public DateTime? DateOrderApproved { get; set; }

        public DateTime? DateOrderRejected { get; set; }       

        #region EpiReviewQuestions Key
        //EpiReviewQuestions Key

        public string Question1
        {
            // Passes zero-based index 0, which GetQuestionAnswer turns into a search for Index 1.
            // The empty setter ignores assignments, as it does on every QuestionN property.
            get
            {
                return GetQuestionAnswer(0);
            }
            set { }
        }

        public string Question2
        {
            // Index 1 looks up the question whose Index is 2, or the second list entry when every
            // entry's Index is 0.
            get
            {
                return GetQuestionAnswer(1);
            }
            set { }
        }

        public string Question3
        {
            get
            {
                return GetQuestionAnswer(2);
            }
            set { }
        }

        public string Question4
        {
            get
            {
                return GetQuestionAnswer(3);
            }
            set { }
        }

        public string Question5
        {
            get
            {
                return GetQuestionAnswer(4);
            }
            set { }
        }

        public string Question6
        {
            get
            {
                return GetQuestionAnswer(5);
            }
            set { }
        }

        public string Question7
        {
            get
            {
                return GetQuestionAnswer(6);
            }
            set { }
        }

        public string Question8
        {
            get
            {
                return GetQuestionAnswer(7);
            }
            set { }
        }

        public string Question9
        {
            get
            {
                return GetQuestionAnswer(8);
            }
            set { }
        }

        public string Question10
        {
            get
            {
                return GetQuestionAnswer(9);
            }
            set { }
        }

        public string Question11
        {
            get
            {
                return GetQuestionAnswer(10);
            }
            set { }
        }

        public string Question12
        {
            get
            {
                return GetQuestionAnswer(11);
            }
            set { }
        }

        public string Question13
        {
            get
            {
                return GetQuestionAnswer(12);
            }
            set { }
        }

        public string Question14
        {
            get
            {
                return GetQuestionAnswer(13);
            }
            set { }
        }

        public string Question15
        {
            get
            {
                return GetQuestionAnswer(14);
            }
            set { }
        }

        public string Question16
        {
            get
            {
                return GetQuestionAnswer(15);
            }
            set { }
        }

        public string Question17
        {
            get
            {
                return GetQuestionAnswer(16);
            }
            set { }
        }

        public string Question18
        {
            // The last mapped slot: index 17 maps to Index 18, so a question numbered 19 or above
            // cannot be read through these properties.
            get
            {
                return GetQuestionAnswer(17);
            }
            set { }
        }
        #endregion

        #region CreatedBy Key
        //CreatedBy Key
        public string CreatedByLastName { get; set; }

        public string CreatedByFirstName { get; set; }

        public string CreatedByTitle { get; set; }

        public string CreatedByEmail { get; set; }

        public string CreatedByPhoneMain { get; set; }

        public string CreatedByFacilityKey { get; set; }

        #endregion

        #region Collector Key
        //Collector Key

        public string CollectorName
        {
            get
            {
                // Same rule as the other name properties: empty only when both parts are empty,
                // otherwise "Last, First" with the separator kept.
                if (string.IsNullOrEmpty(CollectorLastName) && string.IsNullOrEmpty(CollectorFirstName))
                    return "";
                else
                    return CollectorLastName + ", " + CollectorFirstName;
            }
        }

        public string CollectorLastName { get; set; }

        public string CollectorFirstName { get; set; }

        public string CollectorPhone { get; set; }

        public string CollectorEmail { get; set; }

        public string CollectorAddress { get; set; }

        public string CollectorCity { get; set; }

        public string CollectorState { get; set; }

        public string CollectorZipCode { get; set; }
        #endregion

        #region Patient Key
        //Patient Key
        public string PatientKey { get; set; }

        public string PatientLimsKey { get; set; }

        public string PatientMrn { get; set; }

        public string PatientMedicaidNumber { get; set; }

        public string PatientMaritalStatus { get; set; }

        public string PatientMaritalStatusOther { get; set; }


        public string PatientOccupation { get; set; }

        public DateTime? PatientEstimatedDueDate { get; set; }


        public string PatientPhoneMain { get; set; }



        public string PatientPhoneWork { get; set; }

        public string PatientPhoneSecondary { get; set; }

        public string PatientPhoneFax { get; set; }

        public string PatientEmail { get; set; }

        public string PatientGender { get; set; }

        public string PatientRace { get; set; }

        /// <summary>
        /// Filled by FillPatientDetails alongside the single PatientRace string; each is copied
        /// from its own field on the patient.
        /// </summary>
        public List<string> PatientRaces { get; set; }

        public string PatientRaceOther { get; set; }

        public string PatientEthnicity { get; set; }


        public string PatientGenderOther { get; set; }

        public string PatientPregnant { get; set; }

        public string PatientSocialSecurityNumber { get; set; }

        public string PatientLastName { get; set; }

        public string PatientFirstName { get; set; }

        public string PatientMiddleName { get; set; }

        /// <summary>
        /// Stored as text, not DateTime. PatientAge and PatientAgeFormatted parse it on every read.
        /// </summary>
        public string PatientDateOfBirth { get; set; }

        /// <summary>
        /// Also text. When non-empty it replaces the current time as the end point of both age
        /// calculations.
        /// </summary>
        public string PatientDateOfDeath { get; set; }

        public string PatientName
        {
            get
            {
                // Empty only when the last and first names are both empty. Otherwise it gives
                // "Last, First Middle", so a missing middle name leaves a trailing space.
                if (string.IsNullOrEmpty(PatientLastName) && string.IsNullOrEmpty(PatientFirstName))
                    return "";
                else
                    return PatientLastName + ", " + PatientFirstName + " " + PatientMiddleName;
            }
        }

        public string PatientAge
        {
            get
            {
                // Returns the text "-1" rather than throwing when no date of birth is stored, so
                // callers must read "-1" as unknown.
                if (string.IsNullOrEmpty(PatientDateOfBirth))
                    return "-1";
                // Convert.ToDateTime parses with the current culture and throws on text it cannot
                // read, so stored dates must be in a format that culture accepts.
                DateTime dob = Convert.ToDateTime(PatientDateOfBirth);
                // DateTime.Now is local machine time, so an age measured close to a birthday
                // depends on the machine's time zone.
                DateTime now = DateTime.Now;
                // For a deceased patient the age stops at the date of death instead of running to
                // today.
                if (!string.IsNullOrEmpty(PatientDateOfDeath))
                    now = Convert.ToDateTime(PatientDateOfDeath);
                // Starts from the difference in calendar years, then subtracts one when the
                // birthday has not yet been reached in the end year. Born on 15 June and measured
                // on 14 June twenty-four years later, 24 becomes 23.
                int age = now.Year - dob.Year;
                if (age > 0)
                {
                    age -= Convert.ToInt32(now.Date < dob.Date.AddYears(age));
                }
                else
                {
                    // A zero or negative year difference is clamped to 0. This covers a birth in
                    // the same calendar year as the end date, and a date of death that lies before
                    // the date of birth.
                    age = 0;
                }
                return age.ToString();
            }
        }

        public string PatientAddress { get; set; }

        public string PatientAddressLine2 { get; set; }

        public string PatientCity { get; set; }

        public string PatientCounty { get; set; }

        public string PatientCountry { get; set; }


        public string PatientState { get; set; }

        public string PatientZipCode { get; set; }

        public string PatientExternalPid { get; set; }

        public string PatientIsDeceased { get; set; }

        public string PatientRecentTravelHistory { get; set; }

        public string PatientSuspectedDisease { get; set; }

        public string PatientAgeFormatted
        {
            get
            {
                // Formats the age with a unit: whole years once at least one year has passed,
                // otherwise whole months, otherwise days. Any month count uses the label "Month"
                // as written. A day count of 0 or 1 both read "1 Day". "-1" means a missing birth
                // date.
                if (string.IsNullOrEmpty(PatientDateOfBirth))
                    return "-1";
                DateTime dob = Convert.ToDateTime(PatientDateOfBirth);//patient birthday
                DateTime now = DateTime.Now;
                if (!string.IsNullOrEmpty(PatientDateOfDeath))
                    now = Convert.ToDateTime(PatientDateOfDeath);//patient death date
                if (dob >= now)//if the birthday is today or a day is exceed than deceased date, thus age is not calculated
                    return "-1";
                // span.Days counts whole 24-hour periods, so the time of day carried by the
                // current time can change the day count by one.
                TimeSpan span = now - dob;//difference between Birth and Death year and date does not count for time

                int yearsC = now.Year - dob.Year;//Days in b/w Dec30 & jan1 gets count from Jan 1 and not Dec 30  
                int monthsC = 0;
                int daysC = 0;
                if (yearsC > 0)
                {
                    // Same birthday adjustment as PatientAge: the year count drops by one until
                    // the anniversary date is reached.
                    yearsC -= Convert.ToInt32(now.Date < dob.Date.AddYears(yearsC));
                }
                else
                {
                    // A year difference that is not positive gives zero full years, and the
                    // calculation falls through to the month logic.
                    yearsC = 0;
                }
                if (yearsC == 0)
                {
                    // Months are worked out only when less than a full year has passed. That
                    // leaves two cases: both dates in the same calendar year, or the end date in
                    // the following year.
                    if (now.Year == dob.Year)
                    {
                        // Within one calendar year the plain month difference is used; born in
                        // March and measured in July gives 4 before the day check.
                        monthsC = now.Month - dob.Month;
                    }
                    else
                    {
                        // Across a year boundary this counts the months left after the birth month
                        // plus the months into the new year. Birth in October and an end date in
                        // February give 12 - 10 + 2 = 4.
                        monthsC = ((12 - dob.Month) + now.Month);

                    }
                    // One month is taken back when the day of the month has not yet reached the
                    // birth day. Born on the 20th of December and measured on the 5th of January,
                    // 1 month becomes 0.
                    if (now.Day < dob.Day)
                        monthsC--;

                    if (monthsC == 0)
                    {
                        // Days are filled in only when no whole month has passed. In the example
                        // above, the span from the 20th of December to the 5th of January gives 16
                        // days, so the result reads "16 Days".
                        daysC = span.Days;
                    }
                }
                //year format
                if (yearsC == 1)
                    return "1 Year";
                else if (yearsC > 0)
                    return string.Format("{0} Years", yearsC);
                //months format
                else if (monthsC > 0)
                    return string.Format("{0} Month", monthsC);
                //days format
                else if (daysC == 1)
                    return "1 Day";
                else if (daysC == 0)
                    return "1 Day";
                else if (daysC > 1)
                    return string.Format("{0} Days", daysC);
                return "";


            }
        }

        public string PatientStateCode { get; set; }
        public string PatientCountyCode { get; set; }
        #endregion



        #region Physician Key
        public string PhysicianKey { get; set; }

        public string PhysicianLimsKey { get; set; }

        /// <summary>
        /// Separate from PatientLimsKey, which FillPatientDetails fills from LimsPID. None of the
        /// Fill methods sets this property.
        /// </summary>
        public string PatientLimsPid { get; set; }

        public string PhysicianName
        {
            get
            {
                // Same empty-or-"Last, First" rule as the other name properties, built only from
                // the two name parts.
                if (string.IsNullOrEmpty(PhysicianLastName) && string.IsNullOrEmpty(PhysicianFirstName))
                    return "";
                else
                    return PhysicianLastName + ", " + PhysicianFirstName;
            }
        }

        public string PhysicianLastName { get; set; }

        public string PhysicianFirstName { get; set; }

        /// <summary>
        /// Stored separately from PhysicianName and copied from the contact's own FullName, so the
        /// two values can differ.
        /// </summary>
        public string PhysicianFullName { get; set; }

        public string PhysicianAddress { get; set; }

        public string PhysicianAddress2 { get; set; }

        public string PhysicianCity { get; set; }

        public string PhysicianState { get; set; }

        public string PhysicianZipCode { get; set; }

        public string PhysicianCountry { get; set; }


        public string PhysicianPhoneMain { get; set; }

        public string PhysicianPhoneFax { get; set; }

        public string PhysicianEmail { get; set; }

        public string PhysicianNpi { get; set; }

        public string PhysicianTitle { get; set; }

        #endregion

        #region LabLocation Key
        public string LabLocationKey { get; set; }

        public string LabLocationName { get; set; }

        public string LabLocationAddress { get; set; }

        public string LabLocationFullAddress { get; set; }

        public string LabLocationCity { get; set; }

        public string LabLocationState { get; set; }

        public string LabLocationZipCode { get; set; }

        public string LabLocationCountry { get; set; }


        public string LabLocationPhoneMain { get; set; }

        public string LabLocationPhoneFax { get; set; }

        public string LabLocationEmail { get; set; }
        #endregion

        #region Facility Key

        //Facility Key

        public string FacilityKey { get; set; }

        public string FacilityLimsKey { get; set; }//It is limsId

        public string FacilityLimsId { get; set; }

        public string FacilityAddress { get; set; }

        public string FacilityAddressLine2 { get; set; }

        public string FacilityCity { get; set; }

        public string FacilityState { get; set; }

        public string FacilityCountry { get; set; }

        public string FacilityCounty { get; set; }

        public string FacilityZipCode { get; set; }


        public string FacilityPhoneMain { get; set; }

        public string FacilityPhoneFax { get; set; }

        /// <summary>
        /// A stored string, unlike CollectionFacilityContact, which is computed from its last and
        /// first name fields.
        /// </summary>
        public string FacilityContact { get; set; }

        public string FacilityContactLastName { get; set; }

        public string FacilityContactFirstName { get; set; }

        public string FacilityEmail { get; set; }

        public string FacilityLabType { get; set; }

        public string FacilityLabTypeOther { get; set; }

        public string FacilityLabTypeNumber { get; set; }

        public string FacilityType { get; set; }

        public string FacilityTypeOther { get; set; }

        public string FacilityNpi { get; set; }

        public string FacilityAgencyNumber { get; set; }

        public string FacilityCliaNumber { get; set; }

        public string FacilityDepartment { get; set; }


        public string FacilityName { get; set; }

        public string FacilityStateCode { get; set; }
        public string FacilityCountyCode { get; set; }
        #endregion


        #region Collection Facility Key

        //Collection Facility Key

        public string CollectionFacilityKey { get; set; }

        public string CollectionFacilityLimsKey { get; set; }

        public string CollectionFacilityLimsId { get; set; }

        public string CollectionFacilityName { get; set; }

        public string CollectionFacilityAddress { get; set; }

        public string CollectionFacilityAddressLine2 { get; set; }

        public string CollectionFacilityCity { get; set; }

        public string CollectionFacilityState { get; set; }

        public string CollectionFacilityCountry { get; set; }

        public string CollectionFacilityCounty { get; set; }

        public string CollectionFacilityZipCode { get; set; }

        public string CollectionFacilityPhoneMain { get; set; }

        public string CollectionFacilityPhoneFax { get; set; }

        public string CollectionFacilityContact
        {
            get
            {
                // Empty only when both contact name parts are empty; otherwise "Last, First" with
                // the separator kept.
                if (string.IsNullOrEmpty(CollectionFacilityContactLastName) && string.IsNullOrEmpty(CollectionFacilityContactFirstName))
                    return "";
                else
                    return CollectionFacilityContactLastName + ", " + CollectionFacilityContactFirstName;
            }
        }

        public string CollectionFacilityContactLastName { get; set; }

        public string CollectionFacilityContactFirstName { get; set; }


        public string CollectionFacilityEmail { get; set; }

        public string CollectionFacilityLabType { get; set; }

        public string CollectionFacilityLabTypeOther { get; set; }

        public string CollectionFacilityLabTypeNumber { get; set; }

        public string CollectionFacilityTypeOther { get; set; }

        public string CollectionFacilityType { get; set; }

        public string CollectionFacilityAgencyNumber { get; set; }

        public string CollectionFacilityCliaNumber { get; set; }

        public string CollectionFacilityDepartment { get; set; }


        public string CollectionFacilityAPHLName { get; set; }

        public string CollectionFacilityAPHLOther { get; set; }

        public string CollectionFacilityStateCode { get; set; }
        public string CollectionFacilityCountyCode { get; set; }
        public string CollectionFacilitySpecimenID { get; set; }
        public string CollectionFacilityPatientID { get; set; }
        #endregion

        public string SubmitterPatientID { get; set; }

        #region Lab Contact Key
        //Lab Contact Key
        public string LabContactKey { get; set; }
        /// <summary>
        /// Stored independently of LabContactDisplayName, which is built from the name parts
        /// instead.
        /// </summary>
        public string LabContactFullName { get; set; }

        public string LabContactDisplayName
        {
            get
            {
                // Includes the middle name after a space, so a missing middle name leaves a
                // trailing space, as in PatientName.
                if (string.IsNullOrEmpty(LabContactLastName) && string.IsNullOrEmpty(LabContactFirstName))
                    return "";
                else
                    return LabContactLastName + ", " + LabContactFirstName + " " + LabContactMiddleName;
            }
        }

        public string LabContactLastName { get; set; }

        public string LabContactFirstName { get; set; }

        public string LabContactMiddleName { get; set; }

        public string LabContactPhoneMain { get; set; }

        public string LabContactEmail { get; set; }

        public string LabContactFax { get; set; }

        public string LabContactAddress { get; set; }

        public string LabContactState { get; set; }

        public string LabContactCounty { get; set; }


        public string LabContactCity { get; set; }

        public string LabContactZipCode { get; set; }
        #endregion

        #region Primary Insurance Key
        //Primary Insurance Key
        public string PrimaryInsuranceKey { get; set; }

        public string PrimaryInsuranceLimsKey { get; set; }

        public string PrimaryInsuranceName { get; set; }

        public string PrimaryInsuranceCompName { get; set; }

        public string PrimaryInsuranceAddress { get; set; }

        public string PrimaryInsuranceAddress2 { get; set; }

        public string PrimaryInsuranceCity { get; set; }

        public string PrimaryInsuranceState { get; set; }

        public string PrimaryInsuranceZipCode { get; set; }

        public string PrimaryInsurancePhoneMain { get; set; }

        public string PrimaryInsurancePhoneFax { get; set; }

        public string PrimaryInsuranceContact { get; set; }

        public string PrimaryInsuranceEmail { get; set; }

        public string PrimaryInsuranceCountry { get; set; }


        public string PrimaryInsurancePolicyId { get; set; }

        public string PrimaryInsurancePolicyHolderLastName { get; set; }

        public string PrimaryInsurancePolicyHolderFirstName { get; set; }

        public string PrimaryInsurancePolicyHolderMiddleName { get; set; }

        public string PrimaryInsurancePolicyHolderEmail { get; set; }

        public string PrimaryInsurancePolicyHolderSSN { get; set; }

        public string PrimaryInsurancePolicyHolderEmployer { get; set; }

        public string PrimaryInsurancePolicyHolderDriverLicense { get; set; }

        public DateTime? PrimaryInsurancePolicyHolderDateOfBirth { get; set; }

        public string PrimaryInsuranceGroupNumber { get; set; }

        public string PrimaryInsuranceSubscriberNumber { get; set; }

        public string PrimaryInsuranceInsuredName { get; set; }

        public string PrimaryInsuranceRelationshipToInsured { get; set; }

        public DateTime? PrimaryInsuranceInjuryDate { get; set; }

        public DateTime? PrimaryInsuranceDateStarted { get; set; }

        public DateTime? PrimaryInsuranceDateExpired { get; set; }

        public string PrimaryInsuranceStatus { get; set; }

        public string PrimaryInsuranceCode { get; set; }

        public string PrimaryInsuranceCategory { get; set; }

        public string PrimaryInsuranceType { get; set; }

        public string PrimaryInsuranceProviderCategory { get; set; }
        #endregion

        #region Secondary Insurance Key
        //Secondary Insurance Key
        public string SecondaryInsuranceKey { get; set; }

        /// <summary>
        /// Mirrors the primary insurance group field for field. No member of this class reads or
        /// combines these values.
        /// </summary>
        public string SecondaryInsuranceLimsKey { get; set; }

        public string SecondaryInsuranceName { get; set; }

        public string SecondaryInsuranceCompName { get; set; }

        public string SecondaryInsuranceAddress { get; set; }

        public string SecondaryInsuranceAddress2 { get; set; }

        public string SecondaryInsuranceCity { get; set; }

        public string SecondaryInsuranceState { get; set; }

        public string SecondaryInsuranceZipCode { get; set; }

        public string SecondaryInsurancePhoneMain { get; set; }

        public string SecondaryInsurancePhoneFax { get; set; }

        public string SecondaryInsuranceContact { get; set; }

        public string SecondaryInsuranceEmail { get; set; }

        public string SecondaryInsuranceCountry { get; set; }


        public string SecondaryInsurancePolicyId { get; set; }

        public string SecondaryInsurancePolicyHolderLastName { get; set; }

        public string SecondaryInsurancePolicyHolderFirstName { get; set; }

        public string SecondaryInsurancePolicyHolderMiddleName { get; set; }

        public string SecondaryInsurancePolicyHolderEmail { get; set; }

        public string SecondaryInsurancePolicyHolderSSN { get; set; }

        public string SecondaryInsurancePolicyHolderEmployer { get; set; }

        public string SecondaryInsurancePolicyHolderDriverLicense { get; set; }

        public DateTime? SecondaryInsurancePolicyHolderDateOfBirth { get; set; }

        public string SecondaryInsuranceGroupNumber { get; set; }

        public string SecondaryInsuranceSubscriberNumber { get; set; }

        public string SecondaryInsuranceInsuredName { get; set; }

        public string SecondaryInsuranceRelationshipToInsured { get; set; }

        public DateTime? SecondaryInsuranceInjuryDate { get; set; }

        public DateTime? SecondaryInsuranceDateStarted { get; set; }

        public DateTime? SecondaryInsuranceDateExpired { get; set; }

        public string SecondaryInsuranceStatus { get; set; }

        public string SecondaryInsuranceCode { get; set; }

        public string SecondaryInsuranceCategory { get; set; }

        public string SecondaryInsuranceType { get; set; }

        public string SecondaryInsuranceProviderCategory { get; set; }
        #endregion



        #region Common Key  
        //Common Key

        public string CalredieNumber { get; set; }

        public string ContactKey { get; set; }

        public string ContactClientKey { get; set; }

        public string ContactFullName
        {
            get
            {
                // Same rule as the other name properties: empty when both parts are empty,
                // otherwise "Last, First".
                if (string.IsNullOrEmpty(ContactLastName) && string.IsNullOrEmpty(ContactFirstName))
                    return "";
                else
                    return ContactLastName + ", " + ContactFirstName;
            }
        }

        public string ContactLastName { get; set; }

        public string ContactFirstName { get; set; }

        public string ContactAddress { get; set; }

        public string ContactAddress2 { get; set; }

        public string ContactCity { get; set; }

        public string ContactState { get; set; }

        public string ContactZipCode { get; set; }

        public string ContactCountry { get; set; }

        public string ContactPhoneMain { get; set; }

        public string ContactPhoneFax { get; set; }

        public string ContactEmail { get; set; }

        public string ContactNpi { get; set; }

        #endregion



        #region Fill Methods        
        //Hence all the child works depend on parent and not the reverse
        //all Fill methods for child classes
        public void FillContactDetails(ContactInfo contact)
        {
            // Overwrites each listed Contact field with the value from contact, nulls included,
            // and contact itself must be non-null. ContactClientKey takes the contact's LimsId,
            // and ContactFullName reflects the new names on its next read.
            ContactAddress = contact.Address;
            ContactAddress2 = contact.Address2;
            ContactCity = contact.City;
            ContactState = contact.State;
            ContactZipCode = contact.ZipCode;
            ContactCountry = contact.Country;

            ContactKey = contact.Key;
            ContactClientKey = contact.LimsId;
            ContactLastName = contact.LastName;
            ContactFirstName = contact.FirstName;
            ContactPhoneMain = contact.PhoneMain;
            ContactPhoneFax = contact.PhoneFax;
            ContactEmail = contact.Email;
            ContactNpi = contact.Npi;
        }

        public void FillContactPhysicianDetails(ContactInfo contact)
        {
            // Copies the same contact type into the Physician fields. Here the LIMS field comes
            // from LimsKey rather than LimsId as in FillContactDetails, and FullName and Title are
            // copied as well. PhysicianName recomputes from the copied last and first names.
            PhysicianKey = contact.Key;
            PhysicianAddress = contact.Address;
            PhysicianAddress2 = contact.Address2;
            PhysicianCity = contact.City;
            PhysicianState = contact.State;
            PhysicianZipCode = contact.ZipCode;
            PhysicianCountry = contact.Country;

            PhysicianLimsKey = contact.LimsKey;
            PhysicianLastName = contact.LastName;
            PhysicianFirstName = contact.FirstName;
            PhysicianFullName = contact.FullName;
            PhysicianPhoneMain = contact.PhoneMain;
            PhysicianPhoneFax = contact.PhoneFax;
            PhysicianEmail = contact.Email;
            PhysicianNpi = contact.Npi;
            PhysicianTitle = contact.Title;
        }

        public void FillLabLocationDetails(LabLocatioInfo info)
        {
            // Copies key, name, address parts, phone, fax and email from the lab location onto the
            // order, replacing earlier values even with nulls.
            LabLocationKey = info.Key;
            LabLocationName = info.Name;
            LabLocationAddress = info.Address;
            LabLocationFullAddress = info.FullAddress;
            LabLocationCity = info.City;
            LabLocationState = info.State;
            LabLocationZipCode = info.ZipCode;
            LabLocationPhoneMain = info.PhoneMain;
            LabLocationPhoneFax = info.PhoneFax;
            LabLocationEmail = info.Email;
        }

        public void FillPatientDetails(PatientInfo patient)
        {
            // Copies the patient record onto the order, with PatientLimsKey taken from LimsPID.
            // The date of birth arrives as a string that PatientAge and PatientAgeFormatted parse
            // on every read, so a value in an unreadable format only fails later, when one of them
            // is read.
            PatientKey = patient.Key;
            PatientLimsKey = patient.LimsPID;
            PatientMrn = patient.Mrn;
            PatientLastName = patient.LastName;
            PatientMiddleName = patient.MiddleName;
            PatientFirstName = patient.FirstName;
            PatientSocialSecurityNumber = patient.SocialSecurityNumber;
            PatientAddress = patient.Address;
            PatientAddressLine2 = patient.Address2;
            PatientState = patient.State;
            PatientZipCode = patient.ZipCode;
            PatientCounty = patient.County;
            PatientCountry = patient.Country;
            PatientDateOfBirth = patient.DateOfBirth;
            PatientGender = patient.Gender;
            PatientGenderOther = patient.GenderOther;
            PatientRace = patient.Race;
            PatientRaceOther = patient.RaceOther;
            PatientRaces = patient.Races;
            PatientPhoneMain = patient.PhoneMain;
            PatientOccupation = patient.Occupation;
            PatientEstimatedDueDate = patient.EstimatedDueDate;
            PatientPhoneWork = patient.PhoneWork;
            PatientPhoneSecondary = patient.PhoneSecondary;
            PatientPhoneFax = patient.PhoneFax;
            PatientMedicaidNumber = patient.MedicaidNumber;
            PatientMaritalStatus = patient.MaritalStatus;
            PatientMaritalStatusOther = patient.MaritalStatusOther;
            PatientEthnicity = patient.Ethnicity;
            PatientEstimatedDueDate = patient.EstimatedDueDate;
            PatientEmail = patient.Email;
        }

        public void FillFacilityDetails(FacilityInfo Facility)
        {
            // Copies the facility's key, name, address, phone, fax and email into the Facility
            // fields. Facility must be non-null.
            FacilityKey = Facility.Key;
            FacilityName = Facility.Name;
            FacilityAddress = Facility.Address;
            FacilityAddressLine2 = Facility.Address2;
            FacilityCity = Facility.City;
            FacilityState = Facility.State;
            FacilityZipCode = Facility.ZipCode;
            FacilityCountry = Facility.Country;
            FacilityCounty = Facility.County;
            FacilityPhoneMain = Facility.PhoneMain;
            FacilityPhoneFax = Facility.PhoneFax;
            FacilityEmail = Facility.Email;

        }

        public void FillCollectionFacilityDetails(FacilityInfo facility)
        {
            // Uses the same mapping as FillFacilityDetails but writes the CollectionFacility
            // fields, so one FacilityInfo can fill either role.
            CollectionFacilityKey = facility.Key;
            CollectionFacilityName = facility.Name;
            CollectionFacilityAddress = facility.Address;
            CollectionFacilityAddressLine2 = facility.Address2;
            CollectionFacilityCity = facility.City;
            CollectionFacilityState = facility.State;
            CollectionFacilityZipCode = facility.ZipCode;
            CollectionFacilityCountry = facility.Country;
            CollectionFacilityCounty = facility.County;
            CollectionFacilityPhoneMain = facility.PhoneMain;
            CollectionFacilityPhoneFax = facility.PhoneFax;
            CollectionFacilityEmail = facility.Email;
        }

        private string GetQuestionAnswer(int index)
        {
            // Looks first for an entry whose Index equals the one-based number index + 1, and
            // returns the first match's AnswerString. With entries numbered 1, 2 and 5, Question5
            // (index 4) finds Index 5. A null EpiQuestions makes both null-conditional tests
            // compare null with true, which is false.
            if (EpiQuestions?.Any(q => q.Index == index + 1) == true)
                return EpiQuestions.First(q => q.Index == index + 1).AnswerString;
            else if (EpiQuestions?.All(q => q.Index == 0) == true && EpiQuestions?.Count > index)
                return EpiQuestions[index].AnswerString;

            // The positional fallback applies only when every entry has Index 0. If some entries
            // are numbered but none matches, as for Question3 in that example, or the list is
            // shorter than index + 1, the answer is null. An empty list also ends here: All is
            // true for it, but Count is 0.
            return null;
        }
        #endregion
    }
}
