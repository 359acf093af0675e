/*
 * Notification state: Pending is 0, the default, and Sent is 1.
 */
namespace CysaFen
{
    public enum NotificationStatus
    {
        Pending = 0,
        Sent
    }
}
