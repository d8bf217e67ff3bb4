/*
 * Read-only map zoom, viewport bounds and screen bounds for cache management.
 */
using OsmSharp.Math.Geo;

namespace IxveTix
{
    public interface ICacheManagerHelper
    {
        float CurrentMapZoom { get; }
        GeoCoordinateBox CurrentViewPort { get; }
        GeoCoordinateBox CurrentScreen { get; }
    }
}
