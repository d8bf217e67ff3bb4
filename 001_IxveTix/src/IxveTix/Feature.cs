using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SQLite;

namespace IxveTix
{
    /// <summary>
    /// A feature of a theme as stored in the database: GML geometry, XML data and its bounding
    /// box, which the rectangle query reads.
    /// </summary>
    public class Feature
    {
        /// <summary>
        /// "&lt;guid&gt;+&lt;local theme name&gt;".
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; }

        /// <summary>
        /// The guid part of Id, under which the server knows the feature.
        /// </summary>
        [Ignore]
        public string ServerId
        {
            get { return Id?.Split('+')[0]; }
        }

        /// <summary>
        /// Local theme name.
        /// </summary>
        [Indexed]
        public string Theme { get; set; }

        /// <summary>
        /// 1 point, 2 line, 3 polygon (GeometryType).
        /// </summary>
        public int GeoType { get; set; }

        /// <summary>
        /// GML geometry element.
        /// </summary>
        public string Position { get; set; }

        /// <summary>
        /// &lt;gml:featureMember&gt; holding an element named after the local theme, with the
        /// geometry and one element per attribute.
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// 1 synced, 2 deleted and not yet sent, 3 changed and not yet sent.
        /// </summary>
        public int Updated { get; set; }

        public double LatMin { get; set; }
        public double LatMax { get; set; }
        public double LonMin { get; set; }
        public double LonMax { get; set; }

        /// <summary>
        /// Maps a config "Geo" value or a GML geometry name to GeoType; 0 when unknown.
        /// </summary>
        public static int GetGeoTypeFromString(string geo)
        {
            switch (geo)
            {
                case "Point":
                    return (int)GeometryType.Point;
                case "Linear":
                case "LineString":
                case "MultiCurve":
                case "MultiLineString":
                    return (int)GeometryType.Line;
                case "Polygon":
                    return (int)GeometryType.Polygon;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Reads a TXTCSV download: the raw SOAP response, whose ...Result element holds one
        /// "&lt;FeatureID&gt;;&lt;feature XML&gt;" line per feature. The feature element is renamed
        /// to the local theme, so the result looks like a feature saved on this device. Lines that
        /// do not parse are skipped.
        /// </summary>
        public static List<Feature> ParseCsvList(ResponseData response, string theme)
        {
            var list = new List<Feature>();
            if (response.ContentStream == null)
                return list;

            XElement result;
            using (var stream = response.ContentStream)
            {
                result = XDocument.Load(stream).Descendants().FirstOrDefault(e => e.Name.LocalName.EndsWith("Result"));
            }
            if (result == null)
                return list;

            foreach (string line in result.Value.Split('\n'))
            {
                int separator = line.IndexOf(';');
                if (separator < 0)
                    continue;
                try
                {
                    XElement element = XElement.Parse(line.Substring(separator + 1));
                    element.Name = theme;
                    XElement geometry = element.Elements().First(e => e.Name.Namespace == MapLayer.gmlNS);

                    var feature = new Feature();
                    feature.Id = line.Substring(0, separator).Trim() + "+" + theme;
                    feature.Theme = theme;
                    feature.GeoType = GetGeoTypeFromString(geometry.Name.LocalName);
                    feature.Position = geometry.ToString(SaveOptions.DisableFormatting);
                    feature.Data = "<gml:featureMember xmlns:gml=\"http://www.opengis.net/gml\">" + element.ToString(SaveOptions.DisableFormatting) + "</gml:featureMember>";
                    feature.Updated = (int)SyncActions.NoChange;

                    Poi shape;
                    switch (feature.GeoType)
                    {
                        case (int)GeometryType.Point:
                            shape = new Point(geometry);
                            break;
                        case (int)GeometryType.Line:
                            shape = new Line(geometry);
                            break;
                        default:
                            shape = new Polygon(geometry);
                            break;
                    }
                    var envelope = shape.GetEnvelope();
                    feature.LatMin = envelope.MinLat;
                    feature.LatMax = envelope.MaxLat;
                    feature.LonMin = envelope.MinLon;
                    feature.LonMax = envelope.MaxLon;

                    list.Add(feature);
                }
                catch (Exception)
                {
                }
            }
            return list;
        }

        /// <summary>
        /// Parses a TXTCSV download and saves it without overwriting local changes that are not
        /// yet sent; returns the number of features read.
        /// </summary>
        public static int ParseCsvAndSaveList(ResponseData response, string localTheme)
        {
            List<Feature> list = ParseCsvList(response, localTheme);
            DBManager.Instance.InsertOrUpdateFeatureList(list, false);
            return list.Count;
        }
    }
}
