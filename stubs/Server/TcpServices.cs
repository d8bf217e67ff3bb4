// Stand-ins for an NTRIP caster (source table, Basic auth, a stream of correction bytes) and a Wi-Fi
// GNSS receiver (NMEA over TCP), each on its own loopback port, replaying files of the data folder.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Server;

/// <summary>
/// Serves two loopback listeners opened by Start, each accept loop handing every connection to its
/// own task until Stop cancels the shared token; CasterPort and ReceiverPort read back the bound
/// ports, so they need Start first. For a caster connection the header is read byte by byte to the
/// blank line, then it gets the source table, 404, 401 or ICY 200 with the same correction bytes
/// each second, while a side task records incoming GGA lines. A receiver connection gets the
/// constructor's NMEA epochs one a second in a loop, and its incoming bytes collect in
/// ReceiverInput; in both, the reader ending stops the writer.
/// </summary>
class TcpServices
{
    readonly string sourceTable;
    readonly string casterAuth;
    readonly HashSet<string> mountpoints;
    readonly byte[] corrections;
    readonly List<string[]> epochs = new List<string[]>();
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    TcpListener caster;
    TcpListener receiver;

    public List<string> GgaSentences { get; } = new List<string>();
    public MemoryStream ReceiverInput { get; } = new MemoryStream();
    public int CasterPort => ((IPEndPoint)caster.LocalEndpoint).Port;
    public int ReceiverPort => ((IPEndPoint)receiver.LocalEndpoint).Port;

    public TcpServices(string sourceTable, string user, string password, byte[] corrections, string[] nmea)
    {
        this.sourceTable = sourceTable.Replace("\r\n", "\n").Replace("\n", "\r\n");
        casterAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
        mountpoints = sourceTable.Split('\n').Select(l => l.Split(';')).Where(f => f[0] == "STR" && f.Length > 1).Select(f => f[1]).ToHashSet();
        this.corrections = corrections;
        // One epoch: a GGA line and the lines after it up to the next GGA.
        foreach (var line in nmea.Where(l => l.StartsWith("$")))
        {
            if (line.Substring(3, 3) == "GGA" || epochs.Count == 0)
                epochs.Add(new string[0]);
            epochs[epochs.Count - 1] = epochs[epochs.Count - 1].Append(line).ToArray();
        }
    }

    public void Start(int casterPort, int receiverPort)
    {
        caster = new TcpListener(IPAddress.Loopback, casterPort);
        receiver = new TcpListener(IPAddress.Loopback, receiverPort);
        caster.Start();
        receiver.Start();
        _ = Accept(caster, ServeCaster);
        _ = Accept(receiver, ServeReceiver);
    }

    public void Stop()
    {
        stop.Cancel();
        caster.Stop();
        receiver.Stop();
    }

    async Task Accept(TcpListener listener, Func<NetworkStream, Task> serve)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stop.Token);
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        await serve(client.GetStream());
                    }
                    catch (Exception ex) when (ex is IOException || ex is SocketException || ex is OperationCanceledException || ex is ObjectDisposedException)
                    {
                    }
                }
            });
        }
    }

    /// <summary>
    /// "GET &lt;mountpoint&gt; HTTP/1.1" with Basic auth: no mountpoint gives the source table;
    /// a known one with the right user gives "ICY 200 OK" and the correction bytes once a second
    /// while the client stays (its GGA lines are recorded); a wrong user gives 401.
    /// </summary>
    async Task ServeCaster(NetworkStream stream)
    {
        var request = await ReadHeader(stream);
        var firstLine = request.Split("\r\n")[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string mount = firstLine.Length > 2 ? firstLine[1].TrimStart('/') : "";
        if (mount.Length == 0)
        {
            await Send(stream, "SOURCETABLE 200 OK\r\nServer: NTRIP local stand-in\r\nContent-Type: text/plain\r\nContent-Length: "
                + (sourceTable.Length + "ENDSOURCETABLE\r\n".Length) + "\r\n\r\n" + sourceTable + "ENDSOURCETABLE\r\n");
            return;
        }
        if (!mountpoints.Contains(mount))
        {
            await Send(stream, "HTTP/1.1 404 Not Found\r\n\r\n");
            return;
        }
        if (!request.Split("\r\n").Any(l => l.Equals("Authorization: Basic " + casterAuth, StringComparison.OrdinalIgnoreCase)))
        {
            await Send(stream, "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"/" + mount + "\"\r\n\r\n");
            return;
        }
        await Send(stream, "ICY 200 OK\r\n\r\n");
        var done = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        _ = Task.Run(async () =>
        {
            try
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                while ((line = await reader.ReadLineAsync(done.Token)) != null)
                {
                    if (line.StartsWith("$") && line.Contains("GGA"))
                        lock (GgaSentences)
                            GgaSentences.Add(line);
                }
            }
            catch (Exception)
            {
            }
            done.Cancel();
        });
        while (!done.IsCancellationRequested)
        {
            await stream.WriteAsync(corrections, done.Token);
            await Task.Delay(1000, done.Token);
        }
    }

    /// <summary>
    /// Streams the NMEA file one epoch a second, over and over, and keeps what the client writes
    /// (the RTCM corrections the app forwards).
    /// </summary>
    async Task ServeReceiver(NetworkStream stream)
    {
        var done = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        _ = Task.Run(async () =>
        {
            try
            {
                var buffer = new byte[4096];
                int count;
                while ((count = await stream.ReadAsync(buffer, done.Token)) > 0)
                    lock (ReceiverInput)
                        ReceiverInput.Write(buffer, 0, count);
            }
            catch (Exception)
            {
            }
            done.Cancel();
        });
        for (int i = 0; !done.IsCancellationRequested; i = (i + 1) % epochs.Count)
        {
            await Send(stream, string.Concat(epochs[i].Select(l => l + "\r\n")));
            await Task.Delay(1000, done.Token);
        }
    }

    static async Task<string> ReadHeader(NetworkStream stream)
    {
        var header = new StringBuilder();
        var buffer = new byte[1];
        while (!header.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer) > 0)
            header.Append((char)buffer[0]);
        return header.ToString();
    }

    static Task Send(NetworkStream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();
}
