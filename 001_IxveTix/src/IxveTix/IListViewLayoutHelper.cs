/*
 * Host services a list view needs: layout, map, navigation, data capture, view refresh, status bar
 * updates and the status message.
 */
namespace IxveTix
{
    public interface IListViewLayoutHelper
    {
        Microsoft.Maui.Controls.Compatibility.RelativeLayout MainLayout { get; }
        OsmSharp.UI.IMapControlExtention MapControlExtention { get; }
        Microsoft.Maui.Controls.INavigation Navigation { get; }
        OsmMapControl MapControl { get; }
        void ShowDataCapture(Poi p = null, string poiId = null);
        void RefreshView();
        void UpdateStatusbar();
        string StatusMessage { set; }
    }
}
