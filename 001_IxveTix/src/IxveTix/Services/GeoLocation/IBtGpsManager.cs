namespace IxveTix.Services.GeoLocation
{
    /// <summary>
    /// External GPS receiver over classic Bluetooth, given by the platform.
    /// </summary>
    public interface IBtGpsManager : IExternalGpsManager
    {
    }
}
