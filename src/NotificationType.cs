/*
 * Delivery channels: Email is 0, the default, and SMS is 1.
 */
namespace CysaFen
{
    public enum NotificationType
    {
        Email,
        SMS
    }
}
