/*
 * Grid kinds: DataGrid is 0, the default, and ReviewGrid is 1.
 */
namespace CysaFen
{
    public enum GridViewType
    {
        DataGrid,
        ReviewGrid
    }
}
