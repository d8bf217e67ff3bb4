// Stand-in of the phone platform: what a phone gives the app (UI thread, files, devices, GPS,
// screen), for the headless start and the tests.
using System.Reflection;
using DaldaDex.Services.Media;
using IxveTix;
using IxveTix.Services;
using IxveTix.Services.GeoLocation;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Media;
using Microsoft.Extensions.DependencyInjection;
using XLabs.Platform.Device;
using XLabs.Platform.Services.Email;
using XLabs.Platform.Services.Geolocation;

namespace HeadlessPlatform
{
    /// <summary>
    /// The settings of the stand-in phone and the setup a phone does before the app starts.
    /// </summary>
    public static class Phone
    {
        /// <summary>Nominal screen in pixels, and pixels per device-independent unit.</summary>
        public const int ScreenWidth = 1080;
        public const int ScreenHeight = 1920;
        public const double Density = 3;

        /// <summary>The folder that holds every file of the app: its files, database and album.</summary>
        public static string DataFolder { get; set; }

        /// <summary>
        /// NMEA text the GPS stand-ins replay, one sentence a line, when set (the phone GPS uses
        /// its GGA lines).
        /// </summary>
        public static string NmeaFile { get; set; }

        public static string AppFolder => Path.Combine(DataFolder, "app");

        public static string ExternalFolder => Path.Combine(DataFolder, "external");

        /// <summary>
        /// The UI thread as dispatcher and main thread, the Essentials the app uses and a
        /// DependencyService implementation of each interface the app fetches.
        /// </summary>
        public static void Setup()
        {
            Directory.CreateDirectory(AppFolder);
            Directory.CreateDirectory(ExternalFolder);

            var ui = UiThread.Current;
            DispatcherProvider.SetCurrent(ui);
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { (Func<bool>)(() => !ui.IsDispatchRequired), (Action<Action>)(a => ui.Dispatch(a)) });

            SetEssential(typeof(MediaPicker), "SetDefault", new Camera());
            SetEssential(typeof(DeviceDisplay), "SetCurrent", new Display());
            SetEssential(typeof(DeviceInfo), "SetCurrent", new PhoneDevice());
            SetEssential(typeof(Browser), "SetDefault", new Launcher());
            SetEssential(typeof(Microsoft.Maui.Devices.Sensors.Compass), "SetDefault", new NoCompass());
            SetEssential(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", new Online());

            DependencyService.RegisterSingleton<IFileSaveLoad>(new FileSaveLoad());
            DependencyService.RegisterSingleton<ISQLite>(new Sqlite());
            DependencyService.RegisterSingleton<IDevice>(new PhoneDevice());
            DependencyService.RegisterSingleton<IToast>(new Toast());
            DependencyService.RegisterSingleton<IURILauncher>(new Launcher());
            DependencyService.RegisterSingleton<IShowGmaps>(new Launcher());
            DependencyService.RegisterSingleton<INearPoiAlarm>(new Toast());
            DependencyService.RegisterSingleton<IEmailService>(new Email());
            DependencyService.RegisterSingleton<IMedia>(new Camera());
            DependencyService.RegisterSingleton<IBgTask>(new BgTask());
            DependencyService.RegisterSingleton<IPermissionManager>(new PermissionManager());
            DependencyService.RegisterSingleton<IApplicationHelper>(new ApplicationHelper());
            DependencyService.RegisterSingleton<IGeolocator>(HeadlessGps.Current);
            DependencyService.RegisterSingleton<IBtGpsManager>(new ReplayGpsManager("Bluetooth GPS"));
            DependencyService.RegisterSingleton<IUsbGpsManager>(new ReplayGpsManager("USB GPS"));
            DependencyService.RegisterSingleton<IWifiGpsManager>(new WifiGpsManager());
        }

        static void SetEssential(Type type, string setter, object implementation)
        {
            type.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { implementation });
        }

        /// <summary>
        /// The phone's answers to the app's alerts, action sheets and prompts.
        /// </summary>
        public static MauiAppBuilder UseHeadlessPlatform(this MauiAppBuilder builder)
        {
            builder.Services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (s, k) => Answers.Alert);
            builder.Services.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet", (s, k) => Answers.ActionSheet);
            builder.Services.AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayPrompt", (s, k) => Answers.Prompt);
            return builder;
        }
    }
}
