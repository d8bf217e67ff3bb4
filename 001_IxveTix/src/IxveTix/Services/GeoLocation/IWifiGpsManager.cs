namespace IxveTix.Services.GeoLocation
{
    /// <summary>
    /// External GPS receiver reached over Wi-Fi (TCP), given by the platform.
    /// </summary>
    public interface IWifiGpsManager : IExternalGpsManager
    {
    }
}
