/*
 * Stores a patient's demographics, contacts, facility and status as a repository item, and derives
 * display values from them. Dates of birth and death are kept as strings and parsed on each read
 * of Age or AgeFormatted, so a badly formed value throws at read time, not when it is set. The
 * computed members and the three code lists carry NoJournal.
 */
using CORE.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaFen
{
    public class PatientInfo : BaseRepositoryItem
    {
        /// <summary>
        /// Overrides the base Prefix with "PID" for this item type.
        /// </summary>
        public override string Prefix { get { return "PID"; } }

        public string LimsPID { get; set; }

        public string Mrn { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public string FirstName { get; set; }
        public string Gender { get; set; }
        public string GenderOther { get; set; }
        public string Race { get; set; }
        /// <summary>
        /// Kept beside the single Race field; RacesString reads only this list.
        /// </summary>
        public List<string> Races { get; set; }

        [NoJournal]
        public string RacesString
        {
            // A null list shows as "", and the empty setter discards any value written to it.
            get { return this.Races == null ? "" : string.Join(", ", this.Races); }
            set { }
        }

        public string RaceOther { get; set; }
        public string Religion { get; set; }
        public string Ethnicity { get; set; }
        public string Pregnant { get; set; }
        public string DateOfBirth { get; set; }
        public string DateOfDeath { get; set; }
        public string Occupation { get; set; }
        public DateTime? EstimatedDueDate { get; set; }

        /// <summary>
        /// Whole years between birth and death, or now if no death is recorded, as a string; "-1"
        /// means no usable birth date.
        /// </summary>
        [NoJournal]
        public string Age
        {
            get
            {
                if (string.IsNullOrEmpty(this.DateOfBirth))
                    return "-1";
                // Convert.ToDateTime throws on text it cannot parse, so a bad DateOfBirth makes
                // this getter throw.
                DateTime birthDate = Convert.ToDateTime(this.DateOfBirth);
                if (birthDate == DateTime.MinValue)
                    return "-1";

                DateTime endDate = DateTime.Now;
                if (!string.IsNullOrEmpty(this.DateOfDeath))
                    endDate = Convert.ToDateTime(this.DateOfDeath);

                int age = endDate.Year - birthDate.Year;
                if (age > 0)
                {
                    // One year comes off when this year's birthday is still ahead: born in June,
                    // measured in March 24 calendar years later, age starts at 24 and becomes 23.
                    age -= Convert.ToInt32(endDate.Date < birthDate.Date.AddYears(age));
                }
                else
                {
                    // A death or current date in the birth year or earlier gives 0, not a negative
                    // age.
                    age = 0;
                }
                return age.ToString();
            }
        }

        /// <summary>
        /// Age as readable text: whole years once at least one year, otherwise months, otherwise
        /// days, with "-1" for a missing birth date or one not before the end date.
        /// </summary>
        [NoJournal]
        public string AgeFormatted
        {
            get
            {
                if (string.IsNullOrEmpty(this.DateOfBirth))
                    return "-1";
                DateTime birthDate = Convert.ToDateTime(this.DateOfBirth);
                if (birthDate == DateTime.MinValue)
                    return "-1";

                DateTime endDate = DateTime.Now;
                if (!string.IsNullOrEmpty(this.DateOfDeath))
                    endDate = Convert.ToDateTime(this.DateOfDeath);

                if (birthDate >= endDate)
                    return "-1";

                // Kept to count whole days when the age is under one month.
                TimeSpan ts = endDate - birthDate;

                int age = endDate.Year - birthDate.Year;
                int months = 0;
                int days = 0;

                if (age > 0)
                {
                    age -= Convert.ToInt32(endDate.Date < birthDate.Date.AddYears(age));
                }
                else
                {
                    age = 0;
                }

                // Months are counted only under one year: birth in November, end in February of
                // the next year gives (12 - 11) + 2 = 3, then 2 if the end day of the month is
                // before the birth day.
                if (age == 0)
                {
                    if (endDate.Year == birthDate.Year)
                    {
                        months = endDate.Month - birthDate.Month;
                    }
                    else
                    {
                        months = (12 - birthDate.Month) + endDate.Month;
                    }
                    if (endDate.Day < birthDate.Day)
                        months--;

                    if (months == 0)
                    {
                        // TimeSpan.Days counts whole elapsed days, so under 24 hours yields 0.
                        days = ts.Days;
                    }
                }
                // Zero days also reads as "1 Day".
                if (age == 1)
                    return "1 Year";
                else if (age > 0)
                    return string.Format("{0} Years", age);
                else if (months > 0)
                    return string.Format(months == 1 ? "{0} Month" : "{0} Months", months);
                else if (days == 1)
                    return "1 Day";
                else if (days == 0)
                    return "1 Day";
                else if (days > 1)
                    return string.Format("{0} Days", days);

                return "";
            }
        }
        public string SocialSecurityNumber { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string County { get; set; }
        public string CountyCode { get; set; }
        public string PhoneMain { get; set; }
        public string PhoneWork { get; set; }
        public string PhoneSecondary { get; set; }
        public string PhoneFax { get; set; }
        public string RecentTravelHistory { get; set; }
        public string Email { get; set; }
        public string MaritalStatus { get; set; }
        public string MaritalStatusOther { get; set; }
        public string MedicaidNumber { get; set; }
        public string PrimaryPhysicianKey { get; set; }
        public string ExternalPid { get; set; }
        public string Picture { get; set; }
        public string Weight { get; set; }
        public string Height { get; set; }
        public string Comment { get; set; }
        public string FacilityKey { get; set; }
        public string FacilityName { get; set; }
        public string CreatedByKey { get; set; }
        public string CreatedByName { get; set; }
        public string IsDeceased { get; set; }

        /// <summary>
        /// These three lists start empty, so callers can add without a null check.
        /// </summary>
        [NoJournal]
        public List<string> DiagnosesCodes { get; set; } = new List<string>();

        [NoJournal]
        public List<string> Drugs { get; set; } = new List<string>();

        [NoJournal]
        public List<string> Tests { get; set; } = new List<string>();
        public string SuspectedDisease { get; set; }
        /// <summary>
        /// A null name part adds nothing, and an empty MiddleName leaves a trailing space.
        /// </summary>
        public string FullName
        {
            get { return this.LastName + ", " + this.FirstName + " " + this.MiddleName; }
        }
        public PortalStatus InternalStatus { get; set; }

        public override string ToString()
        {
            return "PatientInfo: " + this.FullName + " - Facility: " + this.FacilityKey;
        }
    }
}
