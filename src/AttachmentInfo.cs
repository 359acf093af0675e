namespace CysaFen
{
    /// <summary>
    /// File attached to a result.
    /// </summary>
    public class AttachmentInfo
    {
    }
}
