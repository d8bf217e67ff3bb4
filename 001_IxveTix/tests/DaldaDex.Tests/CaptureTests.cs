/*
 * Drives the capture forms, the map drawing panel and the measuring tool end to end in a headless
 * app logged in to a local server, then reads the results back from the app's database and files.
 * Each UI test runs in its own process and starts through StartInPark, with the map and the GPS at
 * the sample park. It steers pages by tapping images and labels, and it waits on the visible tree
 * rather than sleeping. Most tests stop the server before the last OK, then check what
 * GetChangedFeatures returns. The last two tests call static helpers of DataCapturePage and
 * DrawLinePolygonPage directly, with no app.
 */
using System.Xml.Linq;
using DaldaDex.Localization;
using HeadlessPlatform;
using IxveTix;
using DaldaDex.Controls;
using IxveTix.Controls;
using OsmSharp.Math.Geo;
using Server;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>Jobs 10 to 16: data capture forms, driven on their pages.</summary>
[Collection("App")]
public class CaptureTests
{
    /// <summary>
    /// Map centre and GPS position at start; the form's Latitude and Longitude fields later show
    /// these values with six decimals, as 55.676200 and 12.568000.
    /// </summary>
    static readonly GeoCoordinate Park = new GeoCoordinate(55.6762, 12.5680);

    /// <summary>Logs in and shows the sample park at street zoom, with the phone's GPS there.</summary>
    static HeadlessApp StartInPark(LocalServer server)
    {
        var app = Driver.StartLoggedIn(server);
        // The altitude 12.5 given here is the value the first test finds saved as Z on a new tree.
        Driver.MoveGps(app, Park.Latitude, Park.Longitude, 12.5);
        // Zoom and centre are set inside OnUi, as every direct control access in these tests is.
        app.OnUi(() => { app.Map.MapZoom = 17; app.Map.MapCenter = Park; });
        return app;
    }

    /// <summary>
    /// Searches the navigation stack instead of TopPage, so it finds the main page even while a
    /// form is pushed over it; First throws if none is there.
    /// </summary>
    static MainPage MainPageOf(HeadlessApp app) => app.OnUi(() => app.Window.Page.Navigation.NavigationStack.OfType<MainPage>().First());

    /// <summary>The form on top once it shows the theme title.</summary>
    static DataCapturePage WaitForForm(HeadlessApp app, string title)
    {
        // A form counts as ready only once a Label with the theme name is in its tree, so a page
        // still being built, or one showing another theme, keeps the wait going.
        app.WaitFor(() => app.TopPage is DataCapturePage page && Driver.Tree(page).OfType<Label>().Any(l => l.Text == title), Driver.Wait);
        return (DataCapturePage)app.TopPage;
    }

    /// <summary>
    /// Feature.Data is XML whose first child node is the record, with one element per attribute;
    /// the cast assumes that node is an element.
    /// </summary>
    static XElement Data(Feature feature) => (XElement)XElement.Parse(feature.Data).FirstNode;

    [Fact]
    public void NewTreeWithEveryFieldTypeIsSavedForSyncAndShownOnTheMap()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = StartInPark(server);

            // Pin: a new feature of the selected theme; its theme can be switched and back.
            Driver.TapImage(app, "icon_pin.png");
            WaitForForm(app, "Trees");
            foreach (var theme in new[] { "Hazards", "Trees" })
            {
                // Each pick opens the theme list from the label showing the current theme. For
                // Hazards that label still reads Trees, and for Trees it reads Hazards, so the
                // form ends back on Trees.
                Driver.Pick(app, Driver.Label(app, theme == "Trees" ? "Hazards" : "Trees"), theme);
                WaitForForm(app, theme);
            }

            // The required tree id left empty is refused.
            app.Tap(StringResource.ok);
            // OK with the required field empty must show the required alert and colour that
            // field's label red, and the form must stay open.
            app.WaitFor(() => Driver.Shown(StringResource.dcRequiredAlert), Driver.Wait);
            Assert.Equal(Colors.Red, Driver.Label(app, "Tree id*").TextColor);

            app.OnUi(() =>
            {
                Driver.Field<Entry>(app, "Tree id*").Text = "T-100";
                Driver.Field<Entry>(app, "Height (m)").Text = "12";
                Driver.Field<DatePicker>(app, "Planted").Date = new DateTime(2020, 4, 1);
                Driver.Field<Editor>(app, "Remarks").Text = "Leaning";
            });
            Driver.Pick(app, Driver.Field<CustomListPicker>(app, "Species"), "Beech");
            // Two entries on a multi-select list are saved as their values joined by a semicolon,
            // "prune;fell".
            Driver.Pick(app, Driver.Field<CustomListPicker>(app, "Works needed"), "Prune", "Fell");
            // The place field is a DoubleListPicker holding two lists; their two picks are saved
            // as one value, "park-pond".
            var place = app.OnUi(() => Driver.Tree(app.TopPage).OfType<DoubleListPicker>().First().Children.OfType<CustomListPicker>().ToList());
            Driver.Pick(app, place[0], "Park");
            Driver.Pick(app, place[1], "Pond");
            // The form's only checkbox, saved as Protected "true".
            Driver.TapImage(app, "unchecked_checkbox.png");
            server.Stop();   // offline, so the saved feature stays as sync finds it
            app.Tap(StringResource.ok);

            // Saved for sync (Updated 3) with every value, and drawn on the map.
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);
            var tree = DBManager.Instance.GetChangedFeatures("Trees").Single();
            var data = Data(tree);
            // Condition "good", Source "app" and Owner "City parks" are never set by the test. Z
            // is the GPS altitude that StartInPark gave.
            Assert.Equal(new[] { "T-100", "12", "2020-04-01", "Leaning", "beech", "good", "prune;fell", "park-pond", "true", "app", "City parks", "12.5" },
                new[] { "TreeId", "Height", "Planted", "Remarks", "Species", "Condition", "Works", "Place", "Protected", "Source", "Owner", "Z" }.Select(n => data.Element(n).Value));
            Assert.True(DateTime.TryParse(data.Element("RecordDT").Value, out _));
            // The link carries the part of the feature id before the first '+'.
            Assert.StartsWith($"https://maps.fieldmaps.example?pid={tree.Id.Split('+')[0]}&data=", data.Element("g4mlink").Value);
            app.WaitFor(() => MainPageOf(app).CurrentPoiLayerList.First(l => l.ThemeName == "Trees").Pois.Any(p => p.Id == tree.Id), Driver.Wait);
        });
    }

    /// <summary>Waits until the feature near the place is drawn, then taps it.</summary>
    static void TapFeatureAt(HeadlessApp app, string theme, double lat, double lon)
    {
        var place = new GeoCoordinate(lat, lon);
        // The ?. with == true keeps waiting while the theme's layer is not yet in the list. A
        // point closer than 1 to the place counts as the feature.
        app.WaitFor(() => MainPageOf(app).CurrentPoiLayerList.FirstOrDefault(l => l.ThemeName == theme)?.Pois.Any(p => p.DistanceTo(place) < 1) == true, Driver.Wait);
        app.Map.Tap(place);
    }

    static DataCapturePage OpenFeatureAt(HeadlessApp app, string theme, double lat, double lon)
    {
        TapFeatureAt(app, theme, lat, lon);
        return WaitForForm(app, theme);
    }

    [Fact]
    public void FormExtrasCalculateFillRememberSendAndNavigate()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = StartInPark(server);

            // A new tree: terrain height, GPS accuracy and the server's centre are filled in.
            Driver.TapImage(app, "icon_pin.png");
            WaitForForm(app, "Trees");
            // The filled values appear after the form opens, so the test waits on Longitude before
            // reading the other three at once.
            app.WaitFor(() => Driver.Field<Entry>(app, "Longitude").Text == "12.568000", Driver.Wait);
            Assert.Equal(new[] { "23.48", "3.00", "55.676200" }, new[] { "Terrain height", "GPS accuracy", "Latitude" }.Select(t => Driver.Field<Entry>(app, t).Text));

            // Today and Get Z fill their fields.
            Driver.MoveGps(app, Park.Latitude, Park.Longitude, 20);
            app.Tap(StringResource.dcToday);
            app.Tap("Get Z");
            app.WaitFor(() => Driver.Field<Entry>(app, "GPS height").Text == "20.00", Driver.Wait);
            // StartsWith because the field may hold more than the date.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), Driver.Field<Entry>(app, "Last inspection").Text);

            // Values kept in memory slot 1 are restored on another tree.
            app.OnUi(() => Driver.Field<Entry>(app, "Tree id*").Text = "T-200");
            Driver.TapImage(app, "unchecked_checkbox.png");
            Driver.Pick(app, app.OnUi(() => Driver.Tree(app.TopPage).OfType<UserFilesButtonSave>().First()), "Save in memory 1");
            // Cancel leaves this new tree unsaved; memory slot 1 must outlive the form.
            app.Tap(StringResource.cancel);
            // Another sample tree, where the slot is restored.
            OpenFeatureAt(app, "Trees", 55.67588, 12.56902);
            Driver.Pick(app, app.OnUi(() => Driver.Tree(app.TopPage).OfType<UserFilesButtonLoad>().First()), "Restore from memory 1");
            // Both the text field and the checkbox must come back from the slot.
            app.WaitFor(() => Driver.Field<Entry>(app, "Tree id*").Text == "T-200" && Driver.Tree(app.TopPage).OfType<CheckboxButton>().Single().Checked, Driver.Wait);

            // Sent by e-mail through the server once the user's e-mail is known; shown in the maps app.
            Driver.TapImage(app, "n_dc_mail.png");
            // With no e-mail set for the user, the first tap only shows the validation alert.
            app.WaitFor(() => Driver.Shown(StringResource.dcEmailValidationAlert), Driver.Wait);
            IxveTix.Helpers.GlobalStorage.Settings.Email = "free@example.com";
            Driver.TapImage(app, "n_dc_mail.png");
            // The send dialog is a CommunityToolkit Popup hosted in a ContentPage on top.
            app.WaitFor(() => app.TopPage is ContentPage { Content: CommunityToolkit.Maui.Views.Popup }, Driver.Wait);
            app.Type(StringResource.sendMailTo, "boss@example.com");
            app.Tap(StringResource.ok);
            app.WaitFor(() => server.FeatureMails.Any(m => m.Contains("boss@example.com")), Driver.Wait);
            Driver.TapImage(app, "n_dc_navigate.png");
            // The navigate button logs the position of the open tree, the one tapped at 55.67588,
            // 12.56902.
            Assert.Contains("maps app: 55.67588,12.56902", Screen.Log);
        });
    }

    [Fact]
    public void EditingATreeChangesItAndDeletingItAsksAndTakesItOffTheMap()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = StartInPark(server);
            // The sample tree at this place has the id T-001, which the check below expects to
            // keep.
            OpenFeatureAt(app, "Trees", 55.67630, 12.56780);
            server.Stop();   // offline, so the changes stay as sync finds them

            app.OnUi(() => Driver.Field<Entry>(app, "Height (m)").Text = "15");
            app.Tap(StringResource.ok);
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);
            var tree = DBManager.Instance.GetChangedFeatures("Trees").Single();
            // Only Height was changed; the id comes through unchanged.
            Assert.Equal(("T-001", "15"), (Data(tree).Element("TreeId").Value, Data(tree).Element("Height").Value));

            OpenFeatureAt(app, "Trees", 55.67630, 12.56780);
            Driver.TapImage(app, "n_dc_clean.png");
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);
            Assert.Contains(Screen.Log, l => l.Contains(StringResource.dcDeleteConfirm));
            // The deleted tree is kept in the database with Updated 2, not removed, while the map
            // drops it.
            Assert.Equal(2, DBManager.Instance.GetFeatureById(tree.Id).Updated);
            app.WaitFor(() => !MainPageOf(app).CurrentPoiLayerList.First(l => l.ThemeName == "Trees").Pois.Any(p => p.Id == tree.Id), Driver.Wait);
        });
    }

    [Fact]
    public void MultiEditSetsOneValueOnEverySelectedTree()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = StartInPark(server);
            Driver.TapImage(app, "icon_menu.png");
            app.WaitFor(() => Driver.Tree(app.TopPage).OfType<Label>().Any(l => l.Text == StringResource.menuMultiEdit), Driver.Wait);
            app.Tap(StringResource.menuMultiEdit);
            app.Tap(StringResource.dcSelect);
            TapFeatureAt(app, "Trees", 55.67630, 12.56780);
            TapFeatureAt(app, "Trees", 55.67588, 12.56902);
            // Waits for the counter to read 2, so both taps were registered before confirming.
            app.WaitFor(() => Driver.Label(app, "Selected: 2") != null, Driver.Wait);
            app.Tap("ok");
            WaitForForm(app, "Trees");
            server.Stop();

            // Only Condition is set. Each tree keeps its own TreeId, so multi-edit writes just the
            // touched field.
            Driver.Pick(app, Driver.Field<CustomListPicker>(app, "Condition"), "Dead");
            app.Tap(StringResource.ok);
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);
            var trees = DBManager.Instance.GetChangedFeatures("Trees").Select(Data).ToList();
            // Order sorts the joined strings, so the check does not rest on the order
            // GetChangedFeatures returns.
            Assert.Equal(new[] { "T-001 dead", "T-002 dead" }, trees.Select(t => t.Element("TreeId").Value + " " + t.Element("Condition").Value).Order());
        });
    }

    [Fact]
    public void PhotosAreTakenPickedShownRetakenDeletedDrawnOnAndListedForSync()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            // A 400 by 300 JPEG is stored on the server for the sample tree before the app starts,
            // so opening that tree fetches it.
            using (var serverPicture = new SkiaSharp.SKBitmap(400, 300))
                server.Features.SaveImage("trees", "5b1c0d1e-0001-4a00-8000-000000000001", 0, serverPicture.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90).ToArray());
            using var app = StartInPark(server);

            // A tree with a picture on the server shows its thumbnail, fetched from getimg.ashx.
            OpenFeatureAt(app, "Trees", 55.67630, 12.56780);
            // Counts the ImageButtons on the top page; the test treats each one as a photo.
            int Photos() => app.OnUi(() => Driver.Tree(app.TopPage).OfType<ImageButton>().Count());
            // Also waits for the ActivityIndicator to go, so the download is done before the
            // thumbnail file is read.
            app.WaitFor(() => Photos() == 1 && !Driver.Tree(app.TopPage).OfType<ActivityIndicator>().Any(), Driver.Wait);
            // The single file in thumb is the server picture at half size, 200 by 150.
            using (var thumbnail = SkiaSharp.SKBitmap.Decode(Directory.GetFiles(Path.Combine(Phone.AppFolder, "thumb")).Single()))
                Assert.Equal((200, 150), (thumbnail.Width, thumbnail.Height));
            app.Tap(StringResource.cancel);

            Driver.TapImage(app, "icon_pin.png");
            var form = WaitForForm(app, "Trees");
            app.OnUi(() => Driver.Field<Entry>(app, "Tree id*").Text = "T-300");

            // One from the camera, one from the album.
            Answers.Enqueue(StringResource.dcImagePhoto);
            Driver.TapImage(app, "n_dc_photo.png");
            app.WaitFor(() => Photos() == 1, Driver.Wait);
            Answers.Enqueue(StringResource.dcImageAlbum);
            Driver.TapImage(app, "n_dc_photo_bottom.png");
            app.WaitFor(() => Photos() == 2, Driver.Wait);

            // Full size: the first is retaken, the second deleted.
            app.OnUi(() => Driver.TapOn(((Layout)Driver.Tree(form).OfType<ImageButton>().First().Parent).Children.OfType<Image>().First()));
            app.WaitFor(() => app.TopPage is FullImagePage, Driver.Wait);
            Answers.Enqueue(StringResource.dcImagePhoto);
            app.Tap("Retake");
            // A retake is seen as a second "camera:" line in the log.
            app.WaitFor(() => Screen.Log.Count(l => l.StartsWith("camera:")) == 2, Driver.Wait);
            app.Back();
            // Last is the album photo, the one deleted.
            app.OnUi(() => Driver.TapOn(((Layout)Driver.Tree(form).OfType<ImageButton>().Last().Parent).Children.OfType<Image>().First()));
            app.WaitFor(() => app.TopPage is FullImagePage, Driver.Wait);
            app.Tap(StringResource.delete);
            // Back on the same form instance, with one photo left.
            app.WaitFor(() => app.TopPage == form && Photos() == 1, Driver.Wait);

            // A stroke drawn on the photo makes a new picture.
            Driver.TapImage(app, "n_menu_editmulti.png");
            // Waits until the drawing page has the photo as its background.
            app.WaitFor(() => Driver.Tree(app.TopPage).OfType<GraphicsView>().SingleOrDefault()?.Drawable is DrawingPageDrawable { BackgroundImage: not null }, Driver.Wait);
            var pan = app.OnUi(() => Driver.Tree(app.TopPage).OfType<GestureRecognizerView.MAUI.GestureRecognizerView>().Single());
            app.OnUi(() =>
            {
                // A pan starting at (10, 10) and moving 100 right and 60 down draws a stroke to
                // (110, 70).
                pan.SendPan(new() { Status = GestureRecognizerView.MAUI.GestureRecognizerStatus.Started, Pointers = [new() { StartPoint = new Microsoft.Maui.Graphics.Point(10, 10) }] });
                pan.SendPan(new() { Status = GestureRecognizerView.MAUI.GestureRecognizerStatus.Running, TotalX = 100, TotalY = 60 });
                pan.SendPan(new() { Status = GestureRecognizerView.MAUI.GestureRecognizerStatus.Ended });
            });
            Driver.TapImage(app, "check_black.png");
            app.WaitFor(() => app.TopPage == form, Driver.Wait);
            server.Stop();
            app.Tap(StringResource.ok);
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);

            var tree = DBManager.Instance.GetChangedFeatures("Trees").Single();
            // The imageItems file under img and the feature id lists the feature's pictures; only
            // the drawn-on photo is left.
            var items = XElement.Load(Path.Combine(Phone.AppFolder, "img", tree.Id, "imageItems")).Elements().ToList();
            Assert.Single(items);
            // Update 3, the same mark new features get when saved for sync.
            Assert.Equal("3", items[0].Element("Update").Value);
            using var picture = SkiaSharp.SKBitmap.Decode(Path.Combine(Phone.AppFolder, items[0].Element("Url").Value.Replace('\\', '/')));
            Assert.Equal((320, 240), (picture.Width, picture.Height));
            // Pixel (62, 41) lies on the stroke, because y = 10 + (62 − 10) × 60 / 100 ≈ 41. Pixel
            // (300, 200) is far from the stroke, so its green stays high.
            Assert.True(picture.GetPixel(62, 41).Green < 64 && picture.GetPixel(300, 200).Green > 100, "the stroke is on the photo");
        });
    }

    /// <summary>The screen point where the map shows the place.</summary>
    static (double X, double Y) At(HeadlessApp app, double lat, double lon) => app.OnUi(() =>
    {
        // GeoToScreenPoint returns x, then y.
        var p = app.Map.GeoToScreenPoint(new GeoCoordinate(lat, lon));
        return (p[0], p[1]);
    });

    /// <summary>The map is moved to the place and its centre added as a vertex.</summary>
    static void AddCentre(HeadlessApp app, double lat, double lon)
    {
        // The centre is set first, so the button adds this place as the vertex.
        app.OnUi(() => app.Map.MapCenter = new GeoCoordinate(lat, lon));
        Driver.TapImage(app, "n_mesure_center.png");
    }

    /// <summary>
    /// A GML ring lists numbers in pairs here, so ten numbers make five positions; an odd count
    /// rounds down.
    /// </summary>
    static int Positions(XElement ring) => ring.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length / 2;

    [Fact]
    public void LinesAndPolygonsAreDrawnEditedMeasuredAndSaved()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = StartInPark(server);

            // Measure: a line from the map centre and the GPS, its length on OK.
            Driver.TapImage(app, "icon_menu.png");
            app.WaitFor(() => Driver.Label(app, StringResource.menuMeasure) != null, Driver.Wait);
            app.Tap(StringResource.menuMeasure);
            // The line runs from 12.5710 to the GPS at 12.5735 along 55.6750. 0.0025 degrees of
            // longitude at about 55.7° north is about 157 m, the figure the alert must show.
            AddCentre(app, 55.6750, 12.5710);
            Driver.MoveGps(app, 55.6750, 12.5735);
            Driver.TapImage(app, "icon_gps.png");
            app.Tap(StringResource.ok);
            app.WaitFor(() => Screen.Log.Any(l => l.StartsWith("alert: ") && l.Contains("| 157m")), Driver.Wait);

            // A new parcel: corners from the map centre and the GPS, one moved, one inserted, one deleted, and a hole.
            Driver.TapImage(app, "icon_pin.png");
            WaitForForm(app, "Trees");
            // Parcels is a polygon theme, so choosing it leaves the form for the map drawing
            // panel, titled dlpTitle.
            Driver.Pick(app, Driver.Label(app, "Trees"), "Parcels");
            app.WaitFor(() => app.TopPage is MainPage && Driver.Label(app, StringResource.dlpTitle) != null, Driver.Wait);
            // Hole mode ends when the type changes: a line takes the map centre, then back to polygon.
            Driver.TapImage(app, "glyphicons97vectorpathpolygon.png");
            app.Tap(StringResource.dlpLine);
            AddCentre(app, 55.6750, 12.5710);
            app.Tap(StringResource.dlpPolygon);
            // The corners are: the centre at (55.6750, 12.5710), the GPS at (55.6750, 12.5735),
            // then (55.6735, 12.5740) and (55.6735, 12.5710).
            AddCentre(app, 55.6750, 12.5710);
            Driver.TapImage(app, "icon_gps.png");
            AddCentre(app, 55.6735, 12.5740);
            AddCentre(app, 55.6735, 12.5710);
            app.OnUi(() => app.Map.MapCenter = new GeoCoordinate(55.67425, 12.57225));
            Driver.TapImage(app, "n_mesure_path_line.png");
            var (fromX, fromY) = At(app, 55.6735, 12.5740);
            var (toX, toY) = At(app, 55.6735, 12.5735);
            // Moves the third corner west to (55.6735, 12.5735).
            app.Map.Drag(fromX, fromY, toX, toY);
            Driver.TapImage(app, "icon_insert_point.png");
            var (midX, midY) = At(app, 55.6750, 12.57225);
            // Inserts a point on the first edge, halfway at 12.57225.
            app.Map.Tap(midX, midY);
            Driver.TapImage(app, "n_mesure_remove.png");
            var (cornerX, cornerY) = At(app, 55.6735, 12.5710);
            // Removes the fourth corner. That leaves four corners, three of them on 55.6750: a
            // right triangle 157 m east by 167 m south.
            app.Map.Tap(cornerX, cornerY);
            Driver.TapImage(app, "n_mesure_path_line_s.png");
            // Hole mode left without a point adds no hole.
            Driver.TapImage(app, "glyphicons97vectorpathpolygon.png");
            Driver.TapImage(app, "glyphicons97vectorpathpolygons.png");
            Driver.TapImage(app, "glyphicons97vectorpathpolygon.png");
            // Three hole corners added at the map centre.
            AddCentre(app, 55.6745, 12.5718);
            AddCentre(app, 55.6745, 12.5725);
            AddCentre(app, 55.6741, 12.5725);
            // The perimeter is about 157 + 167 + 229 ≈ 552 m. The area is about 0.013 km², shown
            // with two decimals as 0.01.
            Assert.Equal("552m  0.01km2", Driver.Label(app, "552m  0.01km2").Text);
            app.Tap(StringResource.ok);

            // The form computes the area; saved, the parcel holds its corners and hole, closed once, also when saved again.
            WaitForForm(app, "Parcels");
            app.WaitFor(() => Driver.Field<Entry>(app, "Area (m2)").Text?.Length > 0, Driver.Wait);
            // Half of 157 m × 167 m is about 13,100 m², inside the accepted range.
            Assert.InRange(double.Parse(Driver.Field<Entry>(app, "Area (m2)").Text), 12800, 13400);
            app.OnUi(() => Driver.Field<Entry>(app, "Parcel no.*").Text = "P-9");
            server.Stop();
            for (int save = 0; save < 2; save++)
            {
                if (save == 1)
                    OpenFeatureAt(app, "Parcels", 55.67425, 12.5735);
                app.Tap(StringResource.ok);
                app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);
                var polygon = Data(DBManager.Instance.GetChangedFeatures("Parcels").Single()).Elements().First();
                // Exterior 5 is the four corners plus the first repeated once. Interior 4 is the
                // three hole corners plus their closing one. Getting the same counts after the
                // second save shows that saving again adds no extra closing position.
                Assert.Equal((5, 4), (Positions(polygon.Descendants().First(e => e.Name.LocalName == "exterior")), Positions(polygon.Descendants().First(e => e.Name.LocalName == "interior"))));
            }
        });
    }

    [Fact]
    public void FrontPageFormSavesPointsAtTheMapCentreAndThePathLineThroughThem()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = StartInPark(server);

            // Map settings: Observations, a front-page form, becomes the selected theme instead of Trees.
            Driver.TapImage(app, "icon_map.png");
            app.WaitFor(() => app.TopPage is MapSettingPage, Driver.Wait);
            foreach (var theme in new[] { "Trees", "Observations" })
                app.OnUi(() => Driver.TapOn(((Layout)Driver.Label(app, theme).Parent).Children.OfType<DaldaDex.Controls.RadioButton>().Single()));
            Driver.TapImage(app, "n_close_inv.png");
            // Count* on the main page shows that the front-page form panel is up.
            app.WaitFor(() => app.TopPage is MainPage && Driver.Label(app, "Count*") != null, Driver.Wait);
            server.Stop();

            // Two observations at the map centre; the line through them is ended. In one go, since the
            // panel is built anew once the map icons are loaded.
            app.OnUi(() =>
            {
                Driver.Field<Editor>(app, "Note").Text = "Pair by the pond";
                foreach (var (lat, lon) in new[] { (55.6762, 12.568), (55.6766, 12.569) })
                {
                    app.Map.MapCenter = new GeoCoordinate(lat, lon);
                    // Each save takes the map centre as the observation's position.
                    app.Tap(StringResource.verifySave);
                }
                app.Tap("End line");
            });

            var points = DBManager.Instance.GetChangedFeatures("Observations").Select(Data).ToList();
            Assert.Equal(new[] { "55.6762 12.568 bird 1 Pair by the pond", "55.6766 12.569 bird 1 Pair by the pond" },
                points.Select(p => string.Join(" ", p.Elements().First().Value, p.Element("Kind").Value, p.Element("Count").Value, p.Element("Note").Value)).Order());
            var path = Data(DBManager.Instance.GetChangedFeatures("Paths").Single());
            // The path holds both points in save order; Trim removes surrounding whitespace from
            // the position list.
            Assert.Equal("55.6762 12.568 55.6766 12.569 bird Pair by the pond", string.Join(" ", path.Elements().First().Value.Trim(), path.Element("Kind").Value, path.Element("Note").Value));
        });
    }

    /// <summary>What a field saves: a decimal point in numbers, blanks for untouched fields in multi-edit, a value the list lacks.</summary>
    [Fact]
    public void FieldValuesAsTheFormSavesThem()
    {
        // GetValueOfControl reads a view wrapped with the name "f"; multiEdit switches to the
        // multi-edit rules.
        static string Value(View view, bool multiEdit = false) => DataCapturePage.GetValueOfControl(new("f", view), multiEdit);
        // The Entry's comma becomes a point, while the Editor's text is kept as typed.
        Assert.Equal(("12.5", "Hill, north"), (Value(new Entry { Text = "12,5" }), Value(new Editor { Text = "Hill, north" })));
        // In multi-edit a checked box still yields "", so fields left alone overwrite nothing.
        Assert.Equal(("true", ""), (Value(new CheckboxButton { Checked = true }), Value(new CheckboxButton { Checked = true }, true)));
        Assert.Equal(("2020-04-01", ""), (Value(new CustomDatePicker { Date = new DateTime(2020, 4, 1) }), Value(new CustomDatePicker(), true)));
        // A list with no items returns NotValidValue, "old". Selected items join their Value, not
        // their Title, with ';'.
        Assert.Equal(("old", "prune;fell"), (Value(new CustomListPicker { ItemSourse = [], NotValidValue = "old" }),
            Value(new CustomListPicker { SelectedItems = [new DCCustomPickerItem { Title = "Prune", Value = "prune" }, new DCCustomPickerItem { Title = "Fell", Value = "fell" }] })));
    }

    /// <summary>Rings are written closed once, 3D only when every corner has a height; area and length read back from the GML.</summary>
    [Fact]
    public void GeometryIsWrittenAsGmlAndMeasuredFromIt()
    {
        // Three corners, each with a height.
        var corners = new List<GeoCoordinate3d> { new(55.675, 12.571, 3), new(55.675, 12.5735, 4), new(55.6735, 12.5735, 5) };
        var ring = XElement.Parse(DrawLinePolygonPage.GetGmlLinearRing(corners, false));
        // srsDimension 3, and 12 numbers make 4 positions × 3: the three corners and the first
        // again.
        Assert.Equal(("3", 12), (ring.Attribute("srsDimension").Value, ring.Value.Split(' ').Length));
        // Counter-clockwise as drawn (east, then north), a ring keeps its order.
        var counterClockwise = XElement.Parse(DrawLinePolygonPage.GetGmlLinearRing([new(55.675, 12.571), new(55.675, 12.5735), new(55.6765, 12.5735)], false));
        // The first two corners stay in drawn order.
        Assert.StartsWith("55.675 12.571 55.675 12.5735 ", counterClockwise.Value);
        corners.Add(new(55.6735, 12.571));
        var polygon = $"<Polygon xmlns=\"http://www.opengis.net/gml\" srsDimension=\"2\"><exterior>{DrawLinePolygonPage.GetGmlLinearRing(corners, false)}</exterior></Polygon>";
        // The four corners make a rectangle about 167 m by 157 m, about 26,200 m².
        Assert.InRange(DrawLinePolygonPage.GetPolygonAriaFromGml(polygon), 26000, 26600);
        // With true the expected length fits 157 + 167 + 157 ≈ 481 m, three sides, not the 648 m
        // of the closed loop.
        Assert.InRange(DrawLinePolygonPage.GetLineLengthFromGml(DrawLinePolygonPage.GetGmlLinearRing(corners, true)), 475, 485);
    }
}
