/*
 * Builds one drawable layer per theme from stored features. LoadFeatures decides once whether
 * labels apply at the current scale. It then turns each feature's GML position into a Point, Line
 * or Polygon, resolves the theme symbol from config and applies the feature's JSON style through
 * LoadStyleData. After adjusting labels, it draws the shape on Layer and keeps it in Pois for
 * GetPoiClicked. ThemeName, ThemeTitle and WidthCoefficient are read during loading, so they must
 * be set before LoadFeatures.
 */
using IxveTix.Helpers;
using IxveTix.Model;
using Microsoft.Maui.Controls;
using OsmSharp.Math.Geo;
using OsmSharp.UI.Map.Layers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace IxveTix
{
    public class MapLayer
    {
        /// <summary>
        /// Width of every point feature before WidthCoefficient is applied. It is also passed as
        /// the size argument when polygons are drawn.
        /// </summary>
        public const int POINT_SIZE = 12;

        /// <summary>
        /// Applied only while features load, so later changes affect only features loaded
        /// afterwards.
        /// </summary>
        private double widthCoefficient = 1.0;

        public MapLayer(string themeName)
        {
            Layer = new LayerPrimitives(new OsmSharp.Math.Geo.Projections.WebMercator());
            ThemeName = themeName;
            Pois = new List<Poi>();
        }

        /// <summary>
        /// currentSceenLength is compared with the label rule's maxzoom and with 200, and smaller
        /// values keep more label text.
        /// </summary>
        public void LoadFeatures(List<Feature> list, int currentSceenLength)
        {
            var config = GlobalStorage.Config;
            var labelsEnabled = GlobalStorage.Settings.ShowPoiLabels;

            string labelName = null;
            // The label rule is read outside the per-feature try block. If its maxzoom or label
            // attribute is missing, the whole load throws before any feature is handled.
            XElement theme = config.GetGDropBoxThemeByName(ThemeName);
            if (theme.Element("Symbols") != null)
            {
                XElement label = theme.Element("Symbols").Element("Label");
                if (label != null)
                {
                    int maxScale = int.Parse(label.Attribute("maxzoom").Value);
                    if (currentSceenLength <= maxScale)
                    {
                        labelName = label.Attribute("label").Value;
                        // Drops the first and last characters, so a 6-character value leaves the
                        // middle 4. A value shorter than 2 characters makes Substring throw.
                        labelName = labelName.Substring(1, labelName.Length - 2);
                    }
                }
            }


            foreach (var feature in list)
            {
                // An exception while handling one feature skips only that feature, and features
                // already loaded stay.
                try
                {
                    Poi poi = null;
                    
                    XElement pos = XElement.Parse(feature.Position);
                    // A GeoType other than 1 to 3 leaves poi null, so the Id assignment below
                    // throws and the feature is skipped.
                    switch (feature.GeoType)
                    {
                        case 1:
                            poi = new Point(pos);
                            break;
                        case 2: poi = new Line(pos);
                            break;
                        case 3: poi = new Polygon(pos);
                            break;
                    }
                    XElement data = XElement.Parse(feature.Data);
                    var color = config.GetColor(data, ThemeName);
                    // The draw methods multiply Width by ExtraStyle.Scale, so the scaling setting
                    // is stored on the style.
                    color.ExtraStyle.Scale = GlobalStorage.Settings.Scaling;
                    byte[] icon = MapIconHelper.Instance.GetIconV2(color);
                    int width;
                    // Both widths are truncated to int. With WidthCoefficient 1.5, a point gets 18
                    // and a symbol width of 3 becomes 4.
                    if (feature.GeoType == 1)
                        width = (int)(POINT_SIZE * widthCoefficient);
                    else
                        width = (int)(color.Width * widthCoefficient);

                    // The width and icon go onto the clone, and only the clone is changed below
                    // and kept as the feature's Color.
                    CSymbol colorCopy = color.Clone();
                    colorCopy.Width = width;
                    colorCopy.Icon = icon;

                    // This call replaces ExtraStyle when the feature has a Style element, keeping
                    // the Scale set above.
                    LoadStyleData(colorCopy, data);
                    // Above 200, label text set by the style is removed, but the text argument is
                    // left as it is.
                    if (currentSceenLength > 200 && colorCopy != null)
                    {
                        //убираем подписи для линий
                        if (colorCopy.ExtraStyle?.TextLabel != null)
                            colorCopy.ExtraStyle.TextLabel = null;
                    }
                    string text = null;

                    if (labelName != null)
                    {
                        // The data must hold an element named after the theme; otherwise this
                        // throws and the feature is skipped.
                        XElement labelElement = data.Element(this.ThemeName).Element(labelName);
                       
                        if (labelElement != null)
                        {
                            text = labelElement.Value;

                            // A line carries its label both in TextLabel, which replaces any style
                            // text, and in text; other shapes get it through text only.
                            if (feature.GeoType == 2)
                            {
                                if(colorCopy.ExtraStyle == null)
                                    colorCopy.ExtraStyle = new OsmSharp.UI.Map.Styles.ExtraStyleData();

                                colorCopy.ExtraStyle.TextLabel = labelElement.Value;
                            }
                            else
                            {
                                text = labelElement.Value;
                                
                            }
                        }
                    }

                    // Turning labels off clears both routes, whatever was set above.
                    if (!labelsEnabled)
                    {
                        text = null;
                        colorCopy.ExtraStyle.TextLabel = String.Empty;
                    }

                    // Pois.Add follows drawing, so a feature that fails to draw is never
                    // hit-tested.
                    poi.Id = feature.Id;
                    poi.Theme = ThemeName;
                    poi.ThemeTitle = ThemeTitle;
                    poi.Color = colorCopy;
                    poi.AddToMap(Layer, colorCopy, text);

                    Pois.Add(poi);
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Returns, in load order, every feature whose IntersectsWithRect accepts the box, or an
        /// empty list if none do.
        /// </summary>
        public List<Poi> GetPoiClicked(OsmSharp.Math.Geo.GeoCoordinateBox deltaBox)
        {
            List<Poi> res = new List<Poi>();
            foreach (Poi p in Pois)
            {
                if (p.IntersectsWithRect(deltaBox))
                {
                    res.Add(p);
                }
            }

            return res;
        }

        public string ThemeName { get; set; }
        public string ThemeTitle { get; set; }

        public LayerPrimitives Layer { get; set; }
        public List<Poi> Pois { get; set; }

        public double WidthCoefficient { get { return widthCoefficient; } set { widthCoefficient=value; } }

        public int ConfigMaxScale { get; set; }

        /// <summary>
        /// The Style element sits under the first child of poiData. Its text is JSON with optional
        /// keys color, transparency, weight, symbol, dashArray and text. An exception stops
        /// processing where it occurs and leaves the symbol partly updated.
        /// </summary>
        private void LoadStyleData(CSymbol color, XElement poiData)
        {
            try
            {
                // If that first child is not an element, the lookup throws and even the LineSymbol
                // reset is skipped.
                XElement styleData = (poiData.FirstNode as XElement).Element("Style");

                //собираем настройки штриховки и заливки если есть
                color.ExtraStyle.LineSymbol = "";
                if (styleData != null)
                {
                    var jData = Newtonsoft.Json.Linq.JObject.Parse(styleData.Value);
                    if (jData["color"] != null)
                    {
                        int newColor = color.Color;
                        string colorStr = jData["color"].ToString().Replace("#", "");
                        // A color that is not hex leaves the symbol's color as it is.
                        bool isHexColor = int.TryParse(colorStr, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out newColor);
                        // BitConverter uses host byte order. On a little-endian host, "FF8000"
                        // parses to 0x00FF8000, whose bytes are 00, 80, FF, 00.
                        var bytes = BitConverter.GetBytes(newColor);
                        if (jData["transparency"] != null)
                        {
                            double transparency = 1;
                            double.TryParse(jData["transparency"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out transparency);
                            var bytesTransparency = new byte[4];
                            bytesTransparency[0] = (byte)(255 * transparency);
                            bytesTransparency[1] = bytes[2];
                            bytesTransparency[2] = bytes[1];
                            bytesTransparency[3] = bytes[0];

                            newColor = BitConverter.ToInt32(bytesTransparency, 0);
                        }
                        else
                        {
                            var rgba = new byte[4];
                            // Hex pairs are laid from the lowest byte up in written order. A
                            // 6-digit color gets 255 first, and an 8-digit value uses its own
                            // first pair, so "80FF8000" becomes 0x0080FF80.
                            rgba[0] = colorStr.Length == 8 && bytes.Length == 4 ? bytes[3] : (byte)255;
                            rgba[1] = bytes[2];
                            rgba[2] = bytes[1];
                            rgba[3] = bytes[0];

                            newColor = BitConverter.ToInt32(rgba, 0);
                        }



                        if (isHexColor)
                            color.Color = newColor;
                    }
                    if (jData["weight"] != null)
                    {
                        // A non-integer weight such as "2.5" throws, so the symbol, dash and text
                        // settings that follow are not applied.
                        color.Width = int.Parse(jData["weight"].ToString());
                    }
                    // A new ExtraStyle is created here, so the LineSymbol reset above, the config's
                    // DashStyle and any earlier TextLabel are dropped; the display scale stays.
                    color.ExtraStyle = new OsmSharp.UI.Map.Styles.ExtraStyleData() { Scale = color.ExtraStyle.Scale };
                    if (jData["symbol"] != null)
                    {
                        // A backslash is prefixed before unescaping, so "u25B2" becomes the single
                        // character U+25B2.
                        color.ExtraStyle.LineSymbol = System.Text.RegularExpressions.Regex.Unescape("\\" + jData["symbol"].ToString());
                    }
                    if (jData["dashArray"] != null)
                    {
                        // "5,3" gives stroke 5 and gap 3. A non-numeric piece becomes 0, and fewer
                        // than two pieces throw.
                        string[] pieces = jData["dashArray"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        int stroke = 0;
                        int space = 0;
                        int.TryParse(pieces[0], out stroke);
                        int.TryParse(pieces[1], out space);
                        color.ExtraStyle.DashStyle = new OsmSharp.UI.Map.Styles.DashStyle() { StrokeLength = stroke, SpaceLength = space };
                    }
                    // LoadFeatures may later replace this text with a line's label or clear it.
                    if (jData["text"] != null && string.IsNullOrEmpty(color.ExtraStyle.TextLabel))
                    {
                        color.ExtraStyle.TextLabel = jData["text"].ToString();
                    }

                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// GML namespace, which the geometry constructors reach through using static.
        /// </summary>
        public static XNamespace gmlNS = XNamespace.Get("http://www.opengis.net/gml");
    }
}
