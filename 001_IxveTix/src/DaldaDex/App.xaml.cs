/*
 * Hosts the app's lifetime: the constructor disables logging, sets the culture of both resource
 * classes from the saved language, and installs a navigation page with a blank placeholder root.
 * OnStart replaces that placeholder with the onboarding page or the main page. OnSleep and
 * OnResume pair up around the map state, the offline map cleaner and the NTRIP client. SaveLog
 * appends lines to a file under the external folder, and SendLog uploads that file as a crash
 * report and deletes it.
 */
using IxveTix;
using Ntrip;
using DaldaDex.Localization;
using IxveTix.Services.GeoLocation;
using Newtonsoft.Json;
using OsmSharp.Logging;
using System.Globalization;

namespace DaldaDex
{
    public partial class App : Application
    {
        /// <summary>
        /// Set only when onboarding is skipped, so it can be null; the lifecycle methods reach it
        /// through null-conditional calls.
        /// </summary>
        public static MainPage HomePage;
        public static bool IsIphoneX = false;
        /// <summary>
        /// Filled in lazily by SaveLog on its first call and reused afterwards.
        /// </summary>
        string fileLogPath;
        public event EventHandler OnCloseAppRequest;
        public IServiceProvider Services { get; private set; }

        public App(IServiceProvider provider)
        {
            InitializeComponent();

            Log.Disable();
            StringResource.Culture = new CultureInfo(GlobalStorage.Settings.GetLanguageString());
            TextResource.Culture = new CultureInfo(GlobalStorage.Settings.GetLanguageString());

            // The placeholder root lets ShowPage push the real first page and then remove this
            // page from under it.
            MainPage = new NavigationPage(new ContentPage());
        }

        OfflineMapCleaner offlineMapCleaner;

        private async void ShowPage()
        {
            if (!GlobalStorage.Settings.IsAppNotFirstTime)
                await MainPage.Navigation.PushAsync(new IxveTix.Pages.OnboardingPage());
            else
            {
                HomePage = new MainPage();
                await MainPage.Navigation.PushAsync(HomePage);
            }
            // Dropping the first stack entry after the push leaves the pushed page as the root, so
            // navigating back cannot reach the blank placeholder.
            MainPage.Navigation.RemovePage(MainPage.Navigation.NavigationStack.First());
        }

        public void CloseApp()
        {
            if (OnCloseAppRequest != null)
                OnCloseAppRequest(this, EventArgs.Empty);
        }

        protected override void OnStart()
        {
            // Handle when your app starts
            ShowPage();
            // The cleaner is created once and reused, so OnStart and OnResume both restart the
            // same instance.
            if (offlineMapCleaner == null)
                offlineMapCleaner = new OfflineMapCleaner();
            offlineMapCleaner.Start();
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
            HomePage?.SaveMapState();
            offlineMapCleaner?.Stop();
            NtripClient.Current.Stop();
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
            HomePage?.ReloadConfig();
            Geolocator.Instance.CurrentExternalGpsManager?.RestartNtripClient();

            if (offlineMapCleaner == null)
                offlineMapCleaner = new OfflineMapCleaner();
            offlineMapCleaner.Start();
        }

        public void Close()
        {
            SyncManager.Instance.Stop();
            DBManager.Close();
        }

        /// <summary>
        /// Waits 100 ms before quitting; it returns void, so callers cannot await it.
        /// </summary>
        public static async void StopDelayed()
        {
            await Task.Delay(100);
            Application.Current.Quit();
        }

        public void SaveMapState()
        {
            HomePage?.SaveMapState();
        }

        public static INavigation Navigation => ((App)Current).MainPage.Navigation;

        /// <summary>
        /// The last entry of the navigation stack is the page currently on top.
        /// </summary>
        public Page TopPage => MainPage.Navigation.NavigationStack.Last();

        public void SaveLog(string text)
        {
            if (fileLogPath == null)
            {
                // The directory is created only when the path is first computed; later calls
                // assume it still exists.
                var path = Path.Combine(DependencyService.Get<IFileSaveLoad>().GetExternalFolder(), "g4m");
                fileLogPath = Path.Combine(path, "g4mlog.txt");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

            }
            // Each call appends one line of the form "timestamp: text", with the timestamp in the
            // current culture's format.
            File.AppendAllLines(fileLogPath, new string[] { DateTime.Now.ToString() + ": " + text });
        }

        public async void SendLog()
        {
            try
            {
                // Rebuilds the same path as SaveLog instead of reading the cached field, so it
                // works even if SaveLog never ran.
                string fileLogPath = Path.Combine(DependencyService.Get<IFileSaveLoad>().GetExternalFolder(), "g4m", "g4mlog.txt");
                if (File.Exists(fileLogPath))
                {
                    var text = $"User: {GlobalStorage.Settings.G4MLogin}\n" + File.ReadAllText(fileLogPath);
                    var sent = await ApiManager.SendCrashReport(new SaveCrash()
                    {
                        AppVersion = "1.0",
                        Date = DateTime.Now,
                        Platfrom = "g4m",
                        ErrorText = text
                    });
                    // A non-Ok status is turned into an exception so the catch shows the failure
                    // alert and the log file is kept.
                    if (sent.Status != ResponseStatus.Ok)
                        throw new HttpRequestException(sent.Status.ToString());
                    File.Delete(fileLogPath);
                }
                // Also reached when no log file exists, so "Data sent" is shown even though
                // nothing was uploaded.
                await MainPage.DisplayAlert(StringResource.appTitle, "Data sent", StringResource.ok);
            }
            catch
            {
                await MainPage.DisplayAlert(StringResource.appTitle, "Data not sent", StringResource.ok);
            }
        }
    }
}
