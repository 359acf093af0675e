/*
 * Stores one insurance policy of a patient as a repository item, linked by PatientKey and
 * InsuranceProviderKey, with its dates, policy and subscriber numbers, holder, address, costs and
 * the insured person's name. The insured person's name can come either as one InsuredName string
 * or as separate last and first names; InsuredFullName picks whichever is present.
 */
using System;
using CORE.Repositories;

namespace CysaFen
{
    public class PatientInsuranceInfo : BaseRepositoryItem
    {
        /// <summary>
        /// Overrides the base Prefix with "PIS" for this item type.
        /// </summary>
        public override string Prefix { get { return "PIS"; } }
        public string PatientKey { get; set; }
        public string InsuranceProviderKey { get; set; }
        public string ApprovedBy { get; set; }

        public DateTime? DateStarted { get; set; }

        public DateTime? DateExpired { get; set; }

        public DateTime? DateRetired { get; set; }

        public DateTime? InjuryDate { get; set; }
        public string RetiredBy { get; set; }
        public bool IsPrimary { get; set; }
        public string InsuranceType { get; set; }

        public string Status { get; set; }
        public string Name { get; set; }
        public string CompName { get; set; }
        public string Code { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public string GroupNumber { get; set; }
        public string SubscriberNumber { get; set; }

        public string PolicyId { get; set; }
        public string PolicyHolderLastName { get; set; }
        public string PolicyHolderFirstName { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string County { get; set; }
        public string Deductable { get; set; }
        public string CoPay { get; set; }

        public string InsuredFullName
        {
            get
            {
                // Split names win whenever either is set: last "Doe" with no first name gives
                // "Doe, ", and only when both are empty does InsuredName stand in, even if that is
                // null.
                if (string.IsNullOrEmpty(this.InsuredLastName) && string.IsNullOrEmpty(this.InsuredFirstName))
                    return this.InsuredName;

                return InsuredLastName + ", " + InsuredFirstName;
            }
        }

        public string InsuredName { get; set; }
        public string InsuredLastName { get; set; }
        public string InsuredFirstName { get; set; }
        public string RelationshipToInsured { get; set; }
        public string Comment { get; set; }
        public PortalStatus InternalStatus { get; set; }

        public string MedicaidNumber { get; set; }
        public string MedicareNumber { get; set; }

        public string InsuranceProviderName { get; set; }
        public string IDNumber { get; set; }
    }
}
