/*
 * Order recipients numbered 0 to 3, with Submitter first and LabContact last.
 */
namespace CysaFen
{
    public enum TestOrderRecipient
    {
        Submitter,
        PublicHealthOfficial,
        CollectionFacility,
        LabContact
    }
}
