/*
 * Checks the app's shapes parsed from GML (Point, Polygon, and Line for anything else) for
 * envelopes, tap-box hits and distances in metres. It also checks tile ranges for a box at a zoom
 * level, and a MapLayer drawing the seeded pipes with the config's styles. The drawing test sets
 * GlobalStorage.Config and the phone folder inside HeadlessApp.RunInOwnProcess, while the other
 * tests need no app state.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HeadlessPlatform;
using IxveTix;
using IxveTix.Helpers;
using OsmSharp.Math.Geo;
using OsmSharp.Osm.Tiles;
using OsmSharp.UI.Map.Layers;
using Server;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>
/// The app's geometry on the map library stand-in: GML parsing, hit boxes, distances for the
/// alarm, drawing with the config's styles and the tile ranges of the offline download.
/// </summary>
public class GeometryTests
{
    /// <summary>
    /// No srsName here, only a 2D dimension, so each pos and posList holds lat lon pairs.
    /// </summary>
    const string Gml = "xmlns=\"http://www.opengis.net/gml\" srsDimension=\"2\"";

    /// <summary>A metre in degrees of latitude.</summary>
    const double Metre = 1 / 111194.93;

    /// <summary>
    /// Chosen by the root's local name, so LineString, MultiCurve and any other root become a Line.
    /// </summary>
    static Poi Parse(string gml)
    {
        var element = XElement.Parse(gml);
        return element.Name.LocalName switch
        {
            "Point" => new IxveTix.Point(element),
            "Polygon" => new Polygon(element),
            _ => new Line(element),
        };
    }

    /// <summary>
    /// The cases cover a point, a line, a two-part MultiCurve, a polygon whose interior ring lies
    /// inside its exterior, and the older outerBoundaryIs form with comma-separated coordinates.
    /// Each gives the extent of its outer shape.
    /// </summary>
    [Theory]
    [InlineData($"<Point {Gml}><pos>55.676 12.568</pos></Point>", 55.676, 12.568, 55.676, 12.568)]
    [InlineData($"<LineString {Gml}><posList>55.675 12.566 55.676 12.568 55.677 12.567</posList></LineString>", 55.675, 12.566, 55.677, 12.568)]
    [InlineData($"<MultiCurve {Gml}><curveMember><LineString><posList>55.675 12.566 55.676 12.567</posList></LineString></curveMember>"
        + "<curveMember><LineString><posList>55.677 12.569 55.678 12.570</posList></LineString></curveMember></MultiCurve>", 55.675, 12.566, 55.678, 12.570)]
    [InlineData($"<Polygon {Gml}><exterior><LinearRing><posList>55.675 12.566 55.675 12.568 55.677 12.568 55.677 12.566 55.675 12.566</posList></LinearRing></exterior>"
        + "<interior><LinearRing><posList>55.6755 12.5665 55.6755 12.567 55.676 12.567 55.6755 12.5665</posList></LinearRing></interior></Polygon>", 55.675, 12.566, 55.677, 12.568)]
    [InlineData($"<Polygon {Gml}><outerBoundaryIs><LinearRing><coordinates>55.675,12.566 55.675,12.568 55.677,12.568 55.675,12.566</coordinates></LinearRing></outerBoundaryIs></Polygon>", 55.675, 12.566, 55.677, 12.568)]
    public void GmlGivesTheEnvelopeAndATapBoxOnTheShapeHitsItButOneBesideDoesNot(string gml, double minLat, double minLon, double maxLat, double maxLon)
    {
        var poi = Parse(gml);

        var envelope = poi.GetEnvelope();
        Assert.Equal((minLat, minLon, maxLat, maxLon), (envelope.MinLat, envelope.MinLon, envelope.MaxLat, envelope.MaxLon));
        // A tap box around the last position written, and the same box east of the envelope.
        var numbers = Regex.Matches(gml, @"\d+\.\d+").Select(m => double.Parse(m.Value, Utils.EnCulture)).TakeLast(2).ToArray();
        // A square 0.0002 degrees on a side, centred on the given position.
        GeoCoordinateBox Box(double lat, double lon) => new GeoCoordinateBox(new GeoCoordinate(lat - 0.0001, lon - 0.0001), new GeoCoordinate(lat + 0.0001, lon + 0.0001));
        // The regex takes only numbers with a decimal point, so srsDimension's 2 is skipped. For
        // the polygon with a hole, the last pair is the interior ring's closing point 55.6755,
        // 12.5665, which still lies on the shape.
        Assert.True(poi.IntersectsWithRect(Box(numbers[0], numbers[1])));
        // A box 0.01 degrees east of maxLon is far beyond its 0.0001 half-width, so no shape may
        // reach it.
        Assert.False(poi.IntersectsWithRect(Box(envelope.Center.Latitude, maxLon + 0.01)));
    }

    /// <summary>
    /// Expected metres are built back into coordinates, as with 25 m north of the point, which is
    /// 55.676 + 25 * Metre.
    /// </summary>
    [Theory]
    [InlineData($"<Point {Gml}><pos>55.676 12.568</pos></Point>", 55.676 + 25 * Metre, 12.568, 25)]
    // 100 m north of the middle of an east-west line, and 50 m east past its end.
    [InlineData($"<LineString {Gml}><posList>55.676 12.566 55.676 12.570</posList></LineString>", 55.676 + 100 * Metre, 12.568, 100)]
    [InlineData($"<LineString {Gml}><posList>55.676 12.566 55.676 12.570</posList></LineString>", 55.676, 12.570 + 50 * Metre / 0.56387, 50)]
    // Inside a polygon counts as -1 (always near); outside, the distance to the nearest edge.
    [InlineData($"<Polygon {Gml}><exterior><LinearRing><posList>55.675 12.566 55.675 12.568 55.677 12.568 55.677 12.566 55.675 12.566</posList></LinearRing></exterior></Polygon>", 55.676, 12.567, -1)]
    [InlineData($"<Polygon {Gml}><exterior><LinearRing><posList>55.675 12.566 55.675 12.568 55.677 12.568 55.677 12.566 55.675 12.566</posList></LinearRing></exterior></Polygon>", 55.677 + 30 * Metre, 12.567, 30)]
    public void DistanceToGivesTheMetresTheAlarmCompares(string gml, double lat, double lon, double metres)
    {
        // The tolerance is half a metre either way.
        Assert.Equal(metres, Parse(gml).DistanceTo(new GeoCoordinate(lat, lon)), 0.5);
    }

    /// <summary>
    /// The world at zoom 2 is 4 by 4 tiles, 16 in all; the same small box covers 2 tiles at zoom 16
    /// and 16 tiles at zoom 18.
    /// </summary>
    [Theory]
    [InlineData(-85, -180, 85, 180, 2, 16)]
    [InlineData(55.675, 12.566, 55.677, 12.570, 16, 2)]
    [InlineData(55.675, 12.566, 55.677, 12.570, 18, 16)]
    public void TileRangeOfABoxAtAZoomHasTheTilesOfTheOfflineDownload(double minLat, double minLon, double maxLat, double maxLon, int zoom, int count)
    {
        var range = TileRange.CreateAroundBoundingBox(new GeoCoordinateBox(new GeoCoordinate(minLat, minLon), new GeoCoordinate(maxLat, maxLon)), zoom);

        Assert.Equal(count, range.Count);
        // No tile may appear twice in the range.
        Assert.Equal(count, range.Select(t => (t.X, t.Y)).Distinct().Count());
    }

    [Fact]
    public void MapLayerDrawsAThemesDownloadedFeaturesInTheConfigStyles()
    {
        // The lambda is static, so it captures nothing and uses only the files and globals it sets
        // itself.
        HeadlessApp.RunInOwnProcess(static args =>
        {
            Phone.DataFolder = Directory.CreateTempSubdirectory().FullName;
            Phone.Setup();
            GlobalStorage.Config = new Configuration(File.ReadAllText(Path.Combine(LocalServer.DefaultDataFolder, "config.xml")));
            // Colours are reloaded from the config just set, before the layer reads its styles.
            GlobalStorage.Config.ReloadColorDictionary();
            // The seeded pipes as the download answer brings them.
            var lines = File.ReadLines(Path.Combine(LocalServer.DefaultDataFolder, "features.txt")).Where(l => l.StartsWith("pipes;")).Select(l => l.Substring(6));
            // Only the "pipes;" rows are kept, with that 6-character prefix cut. They are joined
            // by newlines inside Envelope, Body and result elements shaped like the download
            // answer that ParseCsvList reads.
            var answer = new XElement("Envelope", new XElement("Body", new XElement("GetFeaturesSinceDateStringMaxRec3DPagingResult", string.Join("\n", lines))));
            var features = Feature.ParseCsvList(new ResponseData(ResponseCode.OK, new MemoryStream(Encoding.UTF8.GetBytes(answer.ToString()))), "Pipes");

            var layer = new MapLayer("Pipes");
            layer.LoadFeatures(features, 500);

            // Steel P-17 and dashed PVC P-18, with their labels at this scale.
            Assert.Equal(new[] { ("P-17", MapTests.Argb(90, 90, 90), 4f, (int?)null), ("P-18", MapTests.Argb(0, 120, 220), 3f, 6) },
                layer.Layer.Primitives.Select(p => (p.Text, p.Color, p.Width, p.Style.DashStyle?.StrokeLength)));
            // Both pipes draw as polylines, none as points or areas.
            Assert.All(layer.Layer.Primitives, p => Assert.Equal(PrimitiveKind.Polyline, p.Kind));
        });
    }
}
