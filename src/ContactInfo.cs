/*
 * Holds one facility contact as a core repository record, linked to its facility by FacilityKey.
 * The inherited Key and KeysAsDictionary tie it to its row in each client system.
 */
using CORE.Repositories;

namespace CysaFen
{
    /// <summary>
    /// Contact of a facility: a physician or a person reports go to.
    /// </summary>
    public class ContactInfo : BaseRepositoryItem
    {
        public string FacilityKey { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        /// <summary>
        /// "Last, First".
        /// </summary>
        public string FullName => LastName + ", " + FirstName;

        public string Title { get; set; }
        public string Suffix { get; set; }
        public string ContactType { get; set; }
        public string DeliveryType { get; set; }
        /// <summary>
        /// In LimsAccess.ModifyRecords, a Contact model's npi goes to LICENSE_NO when contactType
        /// is exactly "Physician", and to ORGANIZATIONFUNCTION otherwise.
        /// </summary>
        public string Npi { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string PhoneMain { get; set; }
        public string PhoneFax { get; set; }
        public string Email { get; set; }
        public string LimsId { get; set; }
        public string LimsKey { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Serialized as the enum's number, because the JSON settings add no string converter.
        /// </summary>
        public PortalStatus InternalStatus { get; set; }
    }
}
