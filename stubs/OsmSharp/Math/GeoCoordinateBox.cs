// Stand-in for the old OsmSharp map library: only the members the app calls.
namespace OsmSharp.Math.Geo
{
    /// <summary>
    /// A latitude/longitude rectangle in degrees; its edges belong to it.
    /// </summary>
    public class GeoCoordinateBox
    {
        /// <summary>
        /// The box spanned by two opposite corners, in any order.
        /// </summary>
        public GeoCoordinateBox(GeoCoordinate corner1, GeoCoordinate corner2)
        {
            MinLat = System.Math.Min(corner1.Latitude, corner2.Latitude);
            MaxLat = System.Math.Max(corner1.Latitude, corner2.Latitude);
            MinLon = System.Math.Min(corner1.Longitude, corner2.Longitude);
            MaxLon = System.Math.Max(corner1.Longitude, corner2.Longitude);
        }

        public double MinLat { get; private set; }

        public double MaxLat { get; private set; }

        public double MinLon { get; private set; }

        public double MaxLon { get; private set; }

        public double DeltaLat
        {
            get { return MaxLat - MinLat; }
        }

        public double DeltaLon
        {
            get { return MaxLon - MinLon; }
        }

        public GeoCoordinate BottomLeft
        {
            get { return new GeoCoordinate(MinLat, MinLon); }
        }

        public GeoCoordinate TopRight
        {
            get { return new GeoCoordinate(MaxLat, MaxLon); }
        }

        public GeoCoordinate Center
        {
            get { return new GeoCoordinate((MinLat + MaxLat) / 2, (MinLon + MaxLon) / 2); }
        }

        public bool Contains(GeoCoordinate coordinate)
        {
            return Contains(coordinate.Longitude, coordinate.Latitude);
        }

        public bool Contains(double lon, double lat)
        {
            return lon >= MinLon && lon <= MaxLon && lat >= MinLat && lat <= MaxLat;
        }

        /// <summary>
        /// Grows this box so that it holds the coordinate.
        /// </summary>
        public void ExpandWith(GeoCoordinate coordinate)
        {
            MinLat = System.Math.Min(MinLat, coordinate.Latitude);
            MaxLat = System.Math.Max(MaxLat, coordinate.Latitude);
            MinLon = System.Math.Min(MinLon, coordinate.Longitude);
            MaxLon = System.Math.Max(MaxLon, coordinate.Longitude);
        }

        /// <summary>
        /// A new box with the same centre and both sides multiplied by the factor.
        /// </summary>
        public GeoCoordinateBox Scale(double factor)
        {
            var center = Center;
            double halfLat = DeltaLat * factor / 2, halfLon = DeltaLon * factor / 2;
            return new GeoCoordinateBox(new GeoCoordinate(center.Latitude - halfLat, center.Longitude - halfLon),
                new GeoCoordinate(center.Latitude + halfLat, center.Longitude + halfLon));
        }

        /// <summary>
        /// Quick test: true when the segment's own bounding box overlaps this box.
        /// </summary>
        public bool IntersectsPotentially(GeoCoordinate p1, GeoCoordinate p2)
        {
            return System.Math.Max(p1.Longitude, p2.Longitude) >= MinLon && System.Math.Min(p1.Longitude, p2.Longitude) <= MaxLon
                && System.Math.Max(p1.Latitude, p2.Latitude) >= MinLat && System.Math.Min(p1.Latitude, p2.Latitude) <= MaxLat;
        }

        /// <summary>
        /// True when some part of the segment lies in the box (Liang-Barsky clipping in degrees).
        /// </summary>
        public bool Intersects(GeoCoordinate p1, GeoCoordinate p2)
        {
            double x = p1.Longitude, y = p1.Latitude;
            double dx = p2.Longitude - x, dy = p2.Latitude - y;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { x - MinLon, MaxLon - x, y - MinLat, MaxLat - y };
            double t0 = 0, t1 = 1;
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0)
                {
                    if (q[i] < 0)
                        return false;
                    continue;
                }
                double r = q[i] / p[i];
                if (p[i] < 0)
                    t0 = System.Math.Max(t0, r);
                else
                    t1 = System.Math.Min(t1, r);
                if (t0 > t1)
                    return false;
            }
            return true;
        }
    }
}
