/*
 * Report sharing modes: EmailAttachment is 0, the default, and OverLink is 1.
 */
namespace CysaFen
{
    public enum ReportSharing
    {
        EmailAttachment,
        OverLink
    }
}
