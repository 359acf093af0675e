/*
 * Byte-backed reuse rule: NoRestrictions 0, by change count 1, by days 2.
 */
namespace CysaFen
{
    public enum PasswordReuseOption : byte
    {
        NoRestrictions = 0,
        MinimumNumberOfChanges = 1,
        MinimumNumberOfDays = 2
    }
}
