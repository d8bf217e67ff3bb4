/*
 * Shows a GPS settings panel inside a host RelativeLayout, where the user picks the position
 * source, enters a pole height and watches live fix data. The static Show creates one shared
 * instance on first use and reuses it after that. The instance Show subscribes to Geolocator
 * position and message events and to the NTRIP client's server-error event, and HideView removes
 * the position and NTRIP handlers again. Picking a source switches Geolocator transports at once
 * and falls back to the built-in entry if enabling fails. OK saves the source index and pole
 * height into GlobalStorage.Settings.
 */
using DaldaDex;
using DaldaDex.Localization;
using IxveTix.Controls;
using IxveTix.Helpers;
using IxveTix.Services;
using IxveTix.Services.GeoLocation;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Ntrip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IxveTix.Pages;
using XLabs.Platform.Services.Geolocation;
using RelativeLayout = Microsoft.Maui.Controls.Compatibility.RelativeLayout;
using Constraint = Microsoft.Maui.Controls.Compatibility.Constraint;

namespace IxveTix.Pages
{
    public partial class GpsSettingsView : ContentView
    {
        readonly RelativeLayout pageLayout;
        /// <summary>
        /// Reused by every call to the static Show, so the constructor and InitValuesAndHandlers
        /// run only once.
        /// </summary>
        public static GpsSettingsView _currentSettingView;

        /// <summary>
        /// Pole height parsed from the entry but not yet saved; UpdateGpsLabels compares it with
        /// the saved value, and OK stores it.
        /// </summary>
        double _currentPoleHeight = 0;
        /// <summary>
        /// Timestamp of the first Bluetooth message seen by this instance; it is never reset, so
        /// the label shows time elapsed since that first message.
        /// </summary>
        DateTime? firstMsg;


        public GpsSettingsView(RelativeLayout pageLayout)
        {
            InitializeComponent();

            // Pins the view to the left edge at full width, with its top set from the parent
            // height; e.g. a parent 1000 high on Android gives Y = 1000 - 90 - 415 = 495.
            pageLayout.Children.Add(this,
                Constraint.Constant(0),
                Constraint.RelativeToParent(p => p.Height - 90 - (DeviceInfo.Platform == DevicePlatform.iOS ? 370 : 415)),
                Constraint.RelativeToParent(p => p.Width));

            this.pageLayout = pageLayout;

            // Handlers are wired here rather than in Show, so repeated Show calls on the shared
            // instance do not add duplicate picker or button handlers.
            InitValuesAndHandlers();
        }

        public void Show()
        {
            IsVisible = true;

            // Added on every Show; HideView removes the position handler so show/hide pairs do not
            // stack it.
            Geolocator.Instance.PositionChanged += Instance_PositionChanged;
            Geolocator.Instance.BtMsgRead += BleManagerMsgRead;

            // Current can be null when no NTRIP client exists, so the error handler is only
            // attached when one is present.
            if (NtripClient.Current != null)
            {
                NtripClient.Current.OnServerError += NtripClient_OnServerError;
            }

            // Refreshes at once so the panel reflects the current state without waiting for the
            // next event.
            UpdateNtripErrorLabel();
            UpdateGpsLabels();
        }

        private void NtripClient_OnServerError(object sender, string e)
        {
            // The label is changed on the main thread because the error event is not assumed to
            // come from the UI thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateNtripErrorLabel();
            });
        }

        private void UpdateNtripErrorLabel()
        {
            // A null client or an empty message clears the label.
            if (!string.IsNullOrEmpty(NtripClient.Current?.ServerErrorMessage))
                ntripErrorLabel.Text = "Ntrip error: " + NtripClient.Current?.ServerErrorMessage;
            else
                ntripErrorLabel.Text = "";
        }

        public void InitValuesAndHandlers()
        {
            var settings = GlobalStorage.Settings;

            //close btn handler
            clodeIcon.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(HideView) });

            // Each item's Index is the value saved as GpsSourceIndex and switched on in
            // GpsPicker_OnSelect, not a list position; Bluetooth (2) is added only on Android, so
            // other platforms list 0, 3 and 4.
            var ds = new List<IntValueData>
            {
                new IntValueData { Index = 0, Title = StringResource.settingsGpsBuiltIn },
            };

            if (Device.RuntimePlatform == "Android")
                ds.Add(new IntValueData { Index = 2, Title = "Bluetooth" });

            ds.Add(new IntValueData { Index = 3, Title = StringResource.settingsGpsNearby });

            ds.Add(new IntValueData { Index = 4, Title = "WiFi" });
            gpsPicker.ItemSourse = ds;

            // Preselects by matching Index, so a saved index that is absent from ds selects
            // nothing.
            gpsPicker.SelectedItems = ds.Where(d => d.Index == settings.GpsSourceIndex);
            gpsPicker.OnSelectClick += GpsPicker_OnSelect;

            ntripSettingsButton.Clicked += NtripSettingsButton_Clicked;

            poleHeightEntry.Text = settings.GpsPoleHeight.ToString();
            // Starts equal to the saved height so the altitude correction in UpdateGpsLabels is
            // zero until the user edits.
            _currentPoleHeight = settings.GpsPoleHeight;
            poleHeightEntry.TextChanged += PoleHeightEntry_TextChanged;

            okButton.Clicked += OkButton_Clicked;

            RefreshGpsDeviceLabel(settings.GpsSourceIndex);

            logButton.Clicked += LogButton_Clicked;            
        }
        private async void LogButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The log is read from g4m/gps-log.txt under the external folder; if it is
                // missing, nothing is sent and no alert appears.
                var logPath = System.IO.Path.Combine(DependencyService.Get<IFileSaveLoad>().GetExternalFolder(), "g4m", "gps-log.txt");
                if (File.Exists(logPath))
                {
                    var logText = File.ReadAllText(logPath);
                    await ApiManager.SendCrashReport(new SaveCrash { AppVersion = "1.0", Date = DateTime.Now, Platfrom = "g4m", ErrorText = logText });
                    // Deleted only after the report send completes without throwing; any exception
                    // leaves the file and is shown in the alert below.
                    File.Delete(logPath);
                    await Application.Current.MainPage.DisplayAlert(StringResource.appTitle, "Log sent", "OK");
                }
            }
            catch (Exception ex)
            {
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Error", ex.ToString(), "OK");
            }
        }

        private void Ble_OnLogMessage(object sender, string msg)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                logEditor.Text += msg + "\r\n";
            });
        }

        void PoleHeightEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Strips everything but digits, '.' and ','; setting Text raises TextChanged again,
            // and that second pass finds nothing left to strip.
            poleHeightEntry.Text = string.Concat(poleHeightEntry.Text.Where(c => Char.IsDigit(c) || c == '.' || c == ','));
            // A comma is read as a decimal point, so "1,5" gives 1.5; unparsable text such as
            // "1.2.3" makes TryParse set the height to 0.
            double.TryParse(poleHeightEntry.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out _currentPoleHeight);

            // Refreshes so the displayed altitude previews the typed height.
            UpdateGpsLabels();
        }

        private void OkButton_Clicked(object sender, EventArgs e)
        {
            var settings = GlobalStorage.Settings;
            // Reads the picker's current selection, which GpsPicker_OnSelect may have reset to the
            // built-in entry.
            settings.GpsSourceIndex = ((IntValueData)gpsPicker.SelectedItems.First()).Index;
            settings.GpsPoleHeight = _currentPoleHeight;
            GlobalStorage.Settings = settings;

            // After a disconnection, auto-connect is turned on and the selection is replayed
            // through GpsPicker_OnSelect to reconnect the chosen source.
            if (Geolocator.Instance.WasDisconnected)
            {
                Geolocator.Instance.AutoConnectDevice = true;
                GpsPicker_OnSelect(gpsPicker, gpsPicker.SelectedItems);
            }

            HideView();
        }

        private async void GpsPicker_OnSelect(object sender, IEnumerable<CustomPickerDataItem> e)
        {
            // Closes the popup before the awaited transport switches run.
            gpsPicker.ClosePopup();

            var index = ((IntValueData)e.First()).Index;
            // Each external case first turns off the other transports and then enables its own; a
            // false result resets the picker and label to the built-in entry.
            switch (index)
            {
                case 0: //builtin Gps
                    await Geolocator.Instance.SetUseBtGPS(false);
                    await Geolocator.Instance.SetUseUsb(false);
                    await Geolocator.Instance.SetUseWifi(false);
                    RefreshGpsDeviceLabel(0);
                    break;

                case 1: //usb otg
                    await Geolocator.Instance.SetUseBtGPS(false);

                    if (!await Geolocator.Instance.SetUseUsb(true))
                    {
                        gpsPicker.SelectedItems = ((List<IntValueData>)gpsPicker.ItemSourse).Where(d => d.Index == 0);
                        RefreshGpsDeviceLabel(0);
                    }
                    else
                    {
                        RefreshGpsDeviceLabel(index);
                    }
                    break;

                case 2: //bluetooth
                    await Geolocator.Instance.SetUseUsb(false);                    
                    await Geolocator.Instance.SetUseWifi(false);
                    
                    if (!await Geolocator.Instance.SetUseBtGPS(true))
                    {
                        gpsPicker.SelectedItems = ((List<IntValueData>)gpsPicker.ItemSourse).Where(d => d.Index == 0);
                        RefreshGpsDeviceLabel(0);
                    }
                    else
                    {
                        RefreshGpsDeviceLabel(index);
                    }
                    break;

                case 3:
                    await Geolocator.Instance.SetUseUsb(false);
                    await Geolocator.Instance.SetUseWifi(false);

                    if (!await Geolocator.Instance.SetUseBleGPS(true))
                    {
                        gpsPicker.SelectedItems = ((List<IntValueData>)gpsPicker.ItemSourse).Where(d => d.Index == 0);
                        RefreshGpsDeviceLabel(0);
                    }
                    else
                    {
                        RefreshGpsDeviceLabel(index);
                    }
                    break;

                case 4: // wifi
                    await Geolocator.Instance.SetUseBtGPS(false);
                    await Geolocator.Instance.SetUseUsb(false);
                    if (!await Geolocator.Instance.SetUseWifi(true))
                    {
                        gpsPicker.SelectedItems = ((List<IntValueData>)gpsPicker.ItemSourse).Where(d => d.Index == 0);
                        RefreshGpsDeviceLabel(0);
                    }
                    else
                    {
                        RefreshGpsDeviceLabel(index);
                    }
                    break;
            }

            // Uses the requested index, so the toast also appears when enabling failed and the
            // picker fell back to built-in.
            if (index != 0)
                DependencyService.Get<IToast>()?.Show("Waiting for data from GPS");
        }

        private void BleManagerMsgRead(object sender, DateTime e)
        {
            // The first timestamp becomes the base; e.g. a first message at 10:00:00 and a current
            // one at 10:00:05 display 00:00:05.
            if (firstMsg == null)
                firstMsg = e;

            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                msgTimeLabel.Text = "Conct tm " + (e - firstMsg);
            });
        }

        private void Instance_PositionChanged(object sender, PositionEventArgs e)
        {
            UpdateGpsLabels();
        }

        private void UpdateGpsLabels()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // With no position or an invalid one, the update is skipped and the labels keep
                // their previous text.
                var pos = Geolocator.Instance.LastKnowPosition;
                if (pos == null || !pos.IsValid)
                    return;

                // Prefers AccuracyString, taking the part before the first '/', and otherwise
                // formats Accuracy to two decimals; if both are null, acc stays null.
                var acc = pos.AccuracyString != null ? pos.AccuracyString.Split('/')[0] : pos.Accuracy?.ToString("0.00");

                double accuracyDouble = 0;
                double.TryParse(acc?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out accuracyDouble);
                // Normalises a parsed value to two invariant decimals, e.g. "1,234/2.0" gives
                // "1,234", then 1.234, then "1.23"; a zero or unparsable value leaves the raw
                // text.
                if (accuracyDouble != 0)
                    acc = accuracyDouble.ToString("0.00", CultureInfo.InvariantCulture);

                // Altitude shown is corrected by the difference between the pole height being
                // edited and the saved one, so typing a new height previews its effect. E.g.
                // altitude 100.00 with saved 2.0 and typed 1.5 shows 100.50.
                double altitude = pos.Altitude ?? 0;
                altitude -= _currentPoleHeight - GlobalStorage.Settings.GpsPoleHeight;

                satelitesLabel.Text = $"Number of satellites: {pos.NumberOfSatellites}";
                accuracyLabel.Text = $"Accuracy: " + acc;
                fixmodeLabel.Text = $"Fixmode: " + pos.QualityString;
                positionLabel.Text = $"Lat:{pos.Latitude.ToString("0.00000")}   Lon:{pos.Longitude.ToString("0.00000")}   Alt:{altitude.ToString("0.00")}";
            });
        }

        private void NtripSettingsButton_Clicked(object sender, EventArgs e)
        {
            // The push is not awaited; the error label is cleared and is set again by the next
            // Show or server error.
            Navigation.PushAsync(new NtripSettingsPage());

            ntripErrorLabel.Text = "";
        }

        void HideView()
        {
            // The view stays in the layout after hiding so the static Show can reuse it.
            Geolocator.Instance.PositionChanged -= Instance_PositionChanged;
            if (NtripClient.Current != null)
            {
                NtripClient.Current.OnServerError -= NtripClient_OnServerError;
            }
            IsVisible = false;
        }

        private void RefreshGpsDeviceLabel(int index)
        {
            // Runs on the main thread because it is called after awaited transport switches in
            // GpsPicker_OnSelect.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (index == 0)
                    deviceNameLabel.Text = "Connected device: Builtin";
                else
                    deviceNameLabel.Text = "Connected device: " + GlobalStorage.GetValueByKey<string>(Geolocator.LatestConnectExternalDevice, string.Empty);
            });
        }

        public static async void Show(RelativeLayout pageLayout)
        {
            // A null layout returns silently, and any exception from creating or showing the view
            // is swallowed.
            if (pageLayout == null)
                return;

            try
            {
                // Only the first call's layout is used; later calls reuse the instance attached to
                // that layout even if a different layout is passed.
                if (_currentSettingView == null)
                {
                    _currentSettingView = new GpsSettingsView(pageLayout);
                }

                _currentSettingView.Show();
            }
            catch
            {
            }
        }
    }
}
