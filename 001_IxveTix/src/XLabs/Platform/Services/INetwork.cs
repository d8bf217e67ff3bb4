/*
 * Network contract: host reachability checks with a timeout, the current connection status, and an
 * event for status changes.
 */
using System;
using System.Threading.Tasks;

namespace XLabs.Platform.Services
{
	public interface INetwork
	{
		Task<bool> IsReachable(string host, TimeSpan timeout);
		Task<bool> IsReachableByWifi(string host, TimeSpan timeout);
		NetworkStatus InternetConnectionStatus();
		event Action<NetworkStatus> ReachabilityChanged;
	}
}
