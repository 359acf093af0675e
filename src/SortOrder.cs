/*
 * Sort direction: Asc is 0 and so the default, and Desc is 1.
 */
namespace CysaFen
{
    public enum SortOrder
    {
        Asc,
        Desc
    }
}
