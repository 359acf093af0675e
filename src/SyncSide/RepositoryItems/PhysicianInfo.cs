/*
 * Holds a physician's name, contact type, address, phone, email, identifiers and facility key as
 * settable string properties on a repository item. It fixes the item prefix and gives a readable
 * ToString built from the name and facility key.
 */
namespace CysaFen.SyncSide.RepositoryItems
{
    /// <summary>
    /// portal old Physician DTO.
    /// </summary>
    public class PhysicianInfo : CORE.Repositories.BaseRepositoryItem
    {

        /// <summary>
        /// Get-only with an initializer, so every instance carries this same prefix, and nothing
        /// outside a constructor can change it.
        /// </summary>
        public override string Prefix { get; } = "PHY";

        #region IRepositoryItem Implementation

        public override string ToString()
        {
            // A null Name or FacilityKey adds nothing to the concatenation: Name "Smith" with a
            // null key gives "PhysicianInfo - Smith ()".
            return "PhysicianInfo - " + this.Name + " (" + this.FacilityKey + ")";
        }

        #endregion

        #region Public Properties

        public string Name { get; set; }

        public string LastName { get; set; }

        public string FirstName { get; set; }

        public string ContactType { get; set; }

        public string DeliveryType { get; set; }

        public string Title { get; set; }

        public string Address { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string ZipCode { get; set; }

        public string Country { get; set; }

        public string PhoneMain { get; set; }

        public string PhoneSecondary { get; set; }

        public string PhoneFax { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// National Provider Identifier
        /// </summary>
        public string Npi { get; set; }

        public string FacilityKey { get; set; }

        /// <summary>
        /// LIMS PracID
        /// </summary>
        public string LimsId { get; set; }

        #endregion
    }
}
