// Stand-in for the old OsmSharp map library: only the members the app calls.
using OsmSharp.Math.Geo;
using OsmSharp.Math.Geo.Projections;
using OsmSharp.UI.Map.Styles;

namespace OsmSharp.UI.Map.Layers
{
    public abstract class Layer
    {
        public bool IsVisible { get; set; } = true;
    }

    /// <summary>
    /// A layer of background tiles fetched from a URL with {x}, {y} and {z} in it.
    /// </summary>
    public class LayerTile : Layer
    {
        public LayerTile(string url, int tileCacheSize)
        {
            Url = url;
        }

        public string Url { get; }

        public string CacheFolder { get; set; }
    }

    public enum PrimitiveKind { Image, Point, PointImage, Polyline, Polygon }

    /// <summary>
    /// One thing drawn on a primitives layer, as the app gave it. Colours are ints from the bytes
    /// [A, R, G, B]; Width is the size, width or icon scale of the call; Holes only for polygons.
    /// </summary>
    public record Primitive(PrimitiveKind Kind, GeoCoordinate[] Coordinates, GeoCoordinate[][] Holes, int Color,
        int FillColor, float Width, int PointSize, string Text, ExtraStyleData Style, byte[] Image);

    /// <summary>
    /// A layer of points, images, lines and polygons. Workers add and clear while the UI thread
    /// reads.
    /// </summary>
    public class LayerPrimitives : Layer
    {
        private readonly List<Primitive> primitives = new List<Primitive>();

        public LayerPrimitives(IProjection projection)
        {
        }

        public void Clear()
        {
            lock (primitives)
                primitives.Clear();
        }

        public void AddImage(GeoCoordinate coordinate, byte[] image)
        {
            Add(PrimitiveKind.Image, new[] { coordinate }, null, 0, 0, 0, 0, null, null, image);
        }

        public void AddPoint(GeoCoordinate coordinate, float size, int color, string text = null, ExtraStyleData style = null)
        {
            Add(PrimitiveKind.Point, new[] { coordinate }, null, color, 0, size, 0, text, style, null);
        }

        public void AddPointImage(GeoCoordinate coordinate, byte[] image, float scale, string text, int size)
        {
            Add(PrimitiveKind.PointImage, new[] { coordinate }, null, 0, 0, scale, size, text, null, image);
        }

        public void AddPolyline(GeoCoordinate[] coordinates, float width, int color, string text = null, ExtraStyleData style = null)
        {
            Add(PrimitiveKind.Polyline, coordinates, null, color, 0, width, 0, text, style, null);
        }

        public void AddPolygon(GeoCoordinate[] coordinates, int color, float width, int fillColor = 0, string text = null, int pointSize = 0, ExtraStyleData style = null)
        {
            Add(PrimitiveKind.Polygon, coordinates, null, color, fillColor, width, pointSize, text, style, null);
        }

        public void AddComplexPoligon(GeoCoordinate[] outer, List<List<GeoCoordinate>> holes, int color, float width, int fillColor, string text, int pointSize)
        {
            Add(PrimitiveKind.Polygon, outer, holes.Select(h => h.ToArray()).ToArray(), color, fillColor, width, pointSize, text, null, null);
        }

        /// <summary>
        /// A copy of what the layer holds now, in the order it was added.
        /// </summary>
        public IReadOnlyList<Primitive> Primitives
        {
            get
            {
                lock (primitives)
                    return primitives.ToArray();
            }
        }

        private void Add(PrimitiveKind kind, GeoCoordinate[] coordinates, GeoCoordinate[][] holes, int color, int fillColor,
            float width, int pointSize, string text, ExtraStyleData style, byte[] image)
        {
            // Copies, so later changes to the caller's arrays or style do not reach what was drawn.
            var primitive = new Primitive(kind, coordinates.ToArray(), holes, color, fillColor, width, pointSize, text, style?.Clone(), image);
            lock (primitives)
                primitives.Add(primitive);
        }
    }
}
