// Stand-in for the old OsmSharp map library: only the members the app calls.
using System.Collections;
using OsmSharp.Math.Geo;

namespace OsmSharp.Osm.Tiles
{
    /// <summary>
    /// A slippy-map tile: column X, row Y (0 at the north edge) at a zoom level.
    /// </summary>
    public class Tile
    {
        internal Tile(int x, int y, int zoom)
        {
            X = x;
            Y = y;
            Zoom = zoom;
        }

        public int X { get; }

        public int Y { get; }

        public int Zoom { get; }
    }

    /// <summary>
    /// The rectangle of tiles at one zoom level, enumerated column by column.
    /// </summary>
    public class TileRange : IEnumerable<Tile>
    {
        private readonly int xMin, xMax, yMin, yMax, zoom;

        private TileRange(int xMin, int yMin, int xMax, int yMax, int zoom)
        {
            this.xMin = xMin;
            this.yMin = yMin;
            this.xMax = xMax;
            this.yMax = yMax;
            this.zoom = zoom;
        }

        /// <summary>
        /// The tiles at the zoom level that cover the box (OSM tile numbering).
        /// </summary>
        public static TileRange CreateAroundBoundingBox(GeoCoordinateBox box, int zoom)
        {
            int n = 1 << zoom;
            return new TileRange(TileX(box.MinLon, n), TileY(box.MaxLat, n), TileX(box.MaxLon, n), TileY(box.MinLat, n), zoom);
        }

        public int Count
        {
            get { return (xMax - xMin + 1) * (yMax - yMin + 1); }
        }

        public IEnumerator<Tile> GetEnumerator()
        {
            for (int x = xMin; x <= xMax; x++)
                for (int y = yMin; y <= yMax; y++)
                    yield return new Tile(x, y, zoom);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static int TileX(double lon, int n)
        {
            return System.Math.Clamp((int)System.Math.Floor((lon + 180.0) / 360.0 * n), 0, n - 1);
        }

        private static int TileY(double lat, int n)
        {
            // Web Mercator ends at about 85.0511 degrees, where the tiles end.
            double rad = System.Math.Clamp(lat, -85.0511, 85.0511) * System.Math.PI / 180.0;
            double y = (1 - System.Math.Asinh(System.Math.Tan(rad)) / System.Math.PI) / 2 * n;
            return System.Math.Clamp((int)System.Math.Floor(y), 0, n - 1);
        }
    }
}
