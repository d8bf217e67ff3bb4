// Stand-in for the NmeaParser package (v1 NmeaParser.Nmea API): only the members the app calls.
// Parses NMEA 0183 sentences of any talker (GP, GN, GL, ...); GGA, GSV and GST are read.
using System.Globalization;

namespace NmeaParser.Nmea
{
    /// <summary>
    /// One NMEA 0183 sentence. Sentences of other types than GGA, GSV and GST parse to this base.
    /// </summary>
    public class NmeaMessage
    {
        /// <summary>
        /// Parses "$TTSSS,field,...*CS". The checksum, when present, is the XOR of the characters
        /// between '$' and '*' in two hex digits; a wrong one throws.
        /// </summary>
        public static NmeaMessage Parse(string message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            message = message.Trim();
            if (!message.StartsWith('$') || message.Length < 7)
                throw new ArgumentException("Invalid NMEA message", nameof(message));

            var body = message.Substring(1);
            var star = body.IndexOf('*');
            if (star >= 0)
            {
                var expected = body.Substring(star + 1);
                body = body.Substring(0, star);
                int checksum = 0;
                foreach (var c in body)
                    checksum ^= c;
                if (!int.TryParse(expected, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var given) || given != checksum)
                    throw new ArgumentException("Invalid NMEA message: checksum failure", nameof(message));
            }

            var parts = body.Split(',');
            if (parts[0].Length < 5)
                throw new ArgumentException("Invalid NMEA message type", nameof(message));

            NmeaMessage msg;
            switch (parts[0].Substring(parts[0].Length - 3))
            {
                case "GGA": msg = new Gga(); break;
                case "GSV": msg = new Gsv(); break;
                case "GST": msg = new Gst(); break;
                default: msg = new NmeaMessage(); break;
            }
            msg.OnLoadMessage(parts.Skip(1).ToArray());
            return msg;
        }

        protected virtual void OnLoadMessage(string[] fields)
        {
        }

        internal static double ToDouble(string value)
        {
            return string.IsNullOrEmpty(value) ? double.NaN : double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        internal static int ToInt(string value)
        {
            return string.IsNullOrEmpty(value) ? 0 : int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "ddmm.mmmm" (or "dddmm.mmmm") with its hemisphere letter to signed degrees.
        /// </summary>
        internal static double ToDegrees(string value, string hemisphere)
        {
            if (string.IsNullOrEmpty(value))
                return double.NaN;
            var dot = value.IndexOf('.');
            var degreeDigits = (dot < 0 ? value.Length : dot) - 2;
            var degrees = double.Parse(value.Substring(0, degreeDigits), CultureInfo.InvariantCulture)
                + double.Parse(value.Substring(degreeDigits), NumberStyles.Float, CultureInfo.InvariantCulture) / 60;
            return hemisphere == "S" || hemisphere == "W" ? -degrees : degrees;
        }
    }

    /// <summary>
    /// Global positioning system fix data.
    /// </summary>
    public class Gga : NmeaMessage
    {
        public enum FixQuality
        {
            Invalid = 0,
            GpsFix = 1,
            DgpsFix = 2,
            PpsFix = 3,
            Rtk = 4,
            FloatRtk = 5,
            Estimated = 6,
            ManualInput = 7,
            Simulation = 8
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public FixQuality Quality { get; private set; }
        public int NumberOfSatellites { get; private set; }
        public double Hdop { get; private set; }
        /// <summary>Altitude above mean sea level, metres.</summary>
        public double Altitude { get; private set; }
        /// <summary>Height of the geoid above the WGS84 ellipsoid, metres.</summary>
        public double HeightOfGeoid { get; private set; }

        protected override void OnLoadMessage(string[] fields)
        {
            if (fields.Length < 11)
                throw new ArgumentException("Invalid GGA message");
            Latitude = ToDegrees(fields[1], fields[2]);
            Longitude = ToDegrees(fields[3], fields[4]);
            Quality = (FixQuality)ToInt(fields[5]);
            NumberOfSatellites = ToInt(fields[6]);
            Hdop = ToDouble(fields[7]);
            Altitude = ToDouble(fields[8]);
            HeightOfGeoid = ToDouble(fields[10]);
        }
    }

    /// <summary>
    /// Satellites in view.
    /// </summary>
    public class Gsv : NmeaMessage
    {
        public int SVsInView { get; private set; }

        protected override void OnLoadMessage(string[] fields)
        {
            if (fields.Length < 3)
                throw new ArgumentException("Invalid GSV message");
            SVsInView = ToInt(fields[2]);
        }
    }

    /// <summary>
    /// Pseudorange noise statistics.
    /// </summary>
    public class Gst : NmeaMessage
    {
        /// <summary>Standard deviation of the latitude error, metres.</summary>
        public double SigmaLatitudeError { get; private set; }
        /// <summary>Standard deviation of the longitude error, metres.</summary>
        public double SigmaLongitudeError { get; private set; }

        protected override void OnLoadMessage(string[] fields)
        {
            if (fields.Length < 7)
                throw new ArgumentException("Invalid GST message");
            SigmaLatitudeError = ToDouble(fields[5]);
            SigmaLongitudeError = ToDouble(fields[6]);
        }
    }
}
