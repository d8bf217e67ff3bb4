using System.Xml.Serialization;
using DaldaDex.Controls;
using DaldaDex.Localization;
using HeadlessPlatform;
using IxveTix;
using IxveTix.Helpers;
using Microsoft.Maui.Controls;
using OsmSharp.Math.Geo;
using OsmSharp.Osm.Tiles;
using OsmSharp.UI.Map.Layers;
using Server;
using XLabs.Forms.Controls;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>Jobs 17 to 21: sync, list view, search, offline data and the cache cleaner.</summary>
[Collection("App")]
public class ServerDataTests
{
    const string Gml = "xmlns=\"http://www.opengis.net/gml\" srsName=\"urn:ogc:def:crs:EPSG::4326\" srsDimension=\"2\"";
    const string Tree = "5b1c0d1e-0001-4a00-8000-00000000000";

    /// <summary>The shown image of the file under root.</summary>
    static Image ImageOf(Element root, string file) => Driver.Tree(root).OfType<Image>().FirstOrDefault(i => i.Source is FileImageSource f && f.File == file);

    static bool Near(GeoCoordinate c, double lat, double lon) => Math.Abs(c.Latitude - lat) < 1e-6 && Math.Abs(c.Longitude - lon) < 1e-6;

    /// <summary>Logs in, moves the phone into the sample area and waits for the map sync to bring its trees.</summary>
    static HeadlessApp StartInSampleArea(LocalServer server, string folder = null)
    {
        var app = Driver.StartLoggedIn(server, folder);
        Driver.MoveGps(app, 55.676, 12.568);
        app.WaitFor(() => DBManager.Instance.SelectFeauresByTheme("Trees").Count == 4, Driver.Wait);
        return app;
    }

    /// <summary>A feature as the data capture form saves it on the device.</summary>
    static Feature SaveLocal(string theme, string id, string geometry, string attributes, int updated)
    {
        var feature = new Feature
        {
            Id = id + "+" + theme, Theme = theme, GeoType = Feature.GetGeoTypeFromString(System.Xml.Linq.XElement.Parse(geometry).Name.LocalName), Position = geometry, Updated = updated,
            Data = $"<gml:featureMember xmlns:gml=\"http://www.opengis.net/gml\"><{theme}>{geometry}{attributes}</{theme}></gml:featureMember>",
        };
        DBManager.Instance.InsertOrUpdateFeature(feature);
        return feature;
    }

    static string ServerLine(LocalServer server, string theme, string id) =>
        server.Features.Download(theme, 0, 0, 0, 0, DateTime.MinValue, 0, 0, 0).Split('\n').FirstOrDefault(l => l.StartsWith(id));

    [Fact]
    public void SyncButtonSendsTheDeviceEditsAndBringsTheServerChanges()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = StartInSampleArea(server);

            // On the device: a new tree with a photo, a changed one, a deleted one, a tree lost
            // from the local data, and two crossing paths of a tracking to fix.
            string created = Guid.NewGuid().ToString();
            var photo = new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
            var files = DependencyService.Get<IFileSaveLoad>();
            using (var stream = files.OpenFile($"img\\{created}+Trees\\photo"))
                stream.Write(photo);
            using (var stream = files.OpenFile($"img\\{created}+Trees\\imageItems"))
                new XmlSerializer(typeof(List<ImageItem>)).Serialize(stream, new List<ImageItem> { new ImageItem { Type = ImageItem.TYPE_LOCAL, Url = $"img\\{created}+Trees\\photo", Update = 3 } });
            SaveLocal("Trees", created, $"<Point {Gml}><pos>55.6761 12.5681</pos></Point>", "<TreeId>T-NEW</TreeId>", 3);
            var changed = DBManager.Instance.GetFeatureById(Tree + "2+Trees");
            changed.Data = changed.Data.Replace("<Height>9</Height>", "<Height>10</Height>");
            changed.Updated = 3;
            DBManager.Instance.InsertOrUpdateFeature(changed);
            var deleted = DBManager.Instance.GetFeatureById(Tree + "3+Trees");
            deleted.Updated = 2;
            DBManager.Instance.InsertOrUpdateFeature(deleted);
            DBManager.Instance.DeleteFeature(Tree + "4", "Trees");
            string path1 = Guid.NewGuid().ToString(), path2 = Guid.NewGuid().ToString();
            SaveLocal("Paths", path1, $"<LineString {Gml}><posList>55.676 12.567 55.677 12.569</posList></LineString>", "", 3);
            SaveLocal("Paths", path2, $"<LineString {Gml}><posList>55.677 12.5675 55.676 12.5685</posList></LineString>", "", 3);
            SyncManager.Instance.FixIntersectionsData = new List<FixIntersectionsData> { new FixIntersectionsData { ThemeName = "Paths", LineIds = new List<string> { path1, path2 } } };

            // On the server, another device added a tree and deleted one.
            string added = Guid.NewGuid().ToString();
            server.Features.Save("trees", added, $"<Trees><Point {Gml}><pos>55.6759 12.5679</pos></Point><TreeId>T-SRV</TreeId></Trees>");
            server.Features.Delete("trees", Tree + "1");

            Driver.TapImage(app, "icon_sync.png");

            app.WaitFor(() => DBManager.Instance.GetFeatureById(created + "+Trees").Updated == 1, Driver.Wait);
            Assert.Equal(photo, server.Features.GetImage(created, 0));
            Assert.Contains("<TreeId>T-NEW</TreeId>", ServerLine(server, "trees", created));
            Assert.Contains("<Height>10</Height>", ServerLine(server, "trees", Tree + "2"));
            app.WaitFor(() => !server.Features.Exists("trees", Tree + "3"), Driver.Wait);
            app.WaitFor(() => ServerLine(server, "paths", path1)?.Contains("55.6765 12.568<") == true, Driver.Wait);
            app.WaitFor(() => DBManager.Instance.GetFeatureById(added + "+Trees") != null && DBManager.Instance.GetFeatureById(Tree + "4+Trees") != null, Driver.Wait);
            Assert.Null(DBManager.Instance.GetFeatureById(Tree + "1+Trees"));
            app.WaitFor(() => app.TopPage.GetVisualTreeDescendants().OfType<Label>().Any(l => l.Text == server.Features.PositionStatus(55.676, 12.568)), Driver.Wait);

            // With the server gone, the deletions are asked for again from the same time next sync.
            string since = new DateTime(2026, 1, 1).ToString();
            GlobalStorage.SetKeyValue("lastTimeDeleteTrees", since);
            server.Stop();
            using var synced = new ManualResetEventSlim();
            SyncManager.Instance.OnSyncDone += (s, e) => synced.Set();
            Driver.TapImage(app, "icon_sync.png");
            Assert.True(synced.Wait(Driver.Wait));
            Assert.Equal(since, GlobalStorage.GetValueByKey("lastTimeDeleteTrees", ""));

            // The map moved while the server is gone: the next sync there, with the server back,
            // still brings the place's older trees.
            synced.Reset();
            app.OnUi(() => app.Map.MapCenter = new GeoCoordinate(55.70, 12.60));
            Assert.True(synced.Wait(Driver.Wait));
            using var back = LocalServer.Start(server.Port);
            string far = Guid.NewGuid().ToString(), seed = Path.GetTempFileName();
            File.WriteAllText(seed, $"trees;{far};<Trees><Point {Gml}><pos>55.70 12.60</pos></Point><TreeId>T-FAR</TreeId></Trees>");
            back.Features.Seed(seed);
            SyncManager.Instance.DoSync();
            app.WaitFor(() => DBManager.Instance.GetFeatureById(far + "+Trees") != null, Driver.Wait);
        });
    }

    static ListView TaskList(HeadlessApp app) =>
        app.TopPage.GetVisualTreeDescendants().OfType<ListView>().First(l => l.ItemsSource is IEnumerable<ListViewLayout.ListViewItem>);

    static string[] Rows(HeadlessApp app) => app.OnUi(() =>
        ((IEnumerable<ListViewLayout.ListViewItem>)TaskList(app).ItemsSource).Select(i => i.Line1 + "|" + i.Line2 + "|" + i.Line3).ToArray());

    /// <summary>The row of the list view as its cell shows it.</summary>
    static View Row(HeadlessApp app, string title)
    {
        var list = TaskList(app);
        var index = ((IEnumerable<ListViewLayout.ListViewItem>)list.ItemsSource).ToList().FindIndex(i => i.Line1.Trim() == title);
        return ((ViewCell)list.TemplatedItems[index]).View;
    }

    [Fact]
    public void ListViewShowsTheConfiguredLinesAndActsOnItsRows()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server, null, "G4M", "list", "list");
            // Open and started tasks by due date; the done one is filtered out.
            app.WaitFor(() => Rows(app).SequenceEqual(new[] { "Repair bench |Status: Started |Due: 2030-04-15 Mill Lane 3 ", "Check drain |Status: Open |Due: 2030-05-01 Harbour Street 1 " }), Driver.Wait);

            Driver.Tap(app, () => Row(app, "Repair bench").GetVisualTreeDescendants().OfType<Label>().First());
            Driver.Tap(app, () => ImageOf(Row(app, "Repair bench"), "unchecked_checkbox.png"));
            app.WaitFor(() => app.Map.Map.Layers.OfType<LayerPrimitives>().Any(l => l.Primitives.Count == 1 && Near(l.Primitives[0].Coordinates[0], 55.6749, 12.56511)), Driver.Wait);
            Driver.Tap(app, () => ImageOf(Row(app, "Repair bench"), "listview_arrow_black.png"));
            app.WaitFor(() => Near(app.Map.MapCenter, 55.6749, 12.56511), Driver.Wait);
            Driver.Tap(app, () => ImageOf(Row(app, "Repair bench"), "listview_edit_black.png"));
            app.WaitFor(() => app.TopPage is DataCapturePage, Driver.Wait);
            app.Back();
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);

            // A task added on the server and one deleted there: the list sync follows both.
            server.Features.Save("tasks", Guid.NewGuid().ToString(), "<Tasks><Point xmlns=\"http://www.opengis.net/gml\"><pos>55.6755 12.566</pos></Point><Title>Water plants</Title><Status>open</Status><Due>2030-01-10</Due></Tasks>");
            server.Features.Delete("tasks", "5b1c0d1e-0006-4a00-8000-000000000001");
            Driver.TapImage(app, "icon_sync.png");
            app.WaitFor(() => Rows(app).Select(r => r.Split('|')[0]).SequenceEqual(new[] { "Water plants ", "Repair bench " }), Driver.Wait);
        });
    }

    /// <summary>Waits for the shown suggestion and picks it.</summary>
    static void Pick(HeadlessApp app, string suggestion)
    {
        app.WaitFor(() => Driver.Tree(app.TopPage).OfType<ListView>().Any(l => l.ItemsSource is IEnumerable<HelperList> rows && rows.Any(r => r.Address == suggestion)), Driver.Wait);
        app.OnUi(() =>
        {
            var list = Driver.Tree(app.TopPage).OfType<ListView>().First(l => l.ItemsSource is IEnumerable<HelperList>);
            list.SelectedItem = ((IEnumerable<HelperList>)list.ItemsSource).First(r => r.Address == suggestion);
        });
    }

    [Fact]
    public void SearchCentresTheMapOnAnAddressAndOnAFeatureFoundInItsData()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = StartInSampleArea(server);

            Driver.OpenMenu(app, StringResource.menuSearch);
            Driver.TapText(app, StringResource.searchAddress);
            app.Type(StringResource.searchPlaceholder, "mill lane");
            Pick(app, "Mill Lane 18, 1000 Sample Town");
            app.WaitFor(() => app.TopPage is MainPage && Near(app.Map.MapCenter, 55.67452, 12.5662), Driver.Wait);

            // Offline, an address typed finds nothing, and the app goes on.
            server.Stop();
            Driver.OpenMenu(app, StringResource.menuSearch);
            Driver.TapText(app, StringResource.searchAddress);
            app.Type(StringResource.searchPlaceholder, "harbour");
            app.Back();

            Driver.OpenMenu(app, StringResource.menuSearch);
            var column = GlobalStorage.Config.GetSearchColumn();
            Driver.TapText(app, string.Format(StringResource.searchInData, column.Item1, column.Item2));
            app.Type(StringResource.searchInDataPlaceholder, "t-002");
            Pick(app, "TreeId=T-002");
            // Centred on the tree, which is then drawn a second time, highlighted. Apart: the map's
            // first move to the GPS fix, 2 s after the main page shows, may come in between.
            app.WaitFor(() => app.TopPage is MainPage && Near(app.Map.MapCenter, 55.67588, 12.56902), Driver.Wait);
            app.WaitFor(() => app.Map.Map.Layers.OfType<LayerPrimitives>().SelectMany(l => l.Primitives).Count(p => Near(p.Coordinates[0], 55.67588, 12.56902)) == 2, Driver.Wait);
        });
    }

    /// <summary>
    /// Downloads the visible map's tiles from the offline data page, accepting the tile count it
    /// asks about, and waits for that many tiles in the map's cache folder.
    /// </summary>
    static void DownloadMaps(HeadlessApp app, string cacheFolder)
    {
        Driver.OpenMenu(app, StringResource.menuCache);
        var question = StringResource.cacheDownloadQuestion.Split("{0}")[1];
        int asked = Screen.Log.Count(l => l.Contains(question));
        Driver.TapText(app, StringResource.createCacheButton);
        app.WaitFor(() => Screen.Log.Count(l => l.Contains(question)) > asked, Driver.Wait);
        var alert = Screen.Log.Last(l => l.Contains(question));
        int count = int.Parse(alert.Substring(0, alert.IndexOf(question)).Split(' ').Last());
        var cache = Path.Combine(Phone.AppFolder, "cache", cacheFolder);
        app.WaitFor(() => Directory.Exists(cache) && Directory.GetFiles(cache).Count(f => new FileInfo(f).Length > 0) == count, Driver.Wait);
    }

    [Fact]
    public void OfflineDataCachesTheVisibleMapForTheNextStartDeletesItAndDownloadsTickedThemes()
    {
        // Both runs use one server address, as the tile URLs in the config (the cache keys) do.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(int.Parse(args[1]));
            using var app = StartInSampleArea(server, args[0]);
            DownloadMaps(app, "streets");
            Driver.TapImage(app, "n_close_inv.png");
            // The aerial photo made the visible map: its tiles go to its own folder.
            Driver.TapImage(app, "icon_map.png");
            Driver.TapInRow<CheckboxButton>(app, "Aerial photo");
            Driver.TapImage(app, "n_close_inv.png");
            app.WaitFor(() => app.TopPage is MainPage && app.Map.Map.Layers.OfType<LayerTile>().Single().CacheFolder == "aerial", Driver.Wait);
            DownloadMaps(app, "aerial");

            // Another device added a hazard; the ticked theme brings it with the one seeded.
            string hazard = Guid.NewGuid().ToString();
            server.Features.Save("hazards", hazard, "<Hazards><Point xmlns=\"http://www.opengis.net/gml\"><pos>55.6762 12.5684</pos></Point></Hazards>");
            Driver.TapInRow<CheckboxButton>(app, "Hazards");
            app.Tap(StringResource.syncSelectedButton);
            app.WaitFor(() => Driver.RowOf(app, "Hazards").Children.OfType<Label>().Any(l => l.Text == "2" + StringResource.cacheSyncEndDownload), Driver.Wait);
            Assert.NotNull(DBManager.Instance.GetFeatureById(hazard + "+Hazards"));
        }, folder, port);

        // After a restart the config's map (the streets) is drawn from the cache until it is deleted.
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(int.Parse(args[1]));
            using var app = Driver.StartLoggedIn(server, args[0]);
            var place = new GeoCoordinateBox(new GeoCoordinate(55.676, 12.568), new GeoCoordinate(55.676, 12.568));
            var tile = TileRange.CreateAroundBoundingBox(place, 17).First();
            app.WaitFor(() => app.Map.TileSource(tile.X, tile.Y, 17).StartsWith(Path.Combine(Phone.AppFolder, "cache", "streets")), Driver.Wait);
            // The levels chosen (up to 17) were downloaded, none above them.
            var above = TileRange.CreateAroundBoundingBox(place, 18).First();
            Assert.StartsWith("http:", app.Map.TileSource(above.X, above.Y, 18));

            Driver.OpenMenu(app, StringResource.menuCache);
            Driver.TapText(app, StringResource.deleteCacheButton);
            app.WaitFor(() => app.Map.TileSource(tile.X, tile.Y, 17).StartsWith("http:"), Driver.Wait);
        }, folder, port);
    }

    [Fact]
    public void CleanerTrimsACacheOverItsSizeOldestFirst()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            var folder = Directory.CreateTempSubdirectory().FullName;
            var cache = Path.Combine(folder, "app", "cache", "streets");
            Directory.CreateDirectory(cache);
            void Tile(string name)
            {
                using var file = File.Create(Path.Combine(cache, name));
                file.SetLength(10 << 20);
            }
            foreach (var name in new[] { "old1", "old2", "old3" })
                Tile(name);
            using var app = Headless.Program.Start(folder, server.BaseUrl);
            // Eight newer tiles: 110 MB in all, 30 past the 80 MB the cleaner trims to.
            for (int i = 0; i < 8; i++)
                Tile("new" + i);

            app.WaitFor(() => Directory.GetFiles(cache).Length == 8, TimeSpan.FromSeconds(90));
            Assert.All(Directory.GetFiles(cache), f => Assert.StartsWith("new", Path.GetFileName(f)));
        });
    }
}
