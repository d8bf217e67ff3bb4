// Stand-in for the old OsmSharp map library: only the members the app calls.
using OsmSharp.Math.Geo;

namespace OsmSharp.Geo.Geometries
{
    /// <summary>
    /// A closed ring of positions; the edge from the last position back to the first is implied.
    /// </summary>
    public class LineairRing
    {
        private readonly GeoCoordinate[] coordinates;

        public LineairRing(IEnumerable<GeoCoordinate> coordinates)
        {
            this.coordinates = coordinates.ToArray();
        }

        /// <summary>
        /// The bounding box of the ring; throws for an empty ring.
        /// </summary>
        public GeoCoordinateBox Box
        {
            get
            {
                var box = new GeoCoordinateBox(coordinates[0], coordinates[0]);
                foreach (var c in coordinates)
                    box.ExpandWith(c);
                return box;
            }
        }

        /// <summary>
        /// Even-odd ray casting in degrees (longitude as x, latitude as y).
        /// </summary>
        public bool Contains(GeoCoordinate coordinate)
        {
            double x = coordinate.Longitude, y = coordinate.Latitude;
            bool inside = false;
            for (int i = 0, j = coordinates.Length - 1; i < coordinates.Length; j = i++)
            {
                GeoCoordinate a = coordinates[i], b = coordinates[j];
                if ((a.Latitude > y) != (b.Latitude > y)
                    && x < (b.Longitude - a.Longitude) * (y - a.Latitude) / (b.Latitude - a.Latitude) + a.Longitude)
                    inside = !inside;
            }
            return inside;
        }
    }
}
