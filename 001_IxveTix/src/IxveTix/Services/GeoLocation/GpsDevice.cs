namespace IxveTix.Services.GeoLocation
{
    /// <summary>
    /// A receiver found by a search; Id is the platform's device id as text.
    /// </summary>
    public class GpsDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
