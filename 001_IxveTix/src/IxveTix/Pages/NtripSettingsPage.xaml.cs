/*
 * Edits the NTRIP client connection settings stored in GlobalStorage.Settings.ntripClientSettings.
 * The constructor fills the entries from those settings and wires up the close, save and
 * picker-open handlers. Opening the mountpoint picker configures the shared NtripClient with the
 * values typed so far and fetches its source table on a background task. It then fills the picker
 * on the main thread. Saving copies the entries back, persists them, restarts the NTRIP client and
 * leaves the page.
 */
using IxveTix.Controls;
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.Linq;
using DaldaDex.Localization;
using System.Threading.Tasks;
using System.Collections.Generic;
using IxveTix.Services.GeoLocation;

namespace IxveTix.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class NtripSettingsPage : ContentPage
	{
		public NtripSettingsPage()
		{
			InitializeComponent();

			userEntry.Effects.Add(new BorderedEffect());
			pswdEntry.Effects.Add(new BorderedEffect());
			addrEntry.Effects.Add(new BorderedEffect());
			portEntry.Effects.Add(new BorderedEffect());
			mountpointEntry.Effects.Add(new BorderedEffect());

			FillData();

			closeIcon.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(() => Navigation.PopAsync())
			});

			saveButton.Clicked += SaveButton_Clicked;
			mountpointPicker.Opened += MountpointPicker_Opened;
		}

		void MountpointPicker_Opened(object sender, System.EventArgs e)
		{
			// Preselection uses the saved mountpoint, not the text currently in the entry.
			LoadMountpoints(GlobalStorage.Settings.ntripClientSettings.Mountpoint);
		}

		void FillData() 
		{
			// получить ссылку на настройки
			var settings = GlobalStorage.Settings.ntripClientSettings;

			userEntry.Text = settings.User;
			pswdEntry.Text = settings.Password;
			addrEntry.Text = settings.Address;
			portEntry.Text = settings.Port;
			mountpointEntry.Text = settings.Mountpoint;
		}

		void LoadMountpoints(string currentMountPoint)
		{
			Task.Run(async () =>
			{
				var list = new List<string>();
				try
				{
					var client = Ntrip.NtripClient.Current;
					// Uses the current, unsaved entry values and an empty mountpoint, since only
					// the listing is requested.
					client.ConfigClient(userEntry.Text, pswdEntry.Text, addrEntry.Text, portEntry.Text, "");

					var mount_points = client.readMountPoints();
					foreach (var item in mount_points.Split('\n'))
					{
						var values = item.Split(';');
						// Keeps lines that have more than 10 semicolon fields and whose first
						// field contains STR. For example, "STR;MNT1;…" with 11 or more fields
						// adds "MNT1".
						if (values.Length > 10 && values[0].IndexOf("STR", StringComparison.OrdinalIgnoreCase) >= 0)
						{
							list.Add(values[1]);
						}
					}
				}
				catch (Exception )
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						DisplayAlert(StringResource.appTitle, "Can not load mountpoints", StringResource.ok);
					});
				}

				// This runs even after a failure, so the picker gets whatever was collected, which
				// may be an empty list.
				Device.BeginInvokeOnMainThread(() =>
				{
					mountpointPicker.ItemSourse = list.Select(item => { return new CustomPickerDataItem { Title = item }; }).ToList();
					if (!string.IsNullOrEmpty(currentMountPoint))
						mountpointPicker.SelectedItems = mountpointPicker.ItemSourse.Where(item => item.Title == currentMountPoint);

				});
			});
		}

		void SaveButton_Clicked(object sender, EventArgs e)
		{
			// получить ссылку на настройки
			var settings = GlobalStorage.Settings.ntripClientSettings;

			settings.User = userEntry.Text;
			settings.Password = pswdEntry.Text;
			settings.Address = addrEntry.Text;
			settings.Port = portEntry.Text;
			settings.Mountpoint = mountpointEntry.Text;

			GlobalStorage.SaveSettings();
			// Restarts only when an external GPS manager currently exists.
			Geolocator.Instance.CurrentExternalGpsManager?.RestartNtripClient();

			Navigation.PopAsync();
		}

	}
}
