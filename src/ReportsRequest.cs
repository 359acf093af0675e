/*
 * Report bundle formats: MergedPdf is 0, the default, and ZipArchive is 1.
 */
namespace CysaFen
{
    public enum ReportsRequest
    {
        MergedPdf,
        ZipArchive
    }
}
