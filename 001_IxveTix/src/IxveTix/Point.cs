/*
 * Parses a GML point and implements the Poi operations for a single coordinate: icon or
 * plain-point drawing, a zero-size box, a containment hit test and a direct distance.
 */
using OsmSharp.Math.Geo;
using OsmSharp.UI.Map.Layers;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using static IxveTix.MapLayer;

namespace IxveTix
{
    public class Point : Poi
    {
        public GeoCoordinate3d Coordinate { get; set; }
        /// <summary>
        /// Reads a space-separated pos or a comma-separated coordinates value. The third value
        /// becomes altitude only when there are exactly three values and the element's srsDimension
        /// is "3"; otherwise the altitude stays null.
        /// </summary>
        public Point(XElement coords)
        {
            string[] pos;
            if (coords.Element(gmlNS + "pos") != null)
                pos = coords.Element(gmlNS + "pos").Value.Split(' ');
            else
                pos = coords.Element(gmlNS + "coordinates").Value.Split(',');
            double? alt = null;
            if (pos.Length == 3)
            {
                if (coords.Attribute("srsDimension")?.Value == "3")
                {
                    alt = double.Parse(pos[2], Utils.EnCulture);
                }

            }
            Coordinate = new GeoCoordinate3d(double.Parse(pos[0], Utils.EnCulture), double.Parse(pos[1], Utils.EnCulture), alt);
        }

        /// <summary>
        /// When the symbol has an icon, the icon replaces the drawn point and is sized by
        /// IconScale.
        /// </summary>
        public override void AddToMap(LayerPrimitives layer, CSymbol color, string text)
        {
            if (color.Icon == null)
                layer.AddPoint(Coordinate, color.Width * color.ExtraStyle.Scale, color.Color, text, color.ExtraStyle);
            else
                layer.AddPointImage(Coordinate, color.Icon, color.IconScale, text, color.Width);
        }

        public string GetCoordinateString()
        {
            return Utils.Serialize(Coordinate);
        }

        public override int GetGeoType()
        {
            return (int)GeometryType.Point;
        }

        public override GeoCoordinateBox GetEnvelope()
        {
            return new GeoCoordinateBox(Coordinate, Coordinate);
        }

        /// <summary>
        /// Unlike lines and polygons, a point matches only when it lies inside the box itself.
        /// </summary>
        public override bool IntersectsWithRect(GeoCoordinateBox box)
        {
            return box.Contains(Coordinate.Longitude, Coordinate.Latitude);
        }

        public override double DistanceTo(GeoCoordinate point)
        {
            return Coordinate.DistanceReal(point).Value;
        }
    }
}
