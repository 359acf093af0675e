/*
 * Review flag where Yes is 0, so the default is Yes.
 */
namespace CysaFen
{
    public enum FlaggedForReview
    {
        Yes,
        No
    }
}
