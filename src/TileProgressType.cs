/*
 * Tile progress styles: Ratio 0, InvertedRatio 1, Progressive 2.
 */
namespace CysaFen
{
    public enum TileProgressType
    {
        Ratio,
        InvertedRatio,
        Progressive
    }
}
