/*
 * Declares class-wide storage for map projections and a next-slot index, shared by every Map
 * instance.
 */
namespace lorriRo;

public partial class Map
{
    #region Projection Cache
    private static List<MapProjection> _projectionCache = new List<MapProjection>();
    private static int _nextProjectionCacheIndex = 0;
    #endregion
}
