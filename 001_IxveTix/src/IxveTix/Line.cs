/*
 * Parses a GML line or multi-line into one or more point lists and implements the Poi operations
 * on them: drawing, bounding box, box hit test and distance to a point. The constructor fills
 * Coordinate, which every other method reads. The hit test and the distance work on consecutive
 * point pairs within each part and never join the last point of one part to the first of the next.
 * PointToLine is public and static so Polygon can reuse it for its own hit test.
 */
using OsmSharp.Math.Geo;
using OsmSharp.UI.Map.Layers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static IxveTix.MapLayer;

namespace IxveTix
{
    public class Line : Poi
    {
        /// <summary>
        /// One inner list per line part, in document order, each holding that part's points in
        /// order.
        /// </summary>
        public List<List<GeoCoordinate3d>> Coordinate { get; set; }
        /// <summary>
        /// A MultiCurve or MultiLineString has each of its LineString descendants, at any depth,
        /// read as a part; any other element is read as a single line.
        /// </summary>
        public Line(XElement coords)
        {
            IEnumerable<XElement> lines;
            if (coords.Name.LocalName == "MultiCurve" || coords.Name.LocalName == "MultiLineString")
                lines = coords.Descendants(gmlNS + "LineString");
            else
                lines = new List<XElement>() { coords };

            Coordinate = new List<List<GeoCoordinate3d>>();

            foreach (var l in lines)
            {
                // The container's srsDimension is the default, and a LineString's own attribute
                // overrides it, so one multi-line can mix 2D and 3D parts.
                bool is3d = coords.Attribute("srsDimension")?.Value == "3";
                if (l.Attribute("srsDimension") != null)
                    is3d = l.Attribute("srsDimension")?.Value == "3";

                string[] poslist;
                // posList separates values by spaces only, while the older coordinates form puts
                // commas inside a tuple and spaces between tuples, so it is split on both.
                if (l.Element(gmlNS + "posList") != null)
                    poslist = l.Element(gmlNS + "posList").Value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                else
                    poslist = l.Element(gmlNS + "coordinates").Value.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                List<GeoCoordinate3d> coord = new List<GeoCoordinate3d>();

                if (is3d) //прочитать как 3d
                {
                    // Integer division drops an incomplete trailing tuple: 7 tokens read as 3D
                    // give 2 points, and the last token is ignored.
                    for (int i = 0; i < poslist.Length / 3; i++)
                    {
                        GeoCoordinate3d p = new GeoCoordinate3d(double.Parse(poslist[i * 3], Utils.EnCulture), double.Parse(poslist[i * 3 + 1], Utils.EnCulture), double.Parse(poslist[i * 3 + 2], Utils.EnCulture));
                        coord.Add(p);
                    }

                }
                else //прочитать как 2d
                {
                    // The altitude stays null here, and 5 tokens give 2 points.
                    for (int i = 0; i < poslist.Length / 2; i++)
                    {
                        GeoCoordinate3d p = new GeoCoordinate3d(double.Parse(poslist[i * 2], Utils.EnCulture), double.Parse(poslist[i * 2 + 1], Utils.EnCulture), null);
                        coord.Add(p);
                    }
                }
                Coordinate.Add(coord);
            }
        }

        /// <summary>
        /// Each part is drawn as its own polyline with the same style, and the width is multiplied
        /// by the style's Scale.
        /// </summary>
        public override void AddToMap(LayerPrimitives layer, CSymbol color, string text)
        {
            foreach (var c in Coordinate)
                layer.AddPolyline(c.ToArray(), color.Width * color.ExtraStyle.Scale, color.Color, text, color.ExtraStyle);
        }

        public string GetCoordinateString()
        {
            return Utils.Serialize(Coordinate);
        }

        public override int GetGeoType()
        {
            return (int)GeometryType.Line;
        }

        public override GeoCoordinateBox GetEnvelope()
        {
            // Seeds the box with the first point of the first part, so that part must exist and
            // hold a point or the index throws.
            GeoCoordinateBox res = new GeoCoordinateBox(Coordinate[0][0], Coordinate[0][0]);
            foreach (var points in Coordinate)
                foreach (var c in points)
                    res.ExpandWith(c);
            return res;
        }

        /// <summary>
        /// Treats the box as a circle around its centre, with a radius of half the larger side, and
        /// matches when any segment passes within that radius. Distances are in raw longitude and
        /// latitude units, so a box 0.02 high and 0.01 wide gives a radius of 0.01. A part with
        /// fewer than two points has no segments and never matches.
        /// </summary>
        public override bool IntersectsWithRect(GeoCoordinateBox box)
        {
            //берем размер квадрата
            double size = Math.Max(box.DeltaLat / 2, box.DeltaLon / 2);
            var center = box.Center;

            foreach (var points in Coordinate)
                for (int i = 0; i < points.Count - 1; i++)
                {
                    double sx = 0, sy = 0;
                    double distance = PointToLine(ref sx, ref sy, points[i].Longitude, points[i].Latitude, points[i + 1].Longitude, points[i + 1].Latitude, center.Longitude, center.Latitude, true);
                    if (distance <= size)
                        return true;
                }
            return false;
        }

        bool SegmentIntersectRectangle(double a_rectangleMinX, double a_rectangleMinY, double a_rectangleMaxX, double a_rectangleMaxY, double a_p1x, double a_p1y, double a_p2x, double a_p2y)
        {
            // Find min and max X for the segment

            double minX = a_p1x;
            double maxX = a_p2x;

            if (a_p1x > a_p2x)
            {
                minX = a_p2x;
                maxX = a_p1x;
            }

            // Find the intersection of the segment's and rectangle's x-projections

            if (maxX > a_rectangleMaxX)
            {
                maxX = a_rectangleMaxX;
            }

            if (minX < a_rectangleMinX)
            {
                minX = a_rectangleMinX;
            }

            if (minX > maxX) // If their projections do not intersect return false
            {
                return false;
            }

            // Find corresponding min and max Y for min and max X we found before

            double minY = a_p1y;
            double maxY = a_p2y;

            double dx = a_p2x - a_p1x;

            if (Math.Abs(dx) > 0.0000001)
            {
                double a = (a_p2y - a_p1y) / dx;
                double b = a_p1y - a * a_p1x;
                minY = a * minX + b;
                maxY = a * maxX + b;
            }

            if (minY > maxY)
            {
                var tmp = maxY;
                maxY = minY;
                minY = tmp;
            }

            // Find the intersection of the segment's and rectangle's y-projections

            if (maxY > a_rectangleMaxY)
            {
                maxY = a_rectangleMaxY;
            }

            if (minY < a_rectangleMinY)
            {
                minY = a_rectangleMinY;
            }

            if (minY > maxY) // If Y-projections do not intersect return false
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Projects P onto the line AB. pct is the foot's position as a fraction of AB, the foot is
        /// written to outX and outY, and the distance from P to it is returned. segmentClamp keeps
        /// the foot between A and B. Example: A (0,0), B (2,0) and P (1,1) give pct 0.5, foot (1,0)
        /// and distance 1. P (3,1) gives pct 1.5, which is clamped to 1, so the foot is (2,0) and
        /// the distance about 1.414.
        /// </summary>
        public static double PointToLine(ref double outX, ref double outY, double Ax, double Ay, double Bx, double By, double Px, double Py, bool segmentClamp)
        {
            double dotprod;
            double pct;

            double APx = Px - Ax;
            double APy = Py - Ay;
            double ABx = Bx - Ax;
            double ABy = By - Ay;

            double magnitudeAB = ABx * ABx + ABy * ABy;
            dotprod = APx * ABx + APy * ABy;
            // When A equals B this is 0/0, so pct is NaN and passes both clamp tests unchanged.
            // The returned distance is then NaN, and any "<= size" test on it is false.
            pct = dotprod / magnitudeAB;


            if (segmentClamp)
            {
                if (pct < 0)
                    pct = 0;
                else if (pct > 1)
                    pct = 1;
            }

            outX = Ax + ABx * pct;
            outY = Ay + ABy * pct;

            return Math.Sqrt(Math.Pow(outX - Px, 2) + Math.Pow(outY - Py, 2));
        }

        /// <summary>
        /// Minimum real distance over all segments; a line with no segments returns 0.
        /// </summary>
        public override double DistanceTo(GeoCoordinate point)
        {
            double res = double.MaxValue, d;
            foreach (var points in Coordinate)
                for(int i=0; i<points.Count;i++)
                {
                    // Skips the last index so that each pass measures a point and its successor.
                    if (i != points.Count - 1)
                    {
                        d = new OsmSharp.Math.Geo.GeoCoordinateLine(points[i], points[i + 1]).DistanceReal(point).Value;
                        if (res > d)
                
                            res = d;
                    }
                }
            return res == double.MaxValue ? 0 : res;
        }

        
    }
}
