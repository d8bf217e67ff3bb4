/*
 * Connects to an NTRIP caster over IPv4 TCP, sends an HTTP-style GET with Basic credentials for a
 * mountpoint, and passes the correction bytes it receives on to subscribers. Start runs
 * ConnectToServer on a pool task; once the caster answers, two loops share currentSocket: one
 * sends the stored GGA sentence every SendPeriod, the other raises DataUpdated for each chunk
 * read. Each loop captures the socket it started with and ends once Stop clears isActive or the
 * socket field changes. A failed connect is reported through HandleExeption and retried once after
 * a second. ConfigClient must run before Start or readMountPoints.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxveTix;
using IxveTix.Services.GeoLocation;

namespace Ntrip
{
    public class NtripClient
    {
        /// <summary>
        /// Wait between GGA sends in the send loop.
        /// </summary>
        private TimeSpan SendPeriod = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Raised on the receive task with a new array holding exactly the bytes of one Receive
        /// call.
        /// </summary>
        public event EventHandler<byte[]> DataUpdated;
        /// <summary>
        /// Raised only by RetryReadData, after the second failed connect since Start.
        /// </summary>
        public event EventHandler DataReadEndWithError;
        /// <summary>
        /// Raised with an empty string at the start of each connect attempt and with the exception
        /// message on each handled error.
        /// </summary>
        public event EventHandler<string> OnServerError;

        public string ServerErrorMessage { get; private set; } = null;

        public bool IsActive
        {
            get
            {
                return this.isActive;
            }
        }

        private static NtripClient _currentInstance = null;

        private const int BufferSize = 5000;

        /// <summary>
        /// When host or V2 is true, GetMountPointString adds a Host header; V2 also adds the
        /// Ntrip-Version header.
        /// </summary>
        private bool host = false;
        private bool V2 = false;
        private string userName;
        private string password;
        private string caster;
        private int port;
        private string mountpoint;

        private bool isActive = false;
        /// <summary>
        /// Failed connects since the last Start; RetryReadData gives up when this reaches 2.
        /// </summary>
        private int readTryCount = 0;

        /// <summary>
        /// Socket of the live stream; the loops compare their captured socket with it to notice
        /// Stop or a reconnect.
        /// </summary>
        private Socket currentSocket;
        /// <summary>
        /// Last GGA sentence with CRLF appended, sent unchanged each period.
        /// </summary>
        private string ggaString = null;

        /// <summary> Setup </summary>
        public static double version = 0.2;
        /// <summary>
        /// Replace keeps a dot where the culture uses a decimal comma, e.g. "0,2" becomes "0.2".
        /// </summary>
        public static string useragent = "NTRIP IxveTix/" + version.ToString().Replace(",", ".");


        public static NtripClient Current
        {
            get
            {
                if (_currentInstance == null)
                {
                    _currentInstance = new NtripClient();
                }
                return _currentInstance;
            }
        }

        /// <summary>
        /// int.Parse throws FormatException on non-numeric port text; the values are used by the
        /// next request.
        /// </summary>
        public void ConfigClient(string userName, string password, string caster, string port, string mountpoint)
        {
            this.userName = userName;
            this.password = password;
            this.caster = caster;
            this.port = int.Parse(port);
            this.mountpoint = mountpoint;
        }

        /// <summary>
        /// Reads the reply on its own socket, apart from currentSocket, until "ENDSOURCETABLE"
        /// appears or the caster closes; any exception is written to the console and the text read
        /// so far, possibly empty, is returned.
        /// </summary>
        public string readMountPoints()
        {
            string Datastream = "";
            string send = "";
            try
            {
                byte[] Buffer = new byte[BufferSize];
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    try
                    {
                        socket.DontFragment = true;   // Don't fragment outgoing packets when possible for preformance
                        socket.Connect(GetIPEndPoint());
                        socket.SendTimeout = 20000;   // 20s timeout
                        socket.ReceiveTimeout = 20000; // 20s timeout
                        send = GetMountPointString();
                        byte[] DataOut = Encoding.ASCII.GetBytes(send);
                        socket.Send(DataOut);
                        // Waits for the reply no longer than the receive timeout.
                        DateTime replyDeadline = DateTime.Now.AddMilliseconds(socket.ReceiveTimeout);
                        while (socket.Available == 0 && DateTime.Now < replyDeadline)
                            System.Threading.Thread.Sleep(100);
                        bool readMoreBuffers = true;

                        while (readMoreBuffers)
                        {
                            // At most 1000 bytes per pass, though the buffer holds 5000.
                            int count = socket.Receive(Buffer, 1000, SocketFlags.None);
                            Datastream += Encoding.ASCII.GetString(Buffer, 0, count);
                            // The whole accumulated text is checked each pass, so the first chunk
                            // must hold "200 OK" or the read ends through the catch below.
                            if (Datastream.IndexOf("200 OK") < 0)  // Find text 200 OK
                            {
                                throw new Exception("Fejl ved læsning");
                            }
                            if (Datastream.IndexOf("ENDSOURCETABLE") > 0)  // Find text ENDSOURCETABLE in top
                            {
                                readMoreBuffers = false;
                            }
                            if (count == 0)  // The caster closed the connection
                            {
                                readMoreBuffers = false;
                            }
                            Thread.Sleep(10);
                        }
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                    }
                    catch (Exception Ex)
                    {
                        Console.WriteLine("Unexpected exception : {0}", Ex.ToString());
                    }
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine(Ex.ToString());
            }
            return Datastream;
        }

        /// <summary>
        /// Repeated calls while active are ignored; the retry count is reset and the connect runs
        /// off the caller's thread.
        /// </summary>
        public void Start()
        {
            if (this.isActive)
            {
                return;
            }

            this.isActive = true;
            this.readTryCount = 0;


            Task.Run(() =>
            {
                this.StartReadData();
            });

        }

        /// <summary>
        /// Connect comes first so both loops capture the new socket; only connect errors lead to a
        /// retry, since the loops handle their own errors on their own tasks.
        /// </summary>
        public async void StartReadData()
        {
            try
            {
                this.ConnectToServer();
                this.StartSendThread();
                this.StartRecieveThread();
            }
            catch (Exception ex)
            {
                this.HandleExeption(ex);
                this.RetryReadData();
            }
        }

        /// <summary>
        /// Clearing isActive first ends both loops at their next check; errors from Shutdown and
        /// Close are ignored.
        /// </summary>
        public void Stop()
        {
            this.isActive = false;
            try
            {
                this.currentSocket?.Shutdown(SocketShutdown.Both);
                this.currentSocket?.Close();
            }
            catch
            {
            }

            this.currentSocket = null;

        }

        public void SetGGAString(string gga)
        {
            // The CRLF ends the NMEA line for the caster.
            this.ggaString = gga + "\r\n";
        }

        private void ConnectToServer()
        {
            this.ServerErrorMessage = "";
            this.OnServerError?.Invoke(this, this.ServerErrorMessage);

            try
            {
                byte[] Buffer = new byte[BufferSize];
                var send = this.GetMountPointString();
                byte[] DataOut = Encoding.ASCII.GetBytes(send);

                // Each attempt makes a new socket, so loops holding an older one stop at their
                // next comparison.
                this.currentSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                this.currentSocket.Connect(GetIPEndPoint());
                this.currentSocket.SendTimeout = 20000;   // 20s timeout
                this.currentSocket.ReceiveTimeout = 20000; // 20s timeout
                bool connectedOK = false;

                // The request is resent every 200 ms until a reply chunk contains "ICY 200 OK"; a
                // Receive that runs past the 20 s timeout throws and ends the attempt.
                while (!connectedOK)
                {
                    this.currentSocket.Send(DataOut);
                    System.Threading.Thread.Sleep(200);

                    int count = this.currentSocket.Receive(Buffer, 1000, SocketFlags.None);
                    string response = Encoding.ASCII.GetString(Buffer, 0, count);
                    if (response.Contains("ICY 200 OK") == true)
                    {
                        connectedOK = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The half-open socket is closed and the field cleared so no loop uses it, then
                // the exception goes back to StartReadData for a retry.
                try
                {
                    this.currentSocket?.Shutdown(SocketShutdown.Both);
                    this.currentSocket?.Close();
                }
                catch
                {

                }

                this.currentSocket = null;
                throw ex;
            }
        }

        private void StartRecieveThread()
        {

            Task.Run(async () =>
            {
                byte[] Buffer = new byte[BufferSize];
                // A restart replaces the socket; the threads of the old one then end.
                var socket = this.currentSocket;

                while (this.isActive && socket == this.currentSocket)
                {
                    try
                    {
                        // Polls every 100 ms; a null socket ends the wait.
                        while (this.isActive && this.currentSocket != null && this.currentSocket.Available == 0)
                            System.Threading.Thread.Sleep(100);

                        // Checked again after the wait, since Stop or a reconnect may have
                        // happened while sleeping.
                        if (this.isActive && socket == this.currentSocket)
                        {

                            int bytesAvilable = this.currentSocket.Available;
                            int count = this.currentSocket.Receive(Buffer, Buffer.Length, SocketFlags.None);

                            // Copied into an exactly sized array so subscribers can keep it while
                            // Buffer is reused.
                            byte[] actualData = new byte[count];
                            Array.Copy(Buffer, actualData, count);

                            this.DataUpdated?.Invoke(this, actualData);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any receive error stops the whole client; only connect failures are
                        // retried.
                        this.HandleExeption(ex);
                        this.Stop();
                    }
                }
            });

        }

        private void StartSendThread()
        {
            Task.Run(async () =>
            {
                var socket = this.currentSocket;
                while (this.isActive && socket == this.currentSocket)
                {
                    string data = "";

                    try
                    {
                        // The first GGA goes out right after connecting, then one every
                        // SendPeriod; it is null until SetGGAString has been called.
                        data = this.GetGGAString();
                        byte[] DataOut = Encoding.ASCII.GetBytes(data);
                        this.currentSocket.Send(DataOut);
                    }
                    catch (Exception ex)
                    {
                        // The text being sent is passed along so the log shows it.
                        this.HandleExeption(ex, data);
                        this.Stop();
                    }

                    // Skipping the delay after Stop lets the loop end at once.
                    if (this.isActive)
                    {
                        await Task.Delay(this.SendPeriod);
                    }

                }

            });
        }

        /// <summary>
        /// Example: first failure makes the count 1 and reconnects; second makes it 2, stops and
        /// raises DataReadEndWithError.
        /// </summary>
        private async void RetryReadData()
        {
            await Task.Delay(1000);

            this.readTryCount++;

            if (this.readTryCount < 2)
            {
                this.StartReadData();
            }
            else
            {
                this.Stop();
                this.DataReadEndWithError?.Invoke(this, System.EventArgs.Empty);
            }

        }

        /// <summary>
        /// Writes to the console, stores the message, raises OnServerError and logs the text with
        /// extraData, which adds nothing when null.
        /// </summary>
        private void HandleExeption(Exception ex, string extraData = null)
        {
            Console.WriteLine("Unexpected exception : {0}", ex.ToString());
            this.ServerErrorMessage = ex.Message;
            this.OnServerError?.Invoke(this, this.ServerErrorMessage);
            Utils.LogGlobalExceptionToServer("Ntrip error with extra data " + extraData +": "+ ex.ToString());

        }

        /// <summary>
        /// A literal IP is used as is; otherwise DNS is asked, and First throws
        /// InvalidOperationException if the host has no IPv4 address.
        /// </summary>
        private IPEndPoint GetIPEndPoint()
        {
            IPAddress address;
            IPAddress.TryParse(this.caster, out address);
            if (address == null)
            {
                IPHostEntry host = Dns.GetHostEntry(this.caster);
                // The sockets are IPv4, so the first IPv4 address of the host is taken.
                address = host.AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            return new IPEndPoint(address, this.port);
        }

        /// <summary>
        /// Builds GET line, User-Agent, Basic authorization of "user:password" as ASCII Base64,
        /// optional headers, and a blank line ending the headers.
        /// </summary>
        private string GetMountPointString()
        {
            string Base64Encoded = Utility.ToBase64String(this.userName + ":" + this.password);

            // Mount
            string str = "GET " + this.mountpoint + " HTTP/1.1\r\n";

            str += "User-Agent: " + useragent + "\r\n";
            str += "Authorization: Basic " + Base64Encoded + "\r\n";

            if (this.host || this.V2)
            {
                str += "Host: " + this.caster + ":" + this.port + "\r\n";
            }
            if (V2)
            {
                str += "Ntrip-Version: Ntrip/2.0\r\n";
            }
            str += "\r\n";
            return str;
        }

        private string GetGGAString()
        {
            return this.ggaString;
        }

    }
}
