// Stand-in for the old OsmSharp map library: only the members the app calls.
namespace OsmSharp.Math.Geo.Projections
{
    /// <summary>
    /// The projection a layer is drawn in; the app only names it when it creates a layer.
    /// </summary>
    public interface IProjection
    {
    }

    /// <summary>
    /// The spherical Web Mercator projection of map tiles.
    /// </summary>
    public class WebMercator : IProjection
    {
    }
}
