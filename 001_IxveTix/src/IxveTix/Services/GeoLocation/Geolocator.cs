/*
 * Chooses where the app's positions come from, either the phone's own locator or an external GPS
 * receiver reached over classic Bluetooth, BLE, USB or Wi-Fi, and switches between them at run
 * time. LocationGranted starts the source picked in settings; the SetUse* methods connect or
 * release a receiver, usually through a modal picker or an address popup, and fall back to the
 * phone locator when nothing ends up connected. Every source's PositionChanged goes through
 * Locator_PositionChanged, which corrects the altitude, stores the last position, refreshes the
 * home page's satellite message and re-raises PositionChanged. Callers reach the object only
 * through Instance, and LocationGranted has to run before any SetUse* call, since those methods
 * use the locator it assigns.
 */
using CommunityToolkit.Maui.Extensions;
using Plugin.BLE.Abstractions.Contracts;
using XLabs.Platform.Services.Geolocation;

namespace IxveTix.Services.GeoLocation
{
    /// <summary>
    /// Process-wide singleton: the constructor is private and the only instance is created by
    /// Instance.
    /// </summary>
    public class Geolocator
    {
        /// <summary>
        /// Raised only while a BLE receiver is in use; it forwards the time stamp from that
        /// manager's MsgRead event.
        /// </summary>
        public event EventHandler<DateTime> BtMsgRead;
        /// <summary>
        /// Re-raised for every source, with that source as the sender, after the altitude has been
        /// adjusted.
        /// </summary>
        public event EventHandler<PositionEventArgs> PositionChanged;

        /// <summary>
        /// Storage key shared by all receiver types: it holds a device name for Bluetooth, BLE and
        /// USB, and "address&amp;port" for Wi-Fi. SetUseWifi parses it back on that basis.
        /// </summary>
        public const string LatestConnectExternalDevice = "latestConnectBtDevice";
        private IGeolocator locator;
        private IExternalGpsManager btGpsManager;
        private IExternalGpsManager usbGpsManager;
        private IExternalGpsManager wifiGpsManager;
        private Position lastPosition;
        /// <summary>
        /// Makes LocationGranted run its setup once; later calls return straight away.
        /// </summary>
        private bool isLocationGranted;
        /// <summary>
        /// Connection flag shared by the classic Bluetooth and BLE paths. A delayed check in the
        /// BLE picker also reads it, so it is set only from the result of ConnectToDevice.
        /// </summary>
        private bool useBtGPS;
        /// <summary>
        /// One-shot request to reconnect to the saved device without asking. LocationGranted sets
        /// it for external sources, and the classic Bluetooth and Wi-Fi paths clear it when they
        /// use it.
        /// </summary>
        private bool autoConnectDevice;
        private static Geolocator instance;
        private bool useUsb;
        private IToast toastHelper;
        /// <summary>
        /// Last count reported by a receiver. It is resent on each position so the home page
        /// message can clear once a valid fix arrives.
        /// </summary>
        private int lastSatelliteCount;

        private Geolocator()
        {
        }


        /// <summary>
        /// Null until the first position from any source arrives; after that it holds the most
        /// recent position, altitude already corrected.
        /// </summary>
        public Position LastKnowPosition
        {
            get
            {
                return this.lastPosition;
            }
            private set
            {
                this.lastPosition = value;
            }
        }

        /// <summary>
        /// Set to true by the Disconnected handlers and cleared again when a new connection attempt
        /// finishes, whatever the outcome.
        /// </summary>
        public bool WasDisconnected { get; set; }

        public bool AutoConnectDevice
        {
            get { return autoConnectDevice; }
            set { autoConnectDevice = value; }
        }

        /// <summary>
        /// The toast service is fetched lazily on first use and then cached; OnLowBattery fills the
        /// same field.
        /// </summary>
        public IToast ToastHelper
        {
            get
            {
                if (this.toastHelper == null)
                {
                    this.toastHelper = DependencyService.Get<IToast>(DependencyFetchTarget.GlobalInstance);
                }

                return toastHelper;
            }
        }
        /// <summary>
        /// Runs once the location permission is granted. It creates the phone locator, routes its
        /// positions through the shared handler and starts the source stored in GpsSourceIndex.
        /// </summary>
        public void LocationGranted()
        {
            if (this.isLocationGranted)
            {
                return;
            }

            this.isLocationGranted = true;
            this.locator = DependencyService.Get<IGeolocator>(DependencyFetchTarget.GlobalInstance);
            this.locator.DesiredAccuracy = 5D;
            // Phone positions take the same path as receiver positions, so the pole-height
            // correction and LastKnowPosition apply to both.
            this.locator.PositionChanged += this.Locator_PositionChanged;

            // Source index: 0 phone, 1 USB, 2 classic Bluetooth, 3 BLE, 4 Wi-Fi. Any other value
            // leaves the locator subscribed but starts nothing. The SetUse* calls are not awaited,
            // so this method returns before their pickers close.
            switch (GlobalStorage.Settings.GpsSourceIndex)
            {
                case 0:
                    //Device gps default
                    if (!this.locator.IsListening)
                    {
                        this.locator.StartListening(1000, 0);
                    }
                    break;

                case 1:
                    //Usb gps
                    this.SetUseUsb(true);
                    break;

                case 3:
                    // Set before the call so the connect path tries the saved device before it
                    // shows a picker.
                    this.autoConnectDevice = true;
                    this.SetUseBleGPS(true);
                    break;

                case 2:
                    //Bt gps
                    this.autoConnectDevice = true;
                    this.SetUseBtGPS(true);
                    break;

                case 4:
                    //Wifi gps
                    this.autoConnectDevice = true;
                    this.SetUseWifi(true);
                    break;
            }
        }

        /// <summary>
        /// When several fields are set, Bluetooth/BLE comes first, then Wi-Fi, then USB. Only the
        /// Bluetooth field is set to null on release, so a Wi-Fi or USB manager keeps being
        /// returned once it has been created. The "as" cast gives null for a manager that does not
        /// derive from AExternalGpsManager.
        /// </summary>
        public AExternalGpsManager CurrentExternalGpsManager
        {
            get
            {
                if (btGpsManager != null)
                {
                    return btGpsManager as AExternalGpsManager;
                }
                else if (wifiGpsManager != null)
                {
                    return wifiGpsManager as AExternalGpsManager;
                }
                else if (usbGpsManager != null)
                {
                    return usbGpsManager as AExternalGpsManager;
                }
                return null;
            }
        }

        /// <summary>
        /// Shared handler for all sources. It subtracts the configured pole height from a reported
        /// altitude once: an altitude of 120 with a pole height of 2 becomes 118. It then marks the
        /// args so the same args never get the subtraction twice.
        /// </summary>
        private void Locator_PositionChanged(object sender, PositionEventArgs e)
        {
            if (!e.IgnoreAltitudeChange && e.Position.Altitude != null)
            {
                e.Position.Altitude = e.Position.Altitude - GlobalStorage.Settings.GpsPoleHeight;
                e.IgnoreAltitudeChange = true;
            }
            this.LastKnowPosition = e.Position;

            // Resends the stored count so the home page message is rechecked against the new
            // position's validity.
            this.OnSatelliteCountChange(this, lastSatelliteCount);

            if (this.PositionChanged != null) this.PositionChanged(sender, e);
        }

        /// <summary>
        /// A low-battery report from any receiver releases the Bluetooth, USB and Wi-Fi receivers,
        /// which also restarts the phone locator. The user is then told on the UI thread.
        /// </summary>
        private void OnLowBattery(object sender, EventArgs e)
        {
            this.SetUseBtGPS(false);
            this.SetUseUsb(false);
            this.SetUseWifi(false);

            Device.BeginInvokeOnMainThread(() =>
            {
                if (this.toastHelper == null)
                {
                    this.toastHelper = DependencyService.Get<IToast>(DependencyFetchTarget.GlobalInstance);
                }

                this.toastHelper.Show("GPS Receiver battery is low. Disconnecting GPS");
            });
        }

        /// <summary>
        /// Keeps the count and shows it on the home page only while there is no valid position.
        /// Once a valid fix exists, the message is set to null. The work runs on the UI thread
        /// because receivers may report from other threads.
        /// </summary>
        private void OnSatelliteCountChange(object sender, int count)
        {
            lastSatelliteCount = count;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (DaldaDex.App.HomePage != null)
                {
                    if (LastKnowPosition == null || !LastKnowPosition.IsValid)
                    {
                        DaldaDex.App.HomePage.GpsInfoMessage = $"GPS satellites: {count}";
                    }
                    else
                    {
                        DaldaDex.App.HomePage.GpsInfoMessage = null;
                    }
                }
            });
        }

        public bool GetUseBtGPS()
        {
            return useBtGPS;
        }


        /// <summary>
        /// On true, it runs the whole classic Bluetooth connect flow and shows an alert with the
        /// outcome, returning whether a device connected. On false, it drops the receiver, restarts
        /// the phone locator and always returns true.
        /// </summary>
        public async Task<bool> SetUseBtGPS(bool value)
        {
            this.useBtGPS = value;

            if (this.useBtGPS)
            {
                await this.StartUsingBtGps();
                // By this point useBtGPS holds the result of StartUsingBtGps, not the value passed
                // in, so the alert reports the real outcome.
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(DaldaDex.Localization.StringResource.appTitle, useBtGPS ? "External GPS connected" : "External GPS not connected", DaldaDex.Localization.StringResource.ok);
            }
            else
            {
                this.btGpsManager?.Disconnect();
                this.btGpsManager = null;

                if (!this.locator.IsListening)
                {
                    this.locator.StartListening(1000, 0);
                }

                return true;
            }

            return useBtGPS;
        }

        /// <summary>
        /// Same as SetUseBtGPS but for BLE; on release it also stops the NTRIP client.
        /// </summary>
        public async Task<bool> SetUseBleGPS(bool value)
        {
            this.useBtGPS = value;

            if (this.useBtGPS)
            {
                await this.StartUsingBtGps(true);
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(DaldaDex.Localization.StringResource.appTitle, useBtGPS ? "External GPS connected" : "External GPS not connected", DaldaDex.Localization.StringResource.ok);
            }
            else
            {
                this.btGpsManager?.Disconnect();
                this.btGpsManager = null;
                Ntrip.NtripClient.Current.Stop();

                if (!this.locator.IsListening)
                {
                    this.locator.StartListening(1000, 0);
                }

                return true;
            }

            return useBtGPS;
        }

        /// <summary>
        /// Replaces any current Bluetooth manager, wires its events, lets the user (or the saved
        /// name) pick a device and waits for the result. It then switches the phone locator off on
        /// success, or stops NTRIP and restarts the phone locator on failure.
        /// </summary>
        private async Task StartUsingBtGps(bool useBle = false)
        {
#pragma warning disable CS0612
            // The existing manager is always disconnected and set to null here, so the block below
            // runs on every call.
            if (this.btGpsManager != null)
            {
                this.btGpsManager.Disconnect();
                btGpsManager = null;
            }
            if (this.btGpsManager == null)
            {
                if (useBle)
                {
                    // A new BLE manager is built on every call, so its event lists start empty.
                    // The classic manager comes from a shared global instance instead.
                    this.btGpsManager = new BleGpsManager();
                    (btGpsManager as BleGpsManager).MsgRead += Geolocator_MsgRead;
                }
                else
                {
                    this.btGpsManager = DependencyService.Get<IBtGpsManager>(DependencyFetchTarget.GlobalInstance);
                    // The shared manager still holds the handlers of an earlier start; they are
                    // removed so each is added once below.
                    this.btGpsManager.PositionChanged -= this.Locator_PositionChanged;
                    this.btGpsManager.Disconnected -= this.BtGpsManager_Disconnected;
                    this.btGpsManager.ConnectionLost -= this.BtGpsManager_ConnectionLost;
                    this.btGpsManager.LowBattery -= OnLowBattery;
                    this.btGpsManager.SatelliteCountChange -= OnSatelliteCountChange;
                }

                // Every receiver event is wired to the same handlers the USB and Wi-Fi paths use,
                // so positions, disconnects and battery warnings are handled the same way.
                this.btGpsManager.PositionChanged += this.Locator_PositionChanged;
                this.btGpsManager.Disconnected += this.BtGpsManager_Disconnected;
                this.btGpsManager.ConnectionLost += this.BtGpsManager_ConnectionLost;
                this.btGpsManager.LowBattery += OnLowBattery;
                this.btGpsManager.SatelliteCountChange += OnSatelliteCountChange;
            }

            try
            {
                // Cleared before any attempt, so every path that does not connect, including an
                // exception, leaves the flag false.
                this.useBtGPS = false;
                if (useBle)
                {
                    // BLE flow: the picker opens at once in loading state and fills in as
                    // DeviceFound reports devices, instead of waiting for a complete list.
                    INavigation Navigation = DaldaDex.App.Navigation;
                    IxveTix.Controls.CustomListPickerPage pickerPopup = new IxveTix.Controls.CustomListPickerPage();
                    await Navigation.PushModalAsync(pickerPopup);
                    pickerPopup.IsShowLoading = true;

                    var deviceList = new List<GpsDevice>();

                    this.btGpsManager.DeviceFound += (s, args) =>
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            // The list grows with each report. The picker items are rebuilt from
                            // the whole list, and the current selection is put back by matching
                            // titles so an update does not clear the user's choice.
                            deviceList.Add(args);
                            string? selectedName = null;
                            if (pickerPopup.SelectedItems.Any())
                            {
                                //remember selceted to set again after update
                                selectedName = pickerPopup.SelectedItems.First().Title;
                            }
                            pickerPopup.ItemSourse = deviceList.Select(d => new IxveTix.Controls.TitleValue
                            {
                                Title = d.Name,
                                Value = d.Id.ToString()
                            });
                            if (selectedName != null)
                            {
                                pickerPopup.SelectedItems = pickerPopup.ItemSourse.Where(i => i.Title == selectedName).ToList();
                            }
                        });
                    };

                    // Set by either a selection or closing the picker. The loop below polls it
                    // every 500 ms, which is what keeps this method from returning early.
                    bool isSelected = false;
                    pickerPopup.OnSelect += (s, args) =>
                    {
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            if (args.Any())
                            {
                                //selected
                                var selectedName = (args.First() as IxveTix.Controls.TitleValue).Title;                                
                                // Devices are matched by name, so when two share a name the first
                                // one found is used.
                                var device = deviceList.FirstOrDefault(d => d.Name == selectedName);
                                if (device != null)
                                {
                                    GlobalStorage.SetKeyValue(Geolocator.LatestConnectExternalDevice, device.Name);
                                    // The delay starts before ConnectToDevice is awaited. If no
                                    // connection is reported within 3 seconds, a waiting hint is
                                    // shown.
                                    Task.Delay(3000).ContinueWith(t =>
                                    {
                                        if (!useBtGPS)
                                        {
                                            MainThread.BeginInvokeOnMainThread(() => ToastHelper?.Show("No data from GPS - Please wait a few minutes"));
                                        }
                                    });

                                    // isSelected is set only after this await completes, so the
                                    // waiting loop sees the final connection result.
                                    this.useBtGPS = await this.btGpsManager.ConnectToDevice(device);
                                    
                                }
                                else
                                {
                                    this.useBtGPS = false;
                                }
                            }
                            isSelected = true;
                        });
                    };
                    pickerPopup.OnClose += (s, args) =>
                    {
                        isSelected = true;
                    };
                    // Not awaited; in this branch results arrive through the DeviceFound handler
                    // above.
                    this.btGpsManager.SearchDevices();

                    while (!isSelected)
                    {
                        await Task.Delay(500);
                    }
                    this.WasDisconnected = false;
                }
                else
                {
                    
                    // Classic Bluetooth flow: the picker shows loading while the full device list
                    // is fetched, then either auto-connects or lets the user choose.
                    INavigation Navigation = DaldaDex.App.Navigation;
                    IxveTix.Controls.CustomListPickerPage pickerPopup = new IxveTix.Controls.CustomListPickerPage();
                    await Navigation.PushModalAsync(pickerPopup);
                    pickerPopup.IsShowLoading = true;
                    var deviceList = await this.btGpsManager.SearchDevices();
                    if (deviceList.Count > 0)
                    {
                        if (autoConnectDevice)
                        {
                            // Cleared before the attempt, so later calls always show the picker.
                            autoConnectDevice = false;
                            // If the saved name is not in the list, or the connection fails, the
                            // picker is shown instead.
                            string latestBtDeviceName = GlobalStorage.GetValueByKey(Geolocator.LatestConnectExternalDevice, string.Empty);
                            var selectedDevice = deviceList.FirstOrDefault(d => d.Name == latestBtDeviceName);
                            useBtGPS = await this.btGpsManager.ConnectToDevice(selectedDevice);
                        }
                        // Reached both when auto-connect was not requested and when it failed to
                        // connect.
                        if (!useBtGPS)
                        {
                            IEnumerable<IxveTix.Controls.TitleValue> pickerItems = deviceList.Select(d => new IxveTix.Controls.TitleValue
                            {
                                Title = d.Name,
                                Value = d.Id.ToString()
                            });

                            pickerPopup.IsShowLoading = false;
                            pickerPopup.ItemSourse = pickerItems;

                            // Same select-or-close wait as the BLE branch, but here the items are
                            // set once because the list is already complete.
                            bool isSelected = false;
                            pickerPopup.OnSelect += (s, args) =>
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (args.Any())
                                    {
                                        //selected
                                        var selectedName = (args.First() as IxveTix.Controls.TitleValue).Title;

                                        var device = deviceList.FirstOrDefault(d => d.Name == selectedName);
                                        if (device != null)
                                        {
                                            GlobalStorage.SetKeyValue(Geolocator.LatestConnectExternalDevice, device.Name);
                                            // The result is assigned before isSelected is set, so
                                            // the loop below ends only after the final value is
                                            // known.
                                            var result = await this.btGpsManager.ConnectToDevice(device);

                                            this.useBtGPS = result;
                                        }
                                        else
                                        {
                                            this.useBtGPS = false;
                                        }
                                    }
                                    isSelected = true;
                                });
                            };
                            pickerPopup.OnClose += (s, args) =>
                            {
                                isSelected = true;
                            };
                        
                            while (!isSelected)
                            {
                                await Task.Delay(500);
                            }
                            this.WasDisconnected = false;
                        }
                        else
                        {
                            // The saved device connected without input, so the loading picker is
                            // closed here.
                            await Navigation.PopModalAsync();
                        }
                    }
                    else
                    {
                        // No device found: the picker that was showing the loading state is
                        // closed.
                        await Navigation.PopModalAsync();
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception during picking or connecting shows a retry alert and marks the
                // receiver as not connected.
                await ((DaldaDex.App)Microsoft.Maui.Controls.Application.Current).MainPage.DisplayAlert(DaldaDex.Localization.StringResource.appTitle, "Connection error. Try connect again.", DaldaDex.Localization.StringResource.ok);
                this.useBtGPS = false;
            }

            // The phone locator runs only while no Bluetooth receiver is connected, so each
            // position comes from a single source.
            if (this.useBtGPS)
            {
                this.locator.StopListening();
            }
            else
            {
                Ntrip.NtripClient.Current.Stop();
                if (!this.locator.IsListening)
                {
                    this.locator.StartListening(1000, 0);
                }
            }
        }

        private void Geolocator_MsgRead(object sender, DateTime e)
        {
            this.BtMsgRead?.Invoke(sender, e);
        }

        private async void BtGpsManager_ConnectionLost(object sender, EventArgs e)
        {
#pragma warning restore CS0612
        }

        /// <summary>
        /// A receiver disconnect is turned into a normal release, which restarts the phone locator.
        /// The call is not awaited.
        /// </summary>
        private void BtGpsManager_Disconnected(object sender, EventArgs e)
        {
            this.WasDisconnected = true;
#pragma warning disable CS0612
            this.SetUseBtGPS(false);
#pragma warning restore CS0612
        }

        /// <summary>
        /// On true, it fetches the USB manager once and wires its events, then lets the user pick a
        /// device. On false, it disconnects, stops NTRIP and restarts the phone locator. It returns
        /// whether a device connected, which is always false when value is false.
        /// </summary>
        public async Task<bool> SetUseUsb(bool value)
        {
            useUsb = value;
#pragma warning disable CS0612
            bool connected = false;
            if (this.useUsb)
            {
                if (this.usbGpsManager == null)
                {
                    // Handlers are added only when the manager is first fetched; the field is not
                    // set to null on release, so they are not added twice.
                    this.usbGpsManager = DependencyService.Get<IUsbGpsManager>(DependencyFetchTarget.GlobalInstance);
                    this.usbGpsManager.PositionChanged += this.Locator_PositionChanged;
                    this.usbGpsManager.Disconnected += this.UsbGpsManager_Disconnected;
                    this.usbGpsManager.LowBattery += OnLowBattery;
                    this.usbGpsManager.SatelliteCountChange += OnSatelliteCountChange;
                }

                if (this.usbGpsManager != null)
                {
                    connected = await this.ConnectToUsbDevice();
                    // Releases any Bluetooth receiver so two external sources never run at once.
                    // That call restarts the phone locator if it is idle, which is why
                    // StopListening comes after it.
                    this.SetUseBtGPS(false);
                    // The phone GPS stops only once the USB receiver is connected.
                    if (connected)
                        this.locator.StopListening();
                }
            }
            else
            {
                this.usbGpsManager?.Disconnect();


                Ntrip.NtripClient.Current.Stop();

                if (!this.locator.IsListening)
                {
                    this.locator.StartListening(1000, 0);
                }
            }

            return connected;
#pragma warning restore CS0612
        }

        /// <summary>
        /// Lists USB devices in a picker, without a loading state, and waits until the user selects
        /// or closes it. It returns true only when the chosen device connected.
        /// </summary>
        private async Task<bool> ConnectToUsbDevice()
        {
            bool isOk = false;

            var deviceList = await this.usbGpsManager.SearchDevices();
            IxveTix.Controls.CustomListPickerPage pickerPopup = new IxveTix.Controls.CustomListPickerPage();
            IEnumerable<IxveTix.Controls.TitleValue> pickerItems = deviceList.Select(d => new IxveTix.Controls.TitleValue
            {
                Title = d.Name,
                Value = d.Id.ToString()
            });
            pickerPopup.ItemSourse = pickerItems;
            INavigation Navigation = DaldaDex.App.Navigation;
            await Navigation.PushModalAsync(pickerPopup);
            bool isSelected = false;
            pickerPopup.OnSelect += async (s, args) =>
            {
                // Only the first selected item is used; an empty selection connects nothing.
                var selectedName = (args.FirstOrDefault() as IxveTix.Controls.TitleValue)?.Title;

                // Devices are matched by name; a missing or unmatched selection leaves isOk false.
                var device = deviceList.FirstOrDefault(d => d.Name == selectedName);
                if (device != null)
                {
                    GlobalStorage.SetKeyValue(Geolocator.LatestConnectExternalDevice, device.Name);
                    // isSelected is set only after this await, so the value returned below is the
                    // final result.
                    isOk = await this.usbGpsManager.ConnectToDevice(device);
                }
                isSelected = true;
            };
            pickerPopup.OnClose += (s, args) =>
            {
                isSelected = true;
            };

            while (!isSelected)
            {
                await Task.Delay(500);
            }
            this.WasDisconnected = false;

            return isOk;
        }

        /// <summary>
        /// A USB disconnect becomes a normal release, which restarts the phone locator; the call is
        /// not awaited.
        /// </summary>
        private void UsbGpsManager_Disconnected(object sender, EventArgs e)
        {
            this.WasDisconnected = true;
            this.SetUseUsb(false);
        }
        /// <summary>
        /// On true, it fetches the Wi-Fi manager once, gets an address and port from the saved
        /// value or a popup, and connects. On false, it disconnects, stops NTRIP and restarts the
        /// phone locator. It returns false when the popup is dismissed without an address or the
        /// connection fails.
        /// </summary>
        public async Task<bool> SetUseWifi(bool value)
        {
#pragma warning disable CS0612
            bool connected = false;
            if (value)
            {
                if (this.wifiGpsManager == null)
                {
                    this.wifiGpsManager = DependencyService.Get<IWifiGpsManager>(DependencyFetchTarget.GlobalInstance);
                    this.wifiGpsManager.PositionChanged += this.Locator_PositionChanged;
                    this.wifiGpsManager.Disconnected += this.WifiGpsManager_Disconnected;
                    this.wifiGpsManager.ConnectionLost += this.WifiGpsManager_ConnectionLost;
                    this.wifiGpsManager.ShowDebugMessage += this.WifiGpsManager_ShowDebugMessage;
                    this.wifiGpsManager.LowBattery += OnLowBattery;
                    this.wifiGpsManager.SatelliteCountChange += OnSatelliteCountChange;                 
                }

                if (this.wifiGpsManager != null)
                {

                    IxveTix.Pages.IpPortRequest ipPortRequest = null;

                    if (this.autoConnectDevice)
                    {
                        this.autoConnectDevice = false;
                        try
                        {
                            // The stored value is split on '&'. A value without that character,
                            // such as a saved Bluetooth name, makes parts[1] throw, and a
                            // non-numeric port makes int.Parse throw. The empty catch then leaves
                            // ipPortRequest null, so the popup is shown instead.
                            string latest = GlobalStorage.GetValueByKey(Geolocator.LatestConnectExternalDevice,string.Empty);
                            var parts = latest.Split('&');
                            ipPortRequest = new IxveTix.Pages.IpPortRequest { IpAddress = parts[0], Port = int.Parse(parts[1]) };
                        }
                        catch { }
                    }


                    if (ipPortRequest == null)
                    {

                        var ipPortRequestPage = new IxveTix.Pages.IpPortRequestPage();

                        // This task completes when the popup closes for any reason, which lets the
                        // loop below stop even when OnDone never fires.
                        var popupClosed = ((DaldaDex.App)Microsoft.Maui.Controls.Application.Current).TopPage.ShowPopupAsync(ipPortRequestPage);

                        // Waits until the popup returns an address, or is closed without one.
                        ipPortRequestPage.OnDone += (sender, args) =>
                        {
                            ipPortRequest = args;
                            ipPortRequestPage?.CloseAsync();
                        };

                        // Polls every 500 ms until either an address arrives through OnDone or the
                        // popup is dismissed.
                        while (ipPortRequest == null && !popupClosed.IsCompleted)
                        {
                            await Task.Delay(500);
                        }
                        // Dismissed without an address: it returns without connecting and without
                        // touching the phone locator.
                        if (ipPortRequest == null)
                            return false;
                    }

                    connected = await this.wifiGpsManager.Connect(ipPortRequest.IpAddress, ipPortRequest.Port);
                    this.WasDisconnected = false;
                    if (connected)
                    {
                        // The address is saved only after a successful connection, in the
                        // "address&port" form that the auto-connect branch parses.
                        GlobalStorage.SetKeyValue(Geolocator.LatestConnectExternalDevice,$"{ipPortRequest.IpAddress}&{ipPortRequest.Port}");
                        this.locator.StopListening();
                    }
                }
            }
            else
            {
                // The manager is kept, handlers and all, so the next connect reuses it without
                // wiring its events again.
                this.wifiGpsManager?.Disconnect();

                Ntrip.NtripClient.Current.Stop();

                if (!this.locator.IsListening)
                {
                    this.locator.StartListening(1000, 0);
                }
            }

            return connected;
#pragma warning restore CS0612
        }

        /// <summary>
        /// The receiver's debug text is shown to the user as an alert.
        /// </summary>
        private void WifiGpsManager_ShowDebugMessage(object sender, string e)
        {
            Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("wifi gps debug", e, "OK");
        }

        /// <summary>
        /// A Wi-Fi disconnect becomes a normal release, which restarts the phone locator; the call
        /// is not awaited.
        /// </summary>
        private void WifiGpsManager_Disconnected(object sender, EventArgs e)
        {
            this.WasDisconnected = true;
            this.SetUseWifi(false);
        }

        private async void WifiGpsManager_ConnectionLost(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Creates the single instance on first access and initialises GeoHelper at that moment
        /// only; later accesses return the same object.
        /// </summary>
        public static Geolocator Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Geolocator();
                    Services.GeoLocation.GeoHelper.Instance.Init();

                }
                return instance;
            }
        }
    }
}
