/*
 * Scans for Bluetooth LE devices and connects to one chosen by id. It subscribes to the device's
 * notify characteristics and turns what arrives into positions. A text stream is appended to the
 * inherited NMEA buffer under lockObj. A binary stream of 0x7E-delimited frames is unescaped,
 * decompressed, parsed as JSON and raised as position events. Outgoing correction bytes are queued
 * by WriteNtripData and written in 512-byte chunks by one background loop; UBX commands go
 * straight to the same write characteristic. SearchDevices must fill deviceList before
 * ConnectToDevice is called, because the device is looked up there by id.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OsmSharp;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Microsoft.Maui.Controls;
using XLabs.Platform.Services.Geolocation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxveTix.Services.GeoLocation
{
    public class BleGpsManager: AExternalGpsManager
    {
        const string GPS_SERVICE_ID = "00001819-0000-1000-8000-00805f9b34fb";
        const string GPS_CHARACTERISTICS_ID = "00002A67-0000-1000-8000-00805f9b34fb";

        const string SERVICE_ID = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        const string CHARACTERISTICS_ID = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
        const string WRITE_TO_CHARACTERISTICS_ID = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";

        const string EMLID_SERVICE_ID = "ab0ba111-b9d7-4d3a-a624-21fb75fc0000";
        const string EMLID_READ_CHARACTERISTICS_ID = "ab0ba111-b9d7-4d3a-a624-21fb75fc0001";
        const string EMLID_WRITE_CHARACTERISTICS_ID = "ab0ba111-b9d7-4d3a-a624-21fb75fc0003";

        const string UBLOX_SERVICE_ID = "2456e1b9-26e2-8f83-e744-f34f01e9d701";
        const string CHARACTERISTIC_FIFO = "2456e1b9-26e2-8f83-e744-f34f01e9d703";
        const string CHARACTERISTIC_CREDITS = "2456e1b9-26e2-8f83-e744-f34f01e9d704";

        /// <summary>
        /// Inside the framed stream, 0x7D placed directly before a 0x7E marks that 0x7E as data
        /// rather than a frame delimiter (see GetFrameStartIndex and ClearEscape).
        /// </summary>
        const byte EscapeByte = 0x7D;
        const byte FrameStartByte = 0x7E;

        readonly IPermissionManager permissionManager;

        IAdapter adapter;
        List<IDevice> deviceList;
        /// <summary>
        /// Set by ConnectToDevice; disposed and nulled when the connection fails or on Disconnect.
        /// </summary>
        IDevice connectedDevice;
        // The discovery handler of the last search, removed before the next search adds its own.
        EventHandler<Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs> deviceDiscovered;
        /// <summary>
        /// The last write characteristic matched during connection; while it is null, NTRIP and UBX
        /// data are not sent.
        /// </summary>
        ICharacteristic writeCharacteristic;

        /// <summary>
        /// Points at the most recently constructed instance.
        /// </summary>
        public static BleGpsManager Current;
        /// <summary>
        /// Guards against starting a second NTRIP write loop; Disconnect clears it, and the running
        /// loop exits after its current pass.
        /// </summary>
        bool _isNtripTaskRunning;
        /// <summary>
        /// Serialises appends to NmeaData and the ProcessNmeaData call, shared by the notification
        /// handler and the test feed.
        /// </summary>
        object lockObj = "lockObj";
        object lockObj2 = "lockObj2";
        /// <summary>
        /// Set by either notification handler; ConnectToDevice polls it to decide success.
        /// </summary>
        bool _isFirstDataRecieved;

        /// <summary>
        /// Cancelled by the next SearchDevices so that a scan still in progress ends early.
        /// </summary>
        CancellationTokenSource _searchingCts = null;


        public BleGpsManager()
        {
            Current = this;
            var fileHelper = DependencyService.Get<IFileSaveLoad>();
            permissionManager = DependencyService.Get<IPermissionManager>();

            adapter = CrossBluetoothLE.Current.Adapter;
            deviceList = new List<IDevice>();
        }


        /// <summary>
        /// Cancels and stops any earlier scan, waits 500 ms, then clears the list and scans for up
        /// to 25 s, or until a later search cancels it. Devices are reported live through
        /// OnDeviceFound as they appear. The returned list is a snapshot taken after the scan ends.
        /// Devices without a name are ignored, and a device already in the list is not added again.
        /// </summary>
        public async override Task<List<GpsDevice>> SearchDevices()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                await permissionManager.RequestBluetooth();
            }
            Log("SearchDevices, platform: " + Device.RuntimePlatform);
            _searchingCts?.Cancel();
            await adapter.StopScanningForDevicesAsync();
            await Task.Delay(500);
            deviceList.Clear();
            // Removing the previous search's handler first keeps each discovery from being
            // reported once per earlier search; on the first search the field is null and the
            // removal does nothing.
            adapter.DeviceDiscovered -= deviceDiscovered;
            adapter.DeviceDiscovered += deviceDiscovered = (s, args) =>
            {
                if (args.Device.Name != null)
                {
                    Log("DeviceDiscovered: " + args.Device.Name);
                    if (!deviceList.Contains(args.Device))
                    {
                        deviceList.Add(args.Device);
                        OnDeviceFound(new GpsDevice() { Id = args.Device.Id.ToString(), Name = args.Device.Name });
                    }
                }
            };
            adapter.ScanTimeout = 25000;
            _searchingCts = new CancellationTokenSource();
            // Awaits the whole scan, so the method returns only after the timeout or after
            // cancellation.
            await adapter.StartScanningForDevicesAsync(null, null, false, _searchingCts.Token);
            Log($"deviceList count {deviceList.Count}");

            return deviceList.Select(d => new GpsDevice() { Id = d.Id.ToString(), Name = d.Name }).ToList();
        }

        /// <summary>
        /// Id "-1" starts a synthetic NMEA feed instead of a BLE connection. The lookup is outside
        /// the try, so an unknown id throws to the caller. Each characteristic is checked against
        /// three cases: notify characteristics of SERVICE_ID feed DataRecieved, and the Emlid read
        /// characteristic feeds the framed path with a fresh buffer. Either write id becomes
        /// writeCharacteristic, and the last match wins.
        /// </summary>
        public async override Task<bool> ConnectToDevice(GpsDevice device)
        {
            await adapter.StopScanningForDevicesAsync();
            if (device.Id == "-1")
            {
                StartTestSending();
                return true;
            }
            _isFirstDataRecieved = false;

            connectedDevice = deviceList.First(d => d.Id.ToString() == device.Id);

            try
            {
                Log("connect to device: " + device.Name);
                var connectParameters = new ConnectParameters(autoConnect: true, forceBleTransport: true); // type of Bluetooth to use (Bluetooth BR/EDR or BLE).
                await adapter.ConnectToDeviceAsync(connectedDevice, connectParameters);

                Log("list services");
                var services = await connectedDevice.GetServicesAsync();
                await Task.Delay(200);
                // Asks for a 512-byte MTU; StartWriteNtripTask also splits its data into 512-byte
                // chunks.
                await connectedDevice.RequestMtuAsync(512);
                await Task.Delay(200);
                foreach (var service in services)
                {
                    Log($"service: {service.Id} {service.Name}");

                    var characteristics = await service.GetCharacteristicsAsync();
                    foreach (var characteristic in characteristics)
                    {
                        Log($"characteristic: {characteristic.Id} {characteristic.Name} canupdate: {characteristic.CanUpdate} canwrite: {characteristic.CanWrite}");

                        if (service.Id.ToString().ToLower() == SERVICE_ID.ToLower() && characteristic.CanUpdate)
                        {
                            characteristic.ValueUpdated += DataRecieved;
                            await Task.Delay(200);
                            await characteristic.StartUpdatesAsync();
                            Log($"StartUpdatesAsync for: {characteristic.Id}");
                        }

                        if (characteristic.Id.ToString().ToLower() == EMLID_READ_CHARACTERISTICS_ID.ToLower())
                        {
                            _emlidDataBuffer = new List<byte>();
                            characteristic.ValueUpdated += EmlidDataRecieved;
                            await Task.Delay(200);
                            await characteristic.StartUpdatesAsync();
                            Log($"StartUpdatesAsync for: {characteristic.Id}");
                        }

                        if (characteristic.Id.ToString().ToLower() == WRITE_TO_CHARACTERISTICS_ID.ToLower() ||
                            characteristic.Id.ToString().ToLower() == EMLID_WRITE_CHARACTERISTICS_ID.ToLower())
                        {
                            writeCharacteristic = characteristic;
                            Log($"characteristic WriteType: {characteristic.WriteType}");
                        }
                    }
                }
                var connectionTime = DateTime.Now;
                // Polls once a second for up to 5 minutes. With no notification at all it returns
                // false after about 300 checks and leaves the connection and subscriptions as they
                // are.
                while (!_isFirstDataRecieved && (DateTime.Now - connectionTime).TotalMinutes < 5)
                {
                    await Task.Delay(1000);
                }
                return _isFirstDataRecieved;

            }
            catch (Exception ex)
            {
                connectedDevice.Dispose();
                connectedDevice = null;
                Log(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Each notification is decoded as UTF-8 and appended to NmeaData before ProcessNmeaData
        /// runs, so a sentence split across notifications is joined in the buffer. Empty payloads
        /// are skipped, but they still count as first data.
        /// </summary>
        void DataRecieved(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {
            try
            {
                _isFirstDataRecieved = true;
                var data = Encoding.UTF8.GetString(e.Characteristic.Value);
                if (!string.IsNullOrEmpty(data))
                {
                    lock (lockObj)
                    {
                        NmeaData += data;
                        ProcessNmeaData();
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }

        /// <summary>
        /// Appends the raw notification bytes to the frame buffer, then extracts frames until
        /// ProcessEmlid reports that no complete frame is left.
        /// </summary>
        async void EmlidDataRecieved(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {
            try
            {
                Log("EmlidDataRecieved");
                _isFirstDataRecieved = true;
                _emlidDataBuffer.AddRange(e.Characteristic.Value);

                while (await ProcessEmlid())
                    ;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }
        public List<byte> _emlidDataBuffer = new List<byte>();
        /// <summary>
        /// Takes the bytes between the first unescaped 0x7E and the next one, then trims the buffer
        /// so it starts at that closing 0x7E, which then opens the following frame. Example:
        /// [7E,01,02,7E,03] gives start 0 and end 3, frame [01,02] and buffer [7E,03]; the next
        /// call finds no end and returns false. Any bytes before the first delimiter are discarded
        /// with the frame.
        /// </summary>
        async Task<bool> ProcessEmlid()
        {
            byte[] frameData = null;
            var frameStart = GetFrameStartIndex(_emlidDataBuffer);
            if (frameStart >= 0)
            {
                var frameEnd = GetFrameStartIndex(_emlidDataBuffer, frameStart + 1);
                if (frameEnd > 0)
                {
                    frameData = _emlidDataBuffer.Skip(frameStart + 1).Take(frameEnd - frameStart - 1).ToArray();
                    if (_emlidDataBuffer.Count < frameEnd)
                    {
                        _emlidDataBuffer.Clear();
                    }
                    else
                    {
                        _emlidDataBuffer = _emlidDataBuffer.Skip(frameEnd).ToList();
                    }
                }
            }

            var isFrameFound = frameData != null;
            // Frames of zero or one byte are dropped, but they still count as found so the
            // caller's loop keeps going. Example: [7E,7E] yields an empty frame and leaves [7E].
            if (isFrameFound && frameData.Length > 1)
            {
                var processed = await ProcessFrame(frameData);
                OnMsgRead();
                if (!processed)
                {
                    Log("ProcessFrame skiped");
                }
            }

            return isFrameFound;
        }

        /// <summary>
        /// Unescapes, decompresses, parses and dispatches on a pool thread, while the caller blocks
        /// for at most 100 ms. On timeout, cancellation is requested, but the inner task checks it
        /// only after JSON parsing. A task already past that check still raises the position, and
        /// the caller then only logs the skip. Exceptions inside the task are logged and count as
        /// finished.
        /// </summary>
        async Task<bool> ProcessFrame(byte[] frameData)
        {
            bool isFinished = false;
            var cts = new CancellationTokenSource();
            Task innerTask = Task.Run(() =>
            {
                try
                {
                    frameData = ClearEscape(frameData);
                    if (frameData.Length != 0)
                    {
                        Utils.DecompressData(frameData, out var rawData);

                        var strData = Encoding.UTF8.GetString(rawData);
                        var jData = JObject.Parse(strData);

                        if (cts.IsCancellationRequested)
                        {
                            return;
                        }

                        ProcessRTKBroadcast(jData);
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.ToString());
                }
                isFinished = true;
            }, cts.Token);

            Task.WaitAny(innerTask, Task.Delay(100));
            if (!isFinished)
            {
                cts.Cancel();
            }

            return isFinished;
        }
        /// <summary>
        /// Keeps every byte except a 0x7D that is followed by a different byte. A 0x7D at the end,
        /// or one followed by another 0x7D, is kept. Example: [01,7D,7E,02] becomes [01,7E,02]. The
        /// last input byte is always kept, so non-empty input never gives an empty list for Last();
        /// empty input would throw there.
        /// </summary>
        private byte[] ClearEscape(byte[] frameData)
        {
            List<byte> newData = new List<byte>();
            for(int i = 0; i < frameData.Length; i++)
            {
                if(frameData[i] != EscapeByte || (frameData[i] == EscapeByte && i + 1 >= frameData.Length) || (frameData[i] == EscapeByte && frameData[i+1] == EscapeByte) )
                {
                    newData.Add(frameData[i]);
                }
            }
            // A 0x7E left at the end, for example from a trailing [7D,7E], is removed.
            if(newData.Last() == FrameStartByte)
            {
                newData.RemoveAt(newData.Count - 1);
            }
            return newData.ToArray();
        }

        /// <summary>
        /// Returns the index of the first 0x7E at or after startSearch that is not directly
        /// preceded by 0x7D, or -1 if there is none. Example: [7D,7E,01,7E] from 0 returns 3. The
        /// preceding-byte check may look at a byte before startSearch.
        /// </summary>
        int GetFrameStartIndex(List<byte> buffer, int startSearch = 0)
        {
            int index = -1;
            for(int i = startSearch; i< buffer.Count; i++)
            {
                if(buffer[i] == FrameStartByte)
                {
                    if(i == 0 || buffer[i - 1] != EscapeByte)
                    {
                        index = i;
                        break;
                    }
                }
            }

            return index;
        }

        /// <summary>
        /// Only objects whose payload.name is "navigation" and that carry
        /// rover_position.coordinates produce a position; anything else returns silently. lat, lon,
        /// h and accuracy.e are cast directly, so a missing field throws into ProcessFrame's catch.
        /// </summary>
        void ProcessRTKBroadcast(JObject jObject)
        {
            if (jObject["payload"] == null)
            {
                return;
            }

            if ((string)jObject["payload"]["name"] != "navigation")
            {
               return;
            }

            var navigationPayload = jObject["payload"]["payload"];
            if (navigationPayload["rover_position"] == null)
            {
                return; // no position, skip
            }

            if (navigationPayload["rover_position"]["coordinates"] == null)
            {
                return; // no position, skip
            }

            var accuracyPayload = navigationPayload["rover_position"]["accuracy"];
            string strQuality = "single";
            var coordinates = navigationPayload["rover_position"]["coordinates"];

            // When satellites is absent, the count from the previous message is reused.
            if (navigationPayload["satellites"] != null)
            {
                _numberOfSatellites = (int)navigationPayload["satellites"]["valid"];
            }

            // When solution is absent, the quality stays "single".
            if (navigationPayload["solution"] != null)
            {
                strQuality = navigationPayload["solution"].ToStringEmptyWhenNull();
            }

            Position position = new Position()
            {
                Latitude = (double)coordinates["lat"],
                Longitude = (double)coordinates["lon"],
                Altitude = (double)coordinates["h"],
                NumberOfSatellites = _numberOfSatellites,
                Accuracy = (double)accuracyPayload["e"],
                QualityString = strQuality,
            };
            OnPositionChanged(new XLabs.Platform.Services.Geolocation.PositionEventArgs(position));
        }
        /// <summary>
        /// Every 500 ms it appends the two fixed strings in turn, each followed by a newline, to
        /// NmeaData, wrapping the index back to 0. The loop has no exit condition.
        /// </summary>
        private void StartTestSending()
        {
            Task.Run(async () =>
            {
                int index = 0;
                string[] testNmea = new string[]
                {
                    "$GNRMC,084821.00,A,50,5611.88832,N,01015GSA,A,3,86,85,76,69,5,,,,,,,,,1.59,0.89,,,33,26,68,223,35,2707,05,25,046,25,18,6,2,2,06,86,83,249,33,85,45,051,36,86,83,,03,10,38,056,40,11,24,44,212,41,25,40,2,14,24,44,212,16,25,$GNRMC,084822.00,A,50,5611.88834,N,01015GSA,A,3,86,85,76,69,5,,,,,,,,,1.59,0.89,,,32,26,68,223,36,2707,05,25,046,25,18,6,2,2,06,86,83,249,34,85,45,051,36,86,83,A$GAGSV,1,1,03,10,",
                    "13,47,061,32,24,44,2,28,13,47,061,13,24,$GNRMC,084823.00,A,50,5611.88835,N,01015GSA,A,3,86,85,76,69,,,32,26,68,223,36,2707,05,25,046,24,18,6$GPGSV,1,1,02,07,00,,2,2,06,86,83,249,33,85,45,051,36,86,83,13,47,061,32,24,44,2,28,13,47,061,14,24,,3.3,1.8,135,1.1,1.1$GNRMC,084824.00,A,50,5611.88837,N,01015GSA,A,3,86,85,76,69,5,,,,,,,,,1.59,0.89,,,32,26,68,223,36,2707,05,25,046,23,18,6,2,2,06,86,83,249,33,85,45,051,36,86,83,9"
                };

                while (true)
                {
                    await Task.Delay(500);
                    var line = testNmea[index];
                    try
                    {
                        lock (lockObj)
                        {
                            NmeaData += line + "\n";
                            ProcessNmeaData();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(ex.ToString());
                    }

                    index++;
                    if (index >= testNmea.Length)
                    {
                        index = 0;
                    }
                }
            });
        }

        /// <summary>
        /// Does nothing when no device is connected. Clearing _isNtripTaskRunning lets the write
        /// loop end after its current pass.
        /// </summary>
        public override async void Disconnect()
        {
            if (connectedDevice != null)
            {
                await adapter.DisconnectDeviceAsync(connectedDevice);
                connectedDevice.Dispose();
                connectedDevice = null;
                writeCharacteristic = null;
                _isNtripTaskRunning = false;
            }
        }
        /// <summary>
        /// Address and port connections are not handled by this class; the result is always false.
        /// </summary>
        public async override Task<bool> Connect(string address, int port)
        {
            return false;
        }

        /// <summary>
        /// Shared by WriteNtripData callers and the write loop; both lock on the queue itself.
        /// </summary>
        Queue<byte[]> _ntripDataQueue = new Queue<byte[]>();
        DateTime _ntripDataTime = DateTime.MinValue;
        /// <summary>
        /// Queues the data and starts the write loop if it is not already running.
        /// </summary>
        public override void WriteNtripData(byte[] data)
        {
            lock(_ntripDataQueue)
            {
                _ntripDataQueue.Enqueue(data);
            }
            if (!_isNtripTaskRunning)
            {
                StartWriteNtripTask();
            }
        }
        /// <summary>
        /// Polls the queue every 10 ms and takes one buffer at a time. The write itself is
        /// marshalled to the main thread, where the buffer is written chunk by chunk with
        /// sequential awaits. Write errors there are swallowed. When writeCharacteristic is null,
        /// the dequeued buffer is dropped unsent.
        /// </summary>
        private void StartWriteNtripTask()
        {
            _isNtripTaskRunning = true;
            Task.Run(async () =>
            {
                bool isWritting = false;
                while (_isNtripTaskRunning)
                {
                    if (_ntripDataQueue.Count > 0)
                    {
                        try
                        {
                            byte[] data;
                            lock (_ntripDataQueue)
                            {
                                data = _ntripDataQueue.Dequeue();
                            }
                            Log($"WriteNtripData start: {data.Length}");

                            if (writeCharacteristic != null)
                            {
                                isWritting = true;
                                Device.BeginInvokeOnMainThread(async()=> 
                                {
                                    try
                                    {
                                        var chunks = SplitByteArr(data, 512);
                                        foreach (var dataPart in chunks)
                                        {
                                            var res = await writeCharacteristic.WriteAsync(dataPart);
                                            Log($"WriteNtripData l:{dataPart.Length} isOk:{res}");
                                        }
                                    }
                                    catch { }

                                    isWritting = false;
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(ex.ToString());
                        }
                    }

                    // Waits for the main-thread write to clear isWritting before taking the next
                    // buffer, so buffers go out one at a time and in queue order.
                    while (isWritting)
                    {
                        await Task.Delay(10);
                    }

                    await Task.Delay(10);
                }
            });
        }

        /// <summary>
        /// Cuts data into consecutive pieces of at most length bytes. Example: 1100 bytes with
        /// length 512 gives 512, 512 and 76. Because of the do-while, empty input yields one empty
        /// chunk.
        /// </summary>
        private List<byte[]> SplitByteArr(byte[] data, int length)
        {
            List<byte[]> chunks = new List<byte[]>();
            int i = 0;
            do
            {
                var chunk = data.Skip(i).Take(length).ToArray();
                chunks.Add(chunk);

                i += length;
            } while (i < data.Length);

            return chunks;
        }

        /// <summary>
        /// Logs the bytes as UTF-8 text, then writes the whole array in a single WriteAsync without
        /// chunking, then writes Environment.NewLine as ASCII. Nothing is sent while no write
        /// characteristic is set, and errors are logged.
        /// </summary>
        public async override void WriteUBXData(byte[] data)
        {
            try
            {
                var newline = Encoding.ASCII.GetBytes(Environment.NewLine);

                var dataString = Encoding.UTF8.GetString(data);
                Log($"WriteUBXData start: " + dataString);
                if (writeCharacteristic != null)
                {
                    var res = await writeCharacteristic.WriteAsync(data);
                    Log($"WriteUBXData end isOk:{res}");
                    await writeCharacteristic.WriteAsync(newline);
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }
    }
}
