/*
 * Contract for an external GPS device. Searching returns a list of devices, and connecting works
 * either with a given device or with an address and port. Events report position changes,
 * satellite count, found devices, low battery, lost connection, disconnection and debug messages.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxveTix.Services.GeoLocation;

using XLabs.Platform.Services.Geolocation;

namespace IxveTix.Services.GeoLocation
{
    public interface IExternalGpsManager
    {
        event EventHandler<PositionEventArgs> PositionChanged;
        event EventHandler Disconnected;
        event EventHandler LowBattery;
        event EventHandler ConnectionLost;
        event EventHandler<int> SatelliteCountChange;
        event EventHandler<string> ShowDebugMessage;
        event EventHandler<GpsDevice> DeviceFound;

        Task<List<GpsDevice>> SearchDevices();
        Task<bool> ConnectToDevice(GpsDevice device);
        Task<bool> Connect(string address, int port);
        void Disconnect();
    }
}
