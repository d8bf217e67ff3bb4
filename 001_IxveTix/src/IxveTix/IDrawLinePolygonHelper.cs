/*
 * Host services a drawing tool needs: the map control extension, main layout, navigation, page,
 * status message and current POI layers. It also covers GPS marker display, POI redraw, and a flag
 * for whether the non-map controls are visible.
 */
using System.Collections.Generic;
using OsmSharp.Math.Geo;

namespace IxveTix
{
    public interface IDrawLinePolygonHelper
    {
        bool IsVisibleNotMapControls { get; set; }
        OsmSharp.UI.IMapControlExtention MapControlExtention { get; }
        Microsoft.Maui.Controls.Compatibility.RelativeLayout MainLayout { get; }
        Microsoft.Maui.Controls.INavigation Navigation { get; }
        void ShowGpsImage(GeoCoordinate gpsCoord, bool isMoveToGps);
        string StatusMessage { set; }
        List<MapLayer> CurrentPoiLayerList { get; }
        Microsoft.Maui.Controls.Page Page { get; }
        void RedrawPois();
    }
}
