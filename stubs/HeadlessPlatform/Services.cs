// Stand-in of the phone platform: the services the app fetches through DependencyService and
// the Essentials it calls. Files and the database are real, under Phone.DataFolder; what only a
// device does (toast, browser, maps app, alarm sound, e-mail, camera) is shown on the Screen.
using DaldaDex.Services.Media;
using IxveTix;
using IxveTix.Controls;
using IxveTix.Helpers;
using IxveTix.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using SkiaSharp;
using XLabs.Platform.Device;
using XLabs.Platform.Services;
using XLabs.Platform.Services.Email;

namespace HeadlessPlatform
{
    /// <summary>
    /// Files under the app folder; paths are relative to it, with '\' or '/' between folders.
    /// </summary>
    public class FileSaveLoad : IFileSaveLoad
    {
        static string Full(string path)
        {
            var full = Path.Combine(Phone.AppFolder, path.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            return full;
        }

        public void SaveText(string filename, string text) => File.WriteAllText(Full(filename), text);

        public string LoadText(string filename) => File.ReadAllText(Full(filename));

        /// <summary>Opens the file for reading and writing; a missing file is created empty.</summary>
        public Stream OpenFile(string path) => new FileStream(Full(path), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);

        public void DeleteFile(string path) => File.Delete(Full(path));

        /// <summary>Deletes the folder on a worker thread, then calls back.</summary>
        public void DeleteDirectory(string path, EventHandler callbcak)
        {
            var full = Full(path);
            Task.Run(() =>
            {
                if (Directory.Exists(full))
                    Directory.Delete(full, true);
                callbcak?.Invoke(this, EventArgs.Empty);
            });
        }

        public void GetImageSource(Image image, ImageItem imageInfo, int maxSize = -1, Action doneCallback = null)
        {
            image.Source = imageInfo.Type == ImageItem.TYPE_LOCAL ? ImageSource.FromFile(Full(imageInfo.Url)) : ImageSource.FromUri(new Uri(imageInfo.Url));
            doneCallback?.Invoke();
        }

        /// <summary>Deletes the thumbnails kept of a server image.</summary>
        public void DeleteImageCache(ImageItem imageInfo)
        {
            var folder = Full("thumb/x");
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(folder), imageInfo.Url.GetStableHashCode() + "_*"))
                File.Delete(file);
        }

        public void SetImageSource(ZoomableImage zimage, ImageItem source)
        {
            var url = source.Type == ImageItem.TYPE_LOCAL ? new Uri(Full(source.Url)).AbsoluteUri : source.Url;
            zimage.Source = new HtmlWebViewSource { Html = $"<html><body><img src=\"{url}\"/></body></html>" };
        }

        public bool IsFileExists(string path) => File.Exists(Full(path));

        public string GetExternalFolder() => Phone.ExternalFolder;

        public string GetAppFolder() => Phone.AppFolder;
    }

    /// <summary>The app's database: one SQLite file in the app folder.</summary>
    public class Sqlite : ISQLite
    {
        public SQLite.SQLiteConnection GetConnection() => new SQLite.SQLiteConnection(GetFilePath());

        public string GetFilePath() => Path.Combine(Phone.AppFolder, "ixvetix.db3");
    }

    /// <summary>The phone itself, an Android phone: an id kept in the data folder, and the nominal screen.</summary>
    public class PhoneDevice : IDevice, IDeviceInfo
    {
        public string Id
        {
            get
            {
                var file = Path.Combine(Phone.DataFolder, "device-id");
                if (!File.Exists(file))
                    File.WriteAllText(file, Guid.NewGuid().ToString());
                return File.ReadAllText(file);
            }
        }

        public INetwork Network => null;
        public string Name => "Headless";
        public string FirmwareVersion => Environment.OSVersion.VersionString;
        public string HardwareVersion => "1";
        public string Manufacturer => "Stand-in";
        public long TotalMemory => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        public string LanguageCode => System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        public double TimeZoneOffset => TimeZoneInfo.Local.BaseUtcOffset.TotalHours;
        public string TimeZone => TimeZoneInfo.Local.Id;
        public IDisplay Display { get; } = new Display();
        public string Model => "Headless";
        public string VersionString => "14";
        public Version Version => new Version(14, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;

        public Task<bool> LaunchUriAsync(Uri uri) => new Launcher().OpenAsync(uri, null);
    }

    /// <summary>The nominal screen: Phone.ScreenWidth x Phone.ScreenHeight pixels.</summary>
    public class Display : IDisplay, IDeviceDisplay
    {
        public int Height => Phone.ScreenHeight;
        public int Width => Phone.ScreenWidth;
        public double Xdpi => 160 * Phone.Density;
        public double Ydpi => 160 * Phone.Density;
        public double WidthRequestInInches(double inches) => inches * Xdpi / Phone.Density;
        public double HeightRequestInInches(double inches) => inches * Ydpi / Phone.Density;

        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo => new DisplayInfo(Width, Height, Phone.Density, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
        public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
    }

    /// <summary>Toasts and the near-feature alarm sound, shown on the Screen.</summary>
    public class Toast : IToast, INearPoiAlarm
    {
        public void Show(string text) => Screen.Show("toast: " + text);

        public void NearPoiMedia() => Screen.Show("alarm sound");
    }

    /// <summary>The browser and the maps app, shown on the Screen.</summary>
    public class Launcher : IURILauncher, IShowGmaps, IBrowser
    {
        public void OpenUrl(string url) => Screen.Show("browser: " + url);

        public void ShowGmaps(double lat, double lon) => Screen.Show(FormattableString.Invariant($"maps app: {lat},{lon}"));

        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            OpenUrl(uri.ToString());
            return Task.FromResult(true);
        }
    }

    /// <summary>The mail app's draft, shown on the Screen.</summary>
    public class Email : IEmailService
    {
        public bool CanSend => true;

        public void ShowDraft(string subject, string body, bool html, string to, IEnumerable<string> attachments = null) =>
            ShowDraft(subject, body, html, new[] { to }, null, null, attachments);

        public void ShowDraft(string subject, string body, bool html, string[] to, string[] cc, string[] bcc, IEnumerable<string> attachments = null) =>
            Screen.Show($"e-mail draft: to {string.Join(",", to ?? new string[0])} | {subject} | {body}");
    }

    /// <summary>
    /// The camera and the photo album: a folder DCIM in the data folder. A photo taken is a small
    /// real JPEG written there; picking from the album gives its newest picture.
    /// </summary>
    public class Camera : IMedia, IMediaPicker
    {
        static string Album => Directory.CreateDirectory(Path.Combine(Phone.DataFolder, "DCIM")).FullName;

        public void SavePictureToAlbum(byte[] arr, string name)
        {
            File.WriteAllBytes(Path.Combine(Album, name), arr);
            Screen.Show("album: saved " + name);
        }

        public bool IsCaptureSupported => true;

        public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null)
        {
            var file = Path.Combine(Album, $"IMG_{DateTime.Now:yyyyMMdd_HHmmssfff}.jpg");
            using (var bitmap = new SKBitmap(320, 240))
            {
                bitmap.Erase(new SKColor((byte)Random.Shared.Next(256), 128, 64));
                using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80);
                File.WriteAllBytes(file, data.ToArray());
            }
            Screen.Show("camera: " + Path.GetFileName(file));
            return Task.FromResult<FileResult>(new PhotoFile(file));
        }

        public async Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null)
        {
            var newest = new DirectoryInfo(Album).GetFiles().OrderBy(f => f.LastWriteTimeUtc).LastOrDefault();
            var file = newest != null ? new PhotoFile(newest.FullName) : await CapturePhotoAsync(options);
            Screen.Show("album: picked " + file.FileName);
            return file;
        }

        public async Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) => new List<FileResult> { await PickPhotoAsync(options) };

        public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);

        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult>());

        public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);
    }

    /// <summary>The phone has no compass.</summary>
    public class NoCompass : ICompass
    {
        public bool IsSupported => false;
        public bool IsMonitoring => false;
        public void Start(SensorSpeed sensorSpeed) => throw new FeatureNotSupportedException();
        public void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter) => throw new FeatureNotSupportedException();
        public void Stop() { }
        public event EventHandler<CompassChangedEventArgs> ReadingChanged { add { } remove { } }
    }

    /// <summary>The phone's network: online (the local services are reached over loopback).</summary>
    public class Online : Microsoft.Maui.Networking.IConnectivity
    {
        public Microsoft.Maui.Networking.NetworkAccess NetworkAccess => Microsoft.Maui.Networking.NetworkAccess.Internet;
        public IEnumerable<Microsoft.Maui.Networking.ConnectionProfile> ConnectionProfiles => new[] { Microsoft.Maui.Networking.ConnectionProfile.WiFi };
        public event EventHandler<Microsoft.Maui.Networking.ConnectivityChangedEventArgs> ConnectivityChanged { add { } remove { } }
    }

    /// <summary>A background task: the action on a worker thread.</summary>
    public class BgTask : IBgTask
    {
        public void Start(Action action) => new Thread(() =>
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Screen.Show("error: " + e);
            }
        }) { IsBackground = true, Name = "BgTask" }.Start();
    }

    /// <summary>The permission dialog: Bluetooth is granted.</summary>
    public class PermissionManager : IPermissionManager
    {
        public Task<bool> RequestBluetooth()
        {
            Screen.Show("permission: Bluetooth granted");
            return Task.FromResult(true);
        }
    }

    /// <summary>Closing the app, as the phone's back-out does: the application quits.</summary>
    public class ApplicationHelper : IApplicationHelper
    {
        public void CloseApp() => Application.Current.Quit();
    }
}
