/*
 * Contract for playing media when a POI is near.
 */
namespace IxveTix
{
    public interface INearPoiAlarm
    {
        void NearPoiMedia();
    }
}
