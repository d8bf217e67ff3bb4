/*
 * Saves Feature rows through DBManager.Instance over SQLite and reads them back by theme,
 * rectangle, id, state and list order, each test under a random theme of its own. Updated serves
 * as the row state here: 1 is listed normally, 3 is returned as changed and 2 as deleted. One test
 * turns a TXTCSV answer from LocalServer into features, and the list test closes and reopens the
 * database midway.
 */
using System.Xml.Linq;
using HeadlessPlatform;
using IxveTix;
using Microsoft.Maui.Controls;
using OsmSharp.Math.Geo;
using Server;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>
/// Issue 4: the data rules that sync, list view and search rest on, through the app's DBManager
/// and Feature over the platform's SQLite, without starting the app. Each test has themes of its
/// own in the one database.
/// </summary>
public class DataTests
{
    /// <summary>
    /// GML namespace with EPSG 4326, whose axis order is latitude then longitude, matching the "lat
    /// lon" that Point writes in pos.
    /// </summary>
    const string Gml = "xmlns=\"http://www.opengis.net/gml\" srsName=\"urn:ogc:def:crs:EPSG::4326\"";

    /// <summary>
    /// Runs once for the class, so all tests share this temporary folder and its one database and
    /// are kept apart only by their themes.
    /// </summary>
    static DataTests()
    {
        Phone.DataFolder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Phone.AppFolder);
        DependencyService.RegisterSingleton<ISQLite>(new Sqlite());
    }

    /// <summary>
    /// The letter prefix keeps the name valid as an XML element name, which Point uses it as, since
    /// a Guid in N format may start with a digit.
    /// </summary>
    static string NewTheme() => "T" + Guid.NewGuid().ToString("N");

    /// <summary>A point feature as the data capture form saves it.</summary>
    static Feature Point(string theme, double lat, double lon, int updated, string attributes = "")
    {
        // Invariant formatting keeps a decimal point in pos whatever the machine's culture.
        var position = FormattableString.Invariant($"<Point {Gml}><pos>{lat} {lon}</pos></Point>");
        return new Feature
        {
            Id = Guid.NewGuid() + "+" + theme, Theme = theme, GeoType = 1, Position = position, Updated = updated, LatMin = lat, LatMax = lat, LonMin = lon, LonMax = lon,
            Data = $"<gml:featureMember xmlns:gml=\"http://www.opengis.net/gml\"><{theme}>{position}{attributes}</{theme}></gml:featureMember>",
        };
    }

    [Fact]
    public void ASavedFeatureIsFoundByThemeRectangleAndIdAndListedByItsState()
    {
        string theme = NewTheme();
        var db = DBManager.Instance;
        var synced = Point(theme, 55.676, 12.568, 1);
        var changed = Point(theme, 55.678, 12.570, 3, "<Note>changed</Note>");
        var deleted = Point(theme, 55.676, 12.568, 2);
        db.InsertOrUpdateFeatureList(new List<Feature> { synced, changed, deleted }, true);

        // The deleted row (state 2) is not listed by theme, and an unknown theme gives an empty
        // list.
        Assert.Equal(new[] { synced.Id, changed.Id }.Order(), db.SelectFeauresByTheme(theme).Select(f => f.Id).Order());
        Assert.Empty(db.SelectFeauresByTheme(NewTheme()));
        // The box spans 55.675-55.677 by 12.567-12.569. Synced (55.676, 12.568) lies inside and
        // changed (55.678, 12.570) outside. Deleted lies inside but is excluded by its state, so
        // exactly one row matches.
        var box = new GeoCoordinateBox(new GeoCoordinate(55.675, 12.567), new GeoCoordinate(55.677, 12.569));
        Assert.Equal(synced.Id, db.SelectFeauresByRect(theme, box).Single().Id);
        Assert.Equal(changed.Data, db.GetFeatureById(changed.Id).Data);
        Assert.Equal(changed.Id, db.GetChangedFeatures(theme).Single().Id);
        Assert.Equal(deleted.Id, db.GetDeletedFeatures(theme).Single().Id);
        // Removal goes by ServerId and theme while the check reads by Id, so both must reach the
        // same row for the null result.
        db.DeleteFeature(synced.ServerId, theme);
        Assert.Null(db.GetFeatureById(synced.Id));
    }

    /// <summary>
    /// A locally changed (3) or deleted (2) row survives a download without override; only with
    /// override true does the downloaded state-1 copy replace it.
    /// </summary>
    [Theory]
    [InlineData(3, false, "local")]
    [InlineData(2, false, "local")]
    [InlineData(3, true, "server")]
    public void ADownloadKeepsALocalChangeUnlessItOverridesChanges(int localState, bool overrideChanges, string kept)
    {
        string theme = NewTheme();
        var local = Point(theme, 55.676, 12.568, localState, "<Note>local</Note>");
        DBManager.Instance.InsertOrUpdateFeature(local);
        var downloaded = Point(theme, 55.676, 12.568, 1, "<Note>server</Note>");
        downloaded.Id = local.Id;

        DBManager.Instance.InsertOrUpdateFeatureList(new List<Feature> { downloaded }, overrideChanges);

        Assert.Contains($"<Note>{kept}</Note>", DBManager.Instance.GetFeatureById(local.Id).Data);
    }

    [Fact]
    public async Task ATxtCsvDownloadBecomesFeaturesWithTheirGeometryTypeBoxAndAttributes()
    {
        using var server = LocalServer.Start(0);
        ServiceUrls.Override = server.BaseUrl;
        // x at 10, 10 lies outside the requested box (12.5-12.6 by 55.6-55.7) and must be absent;
        // p has a third coordinate and escaped text with a newline.
        server.Features.Save("t", "p", $"<T><Point {Gml} srsDimension=\"3\"><pos>55.676 12.568 7.5</pos></Point><Note>a &amp; b\nnext</Note></T>");
        server.Features.Save("t", "l", $"<T><LineString {Gml} srsDimension=\"2\"><posList>55.676 12.568 55.677 12.57</posList></LineString><Note /></T>");
        server.Features.Save("t", "a", $"<T><Polygon {Gml} srsDimension=\"2\"><exterior><LinearRing><posList>55.675 12.567 55.675 12.569 55.677 12.569 55.675 12.567</posList></LinearRing></exterior></Polygon></T>");
        server.Features.Save("t", "x", $"<T><Point {Gml} srsDimension=\"2\"><pos>10 10</pos></Point></T>");

        var response = await new GeoDropBoxSoapLient().GetFeaturesSinceDatePagging("demo", "demo", "t", "TXTCSV", 4326, 12.5, 55.6, 12.6, 55.7, "2001-01-01", 10000, 0);
        var features = Feature.ParseCsvList(response, "Local").ToDictionary(f => f.ServerId);

        Assert.Equal(new[] { "a", "l", "p" }, features.Keys.Order());
        // Parsing takes the theme from the argument rather than the server's T element, builds Id
        // from ServerId and marks each feature state 1.
        Assert.All(features.Values, f => Assert.Equal((f.ServerId + "+Local", "Local", 1), (f.Id, f.Theme, f.Updated)));
        Assert.Equal(new[] { 1.0, 55.676, 55.676, 12.568, 12.568 }, Shape(features["p"]));
        Assert.Equal(new[] { 2.0, 55.676, 55.677, 12.568, 12.57 }, Shape(features["l"]));
        Assert.Equal(new[] { 3.0, 55.675, 55.677, 12.567, 12.569 }, Shape(features["a"]));
        Assert.Equal("a & b\nnext", XElement.Parse(features["p"].Data).Element("Local").Element("Note").Value);
    }

    static double[] Shape(Feature f) => new[] { f.GeoType, f.LatMin, f.LatMax, f.LonMin, f.LonMax };

    [Fact]
    public void TheListOrderSurvivesReorderingAndAReopenedDatabase()
    {
        string theme = NewTheme();
        var tasks = new[] { "open", "started", "done", "open" }.Select(s => Point(theme, 55.676, 12.568, 1, $"<Status>{s}</Status>")).ToList();
        DBManager.Instance.InsertOrUpdateFeatureList(tasks, true);
        DBManager.Instance.saveOrder(tasks);
        var filter = new Configuration(File.ReadAllText(Path.Combine(LocalServer.DefaultDataFolder, "listview.xml"))).BuildSqlFilter("Tasks");
        // The Tasks filter from listview.xml drops the done task, leaving indices 0, 1 and 3 in
        // saved order.
        Assert.Equal(new[] { tasks[0].Id, tasks[1].Id, tasks[3].Id }, DBManager.Instance.GetListViewFeatures(theme, filter).Select(f => f.Id));

        // The last row moved up, as the list's arrow does it: the two rows swap places.
        DBManager.Instance.UpdateListOrder(tasks[3].Id, 1);
        DBManager.Instance.UpdateListOrder(tasks[1].Id, 2);
        // After Close, the next Instance access works on the database anew, so the order read
        // later comes from storage.
        DBManager.Close();
        var added = Point(theme, 55.676, 12.568, 1, "<Status>open</Status>");
        DBManager.Instance.InsertOrUpdateFeature(added);
        // The added row has no position yet; FillListOrder gives it a place after the ordered
        // ones.
        DBManager.Instance.FillListOrder(DBManager.Instance.GetListViewFeatures(theme, filter));

        Assert.Equal(new[] { tasks[0].Id, tasks[3].Id, tasks[1].Id, added.Id }, DBManager.Instance.GetListViewFeatures(theme, filter).Select(f => f.Id));
    }
}
