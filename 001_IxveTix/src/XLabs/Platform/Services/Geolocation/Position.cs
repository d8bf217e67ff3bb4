using System;
using IxveTix.Services.GeoLocation;
using NmeaParser.Nmea;
using OsmSharp.Math.Geo;
namespace XLabs.Platform.Services.Geolocation
{
    /// <summary>
    /// Position class.
    /// </summary>
    public class Position
    {
        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>The timestamp.</value>
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the latitude.
        /// </summary>
        /// <value>The latitude.</value>
        public double Latitude { get; set; }

        /// <summary>
        /// Gets or sets the longitude.
        /// </summary>
        /// <value>The longitude.</value>
        public double Longitude { get; set; }

        /// <summary>
        /// Gets or sets the altitude.
        /// </summary>
        /// <value>The altitude.</value>
        public double? Altitude { get; set; }

        /// <summary>
        /// Gets or sets the accuracy.
        /// </summary>
        /// <value>The accuracy.</value>
        public double? Accuracy { get; set; }

        /// <summary>
        /// Gets or sets the accuracy string (empty if not accurate)
        /// </summary>
        public string AccuracyString { get; set; }

        /// <summary>
        /// Gets or sets the altitude accuracy.
        /// </summary>
        /// <value>The altitude accuracy.</value>
        public double? AltitudeAccuracy { get; set; }

        /// <summary>
        /// Gets or sets the heading.
        /// </summary>
        /// <value>The heading.</value>
        public double? Heading { get; set; }

        /// <summary>
        /// Gets or sets the speed.
        /// </summary>
        /// <value>The speed.</value>
        public double? Speed { get; set; }


        /// <summary>
        /// Gets or sets the number of satellites.
        /// </summary>
        /// <value>The numberOfSatellites.</value>
        public int NumberOfSatellites { get; set; }


        public string QualityString { get; set; } = "GPSFix";

        public Position()
        {
        }

        /// <summary>
        /// Copy constructor; every property is copied one by one, and a null source throws.
        /// </summary>
        public Position(Position position)
        {
            if (position == null)
                throw new ArgumentNullException("position");

            this.Timestamp = position.Timestamp;
            this.Latitude = position.Latitude;
            this.Longitude = position.Longitude;
            this.Altitude = position.Altitude;
            this.AltitudeAccuracy = position.AltitudeAccuracy;
            this.Accuracy = position.Accuracy;
            this.Heading = position.Heading;
            this.Speed = position.Speed;
            this.NumberOfSatellites = position.NumberOfSatellites;
            this.AccuracyString = position.AccuracyString;
            this.QualityString = position.QualityString;
        }

        /// <summary>
        /// NaN in either coordinate, or exactly 0/0, counts as no fix.
        /// </summary>
        public bool IsValid
        {
            get 
            {
                if (double.IsNaN(this.Latitude))
                {
                    return false;
                }
                if (double.IsNaN(this.Longitude))
                {
                    return false;
                }
                if (this.Latitude == 0 && this.Longitude == 0)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns null for an invalid position, so callers must check the result.
        /// </summary>
        public GeoCoordinate3d ToGeoCoordinate3d()
        {
            if (this.IsValid)
            {
                return new GeoCoordinate3d(this.Latitude, this.Longitude, this.Altitude);
            }

            return null;
        }

        /// <summary>
        /// Only a GGA sentence gives a position. Any other sentence type, or any parse or height
        /// error, returns null.
        /// </summary>
        public static Position ParseFromNmea(string nmea)
        {
            try
            {
                NmeaMessage msg = NmeaMessage.Parse(nmea);

                var globalGga = msg as Gga;

                // Every "gps" or "Gps" in the quality name becomes "GPS", which matches the
                // default "GPSFix" spelling.
                var quality = globalGga.Quality.ToString().Replace("gps", "GPS").Replace("Gps", "GPS");
                // GGA altitude is above mean sea level, and adding the geoid separation gives
                // ellipsoidal height. For example, 45.2 m + 40.1 m passes 85.3 m to GetZ.
                double z = GeoHelper.Instance.GetZ(globalGga.Longitude, globalGga.Latitude, globalGga.Altitude + globalGga.HeightOfGeoid);
                    
                
                
                var position = new Position()
                {
                    
                    Latitude = globalGga.Latitude,
                    Longitude = globalGga.Longitude,
                    Altitude = z,
                    Accuracy = globalGga.Hdop,
                    QualityString = quality,
                    AccuracyString = $"{globalGga.Hdop.ToString("0.00")}/{globalGga.NumberOfSatellites}/{quality}"

                };
                position.NumberOfSatellites = globalGga.NumberOfSatellites;

                return position;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike ParseFromNmea, parse errors and sentences other than GSV raise exceptions to the
        /// caller.
        /// </summary>
        public static int GetSateliteCountFromNmea(string nmea)
        {
            Gsv msg = NmeaMessage.Parse(nmea) as Gsv;

            return msg.SVsInView;

        }

        public static double ParseGST(string nmea)
        {

            global::NmeaParser.Nmea.Gst data = NmeaMessage.Parse(nmea) as global::NmeaParser.Nmea.Gst;
            // The mean of the two sigma values, so 0.4 and 0.6 give 0.5.
            return (data.SigmaLatitudeError + data.SigmaLongitudeError) / 2;
        }

    }

    /// <summary>
    /// Position event argument class.
    /// </summary>
    public class PositionEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PositionEventArgs"/> class.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <exception cref="System.ArgumentNullException">position</exception>
        public PositionEventArgs(Position position)
        {
            if (position == null)
                throw new ArgumentNullException("position");

            this.Position = position;
        }

        public PositionEventArgs(Position position, bool ignoreAltitudeChange) : this(position)
        {
            this.IgnoreAltitudeChange = ignoreAltitudeChange;
        }

        /// <summary>
        /// Gets the position.
        /// </summary>
        /// <value>The position.</value>
        public Position Position { get; private set; }

        /// <summary>
        /// Gets or sets whether to not force an Altitude change event if a Position change event occurs and the Altitude is the same. True for no event, false force Event.
        /// </summary>
        /// <value>True means no event, false means force Event for Altitude.</value>  
        public bool IgnoreAltitudeChange { get; set; }

    }
}
