// Stand-in of the phone platform: the phone's GPS and the Bluetooth/USB GPS receivers. They
// replay the NMEA file of Phone.NmeaFile; a test can also move the phone's GPS directly.
using IxveTix.Services.GeoLocation;
using XLabs.Platform.Services.Geolocation;

namespace HeadlessPlatform
{
    /// <summary>
    /// The phone's own GPS. While listening it reports the position a test or the console sets
    /// with Move, and the GGA sentences of the NMEA file, one each minTime.
    /// </summary>
    public class HeadlessGps : IGeolocator
    {
        public static HeadlessGps Current { get; } = new HeadlessGps();

        Position last;
        int listening;

        public event EventHandler<PositionEventArgs> PositionChanged;

        public double DesiredAccuracy { get; set; }

        public bool IsListening => listening != 0;

        /// <summary>The phone's GPS is now at this place, with this accuracy in metres (reported on the UI thread).</summary>
        public static void Move(double lat, double lon, double? alt = null, double accuracy = 3)
        {
            Current.Report(new Position { Latitude = lat, Longitude = lon, Altitude = alt, Accuracy = accuracy, AccuracyString = FormattableString.Invariant($"{accuracy:0.00}/12/GPSFix"), NumberOfSatellites = 12, Timestamp = DateTimeOffset.Now });
        }

        void Report(Position position)
        {
            last = position;
            if (IsListening)
                UiThread.Current.Dispatch(() => PositionChanged?.Invoke(this, new PositionEventArgs(new Position(position) { AccuracyString = position.AccuracyString, NumberOfSatellites = position.NumberOfSatellites, QualityString = position.QualityString })));
        }

        public void StartListening(uint minTime, double minDistance, bool includeHeading = false)
        {
            if (IsListening)
                return;
            var run = listening = Environment.TickCount | 1;
            if (last != null)
                Report(last);
            if (Phone.NmeaFile == null)
                return;
            var file = Phone.NmeaFile;
            new Thread(() =>
            {
                while (listening == run)
                    foreach (var line in File.ReadLines(file).Where(l => l.Length > 6 && l.Substring(3, 3) == "GGA"))
                    {
                        if (listening != run)
                            return;
                        var position = Position.ParseFromNmea(line);
                        if (position != null)
                            Report(position);
                        Thread.Sleep((int)Math.Max(minTime, 100));
                    }
            }) { IsBackground = true, Name = "GPS" }.Start();
        }

        public void StopListening() => listening = 0;
    }

    /// <summary>
    /// A Bluetooth or USB GPS receiver: found when Phone.NmeaFile is set; once connected it sends
    /// the file's lines, pausing a second after each GGA, over and over. Corrections written to it
    /// are counted.
    /// </summary>
    public class ReplayGpsManager : AExternalGpsManager, IBtGpsManager, IUsbGpsManager
    {
        readonly string name;
        volatile Thread reader;

        public ReplayGpsManager(string name)
        {
            this.name = name;
        }

        /// <summary>Bytes of NTRIP corrections the receiver got.</summary>
        public long CorrectionBytes { get; private set; }

        public override Task<List<GpsDevice>> SearchDevices()
        {
            var devices = new List<GpsDevice>();
            if (Phone.NmeaFile != null)
            {
                devices.Add(new GpsDevice { Id = "1", Name = name });
                OnDeviceFound(devices[0]);
            }
            return Task.FromResult(devices);
        }

        public override Task<bool> ConnectToDevice(GpsDevice device)
        {
            if (device?.Name != name || Phone.NmeaFile == null)
                return Task.FromResult(false);
            Disconnect();
            var file = Phone.NmeaFile;
            Thread thread = null;
            thread = new Thread(() =>
            {
                while (reader == thread)
                    foreach (var line in File.ReadLines(file))
                    {
                        if (reader != thread)
                            return;
                        NmeaData += line + "\n";
                        ProcessNmeaData();
                        OnMsgRead();
                        if (line.Length > 6 && line.Substring(3, 3) == "GGA")
                            Thread.Sleep(1000);
                    }
            }) { IsBackground = true, Name = name };
            reader = thread;
            thread.Start();
            Screen.Show("gps: connected " + name);
            return Task.FromResult(true);
        }

        public override Task<bool> Connect(string address, int port) => Task.FromResult(false);

        public override void Disconnect()
        {
            if (reader != null)
                Screen.Show("gps: disconnected " + name);
            reader = null;
        }

        public override void WriteNtripData(byte[] data) => CorrectionBytes += data.Length;

        public override void WriteUBXData(byte[] data)
        {
        }
    }
}
