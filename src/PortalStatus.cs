/*
 * Eight portal states numbered 0 to 7; Active is 0 and the default.
 */
namespace CysaFen
{
    public enum PortalStatus
    {
        Active,
        Retired,
        Locked,
        Draft,
        RetiredInLims,
        NotInLims,
        SyncPending,
        Inactive
    }
}
