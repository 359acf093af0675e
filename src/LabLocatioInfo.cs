/*
 * Holds a lab location that an order can be sent to, as a core repository record. FullAddress is a
 * stored field of its own, not built from Address, City, State and ZipCode.
 */
using CORE.Repositories;

namespace CysaFen
{
    /// <summary>
    /// Lab location an order can be sent to.
    /// </summary>
    public class LabLocatioInfo : BaseRepositoryItem
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string FullAddress { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string PhoneMain { get; set; }
        public string PhoneFax { get; set; }
        public string Email { get; set; }
    }
}
