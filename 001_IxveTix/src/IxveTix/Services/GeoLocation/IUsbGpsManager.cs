namespace IxveTix.Services.GeoLocation
{
    /// <summary>
    /// External GPS receiver on USB, given by the platform.
    /// </summary>
    public interface IUsbGpsManager : IExternalGpsManager
    {
    }
}
