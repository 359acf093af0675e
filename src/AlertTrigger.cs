/*
 * Alert triggers: NoTrigger 0, SampleSubmitted 1, and FinalReport implicitly 2.
 */
namespace CysaFen
{
    public enum AlertTrigger
    {
        NoTrigger = 0,
        SampleSubmitted = 1,
        FinalReport
    }
}
