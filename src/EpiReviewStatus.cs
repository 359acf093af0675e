/*
 * Review outcomes: Other 0, the default, Approved 1, Rejected 2.
 */
namespace CysaFen
{
    public enum EpiReviewStatus
    {
        Other = 0,
        Approved = 1,
        Rejected = 2
    }
}
