#region

using System.Globalization;
using System.Text;
using OsmSharp.Math.Geo;

#endregion

namespace IxveTix.Helpers;

public class LineHelper
{
    private static CultureInfo cultureUS = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns a shifted line, that have been twisted according to the movement
    /// The line needs at least 2 points.
    /// </summary>
    /// <param name="inLine">Line to be translated,</param>
    /// <param name="movecm">translation in cm towards east </param>
    /// <returns>Twisted and shifted line</returns>
    public static List<GeoCoordinate3d> CopyLine(List<GeoCoordinate3d> inLine, int movecm)
    {
        try
        {
            // Consecutive equal points are dropped, so no segment has zero length. A zero length
            // would make the unit vector in shift NaN. An empty list throws here, and null is
            // returned.
            inLine = RemoveSamePoints(inLine);
            var lineString = new StringBuilder();
            lineString.Append("MULTILINESTRING((");
            foreach (var point in inLine)
            {
                // Points are projected to Web Mercator meters, so movecm / 100 is in the same
                // units as the coordinates.
                var webmPoint = WebMercator.LatLonToMeters(point.Latitude, point.Longitude);
                lineString.Append(webmPoint.X.ToString(cultureUS));
                lineString.Append(" ");
                lineString.Append(webmPoint.Y.ToString(cultureUS));
                lineString.Append(",");
            }

            // Drops the trailing comma.
            lineString.Length--;
            lineString.Append("))");
            var inString = lineString.ToString();
            var outputline =
                CopyParallel(inString, movecm).Replace("MULTILINESTRING(", "").Replace("(", "").Replace(")", "")
                    .Split(',');

            var moveOutline = new List<GeoCoordinate3d>();
            foreach (var s in outputline)
            {
                var xy = s.Split(' ');
                double x = 0;
                double y = 0;
                double.TryParse(xy[0], NumberStyles.Any, cultureUS, out x);
                double.TryParse(xy[1], NumberStyles.Any, cultureUS, out y);

                // Parts that do not parse are left at 0 and skipped. This also skips any point
                // exactly on x = 0 or y = 0.
                if (y == 0 || x == 0) continue;
                var coordinate = WebMercator.MetersToLatLon(new myPoint(x, y));
                moveOutline.Add(new GeoCoordinate3d(coordinate.Y, coordinate.X));
            }

            return moveOutline;
        }
        catch (Exception e)
        {
        }

        // Any failure returns null, never a partial line.
        return null;
    }

    private static List<GeoCoordinate3d> RemoveSamePoints(List<GeoCoordinate3d> inLine)
    {
        var newGeoCoordinate3ds = new List<GeoCoordinate3d>();
        newGeoCoordinate3ds.Add(inLine[0]);
        for (var i = 1; i < inLine.Count; i++)
            if (inLine[i].Latitude != inLine[i - 1].Latitude || inLine[i].Longitude != inLine[i - 1].Longitude)
                newGeoCoordinate3ds.Add(inLine[i]);
        return newGeoCoordinate3ds;
    }

    /// <summary>
    ///     Computes a new parallell Multilinestring according to movecm input. Handles curves very well!
    /// </summary>
    /// <param name="wktLine">Multilinestring of the input line to be moved. format should be:
    ///     MULTILINESTRING((861850.44866591834 6542983.72495544, 491318.95203688671 6542209.09622060))
    ///     Be aware that all spaces within the string is expected</param>
    /// <param name="movecm">number of cm (towards east or west accordingly to sign watch!)</param>
    /// <returns>
    ///     Multilinestring of the translated line . format should be:
    ///     MULTILINESTRING((861850.44866591834 6542983.72495544, 491318.95203688671 6542209.09622060))
    ///     Be aware that all spaces within the string is expected
    /// </returns>
    private static string CopyParallel(string wktLine, int movecm)
    {
        #region line translations

        var segments = new List<myLine>();
        // Each "(...)" part is handled separately, and the parts are joined again with "),(".
        var multilines = wktLine.Replace("MULTILINESTRING(", "").Replace("),(", "|").Split('|');
        var wktRetLine = "MULTILINESTRING(";

        for (var ee = 0; ee < multilines.Length; ee++)
        {
            var sline = multilines[ee];

            var points = sline.TrimStart('(').TrimEnd(')').Split(',');
            segments.Clear();
            // n coordinates give n - 1 segments.
            for (var i = 1; i < points.Length; i++)
            {
                var startXY = points[i - 1].TrimStart('(').TrimEnd(')').Split(' ');
                var endXY = points[i].TrimStart('(').TrimEnd(')').Split(' ');

                var a = new myPoint(double.Parse(startXY[0], cultureUS), double.Parse(startXY[1], cultureUS));
                var b = new myPoint(double.Parse(endXY[0], cultureUS), double.Parse(endXY[1], cultureUS));

                segments.Add(new myLine(a, b));
            }

            for (var i = 0; i < segments.Count; i++)
            {
                var l = segments[i];
                l.shift(movecm);

                // From the second segment on, the previous segment's end and this segment's start
                // are both moved to the point where the two shifted lines cross.
                if (i > 0)
                {
                    var previous = segments[i - 1];
                    //forlæng eller afkort
                    var isec = intersectLines(previous, l);
                    if (isec != null)
                    {
                        previous.b.X = l.a.X = isec.X;
                        previous.b.Y = l.a.Y = isec.Y;
                    }
                }
            }

            wktRetLine = wktRetLine + "(";
            for (var i = 0; i < segments.Count; i++)
            {
                var l = segments[i];
                // The first segment adds its start point. After that each segment adds only its
                // end point, so n segments give n + 1 points.
                if (i == 0) wktRetLine = wktRetLine + l.a.X.ToString(cultureUS) + " " + l.a.Y.ToString(cultureUS) + ",";
                wktRetLine = wktRetLine + l.b.X.ToString(cultureUS) + " " + l.b.Y.ToString(cultureUS) + ",";
            }

            wktRetLine = wktRetLine.TrimEnd(',') + "),";
        }

        wktRetLine = wktRetLine.TrimEnd(',') + ")";
        #endregion
        return wktRetLine;
    }

    /// <summary>
    ///     Finds the intersection of two lines (mathematically) returns the point of intersection
    /// </summary>
    private static myPoint intersectLines(myLine d1, myLine d2)
    {
        // Uses slope-intercept form, y = m * x + b, for each line.
        var intersection = new myPoint();

        //d1 is the first line defined by two points the start and the end point. 
        //This will give us a formula for a line in two dimensions
        var m_d1 = (d1.b.Y - d1.a.Y) / (d1.b.X - d1.a.X);
        var b_d1 = d1.a.Y - m_d1 * d1.a.X;

        //same for second line
        var m_d2 = (d2.b.Y - d2.a.Y) / (d2.b.X - d2.a.X);
        var b_d2 = d2.a.Y - m_d2 * d2.a.X;

        //For the sake of simplicity look at this equation: Ax = B return Point(-(d_B - d_A)/(A_m - a_m),A_m * x + A_d);
        //Since both formulas return the y position with a x position we can simply calculate the intersection.
        var x_intersect = (b_d2 - b_d1) / (m_d1 - m_d2);
        var y_intersect = m_d2 * x_intersect + b_d2;

        // Returns null only when x comes out as NaN.
        if (double.IsNaN(x_intersect)) return null;

        intersection.X = x_intersect;
        intersection.Y = y_intersect;
        return intersection;
    }

    public static bool CheckPointShouldAdded(GeoCoordinate coordinate, List<GeoCoordinate> line)
    {
        // With fewer than two points there is no direction to compare, so the point is kept.
        if (line.Count < 2)
            //this point should not be deleted
            return true;

        var meters = WebMercator.LatLonToMeters(coordinate.Latitude, coordinate.Longitude);

        var mline = line.Select(c => WebMercator.LatLonToMeters(c.Latitude, c.Longitude))
            .ToList();

        var last = mline[mline.Count - 1];
        var beforeLast = mline[mline.Count - 2];

        var firstAngle = Atan2(last, meters) * 180 / Math.PI;
        var secAngle = Atan2(beforeLast, last) * 180 / Math.PI;

        // The directions of the last segment and of the new one, in degrees. A difference above
        // 180 is folded, so 350 counts as 10; going straight on gives about 0, turning back about
        // 180.
        var angle = Math.Abs(firstAngle - secAngle);

        if (angle > 180)
            angle = 360 - angle;

        // Less than 15 degrees counts as straight.
        if (angle < 15)
            //a straight line, we can therefore delete the point last inserted.
            return false;

        return true;
    }

    private static double Atan2(myPoint p1, myPoint p2)
    {
        return Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
    }
}

/// <summary>
///     A line defined by two points
/// </summary>
public class myLine
{
    public myPoint a;
    public myPoint b;

    public myLine(myPoint A, myPoint B)
    {
        a = A;
        b = B;
    }


    /// <summary>
    /// Moves both ends by cm / 100 along the perpendicular (yk, -xk). For the segment (0,0) to
    /// (0,10), 100 cm puts both ends at X = -1.
    /// </summary>
    public void shift(int cm)
    {
        // first find result of line
        var xk = a.X - b.X;
        var yk = a.Y - b.Y;

        // Linelength
        var xylen = Math.Sqrt(Math.Pow(xk, 2) + Math.Pow(yk, 2));

        // unitvektor (normalized)
        xk = xk / xylen;
        yk = yk / xylen;

        a.X = a.X + yk * cm / 100;
        a.Y = a.Y - xk * cm / 100;
        b.X = b.X + yk * cm / 100;
        b.Y = b.Y - xk * cm / 100;
    }
}

public class WebMercator
{
    // This is the Bing Maps projection
    private const int TileSize = 256;
    private const int EarthRadius = 6378137;
    private const double InitialResolution = 2 * Math.PI * EarthRadius / TileSize; //156543.03392804097;
    /// <summary>
    /// Half the equator's circumference in meters. Longitude 180 maps to X = 20037508.34.
    /// </summary>
    private const double OriginShift = 2 * Math.PI * EarthRadius / 2; //20037508.342789244;

    public static myPoint LatLonToMeters(double lat, double lon)
    {
        var m = new myPoint();
        m.X = lon * OriginShift / 180;
        // Latitude 0 gives Y = 0, and Y grows without bound toward the poles.
        m.Y = Math.Log(Math.Tan((90 + lat) * Math.PI / 360)) / (Math.PI / 180);
        m.Y = m.Y * OriginShift / 180;
        return m;
    }

    /// <summary>
    /// Reverses LatLonToMeters. X holds the longitude and Y the latitude, both in degrees.
    /// </summary>
    public static myPoint MetersToLatLon(myPoint m)
    {
        var p = new myPoint();
        p.X = m.X / OriginShift * 180;
        p.Y = m.Y / OriginShift * 180;
        p.Y = 180 / Math.PI * (2 * Math.Atan(Math.Exp(p.Y * Math.PI / 180)) - Math.PI / 2);
        return p;
    }
}
