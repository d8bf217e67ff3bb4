using System.Globalization;
using DaldaDex.Localization;
using HeadlessPlatform;
using IxveTix;
using IxveTix.Controls;
using IxveTix.Helpers;
using IxveTix.Pages;
using IxveTix.Services.GeoLocation;
using Ntrip;
using Plugin.BLE;
using Server;
using XLabs.Platform.Services.Geolocation;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>
/// Jobs 26-28: position tracking, the GPS settings and the NTRIP corrections, driven from the
/// start; then the receiver and NTRIP rules they rest on.
/// </summary>
[Collection("App")]
public class GpsTests
{
    /// <summary>
    /// Map settings: the theme chosen as the selected one, then closed (which saves); returns once
    /// the status bar names it and its front-page form is active.
    /// </summary>
    static void SelectTheme(HeadlessApp app, string title)
    {
        Driver.TapImage(app, "icon_map.png");
        app.WaitFor(() => app.TopPage is MapSettingPage, Driver.Wait);
        Driver.TapInRow<DaldaDex.Controls.RadioButton>(app, title);
        Driver.TapImage(app, "n_close_inv.png");
        app.WaitFor(() => app.TopPage is MainPage main && Driver.Tree(main, hidden: true).OfType<Label>().Any(l => l.FormattedText?.ToString().EndsWith(" | " + title) == true)
            && main.DataCaptureFrontContainer.IsFrontPageActive, Driver.Wait);
    }

    /// <summary>Tracking bar Start, once the tracker holds its start point.</summary>
    static void StartTracking(HeadlessApp app)
    {
        app.Tap(StringResource.trackingStart);
        app.WaitFor(() => PositionTracking.Instance.PointCount == 1, Driver.Wait);
    }

    /// <summary>The phone GPS walks to each place, each taken by the tracker.</summary>
    static void Walk(HeadlessApp app, params (double Lat, double Lon)[] path)
    {
        foreach (var (lat, lon) in path)
        {
            int count = PositionTracking.Instance.PointCount;
            HeadlessGps.Move(lat, lon, 10);
            app.WaitFor(() => PositionTracking.Instance.PointCount > count, Driver.Wait);
        }
    }

    /// <summary>
    /// The coordinates of each line the server holds for the theme, in upload order.
    /// </summary>
    static string[][] ServerLines(LocalServer server, string theme) => server.Features.Download(theme, 0, 0, 0, 0, new DateTime(2001, 1, 1), 0, 0, 0)
        .Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(l => l.Split("<posList>")[1].Split("</posList>")[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();

    static GpsSettingsView OpenGpsSettings(HeadlessApp app)
    {
        Driver.OpenMenu(app, "GPS");
        app.WaitFor(() => GpsSettingsView._currentSettingView?.IsVisible == true, Driver.Wait);
        return GpsSettingsView._currentSettingView;
    }

    static string[] ChooseSource(HeadlessApp app, GpsSettingsView view, string source) =>
        Driver.Pick(app, app.OnUi(() => view.FindByName<CustomListPicker>("gpsPicker")), source);

    /// <summary>
    /// GPS settings (the open view, else opened from the menu): the simulated BLE receiver
    /// (playing the server's receiver track) picked and its RTK fix shown.
    /// </summary>
    static GpsSettingsView ConnectBleReceiver(HeadlessApp app, GpsSettingsView view = null)
    {
        SimulatedReceiver.NmeaFile = Path.Combine(LocalServer.DefaultDataFolder, "receiver.nmea");
        view ??= OpenGpsSettings(app);
        var sources = ChooseSource(app, view, StringResource.settingsGpsNearby);
        Assert.Equal(new[] { StringResource.settingsGpsBuiltIn, "Bluetooth", StringResource.settingsGpsNearby, "WiFi" }, sources);
        const string connected = "alert: IxveTix | External GPS connected [/OK] -> OK";
        int before = Screen.Log.Count(l => l == connected);
        Driver.Pick(app, null, SimulatedReceiver.Current.Name);
        app.WaitFor(() => Screen.Log.Count(l => l == connected) > before && view.FindByName<Label>("fixmodeLabel").Text == "Fixmode: Rtk", Driver.Wait);
        return view;
    }

    /// <summary>GPS settings: the Wi-Fi receiver chosen, and 127.0.0.1 with the port typed as its address.</summary>
    static void ChooseWifiReceiver(HeadlessApp app, GpsSettingsView view, int port)
    {
        ChooseSource(app, view, "WiFi");
        app.WaitFor(() => app.TopPage is ContentPage { Content: IpPortRequestPage }, Driver.Wait);
        app.OnUi(() =>
        {
            string[] ip = { "127", "0", "0", "1" };
            for (int i = 0; i < ip.Length; i++)
                ((ContentPage)app.TopPage).Content.FindByName<Entry>("ipAddress" + (i + 1)).Text = ip[i];
        });
        app.Type("port", port.ToString());
        app.Tap(StringResource.ok);
    }

    /// <summary>
    /// NTRIP settings from the GPS settings view: types user, password, address, port and mount
    /// point and saves; returns what the fields showed when opened.
    /// </summary>
    static string[] EnterNtrip(HeadlessApp app, params string[] values)
    {
        string[] names = { "userEntry", "pswdEntry", "addrEntry", "portEntry", "mountpointEntry" };
        app.Tap("Ntrip Settings");
        app.WaitFor(() => app.TopPage is NtripSettingsPage, Driver.Wait);
        var shown = app.OnUi(() => names.Select(n => app.TopPage.FindByName<Entry>(n).Text).ToArray());
        app.OnUi(() =>
        {
            for (int i = 0; i < names.Length; i++)
                app.TopPage.FindByName<Entry>(names[i]).Text = values[i];
        });
        app.Tap(StringResource.verifySave);
        return shown;
    }

    /// <summary>
    /// Job 26: tracking the moving phone GPS; Stop saves the fixes within the accuracy setting as a
    /// line of the tracking theme, which sync uploads.
    /// </summary>
    [Fact]
    public void TrackingSavesTheWalkAsALineOfTheTrackingTheme()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);
            HeadlessGps.Move(55.676, 12.568, 10);
            StartTracking(app);
            Walk(app, (55.67618, 12.568));
            // A fix worse than the accuracy setting (10 m) stays out; the tracker polls once a
            // second, so it is given a poll while that fix is the last one.
            HeadlessGps.Move(55.6765, 12.569, 10, accuracy: 25);
            Thread.Sleep(1500);
            Walk(app, (55.67636, 12.568));
            app.Tap(StringResource.trackingStop);

            app.WaitFor(() => ServerLines(server, "tracks").Length == 1, Driver.Wait);
            Assert.Equal("55.676 12.568 10 55.67618 12.568 10 55.67636 12.568 10", string.Join(" ", ServerLines(server, "tracks")[0]));
        });
    }

    /// <summary>
    /// With a front-page form selected, each segment (ended by a saved observation, the last one
    /// by Stop) goes to the form's path theme shifted to the side, and the server joins the
    /// shifted segments where they cross.
    /// </summary>
    [Fact]
    public void TrackingWithAFrontPageFormSavesShiftedSegmentsJoinedWhereTheyCross()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);
            SelectTheme(app, "Observations");
            HeadlessGps.Move(55.676, 12.568, 10);
            StartTracking(app);
            Walk(app, (55.67618, 12.568), (55.67636, 12.568));
            app.Tap(StringResource.verifySave);
            Walk(app, (55.67636, 12.56768), (55.67636, 12.56736));
            app.Tap(StringResource.trackingStop);

            app.WaitFor(() => ServerLines(server, "paths") is { Length: 2 } lines && lines[0][^2..].SequenceEqual(lines[1][..2]), Driver.Wait);
            var first = ServerLines(server, "paths")[0];
            Assert.Equal(55.676, double.Parse(first[0], CultureInfo.InvariantCulture), 6);
            Assert.InRange(12.568 - double.Parse(first[1], CultureInfo.InvariantCulture), 1e-5, 2e-5);
            Assert.Empty(ServerLines(server, "tracks"));
        });
    }

    /// <summary>
    /// Job 27: the GPS settings switch from the BLE receiver to the Wi-Fi receiver (an address
    /// that does not answer keeps the phone GPS), to the BLE receiver again, to the Bluetooth
    /// receiver and to the phone GPS, each source alone showing its fixes; the pole height lowers
    /// the altitude.
    /// </summary>
    [Fact]
    public void GpsSettingsSwitchReceiversAndThePoleHeightLowersTheAltitude()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);
            object source = null;
            var sources = new System.Collections.Concurrent.ConcurrentQueue<object>();
            var fixes = new System.Collections.Concurrent.ConcurrentQueue<PositionEventArgs>();
            Geolocator.Instance.PositionChanged += (s, e) => { sources.Enqueue(source = s); fixes.Enqueue(e); };
            var view = ConnectBleReceiver(app);
            string Shown(string label) => app.OnUi(() => view.FindByName<Label>(label).Text);
            // The accuracy comes from the receiver's GST once one has arrived.
            app.WaitFor(() => Shown("satelitesLabel") == "Number of satellites: 14" && Shown("accuracyLabel") == "Accuracy: 0.02", Driver.Wait);
            Assert.IsType<BleGpsManager>(source);

            // The pole height being typed lowers the altitude shown; OK saves it.
            app.OnUi(() => view.FindByName<Entry>("poleHeightEntry").Text = "5");
            app.WaitFor(() => Shown("positionLabel").EndsWith("Alt:" + (Geolocator.Instance.LastKnowPosition.Altitude - 5)?.ToString("0.00")), Driver.Wait);
            app.Tap("OK");
            Assert.Equal(5, GlobalStorage.Settings.GpsPoleHeight);

            // Wi-Fi asks for the address of the receiver; closed without one, or where none
            // answers, the phone GPS goes on.
            view = OpenGpsSettings(app);
            ChooseSource(app, view, "WiFi");
            app.WaitFor(() => app.TopPage is ContentPage { Content: IpPortRequestPage }, Driver.Wait);
            app.Back();
            app.WaitFor(() => Shown("deviceNameLabel") == "Connected device: Builtin", Driver.Wait);
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            ChooseWifiReceiver(app, view, ((System.Net.IPEndPoint)closed.LocalEndpoint).Port);
            app.WaitFor(() => Shown("deviceNameLabel") == "Connected device: Builtin", Driver.Wait);
            HeadlessGps.Move(55.68, 12.57, 30);
            app.WaitFor(() => source is HeadlessGps && Shown("positionLabel") == "Lat:55.68000   Lon:12.57000   Alt:25.00", Driver.Wait);

            // The receiver's NMEA is read (altitudes 51.7-52.7 m, less the pole).
            ChooseWifiReceiver(app, view, server.ReceiverPort);
            app.WaitFor(() => source is WifiGpsManager && Geolocator.Instance.LastKnowPosition.Altitude < 48 && Shown("deviceNameLabel") == $"Connected device: 127.0.0.1&{server.ReceiverPort}", Driver.Wait);
            Assert.Equal($"127.0.0.1:{server.ReceiverPort}", GlobalStorage.Settings.WifiGpsIpAddress);

            // Back on the BLE receiver, the Wi-Fi receiver sends no more fixes.
            ConnectBleReceiver(app, view);
            sources.Clear();
            app.WaitFor(() => sources.Count(s => s is BleGpsManager) >= 3, Driver.Wait);
            Assert.DoesNotContain(sources, s => s is WifiGpsManager);

            // The Bluetooth receiver found by the search replays its NMEA file.
            Phone.NmeaFile = SimulatedReceiver.NmeaFile;
            ChooseSource(app, view, "Bluetooth");
            Driver.Pick(app, null, "Bluetooth GPS");
            app.WaitFor(() => source is ReplayGpsManager && Shown("fixmodeLabel") == "Fixmode: Rtk" && Shown("deviceNameLabel") == "Connected device: Bluetooth GPS", Driver.Wait);
            // Connected again, each of its fixes still comes once.
            ChooseSource(app, view, "Bluetooth");
            Driver.Pick(app, null, "Bluetooth GPS");
            fixes.Clear();
            app.WaitFor(() => fixes.Count >= 4, Driver.Wait);
            Assert.Equal(fixes.Count, fixes.Distinct().Count());
            Phone.NmeaFile = null;

            ChooseSource(app, view, StringResource.settingsGpsBuiltIn);
            HeadlessGps.Move(55.69, 12.57, 30);
            app.WaitFor(() => source is HeadlessGps && Shown("positionLabel") == "Lat:55.69000   Lon:12.57000   Alt:25.00" && Shown("deviceNameLabel") == "Connected device: Builtin", Driver.Wait);
        });
    }

    /// <summary>
    /// Job 28: the NTRIP settings saved with a receiver connected start the corrections, also
    /// after a switch from the BLE to the Wi-Fi receiver; a wrong password shows the NTRIP error.
    /// </summary>
    [Fact]
    public void NtripSettingsStreamCorrectionsToTheReceiverAndAWrongPasswordShowsTheError()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);
            var view = ConnectBleReceiver(app);
            string[] settings = { "rover", "rtk", "127.0.0.1", server.CasterPort.ToString(), "IXVE_RTCM3" };
            EnterNtrip(app, settings);

            // The receiver's GGA goes to the caster and the caster's corrections to the receiver.
            var corrections = File.ReadAllBytes(Path.Combine(LocalServer.DefaultDataFolder, "corrections.rtcm"));
            var received = SimulatedReceiver.Current.Received;
            app.WaitFor(() => server.GgaSentences.Count > 0 && received.Count >= corrections.Length, Driver.Wait);
            Assert.StartsWith("$GNGGA,", server.GgaSentences[0]);
            lock (received)
                Assert.Equal(corrections, received.Take(corrections.Length));

            Assert.Equal(settings, EnterNtrip(app, "rover", "wrong", "127.0.0.1", server.CasterPort.ToString(), "IXVE_RTCM3"));
            app.WaitFor(() => view.FindByName<Label>("ntripErrorLabel").Text.StartsWith("Ntrip error: ") && !NtripClient.Current.IsActive, Driver.Wait);

            ChooseWifiReceiver(app, view, server.ReceiverPort);
            app.WaitFor(() => view.FindByName<Label>("deviceNameLabel").Text == $"Connected device: 127.0.0.1&{server.ReceiverPort}", Driver.Wait);
            EnterNtrip(app, settings);
            app.WaitFor(() =>
            {
                lock (server.ReceiverInput)
                    return server.ReceiverInput.ToArray().AsSpan().IndexOf(corrections) >= 0;
            }, Driver.Wait);
        });
    }

    /// <summary>A receiver fed NMEA text in pieces, as the BLE and Wi-Fi links read it.</summary>
    class Receiver : AExternalGpsManager
    {
        public void Read(string text)
        {
            NmeaData += text;
            ProcessNmeaData();
        }

        public override Task<List<GpsDevice>> SearchDevices() => null;
        public override Task<bool> ConnectToDevice(GpsDevice device) => null;
        public override Task<bool> Connect(string address, int port) => null;
        public override void Disconnect() { }
        public override void WriteNtripData(byte[] data) { }
        public override void WriteUBXData(byte[] data) { }
    }

    /// <summary>
    /// The NMEA rules every external receiver rests on (AExternalGpsManager.ProcessNmeaData).
    /// </summary>
    [Fact]
    public void ReceiverNmeaIsParsedByCompleteLinesSkippingBadOnes()
    {
        const string gga = "$GNGGA,120000.00,5540.56600000,N,01234.12667609,E,4,14,0.7,12.300,M,39.900,M,1.0,0000*64";
        const string gst = "$GNGST,120000.00,0.9,0.03,0.02,45.0,0.021,0.018,0.035*7F";
        const string gsv = "$GPGSV,3,1,12,02,45,120,44,05,62,210,46,07,30,045,41,09,15,300,38*7D";
        var receiver = new Receiver();
        var positions = new List<Position>();
        var counts = new List<int>();
        receiver.PositionChanged += (s, e) => positions.Add(e.Position);
        receiver.SatelliteCountChange += (s, count) => counts.Add(count);

        // A line split between two reads counts once its end arrives; a bad checksum is skipped.
        receiver.Read(gga[..40]);
        Assert.Empty(positions);
        receiver.Read(gga[40..] + "\r\n" + gga[..^2] + "00\r\n");
        Assert.Equal(55.676100, Assert.Single(positions).Latitude, 6);
        Assert.Equal(0.7, positions[0].Accuracy);

        // GST gives the accuracy of the next fixes; GSV reports a changed satellite count once.
        receiver.Read(gst + "\r\n" + gsv + "\r\n" + gsv + "\r\n" + gga + "\r\n");
        Assert.Equal(new[] { 12 }, counts);
        Assert.Equal(0.0195, positions[1].Accuracy.Value, 6);
        Assert.Equal("0.020/14/Rtk", positions[1].AccuracyString);
    }

    [Fact]
    public void NtripClientReadsTheSourceTableOfTheCaster()
    {
        using var server = LocalServer.Start(0);
        NtripClient.Current.ConfigClient("", "", "127.0.0.1", server.CasterPort.ToString(), "");
        var table = NtripClient.Current.readMountPoints();
        Assert.Contains("\nSTR;IXVE_RTCM3;", table);
        Assert.EndsWith("ENDSOURCETABLE\r\n", table);

        // A caster that closes before the end of its table gives what it sent.
        var caster = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        caster.Start();
        var answer = Task.Run(() =>
        {
            using var socket = caster.AcceptSocket();
            socket.Receive(new byte[1000]);
            socket.Send(System.Text.Encoding.ASCII.GetBytes("SOURCETABLE 200 OK\r\nSTR;IXVE_RTCM3;\r\n"));
            Thread.Sleep(200);
            socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
        });
        NtripClient.Current.ConfigClient("", "", "127.0.0.1", ((System.Net.IPEndPoint)caster.LocalEndpoint).Port.ToString(), "");
        var reading = Task.Run(NtripClient.Current.readMountPoints);
        Assert.True(reading.Wait(Driver.Wait));
        Assert.Equal("SOURCETABLE 200 OK\r\nSTR;IXVE_RTCM3;\r\n", reading.Result);
        caster.Stop();
    }

    /// <summary>
    /// A tracked line copied to the side (a front-page form's path) keeps its corner where the
    /// shifted segments cross, so the second segment stays parallel to the walk.
    /// </summary>
    [Fact]
    public void ACopiedLineIsJoinedAtItsCorner()
    {
        var copy = LineHelper.CopyLine([new(55.676, 12.568), new(55.677, 12.569), new(55.677, 12.571)], 150);
        Assert.Equal(3, copy.Count);
        Assert.Equal(copy[2].Latitude, copy[1].Latitude, 9);
        Assert.InRange(copy[2].Latitude - 55.677, 5e-6, 1e-5);
    }
}
