/*
 * Chart kinds numbered 0 to 3, from USmap to Pie.
 */
namespace CysaFen
{
    public enum ChartType
    {
        USmap,
        MapOnly,
        LinerGraph,
        Pie
    }
}
