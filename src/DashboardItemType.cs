/*
 * Dashboard item kinds: Announcement 0, Tile 1, TileGroup 2, Chart 3.
 */
namespace CysaFen
{
    public enum DashboardItemType
    {
        Announcement, Tile, TileGroup, Chart
    }
}
