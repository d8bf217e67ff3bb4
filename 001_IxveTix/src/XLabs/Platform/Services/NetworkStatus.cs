/*
 * Network reachability: none, carrier data, WiFi, or unknown.
 */
namespace XLabs.Platform.Services
{
	public enum NetworkStatus
	{
		NotReachable,
		ReachableViaCarrierDataNetwork,
		ReachableViaWiFiNetwork,
		ReachableViaUnknownNetwork,
	}
}
