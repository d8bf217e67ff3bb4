/*
 * Current viewport, plus write-only status texts that a sync process can update.
 */
using OsmSharp.Math.Geo;

namespace IxveTix
{
    public interface ISyncManagerHelper
    {
        GeoCoordinateBox CurrentViewPort { get; }
        string StatusMessage { set; }
        string StatusMessageUpload { set; }
        string StatusImageUpload { set; }
        string BottomStatusBarMessage { set; }
    }
}
