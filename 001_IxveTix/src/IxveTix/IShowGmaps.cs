/*
 * Contract for the ShowGmaps call at a given latitude and longitude.
 */
namespace IxveTix
{
    public interface IShowGmaps
    {
        void ShowGmaps(double lat, double lon);
    }
}
