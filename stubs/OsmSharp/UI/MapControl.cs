// Stand-in for the old OsmSharp map library: only the members the app calls.
using OsmSharp.Math.Geo;
using OsmSharp.Math.Primitives;

namespace OsmSharp.UI
{
    /// <summary>
    /// The native map view behind the app's map control, given by the platform.
    /// </summary>
    public interface IMapControlExtention
    {
        OsmSharp.UI.Map.Map Map { get; set; }
        float MapZoom { get; set; }
        GeoCoordinateBox MapBoundingBox { get; set; }
        GeoCoordinate MapCenter { get; set; }
        float MapMaxZoomLevel { get; set; }
        float MapMinZoomLevel { get; set; }
        GeoCoordinateBox CurrentViewPort { get; }
        GeoCoordinateBox CurrentScreen { get; }
        bool IsNativeLoaded { get; }
        bool MapAllowPan { get; set; }
        GeoCoordinate ScreenPointToGeo(PointF2D point);
        event EventHandler OnViewportChange;
        event EventHandler OnMapZoomChange;
        event EventHandler<CoordinateEventArgs> OnMapClick;
        event EventHandler<CoordinateEventArgs> OnMapDown;
        event EventHandler<CoordinateEventArgs> OnMapMove;
        event EventHandler<CoordinateEventArgs> OnMapUp;
        event EventHandler<MapRenderErrorEventArgs> OnMapRenderError;
    }

    /// <summary>
    /// The size of the native map view in screen pixels.
    /// </summary>
    public interface IMapView
    {
        float CurrentWidth { get; }
        float CurrentHeight { get; }
    }

    /// <summary>
    /// A touch on the map: its position, and its screen point when it came from the screen.
    /// </summary>
    public class CoordinateEventArgs : EventArgs
    {
        public GeoCoordinate3d Postion { get; set; }
        public PointF2D PointScreen { get; set; }
    }

    public class MapRenderErrorEventArgs : EventArgs
    {
        public string Error { get; set; }
    }
}
