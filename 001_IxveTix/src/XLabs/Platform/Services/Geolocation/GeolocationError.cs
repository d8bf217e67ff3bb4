/*
 * Reasons why a position could not be obtained.
 */
namespace XLabs.Platform.Services.Geolocation
{
	public enum GeolocationError
	{
		PositionUnavailable,
		Unauthorized,
	}
}
