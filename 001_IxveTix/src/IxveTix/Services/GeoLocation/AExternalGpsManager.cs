using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ntrip;
using XLabs.Platform.Services.Geolocation;

namespace IxveTix.Services.GeoLocation
{
    /// <summary>
    /// Common part of the external receivers: events, the gps log, NMEA parsing and the NTRIP
    /// correction stream that is forwarded to the receiver.
    /// </summary>
    public abstract class AExternalGpsManager : IExternalGpsManager
    {
        public event EventHandler<PositionEventArgs> PositionChanged;
        public event EventHandler Disconnected;
        public event EventHandler LowBattery;
        public event EventHandler ConnectionLost;
        public event EventHandler<int> SatelliteCountChange;
        public event EventHandler<string> ShowDebugMessage;
        public event EventHandler<GpsDevice> DeviceFound;
        /// <summary>
        /// Raised with the time of each message read from the receiver.
        /// </summary>
        public event EventHandler<DateTime> MsgRead;

        /// <summary>
        /// Only the manager restarted last gets the corrections of the shared NTRIP client.
        /// </summary>
        static EventHandler<byte[]> _forwardNtripData;
        static readonly object logLock = new object();

        /// <summary>
        /// Text received and not parsed yet; an unfinished last line stays here until its end
        /// arrives.
        /// </summary>
        protected string NmeaData { get; set; } = string.Empty;
        protected int _numberOfSatellites;
        /// <summary>
        /// Metres, from the last GST sentence; null until one arrives.
        /// </summary>
        double? _gstAccuracy;

        public abstract Task<List<GpsDevice>> SearchDevices();
        public abstract Task<bool> ConnectToDevice(GpsDevice device);
        public abstract Task<bool> Connect(string address, int port);
        public abstract void Disconnect();
        /// <summary>
        /// Sends RTCM correction bytes to the receiver.
        /// </summary>
        public abstract void WriteNtripData(byte[] data);
        /// <summary>
        /// Sends a configuration command to the receiver.
        /// </summary>
        public abstract void WriteUBXData(byte[] data);

        /// <summary>
        /// Stops the correction stream, configures it again from the saved NTRIP settings and
        /// starts it, forwarding what the caster sends to this receiver. Without a usable port
        /// nothing is started.
        /// </summary>
        public void RestartNtripClient()
        {
            var client = NtripClient.Current;
            client.Stop();
            client.DataUpdated -= _forwardNtripData;
            try
            {
                var settings = GlobalStorage.Settings.ntripClientSettings;
                client.ConfigClient(settings.User, settings.Password, settings.Address, settings.Port, settings.Mountpoint);
            }
            catch (Exception ex)
            {
                Log("RestartNtripClient: " + ex.Message);
                return;
            }
            _forwardNtripData = (s, data) => WriteNtripData(data);
            client.DataUpdated += _forwardNtripData;
            Log("RestartNtripClient");
            client.Start();
        }

        /// <summary>
        /// Appends a timestamped line to g4m/gps-log.txt in the external folder, the file the GPS
        /// settings view sends. Logging never throws.
        /// </summary>
        protected void Log(string text)
        {
            try
            {
                var path = Path.Combine(DependencyService.Get<IFileSaveLoad>().GetExternalFolder(), "g4m");
                lock (logLock)
                {
                    Directory.CreateDirectory(path);
                    File.AppendAllLines(Path.Combine(path, "gps-log.txt"), new string[] { DateTime.Now.ToString() + ": " + text });
                }
            }
            catch
            {
            }
        }

        protected void OnDeviceFound(GpsDevice device)
        {
            DeviceFound?.Invoke(this, device);
        }

        protected void OnPositionChanged(PositionEventArgs e)
        {
            PositionChanged?.Invoke(this, e);
        }

        protected void OnMsgRead()
        {
            MsgRead?.Invoke(this, DateTime.Now);
        }

        /// <summary>
        /// Raised when the receiver ends the link by itself.
        /// </summary>
        protected void OnDisconnected()
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Parses the complete lines of NmeaData and keeps the unfinished tail. GGA gives the
        /// position (and is the GGA the NTRIP client sends to the caster), GSV the satellite count
        /// and GST the accuracy in metres used for the next positions. Other sentences and lines
        /// that do not parse are skipped.
        /// </summary>
        protected void ProcessNmeaData()
        {
            var end = NmeaData.LastIndexOf('\n');
            if (end < 0)
            {
                return;
            }
            var lines = NmeaData.Substring(0, end).Split('\n');
            NmeaData = NmeaData.Substring(end + 1);

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.Length < 7 || line[0] != '$')
                {
                    continue;
                }
                try
                {
                    switch (line.Substring(3, 3))
                    {
                        case "GGA":
                            var position = Position.ParseFromNmea(line);
                            if (position != null)
                            {
                                NtripClient.Current.SetGGAString(line);
                                if (_gstAccuracy != null)
                                {
                                    position.Accuracy = _gstAccuracy;
                                    position.AccuracyString = $"{_gstAccuracy:0.000}/{position.NumberOfSatellites}/{position.QualityString}";
                                }
                                OnPositionChanged(new PositionEventArgs(position));
                            }
                            break;

                        case "GSV":
                            var count = Position.GetSateliteCountFromNmea(line);
                            if (count != _numberOfSatellites)
                            {
                                _numberOfSatellites = count;
                                SatelliteCountChange?.Invoke(this, count);
                            }
                            break;

                        case "GST":
                            var accuracy = Position.ParseGST(line);
                            _gstAccuracy = double.IsNaN(accuracy) ? null : accuracy;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log("NMEA skipped: " + line + " " + ex.Message);
                }
            }
        }
    }
}
