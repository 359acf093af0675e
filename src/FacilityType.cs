/*
 * Facility kinds numbered 0 to 3, with Collection first and default.
 */
namespace CysaFen
{
    public enum FacilityType
    {
        Collection,
        Submitter,
        PublicHealthOfficial,
        FacilityBusiness
    }
}
