/*
 * Plain holder of extra patient details: occupation, ICD-10 codes, payment type, guardian name,
 * employer, the responsible party's name and address, group number, subscriber and relationship
 * for the primary insurance, and insurer, number, group, subscriber and relationship for a
 * secondary one. Unlike the neighbouring types it does not derive from BaseRepositoryItem, and
 * Icd10Codes stays null until assigned.
 */
using CORE.Repositories;
using System.Collections.Generic;

namespace CysaFen
{
    public class MetaDataInfo
    {
        public string Occupation { get; set; }
        public List<string> Icd10Codes { get; set; }
        public string PaymentType { get; set; }
        public string VDHNumber { get; set; }
        public string GuardianFirstName { get; set; }
        public string GuardianLastName { get; set; }
        public string Employer { get; set; }
        public string ResponsibleParty { get; set; }
        public string ResponsiblePartyAddress { get; set; }
        public string ResponsiblePartyCity { get; set; }
        public string ResponsiblePartyState { get; set; }
        public string ResponsiblePartyZip { get; set; }
        public string PrimaryInsuranceRelationship { get; set; }
        public string PrimaryInsuranceGroupNumber { get; set; }
        public string PrimaryInsuranceSubscriber { get; set; }
        public string SecondaryInsurer { get; set; }
        public string SecondaryInsuranceNo { get; set; }
        public string SecondaryInsuranceGroupNumber { get; set; }
        public string SecondaryInsuranceSubscriber { get; set; }
        public string SecondaryInsuranceRelationship { get; set; }
    }
}
