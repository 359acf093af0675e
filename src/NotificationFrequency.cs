/*
 * Sending frequency: Immediately 0, the default, OnceADay 1, OnceAWeek 2.
 */
namespace CysaFen
{
    public enum NotificationFrequency
    {
        Immediately = 0,
        OnceADay,
        OnceAWeek
    }
}
