using System.Reflection;
using System.Text.RegularExpressions;
using DaldaDex.Controls;
using DaldaDex.Localization;
using HeadlessPlatform;
using IxveTix;
using IxveTix.Controls;
using OsmSharp.Math.Geo;
using OsmSharp.UI.Map.Layers;
using Server;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>
/// Jobs 7, 8, 9, 23, 24, 25 and 29: the map page, a tap on the map, map settings, the colour
/// legend, the near-feature alarm, follow GPS, sleep and resume.
/// </summary>
[Collection("App")]
public class MapTests
{
    static readonly GeoCoordinate Sample = new GeoCoordinate(55.676, 12.568);
    static readonly GeoCoordinate Hazard = new GeoCoordinate(55.67635, 12.56830);

    internal static int Argb(byte r, byte g, byte b) => BitConverter.ToInt32(new byte[] { 255, r, g, b });

    /// <summary>What the map shows of a theme: the primitives of its layer while that layer is on the map.</summary>
    static Primitive[] Drawn(HeadlessApp app, string theme) => app.OnUi(() => (App.HomePage.CurrentPoiLayerList ?? new List<MapLayer>())
        .Where(l => l.ThemeName == theme && app.Map.Map.Layers.Contains(l.Layer)).SelectMany(l => l.Layer.Primitives).ToArray());

    /// <summary>Whether the map shows an image (the GPS marker, the alarm mark) on the place.</summary>
    static bool Marked(HeadlessApp app, GeoCoordinate place) => app.Map.Map.Layers.OfType<LayerPrimitives>().SelectMany(l => l.Primitives)
        .Any(p => p.Kind == PrimitiveKind.Image && p.Coordinates[0].DistanceReal(place).Value < 0.01);

    /// <summary>The user pinches out, drags the sample area to the centre, pinches in and sees its trees.</summary>
    static void GoToSampleArea(HeadlessApp app)
    {
        app.Map.Zoom(8);
        var point = app.OnUi(() => app.Map.GeoToScreenPoint(Sample));
        app.Map.Drag(point[0], point[1], Phone.ScreenWidth / 2, Phone.ScreenHeight / 2);
        app.Map.Zoom(16);
        app.WaitFor(() => Drawn(app, "Trees").Length == 3, Driver.Wait);
    }

    /// <summary>The texts the top page shows (labels, formatted labels, entries).</summary>
    static string[] Texts(HeadlessApp app) => app.OnUi(() => Driver.Tree(app.TopPage)
        .Select(e => e is Label l ? l.FormattedText?.ToString() ?? l.Text : (e as InputView)?.Text).Where(t => t != null).ToArray());

    /// <summary>The map settings opened from the bottom bar; taps there, then its close image saves and applies.</summary>
    static void ChangeMapSettings(HeadlessApp app, Action taps)
    {
        Driver.TapImage(app, "icon_map.png");
        app.WaitFor(() => app.TopPage is MapSettingPage, Driver.Wait);
        taps();
        Driver.TapImage(app, "n_close_inv.png");
        app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);
    }

    [Fact]
    public void MapPageDrawsTheVisibleThemesInTheViewportAndTheZoomButtonsChangeThem()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);
            GoToSampleArea(app);

            // Tiles of the visible background map under every theme, drawn in the config's colours
            // and labelled; the removed tree is left out by the theme's SQL filter.
            app.WaitFor(() => Drawn(app, "Pipes").Length == 2 && Drawn(app, "Hazards").Length == 1 && Drawn(app, "Parcels").Length == 1, Driver.Wait);
            Assert.EndsWith("/tiles/streets/{z}/{x}/{y}.png", Assert.IsType<LayerTile>(app.Map.Map.Layers[0]).Url);
            var trees = Drawn(app, "Trees").OrderBy(p => p.Text).ToArray();
            Assert.Equal(new[] { "T-001", "T-002", "T-003" }, trees.Select(p => p.Text));
            Assert.Equal(new[] { Argb(0, 170, 0), Argb(230, 150, 0) }, trees.Take(2).Select(p => p.Color));
            Assert.Equal(PrimitiveKind.PointImage, trees[2].Kind);
            Assert.Equal(new[] { Argb(0, 120, 220), Argb(90, 90, 90) }, Drawn(app, "Pipes").Select(p => p.Color).Order());
            Assert.Contains(Texts(app), t => Regex.IsMatch(t, @"^1\.\d{3}km \| Trees$"));

            // Zoomed out twice, the screen is wider than the trees' MaxScale: only the pipes stay.
            Driver.TapImage(app, "zoomout.png");
            app.WaitFor(() => app.Map.MapZoom == 15, Driver.Wait);
            Driver.TapImage(app, "zoomout.png");
            app.WaitFor(() => app.Map.MapZoom == 14 && Drawn(app, "Trees").Length == 0 && Drawn(app, "Pipes").Length == 2
                && Texts(app).Any(t => Regex.IsMatch(t, @"^5\.\d{3}km \| Trees$")), Driver.Wait);
            Driver.TapImage(app, "zoomin.png");
            app.WaitFor(() => app.Map.MapZoom == 15 && Drawn(app, "Trees").Length == 3, Driver.Wait);
        });
    }

    [Fact]
    public void TapOpensTheFeatureFormOverlapsOfferAChoiceAndClickForInfoOpensTheInfoPage()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);
            GoToSampleArea(app);
            app.WaitFor(() => Drawn(app, "Pipes").Length == 2, Driver.Wait);

            // Tree T-002 stands alone: dragged under the centre crosshair, a tap there opens its form.
            var tree = app.OnUi(() => app.Map.GeoToScreenPoint(new GeoCoordinate(55.67588, 12.56902)));
            app.Map.Drag(tree[0], tree[1], Phone.ScreenWidth / 2, Phone.ScreenHeight / 2);
            Driver.TapImage(app, "center.png");
            app.WaitFor(() => app.TopPage is DataCapturePage && Texts(app).Contains("T-002"), Driver.Wait);
            app.Back();
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);

            // Tree T-001 lies on pipe P-17: the selector lists both, the pipe's arrow opens the pipe.
            app.Map.Tap(new GeoCoordinate(55.67630, 12.56780));
            app.WaitFor(() => Texts(app).Contains("1 Trees") && Texts(app).Contains("1 Pipes"), Driver.Wait);
            Driver.TapInRow<Image>(app, "1 Pipes");
            app.WaitFor(() => app.TopPage is DataCapturePage && Texts(app).Contains("P-17"), Driver.Wait);
            app.Back();
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);

            // Click for info, then a tap: the info page of that place opens in the browser.
            Driver.OpenMenu(app, StringResource.menuClickForInfo);
            app.Map.Tap(Sample);
            Assert.Matches(@"^browser: http://wms1\.mapinfo\.example/info\.aspx\?uid=G4M/free&x=12\.56\d+&y=55\.67\d+&lyrs=streets&z=16$", Screen.Log.Last());
        });
    }

    [Fact]
    public void MapSettingsHideAThemeSwitchTheBackgroundAndLabelsAndKeepThemAfterARestart()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server, args[0]);
            GoToSampleArea(app);
            app.WaitFor(() => Drawn(app, "Pipes").Length == 2, Driver.Wait);
            ChangeMapSettings(app, () =>
            {
                Driver.TapInRow<CheckboxButton>(app, "Pipes");
                Driver.TapInRow<DaldaDex.Controls.RadioButton>(app, "Aerial photo");
                Driver.TapInRow<CheckboxButton>(app, StringResource.msLabels);
            });
            AssertApplied(app);
        }, folder);
        // The next start, with the server out of reach, shows the saved choices.
        HeadlessApp.RunInOwnProcess(static args =>
        {
            var server = LocalServer.Start(0);
            server.Stop();
            using var app = Driver.StartLoggedIn(server, args[0]);
            AssertApplied(app);
        }, folder);
    }

    static void AssertApplied(HeadlessApp app) => app.WaitFor(() => app.Map.Map.Layers.OfType<LayerTile>().Single().Url.Contains("/tiles/tile.ashx?lyrs=aerial&x={x}&y={y}&z={z}")
        && Drawn(app, "Pipes").Length == 0 && Drawn(app, "Trees").Length == 3 && Drawn(app, "Trees").All(p => string.IsNullOrEmpty(p.Text)), Driver.Wait);

    /// <summary>A copy of the server's sample data whose config has one text replaced.</summary>
    static string SampleDataWith(string text, string replacement)
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(LocalServer.DefaultDataFolder))
            File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(data, "config.xml"), File.ReadAllText(Path.Combine(data, "config.xml")).Replace(text, replacement));
        return data;
    }

    [Fact]
    public void LegendShowsEachColourRuleOfTheConfigOnce()
    {
        // The trees also get a rule on an attribute shorter than Condition.
        var data = SampleDataWith("<Label maxzoom=\"1500\" label=\"[TreeId]\" />", "<Symbol AttrName=\"Age\" AttrValue=\"5\" Color=\"0,0,255\" Width=\"3\" /><Label maxzoom=\"1500\" label=\"[TreeId]\" />");
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0, args[0]);
            using var app = Driver.StartLoggedIn(server);
            Driver.OpenMenu(app, StringResource.colorLegend);
            app.WaitFor(() => Texts(app).Contains(StringResource.legendTitle), Driver.Wait);

            // A row is a colour box beside its rule.
            var rows = app.OnUi(() => Driver.Tree(app.TopPage).OfType<ColorLegendView>().Single().GetVisualTreeDescendants().OfType<StackLayout>()
                .Where(r => r.Children.FirstOrDefault() is BoxView).Select(r => (Text: ((Label)r.Children[1]).Text, ((BoxView)r.Children[0]).Color)).ToList());
            Assert.Equal(8, rows.Count(r => r.Text == "Default"));
            Assert.Equal(new[] { "Age=5", "Condition=dead", "Condition=good", "Condition=poor", "Inspected< today-[Days]", "Inspected= today-[Days]", "Inspected> today-[Days]", "Material=pvc", "Material=steel" },
                rows.Select(r => r.Text).Where(t => t != "Default").Order(StringComparer.Ordinal));
            Assert.Equal(Color.FromRgb(230, 150, 0), rows.Single(r => r.Text == "Condition=poor").Color);
        }, data);
    }

    [Fact]
    public void NearFeatureAlarmWaitsForAFixThenWarnsAlsoAfterAConfigChange()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);
            GoToSampleArea(app);
            app.WaitFor(() => Drawn(app, "Hazards").Length == 1, Driver.Wait);

            // Alarm on before any fix: the missing signal is shown, no warning.
            Driver.OpenMenu(app, StringResource.menuAlarm);
            app.WaitFor(() => Texts(app).Contains("There is not gps signal. Check the connection"), Driver.Wait);
            Assert.DoesNotContain("Hazard nearby!", Texts(app));

            // 10 m from the hazard: the theme's message, the alarm sound and the alarm mark on it.
            HeadlessGps.Move(Hazard.Latitude + 0.0001, Hazard.Longitude);
            app.WaitFor(() => Texts(app).Contains("Hazard nearby!") && Marked(app, Hazard), Driver.Wait);
            Assert.Contains("alarm sound", Screen.Log);

            // The map settings closed rebuild the map; away and back, the alarm warns again.
            app.Tap(StringResource.ok);
            ChangeMapSettings(app, () => { });
            HeadlessGps.Move(Hazard.Latitude + 0.001, Hazard.Longitude);
            app.WaitFor(() => !Marked(app, Hazard), Driver.Wait);
            HeadlessGps.Move(Hazard.Latitude + 0.0001, Hazard.Longitude);
            app.WaitFor(() => Texts(app).Contains("Hazard nearby!") && Marked(app, Hazard), Driver.Wait);
        });
    }

    [Fact]
    public void AlarmAndFollowGpsStartedByTheConfigStayOnAfterAConfigChange()
    {
        // The sample data with the alarm theme's autostart on.
        var data = SampleDataWith("autostart=\"0\"", "autostart=\"1\"");

        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0, args[0]);
            using var app = Driver.StartLoggedIn(server);
            // The menu's rows, whether it is open or not, and the tick beside a row.
            Label[] Rows() => Driver.Tree(App.HomePage, hidden: true).OfType<MainMenuLayout>().Single().GetVisualTreeDescendants().OfType<Label>().ToArray();
            bool Ticked(string item) => app.OnUi(() => ((View)((Layout)Rows().Single(l => l.Text == item).Parent).Children[2]).IsVisible);
            app.WaitFor(() => Ticked(StringResource.menuAlarm) && Ticked(StringResource.menuTracklocation), Driver.Wait);

            // The menu is built anew for the changed config.
            var row = app.OnUi(() => Rows()[0]);
            ChangeMapSettings(app, () => { });
            app.WaitFor(() => Rows()[0] != row, Driver.Wait);
            Assert.True(Ticked(StringResource.menuAlarm) && Ticked(StringResource.menuTracklocation));
        }, data);
    }

    [Fact]
    public void FollowGpsKeepsTheMapOnTheMovingPosition()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);
            Driver.OpenMenu(app, StringResource.menuTracklocation);

            // Each position more than a quarter screen away from the centre: the map follows.
            foreach (var east in new[] { 0, 0.02, 0.04 })
            {
                var position = new GeoCoordinate(Sample.Latitude, Sample.Longitude + east);
                HeadlessGps.Move(position.Latitude, position.Longitude);
                app.WaitFor(() => app.Map.MapCenter.DistanceReal(position).Value < 1 && Marked(app, position), Driver.Wait);
            }
        });
    }

    [Fact]
    public void SleepSavesTheMapPositionForTheNextStartAndAResumeAfterADayReloadsTheConfig()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server, args[0]);
            int Welcomes() => Screen.Log.Count(l => l.StartsWith("alert: IxveTix | Welcome"));
            GoToSampleArea(app);
            app.Map.Zoom(17);
            app.WaitFor(() => Welcomes() == 1, Driver.Wait);

            // Asleep and back the same day: the config stays; a day after it was loaded: reloaded.
            void SleepAndResume() => app.OnUi(() =>
            {
                ((IWindow)app.Window).Deactivated();
                ((IWindow)app.Window).Stopped();
                ((IWindow)app.Window).Resumed();
                ((IWindow)app.Window).Activated();
            });
            SleepAndResume();
            typeof(MainPage).GetField("loadConfigDateTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(App.HomePage, DateTime.Now.AddHours(-24));
            SleepAndResume();
            app.WaitFor(() => Welcomes() == 2, Driver.Wait);
        }, folder);

        // The next start shows the place and zoom the map had when it went to sleep.
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server, args[0]);
            app.WaitFor(() => app.Map.MapCenter.DistanceReal(Sample).Value < 1 && app.Map.MapZoom == 17, Driver.Wait);
        }, folder);
    }
}
