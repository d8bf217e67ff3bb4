/*
 * Builds and runs the app's settings screen, where the user picks image size, language, alarm
 * timing and sound, and UI scaling, clears cached data, and reaches account, registration, legal
 * and account-deletion actions. BuildLayout creates every control once from the values in
 * GlobalStorage.Settings, and the field references let the handlers read them back later. Saving
 * goes through SaveSettings, which writes picker and slider values into the settings object and
 * the resource cultures; configuration is then reloaded for the stored login before the page is
 * popped. Cache sizes are measured on a background task and posted to the UI thread. When
 * GlobalStorage.Config is null, the page blocks the close button and the back button shuts the
 * app.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using CommunityToolkit.Maui.Views;

using IxveTix.Controls;
using IxveTix.Helpers;
using IxveTix.Pages;
using IxveTix.Pages.Login;
using IxveTix.Services.GeoLocation;

using DaldaDex;
using DaldaDex.Localization;

using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using Device = Microsoft.Maui.Controls.Device;
using RadioButton = DaldaDex.Controls.RadioButton;

namespace IxveTix
{
    public class SettingsPage : ContentPage
    {
        public static string DemoLogin = "G4M/free";

        public static string DemoPassword = "free";

        /// <summary>
        /// Switch created with the stored status-bar flag and a left margin.
        /// </summary>
        private CustomImgSwitch statusbarSwitch;
        private CustomListPicker imgSizePicker;
        private CustomListPicker langPicker;
        /// <summary>
        /// Holds radio buttons that OnAppearing links into a one-checked-at-a-time group;
        /// BuildLayout starts it as an empty list.
        /// </summary>
        private List<RadioButton> positionRadioList;
        private Image settingsIcon;
        private ActivityIndicator indicator;
        private List<IntValueData> dataLangPicker;
        private List<IntValueData> imageSizeItems;
        private Entry alarmAddMinute;
        private CustomImgSwitch alarmSoundVolume;
        /// <summary>
        /// Settings object taken from GlobalStorage in the constructor; SaveSettings writes the
        /// user's choices into it and assigns it back to GlobalStorage.Settings.
        /// </summary>
        private AppSettings settings;
        /// <summary>
        /// Read-only gray entry that shows the license from the configuration's user data; it keeps
        /// "--" when no license attribute is present.
        /// </summary>
        private Entry licenseLabel;
        private CustomListPicker alarmtimePicker;
        private CustomListPicker gpsPicker;
        private Slider scalingSlider;
        private MyLabel scalingLabel;
        private MyLabel cacheInfoLabel;

        /// <summary>
        /// The settings object must be captured before BuildLayout, because the pickers, switches
        /// and slider are initialised from its values.
        /// </summary>
        public SettingsPage()
        {
            PageHelper.SetupAreaPage(this);
            settings = GlobalStorage.Settings;
            BuildLayout();
        }

        /// <summary>
        /// Builds the whole visual tree in one pass: a black header row, a scrollable body of
        /// setting sections split by 1-pixel black rules, and a busy indicator over the body.
        /// </summary>
        private void BuildLayout()
        {
            Image closeButton = new Image
            {
                Source = "n_close_inv.png",
                HeightRequest = 28,
                WidthRequest = 28,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 10, 0),
            };
            settingsIcon = new Image
            {
                Source = "n_settings.png",
                HeightRequest = 24,
                WidthRequest = 24,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(10, 10, 10, 10),
            };
            var titleLabel = new MyLabel
            {
                Text = "Settings",
                FontSize = 18,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
            };
            // Header bar: icon on the left, title taking the free width, close button pushed to
            // the right edge.
            var stackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Fill,
                BackgroundColor = UIConst.BlackColor,
                Padding = new Thickness(0, 10, 0, 10),
                Children = { settingsIcon, titleLabel, closeButton },
            };

            // Tapping the close image goes through CancelButton_Clicked, which asks whether to
            // save before leaving.
            closeButton.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(CancelButton_Clicked)
            });

            // Index is the value stored in settings.Imagesize: 0 means full camera size and 1 to 4
            // are fixed resolutions from largest to smallest, so Imagesize 2 selects "1200x900".
            imageSizeItems =
            [
                new IntValueData()
                {
                    Index = 0,
                    Title = StringResource.settingsCameraFullSize
                },
                new IntValueData()
                {
                    Index = 1,
                    Title = "1600x1200"
                },
                new IntValueData()
                {
                    Index = 2,
                    Title = "1200x900"
                },
                new IntValueData()
                {
                    Index = 3,
                    Title = "800x600"
                },
                new IntValueData()
                {
                    Index = 4,
                    Title = "400x300"
                }
            ];
            // Where is lazy, so this is a query over imageSizeItems; a stored value outside 0–4
            // matches nothing and leaves the picker with no selection, which makes SaveSettings'
            // First() throw.
            var selectedItem = imageSizeItems.Where(i => i.Index == settings.Imagesize);

            imgSizePicker = new CustomListPicker();
            imgSizePicker.ItemSourse = imageSizeItems;
            imgSizePicker.SelectedItems = selectedItem;

            positionRadioList = [];
            indicator = new ActivityIndicator
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            // Index is the value stored in settings.Language (0 to 2); GetLanguageString turns it
            // into the culture name used for the resource cultures.
            dataLangPicker = [
                new IntValueData()
                {
                    Index = 0,
                    Title = "English"
                },
                new IntValueData()
                {
                    Index = 1,
                    Title = "Dansk"
                },
                new IntValueData()
                {
                    Index = 2,
                    Title = "Deutsch"
                }];
            langPicker = new CustomListPicker();
            langPicker.ItemSourse = dataLangPicker;
            langPicker.SelectedItems = dataLangPicker.Where(i => i.Index == settings.Language);
            // Without a loaded configuration the user cannot close the page from the header; the
            // back button instead closes the app (see OnBackButtonPressed).
            if (GlobalStorage.Config == null)
            {
                closeButton.IsEnabled = false;
            }

            // Placeholder text until LoadCacheDataInfo fills in measured sizes on each
            // OnAppearing.
            cacheInfoLabel = new MyLabel()
            {
                Text = "Offline data: - Maps cache: -",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Colors.Black
            };

            // Clears both stored features and the cache folder after a confirmation.
            var clearCacheButton = new MyButton
            {
                Text = StringResource.settingsClearCache,
                WidthRequest = 150,
                TextColor = Colors.White,
                BackgroundColor = UIConst.ActiveColor,
                HorizontalOptions = LayoutOptions.Center
            };
            clearCacheButton.Clicked += ClearCacheButton_Clicked;

            // Deletes only the cache folder, with no confirmation and without touching the
            // database.
            var cleraMapCacheButton = new MyButton
            {
                Text = StringResource.settingsClearMapCache,
                WidthRequest = 150,
                TextColor = Colors.White,
                BackgroundColor = UIConst.ActiveColor,
                HorizontalOptions = LayoutOptions.Center
            };
            cleraMapCacheButton.Clicked += ClearMapCache_Clicked;

            var saveButton = new MyButton
            {
                Text = StringResource.verifySave,
                WidthRequest = 150,
                TextColor = Colors.White,
                BackgroundColor = UIConst.ActiveColor,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(20, 20, 0, 0)
            };
            // Save persists the choices, reloads configuration and then closes the page.
            saveButton.Clicked += OkButton_Clicked;

            // Disabled entry used as a read-only text box; OnAppearing replaces its text with the
            // license value when one exists.
            licenseLabel = new MyEntry()
            {
                Text = "--",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsEnabled = false,
                TextColor = Colors.Black,
                BackgroundColor = Colors.Gray
            };
            licenseLabel.Effects.Add(new BorderedEffect());

            // Here Index is the alarm time in minutes itself, from 10 to 100 in steps of 10, so
            // settings.AlarmChangeTime 30 selects "30min"; a value such as 35 matches no item.
            List<IntValueData> alarmTimeItems =
                [
                    new IntValueData()
                    { 
                        Index = 10,
                        Title ="10min"
                    },
                    new IntValueData()
                    {
                        Index = 20,
                        Title ="20min"
                    },
                    new IntValueData()
                    {
                        Index = 30,
                        Title ="30min"
                    },
                    new IntValueData()
                    {
                        Index = 40,
                        Title ="40min"
                    },
                    new IntValueData()
                    {
                        Index = 50,
                        Title ="50min"
                    },
                    new IntValueData()
                    {
                        Index = 60,
                        Title ="60min"
                    },
                    new IntValueData()
                    {
                        Index = 70,
                        Title ="70min"
                    },
                    new IntValueData()
                    {
                        Index = 80,
                        Title ="80min"
                    },
                    new IntValueData()
                    {
                        Index = 90,
                        Title ="90min"
                    },
                    new IntValueData()
                    {
                        Index = 100,
                        Title ="100min"
                    },
                    ];
            var selectedAlarmItem = alarmTimeItems.Where(i => i.Index == settings.AlarmChangeTime);

            alarmtimePicker = new CustomListPicker();
            alarmtimePicker.ItemSourse = alarmTimeItems;
            alarmtimePicker.SelectedItems = selectedAlarmItem;
            alarmtimePicker.HorizontalOptions = LayoutOptions.Start;
            alarmtimePicker.WidthRequest = 150;

            alarmAddMinute = new MyEntry();
            // Shows the stored alarm minutes as text with a numeric keyboard.
            alarmAddMinute.Text = Convert.ToString(settings.AlarmChangeTime);
            alarmAddMinute.Keyboard = Keyboard.Numeric;
            alarmAddMinute.Effects.Add(new BorderedEffect());

            alarmSoundVolume = new CustomImgSwitch();
            alarmSoundVolume.HorizontalOptions = LayoutOptions.StartAndExpand;
            // The switch is on only when the stored volume equals AlarmSoundVolume.On;
            // SaveSettings maps it back to On or Off.
            alarmSoundVolume.IsChecked = settings.AlarmSoundVolume == AlarmSoundVolume.On;

            statusbarSwitch = new CustomImgSwitch();
            statusbarSwitch.IsChecked = settings.ShowStatusbar;
            statusbarSwitch.Margin = new Thickness(20, 0, 0, 0);

            // One row: alarm time picker, a label, then the alert-sound switch.
            var checkPointAlarmBlock = new StackLayout { Orientation = StackOrientation.Horizontal };
            checkPointAlarmBlock.Children.Add(alarmtimePicker);
            checkPointAlarmBlock.Children.Add(new MyLabel { Text = "Set Alert Sound", TextColor = Colors.Black, Margin = new Thickness(0, 0, 10, 0), VerticalOptions = LayoutOptions.CenterAndExpand });
            checkPointAlarmBlock.Children.Add(alarmSoundVolume);

            var labelAccount = new MyLabel
            {
                Text = "License:",
                TextColor = Colors.Black,
                FontSize = 16,
                Margin = new Thickness(20, 0, 0, 0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            var buttonCode = new MyButton
            {
                Text = "Enter License Code",
                TextColor = Colors.White,
                FontSize = 10,
                BackgroundColor = UIConst.ActiveColor,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(20, 0, 20, 0),
                HeightRequest = 30
            };

            // License row pairing the "License:" label with the license-code button on a light
            // background.
            var laneCodeLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            laneCodeLayout.BackgroundColor = UIConst.LightColor;
            laneCodeLayout.HeightRequest = 60;
            laneCodeLayout.Children.Add(labelAccount);
            laneCodeLayout.Children.Add(buttonCode);

            var accountButton = new MyButton
            {
                Text = TextResource.SettingsAccount,
                BackgroundColor = UIConst.ActiveColor,
                WidthRequest = 150,
                TextColor = Colors.White,
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            // Opens the login page for the current account type and takes this page off the stack.
            accountButton.Clicked += AccountButton_Clicked;

            var registerEmailButton = new MyButton()
            {
                Text = TextResource.LoginRegister,
                BackgroundColor = UIConst.ActiveColor,
                WidthRequest = 150,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            registerEmailButton.Clicked += RegisterEmailButton_Clicked;

            var deleteAccountButton = new MyLabel()
            {
                Text ="Delete account",
                TextColor = UIConst.ActiveColor,
                FontSize = 16,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 20, 0, 0)
            };

            // The delete action is a tappable label rather than a button; the tap runs
            // OnDeleteAccountClick.
            deleteAccountButton.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(OnDeleteAccountClick)
            });

            var termsLabel = new MyLabel()
            {
                Text = "Please find IxveTix Privacy Policy and Terms of Use",
                TextColor = UIConst.ActiveColor,
                FontSize = 16
            };
            termsLabel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(OnTermOfUsageClick)
            });

            // Minimum is set first while Maximum still holds its default of 1; setting a Minimum
            // above the current Maximum makes the MAUI slider throw, so this order works only
            // because 0.8 is below 1. A stored Scaling outside 0.8–2 is clamped by the slider.
            scalingSlider = new Slider()
            {
                Minimum = 0.8,
                Maximum = 2,
                Value = settings.Scaling,
                Margin = new Thickness(20, 0, 20, 0),
                MinimumTrackColor = UIConst.ActiveColor
            };
            // Label shows the slider value to two decimals, e.g. 1.234 appears as "1.23";
            // ScalingSlider_ValueChanged keeps it in step.
            scalingLabel = new MyLabel()
            {
                Text = @StringResource.settingsScaling + ": " + scalingSlider.Value.ToString("0.00"),
                Margin = new Thickness(20, 0, 0, 0),
                TextColor = Colors.Black
            };

            scalingSlider.ValueChanged += ScalingSlider_ValueChanged;

            var logButton = new MyButton
            {
                Text = "Send data to developer",
                BackgroundColor = Colors.Transparent,
                WidthRequest = 250,
                TextColor = UIConst.ActiveColor,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 0, 20)
            };
            logButton.Clicked += LogButton_Clicked;

            // Body content in display order: version line, account actions, image size, language,
            // offline data, alarm, scaling with the save button, then legal and delete links.
            var scrollView = new ScrollView
            {
                BackgroundColor = Colors.White,
                Orientation = ScrollOrientation.Vertical,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                Content = new StackLayout
                {
                    Margin = new Thickness(0, 10, 0, 20),
                    Children =
                    {
                        new MyLabel
                        {
                            // Shows the assembly version and the USERID attribute; when Config is
                            // null or the attribute is missing the null-conditional chain yields
                            // null, which concatenation treats as empty, giving "Version x / UID:
                            // ".
                            Text = @"Version " + typeof(SettingsPage).GetTypeInfo().Assembly.GetName().Version.ToString() + " / UID: " + GlobalStorage.Config?.GetUserData().Attribute("USERID")?.Value.ToString(),
                            HorizontalOptions = LayoutOptions.Center,
                            TextColor = Colors.Black,
                            Margin = new Thickness(0, 30, 0, 0)
                        },
                        logButton,
                        accountButton,
                        registerEmailButton, 
                        new StackLayout
                        {
                            BackgroundColor = Colors.Black,
                            HeightRequest = 1,
                            Margin = new Thickness(0, 12, 0, 12),
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        },
                        new MyLabel
                        {
                            Text = @StringResource.settingsImageSize,
                            TextColor = Colors.Black,
                            Margin = new Thickness(20, 0, 0, 0)
                        },
                        imgSizePicker,
                        new StackLayout
                        {
                            BackgroundColor = Colors.Black,
                            HeightRequest = 1,
                            Margin = new Thickness(0, 12, 0, 12),
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        },
                        new MyLabel
                        {
                            Text =@StringResource.settingsLanguage,
                            IsVisible = true,
                            TextColor = Colors.Black,
                            Margin = new Thickness(20, 0, 0, 0)
                        },
                        langPicker,
                        new StackLayout
                        {
                            BackgroundColor = Colors.Black,
                            HeightRequest = 1,
                            Margin = new Thickness(0, 12, 0, 12),
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        },
                        new MyLabel
                        {
                            Text = @StringResource.settingsOfflineData,
                            FontAttributes = FontAttributes.Bold,
                            VerticalOptions = LayoutOptions.Center,
                            Margin = new Thickness(20, 0, 0, 0),
                            TextColor = Colors.Black
                        },
                        cacheInfoLabel,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.Center,
                            Spacing = 20,
                            Children =
                            {
                                clearCacheButton, cleraMapCacheButton
                            }
                        },
                        new StackLayout
                        {
                            BackgroundColor = Colors.Black,
                            HeightRequest = 1,
                            Margin = new Thickness(0, 12, 0, 12),
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        },
                        new MyLabel
                        {
                            Text = StringResource.alarmSetTime,
                            Margin = new Thickness(20, 0, 0, 0),
                            TextColor = Colors.Black
                        },
                        checkPointAlarmBlock,
                        new StackLayout
                        {
                            BackgroundColor = Colors.Black,
                            HeightRequest = 1,
                            Margin = new Thickness(0, 12, 0, 12),
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        },
                        scalingLabel,
                        scalingSlider,
                        saveButton,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Vertical,
                            Margin = new Thickness(32, 20, 32, 0),
                            Children =
                            {
                                termsLabel,
                                deleteAccountButton
                            }
                        }
                    }
                }
            };
            // Row 0 sizes to the header, row 1 takes the rest of the height.
            var grid = new Grid
            {
                RowDefinitions = {
                    new RowDefinition { Height = new GridLength(1.0, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) }
                }
            };
            grid.Add(stackLayout, 0, 0);
            grid.Add(scrollView, 0, 1);
            // The indicator shares row 1 with the scroll view and is added after it, so it draws
            // centered on top of the settings content.
            grid.Add(indicator, 0, 1);
            Content = grid;
        }

        /// <summary>
        /// Only refreshes the label text; the value reaches settings in SaveSettings.
        /// </summary>
        private void ScalingSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            scalingLabel.Text = @StringResource.settingsScaling + ": " + scalingSlider.Value.ToString("0.00");
        }

        /// <summary>
        /// Delegates log sending to the running App instance.
        /// </summary>
        private void LogButton_Clicked(object sender, EventArgs e)
        {
            ((App)Application.Current).SendLog();
        }

        /// <summary>
        /// Works the same way as OnDeleteAccountClick, but with an event-handler signature.
        /// </summary>
        private async void DeleteAccountButton_Clicked(object sender, EventArgs e)
        {
            var email = "";
            // The e-mail comes from the first available source: a login that contains "@", then
            // the stored Email, then the "email" attribute of the configuration's user data.
            if (GlobalStorage.Settings.G4MLogin.Contains("@"))
            {
                email = GlobalStorage.Settings.G4MLogin;
            }
            else if (!string.IsNullOrEmpty(GlobalStorage.Settings.Email))
            {
                email = GlobalStorage.Settings.Email;
            }
            else
            {
                email = GlobalStorage.Config.GetUserData().Attribute("email")?.Value;
            }

            if (!string.IsNullOrEmpty(email))
            {
                // Clearing Config logs the user out before the login selection page is pushed and
                // this page removed, so the app sits on login when the browser returns.
                GlobalStorage.Config = null;
                await Navigation.PushAsync(new LoginSelectPage());
                Navigation.RemovePage(this);

                try
                {
                    // The e-mail is sent as an MD5 hash from Utils.CreateMD5, not as plain text; a
                    // failure to open the browser is caught and ignored after navigation has
                    // already happened.
                    await Browser.OpenAsync("https://my.mapapp.example/deleteaccount?email=" + Utils.CreateMD5(email));
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Opens the NTRIP settings page on top of this one.
        /// </summary>
        private void NtripSettingsButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new NtripSettingsPage());
        }

        /// <summary>
        /// Forwards the switch state to the shared Geolocator instance to turn Bluetooth GPS use on
        /// or off.
        /// </summary>
        private async void BtGpsSwitch_CheckedChanged(object sender, bool isChecked)
        {
            await Geolocator.Instance.SetUseBtGPS(isChecked);
        }

        /// <summary>
        /// Forwards the switch state to the shared Geolocator instance for USB GPS use.
        /// </summary>
        private async void UsbGpsSwitch_CheckedChanged(object sender, bool isChecked)
        {
            Geolocator.Instance.SetUseUsb(isChecked);
        }

        private void OnTermOfUsageClick(object obj)
        {
            // On Android the legal page opens in the system browser; on other platforms it opens
            // inside the app through WebViewPage.
            if (Device.RuntimePlatform == "Android")
            {
                Browser.OpenAsync(new Uri("https://www.mapapp.example/legal-stuff/"));
            }
            else
            {
                WebViewPage.OpenUrl("https://www.mapapp.example/legal-stuff/");
            }
        }

        /// <summary>
        /// Runs from the "Delete account" label tap; when no e-mail is found in any of the three
        /// sources, nothing happens and the user stays logged in.
        /// </summary>
        private async void OnDeleteAccountClick(object obj)
        {
            var email = "";
            // Same lookup order: login with "@", then stored Email, then the user-data "email"
            // attribute.
            if (GlobalStorage.Settings.G4MLogin.Contains("@"))
            {
                email = GlobalStorage.Settings.G4MLogin;
            }
            else if (!string.IsNullOrEmpty(GlobalStorage.Settings.Email))
            {
                email = GlobalStorage.Settings.Email;
            }
            else
            {
                email = GlobalStorage.Config.GetUserData().Attribute("email")?.Value;
            }

            if(!string.IsNullOrEmpty(email))
            {
                // Logout and navigation come first, so the app is left on the login selection page
                // even if opening the browser fails.
                GlobalStorage.Config = null;
                await Navigation.PushAsync(new LoginSelectPage());
                Navigation.RemovePage(this);

                try
                {
                    // Only the MD5 hash of the e-mail goes into the query; exceptions from the
                    // browser call are caught and ignored.
                    await Browser.OpenAsync("https://my.mapapp.example/deleteaccount?email=" + Utils.CreateMD5(email));
                }
                catch(Exception)
                {

                }
            }
        }

        /// <summary>
        /// Opens the registration page on top of settings.
        /// </summary>
        private void RegisterEmailButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new RegisterPage());
        }

        /// <summary>
        /// A login containing "@" is treated as a single-user account, any other login as a company
        /// account; that type picks the LoginPage variant.
        /// </summary>
        private async void AccountButton_Clicked(object sender, EventArgs e)
        {
            var type = LoginSelectAccount.Company;

            if (GlobalStorage.Settings.G4MLogin.Contains("@"))
            {
                type = LoginSelectAccount.Single;
            }

            await Navigation.PushAsync(new LoginPage(type));
            // Removing this page after the push means going back from login does not return to
            // settings.
            Navigation.RemovePage(this);
        }

        /// <summary>
        /// Asks for confirmation, then deletes stored features and the cache folder, and shows
        /// progress on the clicked button itself.
        /// </summary>
        private async void ClearCacheButton_Clicked(object sender, EventArgs e)
        {
            var respond = await DisplayAlert(StringResource.appTitle, StringResource.dcDeleteConfirm, StringResource.ok, StringResource.cancel);
            if (respond)
            {
                // prevent multiple click
                ((sender as Button)).IsEnabled = false;
                (sender as Button).Text = StringResource.cacheDeleting;
                // Feature data is cleared synchronously before the folder delete starts; the
                // button stays disabled until the delete callback runs.
                DBManager.Instance.ClearAllFeatures();
                DependencyService.Get<IFileSaveLoad>().DeleteDirectory("cache", (o, args) =>
                {
                    // The delete callback may run off the UI thread, so the button's text and
                    // enabled state are restored through the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        (sender as Button).Text = StringResource.settingsClearCache;
                        (sender as Button).IsEnabled = true;
                    });

                    // Re-measures sizes so the label shows the emptied cache.
                    LoadCacheDataInfo();
                });
            }
        }

        /// <summary>
        /// Deletes the map tile cache only and refreshes the size label when the delete completes.
        /// </summary>
        private void ClearMapCache_Clicked(object sender, EventArgs e)
        {
            DependencyService.Get<IFileSaveLoad>().DeleteDirectory("cache", (o, args) =>
            {
                LoadCacheDataInfo();
            });
        }

        /// <summary>
        /// Measures the cache folder under the app folder and the database file on a thread-pool
        /// task, so large folders do not block the UI, and then posts the formatted sizes to the
        /// label on the main thread.
        /// </summary>
        private void LoadCacheDataInfo()
        {
            Task.Run(() =>
            {

                string folder = Path.Combine(DependencyService.Get<IFileSaveLoad>().GetAppFolder(), "cache");
                long cacheMapSize = FileHelper.DirSize(folder);
                long dbFileSize = DBManager.Instance.GetDbSize();
                Device.BeginInvokeOnMainThread(() =>
                    {
                        cacheInfoLabel.Text = @"Offline data: " + FileHelper.FormatSize(dbFileSize) + " Maps cache: " + FileHelper.FormatSize(cacheMapSize);
                    });
            });
        }

        /// <summary>
        /// Saves first so the language string comes from the newly chosen setting, then reloads
        /// configuration with the stored login and password.
        /// </summary>
        private void OkButton_Clicked(object sender, EventArgs e)
        {
            SaveSettings();

            var langId = GlobalStorage.Settings.GetLanguageString();

            LoadingPopup.Show();

            // The callback runs for any LoginResult; isOk and configNew are not inspected, so the
            // page closes after success or failure alike.
            LoginPage.LoadConfig(GlobalStorage.Settings.G4MLogin, GlobalStorage.Settings.G4MPassword, langId,
                new Action<LoginResult, Configuration>((LoginResult isOk, Configuration configNew) =>
                {
                    // The callback may arrive off the UI thread; hiding the popup, notifying the
                    // home page and popping are all marshalled to the main thread, and any
                    // exception there is caught and ignored.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            LoadingPopup.Hide();
                            App.HomePage.OnConfigChange(true, true);
                            Navigation.PopAsync();
                        }
                        catch (Exception)
                        {
                            
                        }
                    });
                }));
        }

        /// <summary>
        /// Copies control state into settings; each picker must have a selection, since First()
        /// throws InvalidOperationException on an empty sequence.
        /// </summary>
        private void SaveSettings()
        {
            // image size
            var imgsizeitem = imgSizePicker.SelectedItems.ToList().First() as IntValueData;

            // The picker Index is the stored value itself (image size code, language code,
            // minutes).
            var imgsize = imgsizeitem.Index;
            settings.Imagesize = imgsize;

            // languages
            var langItem = langPicker.SelectedItems.ToList().First() as IntValueData;
            settings.Language = langItem.Index;
            var alarmTimeItem = alarmtimePicker.SelectedItems.ToList().First() as IntValueData;
            settings.AlarmChangeTime = alarmTimeItem.Index;
            settings.AlarmSoundVolume = (alarmSoundVolume.IsChecked ? AlarmSoundVolume.On : AlarmSoundVolume.Off);
            // The status bar flag is always written as true, whatever the switch shows.
            settings.ShowStatusbar = true;
            settings.Scaling = (float)scalingSlider.Value;
            // Assigning back to GlobalStorage.Settings happens before the cultures change, so
            // GetLanguageString and later readers see the new language.
            GlobalStorage.Settings = settings;
            // Both resource sets switch to the chosen culture, so strings read after this come in
            // the new language.
            StringResource.Culture = new CultureInfo(settings.GetLanguageString());
            TextResource.Culture = new CultureInfo(settings.GetLanguageString());
        }

        /// <summary>
        /// Asks whether to save: OK runs the full save path (OkButton_Clicked does not use its
        /// arguments, so nulls are passed), Cancel pops the page without applying any changes.
        /// </summary>
        private async void CancelButton_Clicked()
        {
            var respond = await DisplayAlert(StringResource.appTitle, TextResource.SettingsCloseAlert, StringResource.ok, StringResource.cancel);
            if (respond)
            {
                OkButton_Clicked(null, null);
            }
            else
            {
                await Navigation.PopAsync();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // With no configuration there is no page to return to, so the app is closed on the
            // main thread; the base result is still returned.
            if (GlobalStorage.Config == null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    ((App)Application.Current)?.CloseApp();
                });

            }
            return base.OnBackButtonPressed();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Each handler unchecks every other radio in the list when one becomes checked;
            // CheckedNoEvent is used so those changes do not fire the handlers again.
            foreach (RadioButton radio in positionRadioList)
            {
                radio.CheckedChanged += (sender, isChecked) =>
                {
                    if (isChecked)
                    {
                        foreach (RadioButton other in positionRadioList)
                        {
                            if (sender != other)
                            {
                                other.CheckedNoEvent = false;
                            }
                        }
                    }
                };
            }

            // license data
            if (GlobalStorage.Config != null)
            {
                // Shows the license from user data only when both the configuration and its
                // "license" attribute exist; otherwise the entry keeps its current text.
                var userdata = GlobalStorage.Config.GetUserData();
                if (userdata != null && userdata.Attribute("license") != null)
                {
                    licenseLabel.Text = userdata.Attribute("license").Value;
                }
            }

            // Cache sizes are re-measured every time the page appears, not only once after
            // construction.
            LoadCacheDataInfo();
        }

    }
}
