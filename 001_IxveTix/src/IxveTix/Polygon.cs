/*
 * Parses a GML3 polygon (exterior and interior with posList) or a GML2 polygon (outerBoundaryIs
 * and innerBoundaryIs with coordinates) into an outer ring and holes. Drawing uses a simple or a
 * complex call depending on whether holes exist, and the envelope uses only the outer ring. The
 * hit test measures the distance from the box centre to every ring edge with Line.PointToLine.
 * DistanceTo reports -1 for points inside the outer ring.
 */
using OsmSharp.Geo.Geometries;
using OsmSharp.Math.Geo;
using OsmSharp.UI.Map.Layers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static IxveTix.MapLayer;

namespace IxveTix
{
    public class Polygon : Poi
    {
        public class PolygonCoordinate
        {
            /// <summary>
            /// GML rings repeat their first point at the end, so consecutive pairs also cover the
            /// closing edge.
            /// </summary>
            public List<GeoCoordinate3d> OuterCoordinate { get; set; }
            public List<List<GeoCoordinate3d>> InnerCoordinate { get; set; }
        }

        public PolygonCoordinate Coordinate;

        public Polygon(XElement coords)
        {
            Coordinate = new PolygonCoordinate();

            Coordinate.OuterCoordinate = new List<GeoCoordinate3d>();
            Coordinate.InnerCoordinate = new List<List<GeoCoordinate3d>>();

            // The form found for the outer ring also decides how the holes are read, so all rings
            // must use one form.
            bool isGml3 = false;
            string[] poslist;

            // Only the polygon element's srsDimension is read, and it applies to every ring.
            bool is3d = coords.Attribute("srsDimension")?.Value == "3";
            if (coords.Element(gmlNS + "exterior") != null)
            {
                isGml3 = true;
                poslist = coords.Element(gmlNS + "exterior").Element(gmlNS + "LinearRing").Element(gmlNS + "posList").Value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                isGml3 = false;
                poslist = coords.Element(gmlNS + "outerBoundaryIs").Element(gmlNS + "LinearRing").Element(gmlNS + "coordinates").Value.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }


            if (is3d)
            {
                // An incomplete trailing tuple is dropped, so 10 tokens give 3 points.
                for (int i = 0; i < poslist.Length / 3; i++)
                {
                    GeoCoordinate3d p = new GeoCoordinate3d(double.Parse(poslist[i * 3], Utils.EnCulture), double.Parse(poslist[i * 3 + 1], Utils.EnCulture), double.Parse(poslist[i * 3 + 2], Utils.EnCulture));
                    Coordinate.OuterCoordinate.Add(p);
                }

            }
            else
            {
                for (int i = 0; i < poslist.Length / 2; i++)
                {
                    GeoCoordinate3d p = new GeoCoordinate3d(double.Parse(poslist[i * 2], Utils.EnCulture), double.Parse(poslist[i * 2 + 1], Utils.EnCulture), null);
                    Coordinate.OuterCoordinate.Add(p);
                }
            }

            IEnumerable<XElement> interiors = null;

            if (isGml3)
                interiors = coords.Elements(gmlNS + "interior");
            else
                interiors = coords.Elements(gmlNS + "innerBoundaryIs");

            foreach (XElement interior in interiors)
            {
                List<GeoCoordinate3d> coord = new List<GeoCoordinate3d>();
                if (isGml3)
                    poslist = interior.Element(gmlNS + "LinearRing").Element(gmlNS + "posList").Value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                else
                    poslist = interior.Element(gmlNS + "LinearRing").Element(gmlNS + "coordinates").Value.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (is3d) //прочитать как 3d
                {
                    for (int i = 0; i < poslist.Length / 3; i++)
                    {
                        GeoCoordinate3d p = new GeoCoordinate3d(double.Parse(poslist[i * 3], Utils.EnCulture), double.Parse(poslist[i * 3 + 1], Utils.EnCulture), double.Parse(poslist[i * 3 + 2], Utils.EnCulture));
                        coord.Add(p);
                    }

                }
                else //прочитать как 2d
                {
                    for (int i = 0; i < poslist.Length / 2; i++)
                    {
                        GeoCoordinate3d p = new GeoCoordinate3d(double.Parse(poslist[i * 2], Utils.EnCulture), double.Parse(poslist[i * 2 + 1], Utils.EnCulture), null);
                        coord.Add(p);
                    }
                }
                Coordinate.InnerCoordinate.Add(coord);
            }
        }

        public override void AddToMap(LayerPrimitives layer, CSymbol color, string text)
        {
            // Only the simple call receives ExtraStyle. For the complex call, each hole's points
            // are cast to GeoCoordinate.
            if (Coordinate.InnerCoordinate.Count == 0)
            {
                layer.AddPolygon(Coordinate.OuterCoordinate.ToArray(), color.Color, color.Width * color.ExtraStyle.Scale, color.FillColor, text, POINT_SIZE, color.ExtraStyle);
            }
            else // подать еще внутренние грани
            {
                layer.AddComplexPoligon(Coordinate.OuterCoordinate.ToArray(), Coordinate.InnerCoordinate.Select(l => l.Cast<GeoCoordinate>().ToList()).ToList(),
                color.Color, color.Width * color.ExtraStyle.Scale, color.FillColor, text, POINT_SIZE);
            }
        }

        public string GetCoordinateString()
        {
            return Utils.Serialize(Coordinate);
        }

        public override int GetGeoType()
        {
            return (int)GeometryType.Polygon;
        }

        public override GeoCoordinateBox GetEnvelope()
        {
            // The outer ring needs at least one point or the index throws. Holes lie inside it, so
            // they are not needed for the box.
            GeoCoordinateBox res = new GeoCoordinateBox(Coordinate.OuterCoordinate[0], Coordinate.OuterCoordinate[0]);
            foreach (var c in Coordinate.OuterCoordinate)
                res.ExpandWith(c);
            return res;
        }

        /// <summary>
        /// Uses the same circle test as Line, over outer and hole edges. Only edges count, so a box
        /// centred deep inside the polygon, farther than the radius from every edge, does not
        /// match.
        /// </summary>
        public override bool IntersectsWithRect(GeoCoordinateBox box)
        {
            //берем размер квадрата
            double size = Math.Max(box.DeltaLat / 2, box.DeltaLon / 2);
            var center = box.Center;

            for (int i = 0; i < Coordinate.OuterCoordinate.Count - 1; i++)
            {
                double sx = 0, sy = 0;
                double distance = Line.PointToLine(ref sx, ref sy, Coordinate.OuterCoordinate[i].Longitude, Coordinate.OuterCoordinate[i].Latitude, Coordinate.OuterCoordinate[i + 1].Longitude, Coordinate.OuterCoordinate[i + 1].Latitude, center.Longitude, center.Latitude, true);
                if (distance <= size)
                    return true;
            }

            foreach (var points in Coordinate.InnerCoordinate)
                for (int i = 0; i < points.Count - 1; i++)
                {
                    double sx = 0, sy = 0;
                    double distance = Line.PointToLine(ref sx, ref sy, points[i].Longitude, points[i].Latitude, points[i + 1].Longitude, points[i + 1].Latitude, center.Longitude, center.Latitude, true);
                    if (distance <= size)
                        return true;
                }


            return false;
        }

        /// <summary>
        /// Holes are not consulted, so -1 also covers points in a hole. Otherwise the result is the
        /// smallest positive edge distance, with res 0 meaning none found yet. Edges at 0, 50 and
        /// 30 give 30, and if every edge gives 0 the result is 0.
        /// </summary>
        public override double DistanceTo(GeoCoordinate point)
        {
            double res = 0, d;
            if (new LineairRing(Coordinate.OuterCoordinate).Contains(point))
                return -1;
            for (int i = 0; i < Coordinate.OuterCoordinate.Count; i++)
            {
                if (i != Coordinate.OuterCoordinate.Count - 1)
                {
                    d = new OsmSharp.Math.Geo.GeoCoordinateLine(Coordinate.OuterCoordinate[i], Coordinate.OuterCoordinate[i + 1]).DistanceReal(point).Value;
                    if (res > d || res == 0)
                    {
                        if(d>0 )
                            res = d;
                    }
                }
            }
            return res;
        }
    }
}
