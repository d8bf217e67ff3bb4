// Stand-in for the Plugin.BLE package (a device): only the members the app calls. It offers one
// simulated receiver on the Nordic UART service, which plays NMEA lines from a file.
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE();

        class BluetoothLE : IBluetoothLE
        {
            public IAdapter Adapter { get; } = new Adapter();
        }
    }

    /// <summary>
    /// The simulated receiver. It is found by a scan only while NmeaFile names an NMEA file; once
    /// updates are started it sends the file line by line (one line per notification), over and
    /// over, pausing GgaPause after each GGA sentence. The bytes the app writes to it (RTCM
    /// corrections, commands) are kept in Received.
    /// </summary>
    public class SimulatedReceiver : IDevice
    {
        public const string ServiceId = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        public const string NotifyId = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
        public const string WriteId = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";

        public static SimulatedReceiver Current { get; } = new SimulatedReceiver();

        readonly Characteristic notify = new Characteristic(Guid.Parse(NotifyId), "TX", canUpdate: true, canWrite: false);
        readonly Characteristic write = new Characteristic(Guid.Parse(WriteId), "RX", canUpdate: false, canWrite: true);
        CancellationTokenSource playing;

        public Guid Id { get; } = Guid.Parse("00000000-0000-0000-0000-0000000000a1");
        public string Name => "Simulated RTK receiver";

        /// <summary>
        /// Every byte written to the receiver's write characteristic, in order.
        /// </summary>
        public List<byte> Received => write.Written;

        /// <summary>
        /// The NMEA file the receiver plays; null: no receiver is found.
        /// </summary>
        public static string NmeaFile { get; set; }

        /// <summary>
        /// Pause after each GGA sentence, i.e. one fix per GgaPause.
        /// </summary>
        public static TimeSpan GgaPause { get; set; } = TimeSpan.FromSeconds(1);

        SimulatedReceiver()
        {
            notify.UpdatesStarted = StartPlaying;
        }

        public Task<IReadOnlyList<IService>> GetServicesAsync()
        {
            IReadOnlyList<IService> services = new[] { new Service(Guid.Parse(ServiceId), "Nordic UART", notify, write) };
            return Task.FromResult(services);
        }

        public Task<int> RequestMtuAsync(int requestValue)
        {
            // Every requested MTU is granted as asked, where a real device answers with the
            // negotiated MTU, which can be lower.
            return Task.FromResult(requestValue);
        }

        void StartPlaying()
        {
            Stop();
            var lines = File.ReadAllLines(NmeaFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            var cts = playing = new CancellationTokenSource();
            Task.Run(async () =>
            {
                for (int i = 0; !cts.IsCancellationRequested; i = (i + 1) % lines.Length)
                {
                    notify.Notify(System.Text.Encoding.ASCII.GetBytes(lines[i] + "\r\n"));
                    await Task.Delay(lines[i].Length > 6 && lines[i].Substring(3, 3) == "GGA" ? GgaPause : TimeSpan.FromMilliseconds(10));
                }
            });
        }

        internal void Stop()
        {
            playing?.Cancel();
            playing = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    class Adapter : IAdapter
    {
        CancellationTokenSource scanning;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public int ScanTimeout { get; set; } = 10000;

        /// <summary>
        /// Reports the simulated receiver (when one is set up), then waits until the scan times
        /// out, is cancelled or is stopped.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            var cts = scanning = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                await Task.Delay(200, cts.Token);
                if (!string.IsNullOrEmpty(SimulatedReceiver.NmeaFile))
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = SimulatedReceiver.Current });
                await Task.Delay(ScanTimeout, cts.Token);
            }
            catch (TaskCanceledException)
            {
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            scanning?.Cancel();
            return Task.CompletedTask;
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            // A device that cannot be reached throws a plain Exception here, where Plugin.BLE
            // throws its DeviceConnectionException.
            if (device != SimulatedReceiver.Current || string.IsNullOrEmpty(SimulatedReceiver.NmeaFile))
                throw new Exception("Device not reachable: " + device.Name);
            return Task.CompletedTask;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            (device as SimulatedReceiver)?.Stop();
            return Task.CompletedTask;
        }
    }

    class Service : IService
    {
        readonly IReadOnlyList<ICharacteristic> characteristics;

        public Service(Guid id, string name, params ICharacteristic[] characteristics)
        {
            Id = id;
            Name = name;
            this.characteristics = characteristics;
        }

        public Guid Id { get; }
        public string Name { get; }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync()
        {
            return Task.FromResult(characteristics);
        }
    }

    class Characteristic : ICharacteristic
    {
        internal Action UpdatesStarted;
        internal readonly List<byte> Written = new List<byte>();

        public Characteristic(Guid id, string name, bool canUpdate, bool canWrite)
        {
            Id = id;
            Name = name;
            CanUpdate = canUpdate;
            CanWrite = canWrite;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Guid Id { get; }
        public string Name { get; }
        public bool CanUpdate { get; }
        public bool CanWrite { get; }
        public CharacteristicWriteType WriteType { get; set; } = CharacteristicWriteType.Default;
        public byte[] Value { get; private set; } = Array.Empty<byte>();

        public Task StartUpdatesAsync()
        {
            // CanUpdate is not checked here, so starting updates on the write characteristic
            // simply does nothing, where Plugin.BLE throws an InvalidOperationException for a
            // characteristic that cannot update.
            UpdatesStarted?.Invoke();
            return Task.CompletedTask;
        }

        public Task<bool> WriteAsync(byte[] data)
        {
            // A characteristic that cannot be written gives false here and keeps nothing, where
            // Plugin.BLE throws an InvalidOperationException instead.
            if (!CanWrite)
                return Task.FromResult(false);
            lock (Written)
            {
                Written.AddRange(data);
            }
            return Task.FromResult(true);
        }

        internal void Notify(byte[] data)
        {
            Value = data;
            ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    /// <summary>
    /// The simulated link has no transport to choose, so the parameters are not kept.
    /// </summary>
    public struct ConnectParameters
    {
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
        {
        }
    }

    public enum CharacteristicWriteType
    {
        Default,
        WithResponse,
        WithoutResponse
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    using Plugin.BLE.Abstractions.EventArgs;

    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        int ScanTimeout { get; set; }
        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice : IDisposable
    {
        Guid Id { get; }
        string Name { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync();
        Task<int> RequestMtuAsync(int requestValue);
    }

    public interface IService
    {
        Guid Id { get; }
        string Name { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Guid Id { get; }
        string Name { get; }
        bool CanUpdate { get; }
        bool CanWrite { get; }
        CharacteristicWriteType WriteType { get; set; }
        byte[] Value { get; }
        Task StartUpdatesAsync();
        Task<bool> WriteAsync(byte[] data);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}
