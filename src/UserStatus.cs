/*
 * Byte-backed user states numbered 1 to 8, so a zero value matches none.
 */
namespace CysaFen
{
    public enum UserStatus : byte
    {
        Draft = 1,
        Active = 2,
        Retired = 3,
        Locked = 4,
        Expired = 5,
        WaitingApproval = 6,
        Rejected = 7,
        Spam = 8
    }
}
