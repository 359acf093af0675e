/*
 * Eighteen order states numbered upward from InTransit as 0, so Released is 5 and Accessioning is
 * 17.
 */
namespace CysaFen
{
    public enum TestOrderStatus
    {
        InTransit = 0,
        Incomplete,
        ReceivedInLab,
        InProcess,
        OnHold,
        Released,
        PendingReview,
        Canceled,
        Denied,
        Errored,
        Amended,
        Rejected,
        Completed,
        CompletedPending,
        Deleted,
        Draft,
        Logged,
        Accessioning
    }
}
