/*
 * Device information: identifiers, hardware and firmware versions, manufacturer, total memory,
 * language and time zone. It also gives access to the network and display and can launch a URI
 * asynchronously.
 */
using System;
using System.Threading.Tasks;
using XLabs.Platform.Services;

namespace XLabs.Platform.Device
{
	public interface IDevice
	{
		string Id { get; }
		INetwork Network { get; }
		string Name { get; }
		string FirmwareVersion { get; }
		string HardwareVersion { get; }
		string Manufacturer { get; }
		long TotalMemory { get; }
		string LanguageCode { get; }
		double TimeZoneOffset { get; }
		string TimeZone { get; }
		IDisplay Display { get; }
		Task<bool> LaunchUriAsync(Uri uri);
	}
}
