// Stand-in of the phone platform: the native map view behind the app's OsmMapControl, on the
// nominal screen, with Web Mercator maths (256 px tiles); it draws nothing.
using IxveTix.Helpers;
using OsmSharp.Math.Geo;
using OsmSharp.Math.Primitives;
using OsmSharp.UI;
using OsmSharp.UI.Map.Layers;

namespace HeadlessPlatform
{
    /// <summary>
    /// The map view: centre and zoom give what the screen shows. The driver's touches (Tap, Drag,
    /// Zoom) arrive on the UI thread as a user's would.
    /// </summary>
    public class HeadlessMapView : IMapControlExtention, IMapView
    {
        GeoCoordinate center = new GeoCoordinate(0, 0);
        float zoom = 16;

        public OsmSharp.UI.Map.Map Map { get; set; }

        public float MapMaxZoomLevel { get; set; } = 20;

        public float MapMinZoomLevel { get; set; } = 0;

        public bool MapAllowPan { get; set; } = true;

        public bool IsNativeLoaded => true;

        public float CurrentWidth => Phone.ScreenWidth;

        public float CurrentHeight => Phone.ScreenHeight;

        public event EventHandler OnViewportChange;
        public event EventHandler OnMapZoomChange;
        public event EventHandler<CoordinateEventArgs> OnMapClick;
        public event EventHandler<CoordinateEventArgs> OnMapDown;
        public event EventHandler<CoordinateEventArgs> OnMapMove;
        public event EventHandler<CoordinateEventArgs> OnMapUp;
        public event EventHandler<MapRenderErrorEventArgs> OnMapRenderError { add { } remove { } }

        public float MapZoom
        {
            get => zoom;
            set
            {
                zoom = Math.Clamp(value, MapMinZoomLevel, MapMaxZoomLevel);
                OnMapZoomChange?.Invoke(this, EventArgs.Empty);
                OnViewportChange?.Invoke(this, EventArgs.Empty);
            }
        }

        public GeoCoordinate MapCenter
        {
            get => center;
            set
            {
                center = value;
                OnViewportChange?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>What the screen shows; setting it centres the box and zooms to fit it.</summary>
        public GeoCoordinateBox MapBoundingBox
        {
            get => CurrentScreen;
            set
            {
                var width = X(value.MaxLon, 0) - X(value.MinLon, 0);
                var height = Y(value.MinLat, 0) - Y(value.MaxLat, 0);
                center = value.Center;
                MapZoom = (float)Math.Log2(Math.Min(CurrentWidth / Math.Max(width, 1e-9), CurrentHeight / Math.Max(height, 1e-9)));
            }
        }

        public GeoCoordinateBox CurrentViewPort => CurrentScreen;

        public GeoCoordinateBox CurrentScreen => new GeoCoordinateBox(ScreenPointToGeo(new PointF2D(0, CurrentHeight)), ScreenPointToGeo(new PointF2D(CurrentWidth, 0)));

        /// <summary>World pixel of a longitude and latitude at a zoom (Web Mercator).</summary>
        static double X(double lon, double z) => (lon + 180) / 360 * 256 * Math.Pow(2, z);

        static double Y(double lat, double z)
        {
            var rad = lat * Math.PI / 180;
            return (1 - Math.Log(Math.Tan(rad) + 1 / Math.Cos(rad)) / Math.PI) / 2 * 256 * Math.Pow(2, z);
        }

        public GeoCoordinate ScreenPointToGeo(PointF2D point)
        {
            var size = 256 * Math.Pow(2, zoom);
            var x = X(center.Longitude, zoom) + point[0] - CurrentWidth / 2;
            var y = Y(center.Latitude, zoom) + point[1] - CurrentHeight / 2;
            var lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / size))) * 180 / Math.PI;
            return new GeoCoordinate(lat, x / size * 360 - 180);
        }

        /// <summary>Screen pixel where a place is shown.</summary>
        public PointF2D GeoToScreenPoint(GeoCoordinate geo) =>
            new PointF2D(X(geo.Longitude, zoom) - X(center.Longitude, zoom) + CurrentWidth / 2, Y(geo.Latitude, zoom) - Y(center.Latitude, zoom) + CurrentHeight / 2);

        CoordinateEventArgs At(PointF2D point) => new CoordinateEventArgs { Postion = new GeoCoordinate3d(ScreenPointToGeo(point)), PointScreen = point };

        /// <summary>A finger touches and lifts at the screen point.</summary>
        public void Tap(double x, double y) => UiThread.Current.Invoke(() =>
        {
            var point = new PointF2D(x, y);
            OnMapDown?.Invoke(this, At(point));
            OnMapUp?.Invoke(this, At(point));
            OnMapClick?.Invoke(this, At(point));
        });

        /// <summary>A tap where the place is shown.</summary>
        public void Tap(GeoCoordinate geo)
        {
            var point = UiThread.Current.Invoke(() => GeoToScreenPoint(geo));
            Tap(point[0], point[1]);
        }

        /// <summary>
        /// A finger moves from one screen point to another; where the map may pan it follows the
        /// finger.
        /// </summary>
        public void Drag(double fromX, double fromY, double toX, double toY) => UiThread.Current.Invoke(() =>
        {
            var from = new PointF2D(fromX, fromY);
            var to = new PointF2D(toX, toY);
            OnMapDown?.Invoke(this, At(from));
            OnMapMove?.Invoke(this, At(to));
            OnMapUp?.Invoke(this, At(to));
            if (MapAllowPan)
                MapCenter = ScreenPointToGeo(new PointF2D(CurrentWidth / 2 - (toX - fromX), CurrentHeight / 2 - (toY - fromY)));
        });

        /// <summary>A pinch to the zoom level.</summary>
        public void Zoom(float level) => UiThread.Current.Invoke(() => MapZoom = level);

        /// <summary>
        /// Where a renderer takes a tile of the background layer from: the file cached under the
        /// layer's CacheFolder (named by the stable hash of the tile's URL, as the app stores it),
        /// else the URL it would fetch.
        /// </summary>
        public string TileSource(int x, int y, int zoom)
        {
            var layer = Map.Layers.OfType<LayerTile>().First();
            var url = layer.Url.Replace("{x}", x.ToString()).Replace("{y}", y.ToString()).Replace("{z}", zoom.ToString());
            var file = Path.Combine(Phone.AppFolder, "cache", layer.CacheFolder, url.GetStableHashCode() + ".cache");
            return File.Exists(file) ? file : url;
        }
    }
}
