/*
 * Holds a facility as a core repository record: either a client site or a sample point under the
 * facility that ParentFacilityKey names. The class keeps the empty Prefix, so
 * CoreConnectionV8.Upsert gives a keyless facility a key from the repository name, such as "FAC"
 * plus the next six-digit counter value (FAC000042).
 */
using CORE.Repositories;

namespace CysaFen
{
    /// <summary>
    /// Facility: a client site, or a collection site (sample point) under a parent facility.
    /// </summary>
    public class FacilityInfo : BaseRepositoryItem
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string County { get; set; }
        public string PhoneMain { get; set; }
        public string PhoneFax { get; set; }
        public string Email { get; set; }
        public string Url { get; set; }
        public string Category { get; set; }
        public string Department { get; set; }
        public string AgencyNumber { get; set; }
        public string Status { get; set; }
        public string DefaultContactLastName { get; set; }
        public string Owner { get; set; }
        public string LimsId { get; set; }
        /// <summary>
        /// A sample point's client key is "[env]" plus its ENVSAMPOINTID.
        /// LimsAccess.GetFacilityInfo strips that prefix to find the ENVSAMPLEPOINTS row.
        /// </summary>
        public string ParentFacilityKey { get; set; }
        public string SubmitterFacilityKey { get; set; }
        public string FacilityType { get; set; }
        public bool DataSynchronized { get; set; }
        public FacilityType InternalType { get; set; }
        public PortalStatus InternalStatus { get; set; }
    }
}
