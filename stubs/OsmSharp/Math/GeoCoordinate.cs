// Stand-in for the old OsmSharp map library: only the members the app calls.
using OsmSharp.Units;

namespace OsmSharp.Math.Geo
{
    /// <summary>
    /// A WGS84 position in degrees.
    /// </summary>
    public class GeoCoordinate
    {
        /// <summary>
        /// Mean earth radius in metres, used for great-circle distances.
        /// </summary>
        internal const double EarthRadius = 6371000.0;

        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        /// <summary>
        /// Great-circle distance to the given point (haversine formula).
        /// </summary>
        public Meter DistanceReal(GeoCoordinate point)
        {
            double lat1 = ToRadians(Latitude);
            double lat2 = ToRadians(point.Latitude);
            double sinLat = System.Math.Sin((lat2 - lat1) / 2);
            double sinLon = System.Math.Sin(ToRadians(point.Longitude - Longitude) / 2);
            double h = sinLat * sinLat + System.Math.Cos(lat1) * System.Math.Cos(lat2) * sinLon * sinLon;
            return new Meter(2 * EarthRadius * System.Math.Asin(System.Math.Min(1, System.Math.Sqrt(h))));
        }

        internal static double ToRadians(double degrees)
        {
            return degrees * System.Math.PI / 180.0;
        }
    }

    /// <summary>
    /// A position with an altitude in metres, null when unknown.
    /// </summary>
    public class GeoCoordinate3d : GeoCoordinate
    {
        public GeoCoordinate3d(double latitude, double longitude) : base(latitude, longitude)
        {
        }

        public GeoCoordinate3d(double latitude, double longitude, double? altitude) : base(latitude, longitude)
        {
            Altitude = altitude;
        }

        /// <summary>
        /// Copies the position, and its altitude when it has one.
        /// </summary>
        public GeoCoordinate3d(GeoCoordinate coordinate)
            : this(coordinate.Latitude, coordinate.Longitude, (coordinate as GeoCoordinate3d)?.Altitude)
        {
        }

        public double? Altitude { get; }
    }
}
