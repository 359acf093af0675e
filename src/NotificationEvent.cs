/*
 * Notification events: NewReportAvailable is 0 and SampleReceivedByLab is 1.
 */
namespace CysaFen
{
    public enum NotificationEvent
    {
        NewReportAvailable = 0,
        SampleReceivedByLab
    }
}
