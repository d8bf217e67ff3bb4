/*
 * Abstract base of the map features. Each subclass parses its own geometry and implements drawing,
 * bounding box, hit test and distance, while MapLayer fills Id, Color, Theme and ThemeTitle.
 */
using OsmSharp.Math.Geo;
using OsmSharp.UI.Map.Layers;

namespace IxveTix
{
    public abstract class Poi
    {
        public string Id { get; set; }
        public CSymbol Color { get; set; }
        public string Theme { get; set; }
        public string ThemeTitle { get; set; }
        /// <summary>
        /// Draws the feature with no label text.
        /// </summary>
        public void AddToMap(LayerPrimitives layer, CSymbol color)
        {
            AddToMap(layer, color, null);
        }

        public abstract void AddToMap(LayerPrimitives layer, CSymbol color, string text);

        public abstract int GetGeoType();
        public abstract GeoCoordinateBox GetEnvelope();

        public abstract bool IntersectsWithRect(GeoCoordinateBox box);
        public abstract double DistanceTo(GeoCoordinate point);
    }
}
