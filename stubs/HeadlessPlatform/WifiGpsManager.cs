// Part of the phone-platform stand-in: the Wi-Fi GNSS receiver manager. Plain .NET, so it does
// the real work: a TCP link to the receiver, NMEA text in, NTRIP corrections out.
using System.Net.Sockets;
using System.Text;
using IxveTix.Services.GeoLocation;

namespace HeadlessPlatform
{
    public class WifiGpsManager : AExternalGpsManager, IWifiGpsManager
    {
        readonly object writeLock = new object();
        TcpClient client;

        /// <summary>
        /// A Wi-Fi receiver is reached by address (Connect), never found by a search.
        /// </summary>
        public override Task<List<GpsDevice>> SearchDevices()
        {
            return Task.FromResult(new List<GpsDevice>());
        }

        public override Task<bool> ConnectToDevice(GpsDevice device)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Opens the TCP link and reads NMEA from it on a worker thread. When the receiver closes
        /// the link, Disconnected is raised.
        /// </summary>
        public override async Task<bool> Connect(string address, int port)
        {
            Disconnect();
            var tcp = new TcpClient();
            try
            {
                Log($"Connect to {address}:{port}");
                await tcp.ConnectAsync(address, port);
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                tcp.Dispose();
                return false;
            }
            client = tcp;
            NmeaData = string.Empty;
            _ = Task.Run(() => Read(tcp));
            return true;
        }

        async Task Read(TcpClient tcp)
        {
            var buffer = new byte[4096];
            try
            {
                var stream = tcp.GetStream();
                int count;
                while ((count = await stream.ReadAsync(buffer)) > 0)
                {
                    NmeaData += Encoding.ASCII.GetString(buffer, 0, count);
                    ProcessNmeaData();
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
            // Only a link that was not closed by Disconnect reports the loss.
            if (client == tcp)
            {
                client = null;
                tcp.Dispose();
                Log("Wifi receiver closed the link");
                OnDisconnected();
            }
        }

        public override void Disconnect()
        {
            var tcp = client;
            client = null;
            tcp?.Dispose();
        }

        public override void WriteNtripData(byte[] data)
        {
            Write(data);
        }

        /// <summary>
        /// The command is followed by a newline as its terminator.
        /// </summary>
        public override void WriteUBXData(byte[] data)
        {
            Write(data.Concat(Encoding.ASCII.GetBytes(Environment.NewLine)).ToArray());
        }

        void Write(byte[] data)
        {
            try
            {
                lock (writeLock)
                {
                    client?.GetStream().Write(data);
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }
    }
}
