// Stand-in for the old OsmSharp map library: only the members the app calls.
using OsmSharp.Units;

namespace OsmSharp.Math.Geo
{
    /// <summary>
    /// A segment between two positions.
    /// </summary>
    public class GeoCoordinateLine
    {
        private readonly GeoCoordinate a;
        private readonly GeoCoordinate b;

        public GeoCoordinateLine(GeoCoordinate a, GeoCoordinate b)
        {
            this.a = a;
            this.b = b;
        }

        /// <summary>
        /// Distance from the point to the nearest point of the segment. The nearest point is found
        /// in a local plane around the point (longitudes shrunk by the cosine of its latitude), the
        /// distance to it is great-circle.
        /// </summary>
        public Meter DistanceReal(GeoCoordinate point)
        {
            double k = System.Math.Cos(GeoCoordinate.ToRadians(point.Latitude));
            double ax = (a.Longitude - point.Longitude) * k, ay = a.Latitude - point.Latitude;
            double bx = (b.Longitude - point.Longitude) * k, by = b.Latitude - point.Latitude;
            double dx = bx - ax, dy = by - ay;
            double length2 = dx * dx + dy * dy;
            double t = length2 == 0 ? 0 : System.Math.Clamp(-(ax * dx + ay * dy) / length2, 0, 1);
            var nearest = new GeoCoordinate(a.Latitude + t * (b.Latitude - a.Latitude), a.Longitude + t * (b.Longitude - a.Longitude));
            return point.DistanceReal(nearest);
        }
    }
}
