/*
 * Lets the user draw a point, a line or a polygon with holes on a map, shows its length and area,
 * and reads and writes the shape as GML text in EPSG:4326 with latitude before longitude. Show
 * adds a drawing layer, subscribes to map taps and builds the top bar, tool strip and optional
 * type selector. Hide undoes those steps, and a valid OK or a Cancel calls Hide and then raises
 * OnClose. Taps, GPS fixes and the map centre all pass through OnMapClick, which appends, deletes,
 * inserts or picks vertices in the outer list or the newest hole list according to the mode flags.
 * Every change ends in Redraw, which repaints the layer and the title. Mode, and Theme where used,
 * must be set before Position is assigned, because the setter parses by the current mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using IxveTix.Controls;
using IxveTix.Helpers;
using IxveTix.Services.GeoLocation;
using DaldaDex;
using DaldaDex.Controls;
using DaldaDex.Localization;
using Microsoft.Maui.Controls;
using OsmSharp;
using OsmSharp.Geo.Geometries;
using OsmSharp.Math.Geo;
using OsmSharp.Math.Geo.Projections;
using OsmSharp.Math.Primitives;
using OsmSharp.UI;
using OsmSharp.UI.Map.Layers;
using XLabs;
using XLabs.Platform.Device;
using XLabs.Platform.Services.Geolocation;

using Colors = Microsoft.Maui.Graphics.Colors;
using FormattedString = Microsoft.Maui.Controls.FormattedString;
using StackOrientation = Microsoft.Maui.Controls.StackOrientation;
using TapGestureRecognizer = Microsoft.Maui.Controls.TapGestureRecognizer;
using TextAlignment = Microsoft.Maui.TextAlignment;
using Layout = Microsoft.Maui.Controls.Layout;

namespace IxveTix
{
    /// <summary>
    /// Holds the shape being drawn and the UI around it. One instance can be shown and hidden
    /// repeatedly, and its coordinate lists survive between showings unless Position is set to
    /// null.
    /// </summary>
    public class DrawLinePolygonPage
    {
        /// <summary>
        /// Stroke width passed to the layer for line and polygon outlines.
        /// </summary>
        const int LINE_WIDTH = 3;
        double delta; //distance in pixels from start point plus, minus
        StackLayout topLayout;
        ScrollView bottomScrollLayout;
        MyLabel titleLabel;
        Image insertButton;
        Image addGps;
        Image deleteVertice;
        Image deleteAll;
        Image mapTap;
        Image editButton;
        Image addhole;
        Image center;
        IDrawLinePolygonHelper helper;
        DrawLinePolygonMode mode;
        LayerPrimitives mapLayer;
        bool isEditMode;
        bool isHoleMode;
        // A GPS vertex is waited for: one retry runs at a time, and Hide ends it.
        bool isWaitingGps;
        bool isInsertMode;
        bool isDeleteMode;
        /// <summary>
        /// Vertex being dragged in edit mode: toMoveList is the ring that holds it and toMoveIndex
        /// is its position. OnMapDown sets both through FindNearestVertice, and OnMapUp drops the
        /// list, which stops OnMapMove.
        /// </summary>
        int toMoveIndex = -1;
        List<GeoCoordinate3d> toMoveList;
        /// <summary>
        /// Raised after Hide, with true from a valid OK and false from Cancel.
        /// </summary>
        public event EventHandler<bool> OnClose;
        /// <summary>
        /// In measure mode no type selector is built, a tap near the first vertex of a line closes
        /// it into a polygon, and OK reports the length or area in an alert.
        /// </summary>
        public bool isMeasure;
        /// <summary>
        /// Cache of every vertex of the theme's line features. It is built on the first snapping
        /// tap and reused for the life of the instance.
        /// </summary>
        List<GeoCoordinate3d> layerAllCorrdinates;
        /// <summary>
        /// Point mode keeps its single point here, Line mode its vertices, and Polygon mode the
        /// outer ring without a repeated closing corner.
        /// </summary>
        List<GeoCoordinate3d> outerCoordinate;
        /// <summary>
        /// Polygon holes, stored in the same form as the outer ring. Hole-mode taps and a hole-mode
        /// Delete All act on the last list.
        /// </summary>
        List<List<GeoCoordinate3d>> innerCoordinate;
        /// <summary>
        /// Type selector row, or null when none is built. It is kept so BuildLayout and Hide can
        /// remove it.
        /// </summary>
        View gtypeLayout;
        Label bottomStatusBar;

        /// <summary>
        /// Colour values packed from four bytes in the machine's byte order. POI_COLOR is used for
        /// vertex markers and outlines, FILL_COLOR for the outer polygon fill.
        /// </summary>
        static int POI_COLOR = BitConverter.ToInt32(new byte[] { 255, 0, 0, 255 }, 0);
        static int FILL_COLOR = BitConverter.ToInt32(new byte[] { 120, 0, 0, 255 }, 0);

        /// <summary>
        /// Starts with empty lists. delta depends only on the screen size, so it stays fixed for
        /// the life of the instance.
        /// </summary>
        public DrawLinePolygonPage(IDrawLinePolygonHelper helper)
        {
            this.helper = helper;
            outerCoordinate = new List<GeoCoordinate3d>();
            innerCoordinate = new List<List<GeoCoordinate3d>>();

            IDisplay display = DependencyService.Get<IDevice>(DependencyFetchTarget.GlobalInstance).Display;
            // The hit box half-size is 12/200 of the longer screen side, in whole pixels. For
            // example, a 1920-pixel side gives delta = 115 pixels.
            delta = (12 * Math.Max(display.Height, display.Width)) / 200;
        }

        /// <summary>
        /// Each call creates a fresh LayerPrimitives with a Web Mercator projection, adds it to the
        /// map and subscribes OnMapClick. Hide removes that layer and that handler, so calls are
        /// paired Show then Hide. Any coordinates already held are drawn at once by Redraw.
        /// </summary>
        public void Show(DrawLinePolygonMode mode)
        {
            mapLayer = new LayerPrimitives(new OsmSharp.Math.Geo.Projections.WebMercator());
            this.mode = mode;
            // Hides the app's other map controls while drawing; Hide turns them back on.
            helper.IsVisibleNotMapControls = false;
            helper.MapControlExtention.OnMapClick += OnMapClick;
            helper.MapControlExtention.Map.AddLayer(mapLayer);
            mapLayer.Clear();
            BuildLayout();
            Redraw();
        }

        /// <summary>
        /// Keeps the current Mode and only sets the measure flag. The flag has to be set before the
        /// layout is built, because BuildGeoTypeSelector reads it.
        /// </summary>
        public void Show(bool isMeasure = false)
        {
            this.isMeasure = isMeasure;
            Show(this.mode);
        }

        /// <summary>
        /// Called from OnMapClick after a tap has appended a vertex. In measure Line mode with more
        /// than two vertices, a tap that lands near the first vertex closes the line. The vertex
        /// just added is dropped, because the ring closes on its own, and the mode becomes Polygon
        /// so the title shows perimeter and area.
        /// </summary>
        public void MeasureSelect(double pointScreenX, double pointScreenY)
        {
            if (!isMeasure)
                return;

            if (mode == DrawLinePolygonMode.Line && outerCoordinate.Count > 2)
            {
                // Half-size of the closing box. With delta = 115 it is 23 pixels on iOS and 57.5
                // elsewhere, smaller than the edit hit box. The box runs from the lower-left to
                // the upper-right screen corner around the tap and is converted to geo
                // coordinates.
                double closeDelta = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? delta / 5.0 : delta / 2.0;
                PointF2D from = new PointF2D(pointScreenX - closeDelta, pointScreenY + closeDelta);
                PointF2D to = new PointF2D(pointScreenX + closeDelta, pointScreenY - closeDelta);
                GeoCoordinateBox box = new GeoCoordinateBox(helper.MapControlExtention.ScreenPointToGeo(from), helper.MapControlExtention.ScreenPointToGeo(to));
                // Example: with vertices A, B and C, a tap near A is appended as D and Count is 4.
                // D is removed, which leaves the polygon A, B, C.
                if (box.Contains(outerCoordinate[0]))
                {
                    outerCoordinate.RemoveAt(outerCoordinate.Count - 1);
                    mode = DrawLinePolygonMode.Polygon;
                    var layout = helper.MainLayout;
                    if (topLayout != null)
                    {
                        layout.Children.Remove(topLayout);
                    }
                    if (bottomScrollLayout != null)
                    {
                        layout.Children.Remove(bottomScrollLayout);
                    }

                    // Rebuilds with the Polygon tool set, which adds the hole button. BuildLayout
                    // removes the old bars itself.
                    BuildLayout();
                }
            }
        }

        /// <summary>
        /// Undoes everything that Show, Edit_Clicked and BuildLayout attached: map handlers, the
        /// pan lock, the GPS subscription, the drawing layer and the three views. The coordinates
        /// are kept, so Position can still be read in an OnClose handler.
        /// </summary>
        public void Hide()
        {
            helper.IsVisibleNotMapControls = true;
            helper.MapControlExtention.OnMapClick -= OnMapClick;
            helper.MapControlExtention.MapAllowPan = true;
            helper.MapControlExtention.OnMapDown -= OnMapDown;
            helper.MapControlExtention.OnMapMove -= OnMapMove;
            helper.MapControlExtention.OnMapUp -= OnMapUp;
            // Removes the status-bar updates that BuildLayout subscribed.
            Geolocator.Instance.PositionChanged -= Geolocator_PositionChanged;
            // Ends any pending GPS retry, because the 5-second timer checks this flag before it
            // retries.
            isWaitingGps = false;
            helper.MapControlExtention.Map.RemoveLayer(mapLayer);
            var layout = helper.MainLayout;
            if (topLayout != null)
            {
                layout.Children.Remove(topLayout);
            }
            if (bottomScrollLayout != null)
            {
                layout.Children.Remove(bottomScrollLayout);
            }
            if (gtypeLayout != null)
            {
                layout.Children.Remove(gtypeLayout);
            }
        }

        /// <summary>
        /// Setting Mode only changes the field, and nothing is rebuilt or redrawn. The new value
        /// takes effect at the next Show, BuildLayout or Redraw, and it decides how Position parses
        /// and writes.
        /// </summary>
        public DrawLinePolygonMode Mode
        {
            get
            {
                return this.mode;
            }
            set
            {
                mode = value;
            }
        }

        /// <summary>
        /// True once the outer list has any vertex; holes on their own do not count.
        /// </summary>
        public bool HasCoordinates
        {
            get
            {
                return outerCoordinate.Count > 0;
            }
        }

        /// <summary>
        /// The getter writes GML for the current mode from the lists. In Point mode with no point
        /// it returns null.
        /// </summary>
        public string Position
        {
            get
            {
                string ret = null;

                switch (mode)
                {
                    case DrawLinePolygonMode.Point:
                        if (outerCoordinate.Count > 0)
                        {
                            ret = GetStringFromCoordinate(outerCoordinate[0]);
                        }
                        break;
                    case DrawLinePolygonMode.Line:
                        // A line is written as a LineString, and its dimension is 3 only when
                        // every vertex has an altitude.
                        ret = GetGmlLinearRing(outerCoordinate, true);
                        break;
                    case DrawLinePolygonMode.Polygon:
                        // One dimension is used for the whole polygon. Any vertex without an
                        // altitude, in any ring, makes every ring 2-D, so all rings agree with
                        // srsDimension.
                        bool is3d = true;
                        if (outerCoordinate.Any(c => !c.Altitude.HasValue))
                            is3d = false;
                        foreach (var innerList in innerCoordinate)
                        {
                            if (innerList.Any(c => !c.Altitude.HasValue))
                                is3d = false;
                        }
                        var pol = new StringBuilder();
                        pol.Append($"<Polygon xmlns=\"http://www.opengis.net/gml\" srsName=\"urn:ogc:def:crs:EPSG::4326\" srsDimension=\"{(is3d ? "3" : "2")}\">");
                        pol.Append("<exterior>");
                        // Rings go through GetGmlLinearRing, which orients each ring and repeats
                        // its first position to close it.
                        pol.Append(GetGmlLinearRing(outerCoordinate, false, is3d));
                        pol.Append("</exterior>");
                        // A hole mode left without a point leaves an empty ring, which is not written.
                        foreach (var innerList in innerCoordinate.Where(r => r.Count > 0))
                        {
                            pol.Append("<interior>");
                            pol.Append(GetGmlLinearRing(innerList, false, is3d));
                            pol.Append("</interior>");
                        }
                        pol.Append("</Polygon>");
                        ret = pol.ToString();
                        break;
                }

                return ret;
            }
            // Parses according to the current mode, so Mode must be set first. Null clears both
            // lists, and switching type relies on this to discard a shape.
            set
            {
                if (value == null)
                {
                    outerCoordinate.Clear();
                    innerCoordinate.Clear();
                    return;
                }
                XElement geometryInfo = XElement.Parse(value);
                switch (mode)
                {
                    case DrawLinePolygonMode.Point:
                        // The parsed point is appended to the list; the getter and Redraw read
                        // index 0.
                        Point point = new Point(geometryInfo);
                        outerCoordinate.Add(point.Coordinate);
                        break;
                    case DrawLinePolygonMode.Line:
                        Line line = new Line(geometryInfo);
                        // Only the last coordinate list of the parsed Line is kept, and it
                        // replaces the outer list.
                        outerCoordinate = line.Coordinate.Last();
                        break;
                    case DrawLinePolygonMode.Polygon:
                        var polyObj = new Polygon(geometryInfo);
                        
                        // Both fields are replaced by the lists read from the parsed Polygon, and
                        // later edits act on those lists.
                        this.outerCoordinate = polyObj.Coordinate.OuterCoordinate;
                        this.innerCoordinate = polyObj.Coordinate.InnerCoordinate;
                        // GML repeats a ring's first position at its end; the lists keep each
                        // corner once, since GetGmlLinearRing closes the ring again.
                        foreach (var ring in innerCoordinate.Append(outerCoordinate))
                            if (ring.Count > 1 && ring[0].Latitude == ring[^1].Latitude && ring[0].Longitude == ring[^1].Longitude)
                                ring.RemoveAt(ring.Count - 1);
                        break;
                }
            }
        }

        /// <summary>
        /// Bounding box of the outer list only, built through LineairRing.
        /// </summary>
        public GeoCoordinateBox Envelope
        {
            get
            {
                var linearRing = new LineairRing(outerCoordinate);
                return linearRing.Box;
            }
        }

        /// <summary>
        /// Theme name used to read the data capture settings for the type selector and to find the
        /// map layer used for snapping. When it is null, no snapping is done.
        /// </summary>
        public string Theme { get; set; }

        /// <summary>
        /// Maps the mode to GeometryType's integer value. Any other mode is reported as Point.
        /// </summary>
        public int PoiGeoType
        {
            get
            {
                switch (mode)
                {
                    case DrawLinePolygonMode.Point:
                        return (int)GeometryType.Point;
                    case DrawLinePolygonMode.Line:
                        return (int)GeometryType.Line;
                    case DrawLinePolygonMode.Polygon:
                        return (int)GeometryType.Polygon;
                    default:
                        return (int)GeometryType.Point;
                }
            }
        }

        /// <summary>
        /// Rebuilds all of the drawing UI for the current mode and isMeasure. Old views are removed
        /// first, so repeated calls leave a single copy. New Image controls are created each time,
        /// so the icon fields always refer to the views on screen.
        /// </summary>
        private void BuildLayout() 
        {
            var layout = helper.MainLayout;
            if (topLayout != null) {
                layout.Children.Remove(topLayout);
            }
            if (bottomScrollLayout != null) {
                layout.Children.Remove(bottomScrollLayout);
            }
            
            if (gtypeLayout != null) {
                layout.Children.Remove(gtypeLayout);
            }

            IxveTix.Controls.MyButton cancelButton = new IxveTix.Controls.MyButton() { Text = StringResource.cancel, TextColor = Colors.White, BackgroundColor = Colors.Transparent, 
                HorizontalOptions = LayoutOptions.Start };
            IxveTix.Controls.MyButton okButton = new IxveTix.Controls.MyButton() { Text = StringResource.ok, TextColor = Colors.White, BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.EndAndExpand
            };
            titleLabel = new IxveTix.Controls.MyLabel()
            {
                Text = StringResource.drawShape,
                FontSize = 18,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            // Top bar: Cancel on the left, the title in the middle (Redraw writes length and area
            // into it) and OK on the right.
            topLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UIConst.BlackColor,
                Padding = new Thickness(0, 10, 0, 10),
                Children = { cancelButton, titleLabel, okButton }
            };
            cancelButton.Clicked += CancelButton_Clicked;
            okButton.Clicked += OkButton_Clicked;

            // Each tool is an image with its own tap command. The "_s" file name variants are
            // shown while a tool is active or briefly after a tap.
            addGps = BuildImageGesture("icon_gps.png", new TapGestureRecognizer
            {
                Command = new Command(AddGps_Clicked)
            });
            deleteVertice = BuildImageGesture("n_mesure_remove.png", new TapGestureRecognizer
            {
                Command = new Command(DeleteVertice_Clicked)
            });
            deleteAll = BuildImageGesture("n_mesure_cleaning.png", new TapGestureRecognizer
            {
                Command = new Command(DeleteAll_Clicked)
            });

            editButton = BuildImageGesture("n_mesure_path_line.png", new TapGestureRecognizer
            {
                Command = new Command(Edit_Clicked)
            });
            addhole = BuildImageGesture("glyphicons97vectorpathpolygon.png", new TapGestureRecognizer
            {
                Command = new Command(Addhole_Clicked)
            });
            center = BuildImageGesture("n_mesure_center.png", new TapGestureRecognizer
            {
                Command = new Command(MapCenter_Clicked)
            });

            insertButton = BuildImageGesture("icon_insert_point.png", new TapGestureRecognizer
            {
                Command = new Command(Insert_Clicked)
            });
            // Insert works on existing segments in edit mode only, and Edit_Clicked shows and
            // hides it.
            insertButton.IsVisible = false;

            mapTap = BuildImageGesture("n_mesure_hand_s.png", new TapGestureRecognizer
            {
                Command = new Command(MapTap_Clicked)
            });

            // This placeholder text stays until the first GPS position event calls
            // UpdateStatusbar.
            bottomStatusBar = new MyLabel()
            {
                TextColor = Colors.White,
                FontSize = 14,
                HeightRequest = 30,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "GPS accuracy.."
            };

            var innerHorizontal = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Fill,
                BackgroundColor = Colors.Black,
                VerticalOptions = LayoutOptions.Fill
            };

            // Line and Polygon get the full editing strip. Point gets only GPS and map centre,
            // because every tap in Point mode replaces the single point.
            if (mode != DrawLinePolygonMode.Point)
            {
                innerHorizontal.Children.Add(addGps);
                innerHorizontal.Children.Add(center);
                innerHorizontal.Children.Add(deleteAll);
                innerHorizontal.Children.Add(mapTap);
                innerHorizontal.Children.Add(deleteVertice);
                innerHorizontal.Children.Add(editButton);
                innerHorizontal.Children.Add(insertButton);
               
                if (mode == DrawLinePolygonMode.Polygon)
                {
                    innerHorizontal.Children.Add(addhole);
                }
                // The hand icon shows as unselected whenever delete, edit or insert is active, so
                // after a rebuild it still matches the flags.
                mapTap.Source = (isDeleteMode || isEditMode || isInsertMode) ? "n_mesure_hand.png": "n_mesure_hand_s.png";
            }
            else
            {
                innerHorizontal.Children.Add(addGps);
                innerHorizontal.Children.Add(center);
            }

            var bottomStatusHorizontal = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
            };

            bottomStatusHorizontal.Children.Add(bottomStatusBar);
            bottomStatusHorizontal.Children.Add(innerHorizontal);

            // Fixed 80-pixel strip that scrolls sideways when the icons do not fit the width.
            bottomScrollLayout = new ScrollView
            {
                HeightRequest = 80,
                BackgroundColor = Colors.Black,
                Content = bottomStatusHorizontal,
                Orientation = ScrollOrientation.Horizontal
            };
            // helper.MainLayout takes compatibility constraints in the order x, y, width. The top
            // bar is pinned to the top edge at full width.
            layout.Children.Add(topLayout,
                Microsoft.Maui.Controls.Compatibility.Constraint.Constant(0),
                Microsoft.Maui.Controls.Compatibility.Constraint.Constant(0),
                Microsoft.Maui.Controls.Compatibility.Constraint.RelativeToParent((parent) => { return parent.Width; }));
            // The bottom strip's y is the parent height minus its 80-pixel request, so it sits on
            // the bottom edge. For example, a layout 700 high places it at y = 620.
            layout.Children.Add(bottomScrollLayout,
                Microsoft.Maui.Controls.Compatibility.Constraint.Constant(0),
                Microsoft.Maui.Controls.Compatibility.Constraint.RelativeToParent((parent) => { return parent.Height - bottomScrollLayout.HeightRequest; }),
                Microsoft.Maui.Controls.Compatibility.Constraint.RelativeToParent((parent) => { return parent.Width; })
            );
            gtypeLayout = BuildGeoTypeSelector();
            if (gtypeLayout != null)
            {
                // The selector sits just under the top bar. The top bar's measured height is read
                // whenever the constraint is evaluated.
                layout.Children.Add(gtypeLayout,
                    Microsoft.Maui.Controls.Compatibility.Constraint.Constant(0),
                     Microsoft.Maui.Controls.Compatibility.Constraint.RelativeToParent((p) => { return Utils.GetControlSize(topLayout).Height; }),
                    Microsoft.Maui.Controls.Compatibility.Constraint.RelativeToParent((parent) => { return parent.Width; })
                    );
            }

            // Removed before it is added, so a rebuild adds no second status-bar update per GPS
            // fix; Hide removes it.
            Geolocator.Instance.PositionChanged -= Geolocator_PositionChanged;
            Geolocator.Instance.PositionChanged += Geolocator_PositionChanged;
        }

        /// <summary>
        /// GPS events are passed to the main thread before the status label is touched, because
        /// MAUI views must be changed there.
        /// </summary>
        void Geolocator_PositionChanged(object sender, PositionEventArgs e) => Device.BeginInvokeOnMainThread(() =>
        {
            UpdateStatusbar();
        });

        /// <summary>
        /// Rebuilds the label text from the last known position. A ready-made accuracy string gets
        /// a coloured span. Otherwise a numeric accuracy is shown with two decimals after a " | "
        /// separator, so 4.5 becomes "4.50" inside the dcAccuracy format. With no valid position
        /// the label is emptied. Nothing changes when GlobalStorage.Config is null or when any step
        /// throws.
        /// </summary>
        public void UpdateStatusbar()
        {
            FormattedString formattedAccuracyString;
            try
            {
                if (GlobalStorage.Config != null)
                {
                    formattedAccuracyString = new FormattedString();

                    if (Geolocator.Instance.LastKnowPosition != null && Geolocator.Instance.LastKnowPosition.IsValid)
                    {
                        if (Geolocator.Instance.LastKnowPosition.AccuracyString != null)
                        {
                            formattedAccuracyString.Spans.Add(new Span { Text = string.Format(StringResource.dcAccuracy,
                            Geolocator.Instance.LastKnowPosition.AccuracyString), TextColor = Microsoft.Maui.Graphics.Color.FromHex("85C1E9") });
                        }
                        else
                        {
                            var acc = Geolocator.Instance.LastKnowPosition.Accuracy;
                            if (acc != null)
                            {
                                formattedAccuracyString.Spans.Add(new Span { Text = " | " + string.Format(StringResource.dcAccuracy, 
                                acc.Value.ToString("0.00")) });
                            }
                        }
                    }
                    bottomStatusBar.FormattedText = formattedAccuracyString;
                }
            }
            catch (Exception ex)
            {
                var x = ex.Message;
            }
        }

        /// <summary>
        /// Returns a row of radio choices when the theme allows more than one geometry type, and
        /// null otherwise. GeoTypes is a semicolon list read without regard to case, and both
        /// "linear" and "linestring" give Line. For example, Geo = "Point" with GeoTypes =
        /// "Point;Polygon" gives two rows. A missing GeoTypes, or one equal to Geo, gives none.
        /// </summary>
        private View BuildGeoTypeSelector()
        {
            // Measuring does not pick a data type, so no selector is built.
            if (isMeasure)
                return null;

            var dataCapture = GlobalStorage.Config.GetDataCaptureAttributes(Theme);
            string geomType = dataCapture.Attribute("Geo").Value;
            string geomTypes = dataCapture.Attribute("GeoTypes")?.Value;
            if (geomTypes == null || geomType == geomTypes)
            {
                return null;
            }

            var layoutTypeSelector = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
                Padding = new Thickness(0, 0, 0, 5),
                BackgroundColor = Colors.Black
            };
            // Shared by every row; the CommandParameter carries the mode that the row stands for.
            Action<object> tap = (obj) =>
            {
                mode = (DrawLinePolygonMode)obj;
                // Switching type discards the current shape, because coordinates of one type
                // cannot be read as another; with the holes gone, hole mode ends too.
                this.Position = null;
                isHoleMode = false;
                this.mapLayer.Clear();
                this.BuildLayout();
                // Redraw runs on the new empty lists, so the map shows nothing and the title is
                // reset.
                Redraw();
            };
            var geomTypesArr = geomTypes.ToLower().Split(';');

            //add point
            if (geomTypesArr.Any(t => t == "point"))
            {
                var radiobtn = new DaldaDex.Controls.RadioButton();

                var point = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = { 
                        radiobtn,
                        new MyLabel(){  Text = StringResource.dlpPoint, 
                                    TextColor = Colors.White,
                                    Tag = DrawLinePolygonMode.Point, 
                                    VerticalOptions = LayoutOptions.Center}
                    }  
                };
                point.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(tap),
                    CommandParameter = DrawLinePolygonMode.Point
                });
                layoutTypeSelector.Children.Add(point);
            }

            //add line
            if (geomTypesArr.Any(t => t == "linear") || geomTypesArr.Any(t => t == "linestring"))
            {
                var radiobtn = new DaldaDex.Controls.RadioButton();

                var line = new StackLayout
                {
                     Orientation = StackOrientation.Horizontal,
                    Children = { radiobtn,
                        new MyLabel(){ 
                            Text = StringResource.dlpLine, 
                            TextColor = Colors.White, 
                            Tag = DrawLinePolygonMode.Line, 
                            VerticalOptions = LayoutOptions.Center }
                    }
                };
                line.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(tap),
                    CommandParameter = DrawLinePolygonMode.Line
                });
                layoutTypeSelector.Children.Add(line);
            }

            //add polygon
            if (geomTypesArr.Any(t => t == "polygon"))
            {
                var radiobtn = new DaldaDex.Controls.RadioButton();

                var polygon = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = {
                        radiobtn,
                        new MyLabel(){  Text = StringResource.dlpPolygon,
                                       TextColor = Colors.White,
                                       Tag = DrawLinePolygonMode.Polygon , 
                                       VerticalOptions = LayoutOptions.Center
                                    }
                    }
                };
                polygon.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(tap),
                    CommandParameter = DrawLinePolygonMode.Polygon
                });
                layoutTypeSelector.Children.Add(polygon);
            }

            // Checks the radio of the row whose label Tag equals the current mode. If the mode is
            // not among the allowed types, no radio is checked. Each row is a StackLayout holding
            // the radio and then the label, and these casts rely on that order.
            var listRadioView = layoutTypeSelector.Children.Where(row => (DrawLinePolygonMode)((MyLabel)((StackLayout)row).Children[1]).Tag == mode);
            if (listRadioView.Any())
            {
                ((DaldaDex.Controls.RadioButton)((StackLayout)listRadioView.First()).Children[0]).Checked = true;
            }
            return layoutTypeSelector;
        }


        /// <summary>
        /// Puts the tap recognizer on a padded ContentView around an image loaded from an embedded
        /// resource, so the padding can be tapped too. BuildImageGesture instead uses an image from
        /// a file name with a margin, and there only the image itself takes taps.
        /// </summary>
        private View BuildImage(string imageName, IGestureRecognizer listener)
        {
            var image = new Image();
            image.Source = ImageSource.FromResource(imageName);
            image.HeightRequest = 40;
            image.WidthRequest = 30;
            image.Aspect = Aspect.AspectFit;
            var contentView = new ContentView();
            contentView.GestureRecognizers.Add(listener);
            contentView.Padding = new Thickness(15, 10, 15, 10);
            contentView.Content = image;
            return contentView;
        }

        private Image BuildImageGesture(string imageName, IGestureRecognizer listener)
        {
            var image = new Image { Source = imageName };
            image.HeightRequest = 40;
            image.WidthRequest = 30;
            image.Aspect = Aspect.AspectFit;
            image.Margin = new Thickness(15, 10, 15, 10);
            image.GestureRecognizers.Add(listener);
            return image;
        }

        /// <summary>
        /// Clears the layer, repaints it from the lists, resets the title and then writes the
        /// measurements into the title. Callers run it after every change to the lists or the mode.
        /// It uses titleLabel, so BuildLayout must have run first.
        /// </summary>
        private void Redraw()
        {
            titleLabel.Text = StringResource.dlpTitle;
            this.mapLayer.Clear();
            if (outerCoordinate.Count == 0)
                return;

            if (mode == DrawLinePolygonMode.Point)
            {
                this.mapLayer.AddPoint(outerCoordinate[0], 12f, POI_COLOR);
                titleLabel.Text = StringResource.dlpTitlePoint;
                return;
            }
            else if (mode == DrawLinePolygonMode.Line)
            {
                // A line is drawn as one polyline plus a marker of size 12 on each vertex.
                mapLayer.AddPolyline(outerCoordinate.ToArray(), LINE_WIDTH, POI_COLOR);
                foreach (var coordinate in outerCoordinate)
                {
                    mapLayer.AddPoint(coordinate, 12f, POI_COLOR);
                }
                // Length is in the units DistanceReal returns and is labelled as metres. Below 100
                // it shows two decimals (56.789 gives "56.79m"), below 1000 it shows none (456.7
                // gives "457m"), and above that it shows kilometres (1234 gives "1.23km"). A
                // length of zero, as with a single vertex, leaves the plain title.
                double distance = GetLineLength(outerCoordinate, false);
                if (distance != 0)
                {
                    if (distance < 100)
                    {
                        titleLabel.Text = distance.ToString("0.00") + "m";
                    }
                    else if (distance < 1000)
                    {
                        titleLabel.Text = distance.ToString("0") + "m";
                    }
                    else
                    {
                        titleLabel.Text = (distance / 1000).ToString("0.00") + "km";
                    }
                }
            }
            else
            {
                // The outer ring is filled and holes are drawn as outlines only. Empty hole lists
                // left by an unused hole mode are skipped.
                mapLayer.AddPolygon(outerCoordinate.ToArray(), POI_COLOR, LINE_WIDTH, FILL_COLOR);
                foreach (var coordinate in outerCoordinate)
                {
                    mapLayer.AddPoint(coordinate, 12f, POI_COLOR);
                }
                foreach (var innerList in innerCoordinate)
                {
                    if (innerList.Count > 0)
                    {
                        mapLayer.AddPolygon(innerList.ToArray(), POI_COLOR, LINE_WIDTH);
                        foreach (var coordinate in innerList)
                        {
                            mapLayer.AddPoint(coordinate, 12f, POI_COLOR);
                        }
                    }
                }
                // Perimeter includes the closing edge and uses the outer ring only, with the same
                // thresholds as a line.
                double distance = GetLineLength(outerCoordinate, true);
                if (distance != 0)
                {
                    if (distance < 100)
                    {
                        titleLabel.Text = distance.ToString("0.00") + "m";
                    }
                    else if (distance < 1000)
                    {
                        titleLabel.Text = distance.ToString("0") + "m";
                    }
                    else
                    {
                        titleLabel.Text = (distance / 1000).ToString("0.00") + "km";
                    }
                }

                // Area in km² from the outer ring only. From 0.01 km² upward it is shown in km²,
                // and smaller areas are shown in whole square metres, so 0.0045 gives "4500m2".
                double area = GetPolygonAria(outerCoordinate);
                if (area != 0)
                {
                    if (area >= 0.01)
                    {
                        titleLabel.Text += "  " + area.ToString("0.00") + "km2";
                    }
                    else
                    {
                        titleLabel.Text += "  " + (area * 1000000).ToString("0") + "m2";
                    }
                }
            }
        }

        /// <summary>
        /// Returns to plain tap-to-add by clearing the delete, edit and insert flags and resetting
        /// their icons.
        /// </summary>
        private void MapTap_Clicked()
        {
            isDeleteMode = false;
            isEditMode = false;
            isInsertMode = false;
            deleteVertice.Source = "n_mesure_remove.png";
            editButton.Source = "n_mesure_path_line.png";
            insertButton.Source = "icon_insert_point.png";
            mapTap.Source = "n_mesure_hand_s.png";
        }

        /// <summary>
        /// Each switch-on starts a new empty hole that later taps fill, and switching off sends
        /// taps back to the outer ring. Earlier holes stay and can still be changed with the vertex
        /// tools.
        /// </summary>
        private void Addhole_Clicked()
        {
            if (!isHoleMode)
            {
                isHoleMode = true;
                addhole.Source = "glyphicons97vectorpathpolygons.png";
                innerCoordinate.Add(new List<GeoCoordinate3d>());
            }
            else
            {
                isHoleMode = false;
                addhole.Source = "glyphicons97vectorpathpolygon.png";
            }
        }

        /// <summary>
        /// Toggles a one-shot insert. The next tap in edit mode adds a midpoint to the nearest
        /// segment, and OnMapClick then clears the flag.
        /// </summary>
        private void Insert_Clicked()
        {
            isInsertMode = this.isInsertMode ? false : true;
            insertButton.Source = isInsertMode ? "icon_insert_point_s.png" : "icon_insert_point.png";
        }

        /// <summary>
        /// Edit mode stops map panning and routes press, move and release to the drag handlers, so
        /// a press picks a vertex and dragging moves it. Turning edit mode off restores panning and
        /// detaches the handlers. They are attached once per switch-on and removed once per
        /// switch-off.
        /// </summary>
        private void Edit_Clicked()
        {
            isEditMode = isEditMode ? false : true;
            if (isEditMode)
            {
                helper.MapControlExtention.MapAllowPan = false;
                editButton.Source = "n_mesure_path_line_s.png";
                helper.MapControlExtention.OnMapDown += OnMapDown;
                helper.MapControlExtention.OnMapMove += OnMapMove;
                helper.MapControlExtention.OnMapUp += OnMapUp;
                insertButton.IsVisible = true;
            }
            else
            {
                helper.MapControlExtention.MapAllowPan = true;
                editButton.Source = "n_mesure_path_line.png";
                helper.MapControlExtention.OnMapDown -= OnMapDown;
                helper.MapControlExtention.OnMapMove -= OnMapMove;
                helper.MapControlExtention.OnMapUp -= OnMapUp;
                insertButton.IsVisible = false;
            }
            mapTap.Source = (isDeleteMode || isEditMode || isInsertMode) ? "n_mesure_hand.png" : "n_mesure_hand_s.png";
        }

        /// <summary>
        /// Clears the outer list, or only the newest hole while in hole mode.
        /// </summary>
        private void DeleteAll_Clicked()
        {
            deleteAll.Source = "n_mesure_cleaning_s.png";
            // Flashes the active icon, and the callback restores the plain icon 100 ms later.
            Utils.StartTimer(TimeSpan.FromMilliseconds(100), () => { deleteAll.Source = "n_mesure_cleaning.png"; return false; });

            if (!isHoleMode)
            {
                outerCoordinate.Clear();
            }
            else
            {
                innerCoordinate[innerCoordinate.Count - 1].Clear();
            }

            // A measure line that MeasureSelect closed into a polygon starts again as a line.
            if (isMeasure)
                mode = DrawLinePolygonMode.Line;

            Redraw();
        }

        /// <summary>
        /// Toggles a one-shot delete. The next tap removes the nearest vertex within the hit box,
        /// and OnMapClick then clears the flag.
        /// </summary>
        private void DeleteVertice_Clicked()
        {
            isDeleteMode = this.isDeleteMode ? false : true;
            deleteVertice.Source = this.isDeleteMode ? "n_mesure_remove_s.png" : "n_mesure_remove.png";
            mapTap.Source = (isDeleteMode || isEditMode || isInsertMode) ? "n_mesure_hand.png" : "n_mesure_hand_s.png";
            Redraw();
        }

        /// <summary>
        /// Adds the last known GPS position as a vertex by passing it to OnMapClick without a
        /// screen point. It is therefore not snapped and cannot close a measure line. While delete
        /// or edit is active, the call returns without adding anything.
        /// </summary>
        private void AddGps_Clicked()
        {
            addGps.Source = "icon_gps_s.png";
            Utils.StartTimer(TimeSpan.FromMilliseconds(100), () => { addGps.Source = "icon_gps.png"; return false; });
            if (Geolocator.Instance.LastKnowPosition != null)
            {
                GeoCoordinate3d coordinate = Geolocator.Instance.LastKnowPosition.ToGeoCoordinate3d();
                helper.ShowGpsImage(coordinate, true);
                OnMapClick(this, new CoordinateEventArgs() { Postion = coordinate });
            }
            else
            {
                // The message is set and then cleared at once. The retry below polls again every 5
                // seconds until a fix exists, with no limit; further taps meanwhile add no retry.
                helper.StatusMessage = StringResource.waitingGps;
                helper.StatusMessage = null;
                if (!isWaitingGps)
                {
                    isWaitingGps = true;
                    Utils.StartTimer(TimeSpan.FromSeconds(5), () => { if (isWaitingGps) { isWaitingGps = false; AddGps_Clicked(); } return false; });
                }
            }
        }

        /// <summary>
        /// Adds the map's current centre as a vertex through the same path as GPS, with no screen
        /// point, so the centre is not snapped either.
        /// </summary>
        private void MapCenter_Clicked()
        {
            center.Source = "n_mesure_center_s.png";
            Utils.StartTimer(TimeSpan.FromMilliseconds(100), () => { center.Source = "n_mesure_center.png"; return false; });
            OnMapClick(this, new CoordinateEventArgs() { Postion = new GeoCoordinate3d(helper.MapControlExtention.MapCenter) });
        }

        /// <summary>
        /// Central handler for taps, map presses, GPS positions and centre points. Point mode
        /// always replaces the single point. Otherwise, with neither edit nor delete on, the
        /// position (snapped when possible) goes to the outer list or the newest hole. With either
        /// of them on, the tap picks by screen position and needs PointScreen.
        /// </summary>
        private void OnMapClick(object sender, CoordinateEventArgs e)
        {
            if (mode == DrawLinePolygonMode.Point)
            {
                outerCoordinate.Clear();
                outerCoordinate.Add(e.Postion);
            }
            else
            {
                if (!isEditMode && !isDeleteMode)
                {
                    // TrySnap may return a vertex of an existing line feature in place of the
                    // tapped position.
                    GeoCoordinate3d pStart = TrySnap(e);

                    if (!isHoleMode)
                    {
                        outerCoordinate.Add(pStart);
                    }
                    else
                    {
                        innerCoordinate[innerCoordinate.Count - 1].Add(pStart);
                    }

                    // The screen point is passed on so MeasureSelect can check for a tap near the
                    // first vertex. Outside measure mode it returns at once.
                    if (e.PointScreen != null)
                        MeasureSelect(e.PointScreen[0], e.PointScreen[1]);
                }
                else
                {
                    // Vertex search works in screen pixels, so a position without a screen point,
                    // as from GPS or the map centre, is ignored here.
                    if (e.PointScreen == null)
                        return;
                    PointF2D from = new PointF2D(e.PointScreen[0] - delta, e.PointScreen[1] + delta);
                    PointF2D to = new PointF2D(e.PointScreen[0] + delta, e.PointScreen[1] - delta);
                    GeoCoordinateBox box = new GeoCoordinateBox(helper.MapControlExtention.ScreenPointToGeo(from), 
                    helper.MapControlExtention.ScreenPointToGeo(to));

                    List<List<GeoCoordinate3d>> listCoordinate = new List<List<GeoCoordinate3d>>() { outerCoordinate };
                    listCoordinate.AddRange(innerCoordinate);
                    // Delete is checked before insert. With both off, edit mode on its own starts
                    // a drag.
                    if (isDeleteMode)
                    {
                        isDeleteMode = false;
                        deleteVertice.Source = "n_mesure_remove.png";

                        List<GeoCoordinate3d> fList = null;
                        int fIndex = -1;
                        // Nothing is removed when no vertex lies within delta pixels of the tap.
                        this.FindNearestVertice(e.PointScreen, out fList, out fIndex);
                        if (fList != null)
                            fList.RemoveAt(fIndex);
                        Redraw();
                    }
                    else if (isInsertMode)
                    {
                        isInsertMode = false;
                        insertButton.Source = "icon_insert_point.png";
                        List<GeoCoordinate3d> fList = null;
                        int fIndex = -1;
                        this.FindNearestLine(e.PointScreen, out fList, out fIndex);
                        if (fList != null)
                        {
                            // The new point is the plain average of the segment ends' latitude and
                            // longitude. For example, between (10, 20) and (10, 22) it is (10,
                            // 21). Inserting at fIndex + 1 places it between those two ends.
                            var newPoint = new GeoCoordinate3d((fList[fIndex].Latitude + fList[fIndex + 1].Latitude) / 2,
                                (fList[fIndex].Longitude + fList[fIndex + 1].Longitude) / 2);
                            fList.Insert(fIndex + 1, newPoint);
                        }
                        Redraw();
                    }
                    else // isEditMode
                    {
                        // Only selects a vertex; OnMapMove moves the picked vertex and OnMapUp
                        // releases it. If no vertex is near, toMoveList becomes null and dragging
                        // does nothing.
                        this.FindNearestVertice(e.PointScreen, out toMoveList, out toMoveIndex);
                    }
                    mapTap.Source = (isDeleteMode || isEditMode || isInsertMode) ? "n_mesure_hand.png" : "n_mesure_hand_s.png";
                }
            }
            // Runs on every path that does not return early, including after the redraws in the
            // branches above.
            Redraw();
        }

        /// <summary>
        /// Searches the outer list and every hole for vertices inside a square 2·delta pixels wide
        /// around the tap, and keeps the one with the smallest real distance to the tapped
        /// position. It returns null and -1 when no vertex is inside. On a tie the vertex found
        /// first wins, because only a strictly smaller distance replaces the choice.
        /// </summary>
        private void FindNearestVertice(PointF2D pointScreen, out List<GeoCoordinate3d> fList, out int fIndex)
        {
            fList = null;
            fIndex = -1;
            GeoCoordinate pos = helper.MapControlExtention.ScreenPointToGeo(pointScreen);
            PointF2D from = new PointF2D(pointScreen[0] - delta, pointScreen[1] + delta);
            PointF2D to = new PointF2D(pointScreen[0] + delta, pointScreen[1] - delta);
            GeoCoordinateBox box = new GeoCoordinateBox(helper.MapControlExtention.ScreenPointToGeo(from), 
                                                        helper.MapControlExtention.ScreenPointToGeo(to));
            List<List<GeoCoordinate3d>> listCoordinate = new List<List<GeoCoordinate3d>>() { outerCoordinate };
            listCoordinate.AddRange(innerCoordinate);
            double fMinDistance = double.MaxValue;
            foreach (List<GeoCoordinate3d> coordinate in listCoordinate)
            {
                for (int i = 0; i < coordinate.Count; i++)
                {
                    if (box.Contains(coordinate[i]))
                    {
                        var distance = pos.DistanceReal(coordinate[i]);
                        if (distance.Value < fMinDistance)
                        {
                            fMinDistance = distance.Value;
                            fList = coordinate;
                            fIndex = i;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks segments between consecutive vertices in every ring that cross the 2·delta box.
        /// Each is scored by the sum of distances from the tap to its two ends, and the lowest
        /// score wins. The closing edge from the last vertex to the first is not a candidate,
        /// because the pairs only run up to Count - 1. fIndex is the first vertex of the chosen
        /// segment.
        /// </summary>
        private void FindNearestLine(PointF2D pointScreen, out List<GeoCoordinate3d> fList, out int fIndex)
        {
            fList = null;
            fIndex = -1;
            GeoCoordinate pos = helper.MapControlExtention.ScreenPointToGeo(pointScreen);
            PointF2D from = new PointF2D(pointScreen[0] - delta, pointScreen[1] + delta);
            PointF2D to = new PointF2D(pointScreen[0] + delta, pointScreen[1] - delta);
            GeoCoordinateBox box = new GeoCoordinateBox(helper.MapControlExtention.ScreenPointToGeo(from), 
                                                        helper.MapControlExtention.ScreenPointToGeo(to));
            List<List<GeoCoordinate3d>> listCoordinate = new List<List<GeoCoordinate3d>>() { outerCoordinate };
            listCoordinate.AddRange(innerCoordinate);
            double fMinDistance = double.MaxValue;
            foreach (List<GeoCoordinate3d> coordinate in listCoordinate)
            {
                for (int i = 0; i < coordinate.Count - 1; i++)
                {
                    if (box.IntersectsPotentially(coordinate[i], coordinate[i + 1]) && box.Intersects(coordinate[i], coordinate[i + 1]))
                    {
                        // Example: ends 30 m and 50 m away score 80, so a segment whose ends are
                        // 40 m and 45 m away (85) loses.
                        var distance = pos.DistanceReal(coordinate[i]) + pos.DistanceReal(coordinate[i + 1]);
                        if (distance.Value < fMinDistance)
                        {
                            fMinDistance = distance.Value;
                            fList = coordinate;
                            fIndex = i;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends a drag. toMoveIndex keeps its value, but OnMapMove needs a list before it acts.
        /// </summary>
        private void OnMapUp(object sender, CoordinateEventArgs e)
        {
            this.toMoveList = null;
        }

        private void OnMapMove(object sender, CoordinateEventArgs e)
        {
            // The count check skips a drag whose index is no longer inside the ring. Each move
            // replaces the vertex with the pointer position and redraws, so the shape follows the
            // finger.
            if (this.toMoveList != null && this.toMoveIndex >= 0 && this.toMoveList.Count > this.toMoveIndex)
            {
                this.toMoveList[this.toMoveIndex] = e.Postion;
                Redraw();
            }
        }

        /// <summary>
        /// A press in edit mode goes through OnMapClick's edit branch, which picks the vertex to
        /// drag.
        /// </summary>
        private void OnMapDown(object sender, CoordinateEventArgs e)
        {
            OnMapClick(sender, e);
        }

        /// <summary>
        /// Needs at least 2 vertices for a line and 3 for a polygon. Point mode is always accepted,
        /// even with no point. An invalid shape shows an alert and leaves the page open. In measure
        /// mode the length or area is also shown in an alert.
        /// </summary>
        private void OkButton_Clicked(object sender, EventArgs e)
        {
            bool isValid = true;
            switch (mode)
            {
                case DrawLinePolygonMode.Line:
                    if (outerCoordinate.Count < 2)
                    {
                        isValid = false;
                    }
                    if (isMeasure)
                    {
                        double m = GetLineLength(outerCoordinate, false);
                        if (m != 0)
                        {
                            // Measure length is rounded differently from Redraw: whole metres
                            // below 1000 (56.789 gives "57m"), and kilometres with two decimals
                            // above that.
                            if (m < 1000)
                            {
                                titleLabel.Text = m.ToString("0") + "m";
                                helper.Page.DisplayAlert(StringResource.appTitle, m.ToString("0") + "m", StringResource.ok);
                            }
                            else
                            {
                                titleLabel.Text = (m / 1000).ToString("0.00") + "km";
                                helper.Page.DisplayAlert(StringResource.appTitle, (m / 1000).ToString("0.00") + "km", StringResource.ok);
                            }
                        }
                    }
                    break;
                case DrawLinePolygonMode.Polygon:
                    if (outerCoordinate.Count < 3)
                    {
                        isValid = false;
                    }
                    if (isMeasure)
                    {
                        double aria = GetPolygonAria(outerCoordinate);
                        string res = "";
                        // Uses the same km² threshold as Redraw: 0.25 gives "0.25km2" and 0.003
                        // gives "3000m2".
                        if (aria >= 0.01)
                        {
                            res = aria.ToString("0.00") + "km2";
                        }
                        else
                        {
                            res = (aria * 1000000).ToString("0") + "m2";
                        }
                        helper.Page.DisplayAlert(StringResource.appTitle, res, StringResource.ok);
                    }
                    break;
            }
            if (!isValid)
            {
                helper.Page.DisplayAlert(StringResource.appTitle, StringResource.dcGeometryNotValid, StringResource.ok);
                return;
            }
            // Hide runs before OnClose, so handlers see the page already closed and can read
            // Position.
            Hide();
            if (OnClose != null)
            {
                OnClose(this, true);
            }
        }

        /// <summary>
        /// Closes with false and leaves the lists as they are.
        /// </summary>
        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            Hide();
            if (OnClose != null)
            {
                OnClose(this, false);
            }
        }

        /// <summary>
        /// Writes each position as "lat lon" or "lat lon alt", separated by spaces and formatted
        /// with Utils.EnCulture. Line mode gives a standalone LineString that carries the GML
        /// namespace. Ring mode gives a LinearRing without it, for nesting inside the Polygon
        /// element that declares it. When is3dGml is null, the dimension is 3 only if every vertex
        /// has an altitude.
        /// </summary>
        public static string GetGmlLinearRing(List<GeoCoordinate3d> list, bool isLine, bool? is3dGml = null)
        {
            StringBuilder lr = new StringBuilder();
            bool is3d = is3dGml != null ? (bool)is3dGml : list.All(p => p.Altitude != null);
            if (isLine)
            {
                lr.Append($"<LineString xmlns=\"http://www.opengis.net/gml\" srsName=\"urn:ogc:def:crs:EPSG::4326\" srsDimension=\"{(is3d ? "3" : "2")}\"><posList>");
            }
            else
            {
                lr.Append($"<LinearRing srsName=\"urn:ogc:def:crs:EPSG::4326\" srsDimension=\"{(is3d ? "3" : "2")}\"><posList>");
            }
            // Rings are reoriented before writing, so a ring gets one winding whatever order its
            // vertices were tapped in.
            if (!isLine)
                list = NormalizeByGeron(list);

            // Each position is followed by a space, so a line's posList ends with one.
            foreach (GeoCoordinate3d c in list)
            {
                lr.Append(c.Latitude.ToString(Utils.EnCulture));
                lr.Append(" ");
                lr.Append(c.Longitude.ToString(Utils.EnCulture));
                lr.Append(" ");
                if (is3d)
                {
                    lr.Append(c.Altitude.Value.ToString(Utils.EnCulture));
                    lr.Append(" ");
                }
            }

            // Closing repeats the first position with no trailing space. For example, a 2-D ring
            // (1,2), (3,4), (5,6) that is not reversed writes "1 2 3 4 5 6 1 2".
            if (!isLine && list.Count > 0)//linearring close
            {
                lr.Append(list[0].Latitude.ToString(Utils.EnCulture));
                lr.Append(" ");
                lr.Append(list[0].Longitude.ToString(Utils.EnCulture));
                if (is3d)
                {
                    lr.Append(" ");
                    lr.Append(list[0].Altitude.Value.ToString(Utils.EnCulture));
                }
            }

            if (isLine)
            {
                lr.Append("</posList></LineString>");
            }
            else
            {
                lr.Append("</posList></LinearRing>");
            }
            return lr.ToString();
        }

        /// <summary>
        /// Returns the list itself when the sum below is negative, and a reversed copy otherwise,
        /// so the caller's list is never reordered. With longitude as x and latitude as y, a
        /// negative sum means counter-clockwise, so every written ring runs counter-clockwise. A
        /// zero sum, as with fewer than two corners or all corners on one line, also gives the
        /// reversed copy.
        /// </summary>
        private static List<GeoCoordinate3d> NormalizeByGeron(List<GeoCoordinate3d> list)
        {
            double sum = 0;
            if (list.Count > 1)
            {
                // Example: the square (lon, lat) (0,0), (1,0), (1,1), (0,1) gives terms 0, 0, -1
                // and 0, for a sum of -1, so it is kept. The reverse order sums to +1 and is
                // flipped.
                for (int i = 0; i < list.Count; i++)
                {
                    // Trapezoid (shoelace-style) signed sum over the ring, with its closing edge
                    // from the last corner back to the first, using degrees as planar x/y. Only
                    // its sign is used, to pick the winding direction.
                    var next = list[(i + 1) % list.Count];
                    sum += (next.Longitude - list[i].Longitude)
                        * (next.Latitude + list[i].Latitude) / 2;
                }
            }
            if (sum < 0)
                return list;
            var newlist = new List<GeoCoordinate3d>(list);
            newlist.Reverse();
            return newlist;
        }

        /// <summary>
        /// Writes one GML Point: srsDimension 2 with "lat lon", or 3 with the altitude added when
        /// it is set.
        /// </summary>
        public static string GetStringFromCoordinate(GeoCoordinate3d coord)
        {
            return GetStringFromCoordinate(coord.Latitude, coord.Longitude, coord.Altitude);
        }

        public static string GetStringFromCoordinate(double latitude, double longitude, double? altitude = null)
        {
            if (altitude == null)
            {
                return $"<Point xmlns=\"http://www.opengis.net/gml\" srsName=\"urn:ogc:def:crs:EPSG::4326\" srsDimension=\"2\"><pos>{latitude.ToString(Utils.EnCulture)} {longitude.ToString(Utils.EnCulture)}</pos></Point>";
            }
            else
            {
                return $"<Point xmlns=\"http://www.opengis.net/gml\" srsName=\"urn:ogc:def:crs:EPSG::4326\" srsDimension=\"3\"><pos>{latitude.ToString(Utils.EnCulture)} {longitude.ToString(Utils.EnCulture)} {altitude.Value.ToString(Utils.EnCulture)}</pos></Point>";
            }
        }

        /// <summary>
        /// Sums DistanceReal between consecutive vertices, plus the edge from last to first when
        /// isPolygon is true. Fewer than two vertices give 0.
        /// </summary>
        private static double GetLineLength(List<GeoCoordinate3d> list, bool isPolygon = false)
        {
            double ret = 0;
            if (list.Count >= 2)
            {
                for (int i = 1; i < list.Count; i++)
                {
                    ret += list[i].DistanceReal(list[i - 1]).Value;
                }
                if (isPolygon)
                {
                    ret += list[0].DistanceReal(list.Last()).Value;
                }
            }
            return ret;
        }

        /// <summary>
        /// Degrees to radians; for example, 180 gives π.
        /// </summary>
        public static double Rad(double deg)
        {
            return deg * Math.PI / 180;
        }

        /// <summary>
        /// Approximate area on a sphere of radius 6378137 m, the WGS84 equatorial radius. For each
        /// edge, including the one from last to first, the longitude change in radians is
        /// multiplied by (2 + sin lat1 + sin lat2). The terms are summed and multiplied by R²/2,
        /// then divided by 1,000,000 to give km². Fewer than three vertices give 0, and holes are
        /// not used.
        /// </summary>
        private static double GetPolygonAria(List<GeoCoordinate3d> list)
        {
            double ret = 0;
            double total = 0;
            if (list.Count >= 3)
            {
                int count = list.Count;
                if (count > 2)
                {
                    for (int i = 0; i < count - 1; i++)
                    {
                        // Each term is the edge's longitude change weighted by the sines of both
                        // ends' latitudes, so edges that run due north or south add nothing.
                        total += Rad(list[i + 1].Longitude - list[i].Longitude) * (2 + Math.Sin(Rad(list[i].Latitude)) + Math.Sin(Rad(list[i + 1].Latitude)));
                    }
                    total += Rad(list[0].Longitude - list[list.Count - 1].Longitude) * (2 + Math.Sin(Rad(list[list.Count - 1].Latitude)) + Math.Sin(Rad(list[0].Latitude)));
                    total = total * 6378137 * 6378137 / 2;
                    // The absolute value drops the winding sign, so the result does not depend on
                    // tapping direction.
                    total = Math.Abs(total / 1000000);
                    return total;
                }
            }
            return ret;
        }

        /// <summary>
        /// Replaces the tapped position with the first cached line vertex within 24 pixels of the
        /// tap, taken in cache order rather than by distance. With no Theme or no screen point, the
        /// tapped position is used.
        /// </summary>
        private GeoCoordinate3d TrySnap(CoordinateEventArgs e)
        {
            if (this.Theme == null || e.PointScreen == null)
                return e.Postion;

            GeoCoordinate3d ret = e.Postion;
            try
            {
                // The cache is filled from the first POI layer whose ThemeName matches Theme,
                // taking the last coordinate list of each Line POI. Once built, it is not rebuilt.
                if (layerAllCorrdinates == null)
                {
                    MapLayer currLayer = null;
                    foreach (var layer in helper.CurrentPoiLayerList)
                    {
                        if (layer.ThemeName == this.Theme)
                        {
                            currLayer = layer;
                            break;
                        }
                    }
                    if (currLayer != null)
                    {
                        layerAllCorrdinates = new List<GeoCoordinate3d>();
                        foreach (var poi in currLayer.Pois)
                        {
                            if (poi is Line)
                            {
                                layerAllCorrdinates.AddRange((poi as Line).Coordinate.Last());
                            }
                        }
                    }
                }

                // Fixed 24-pixel half-size, independent of delta. Contains takes longitude before
                // latitude here.
                double snapDelta = 24.0;
                PointF2D from = new PointF2D(e.PointScreen[0] - snapDelta, e.PointScreen[1] + snapDelta);
                PointF2D to = new PointF2D(e.PointScreen[0] + snapDelta, e.PointScreen[1] - snapDelta);
                GeoCoordinateBox box = new GeoCoordinateBox(helper.MapControlExtention.ScreenPointToGeo(from),
                    helper.MapControlExtention.ScreenPointToGeo(to));
                foreach (var coordinate in layerAllCorrdinates)
                {
                    if (box.Contains(coordinate.Longitude, coordinate.Latitude))
                    {
                        ret = coordinate;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// Length of the last coordinate list of a GML line, in the same units as GetLineLength.
        /// Any parse error gives 0.
        /// </summary>
        public static double GetLineLengthFromGml(string geometry)
        {
            try
            {
                var line = new Line(XElement.Parse(geometry));
                return GetLineLength(line.Coordinate.Last(), false);
            }
            catch (Exception)
            {
            }
            return 0;
        }

        public static double GetPolygonAriaFromGml(string geometry)
        {
            try
            {
                var poly = new Polygon(XElement.Parse(geometry));
                // Outer-ring area in square metres, converted from GetPolygonAria's km². Any error
                // gives 0.
                return GetPolygonAria(poly.Coordinate.OuterCoordinate) * 1000000;
            }
            catch
            {
            }
            return 0;
        }
    }
}
