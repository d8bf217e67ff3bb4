#region

using System.Globalization;
using System.IO;
using System.IO.Compression;
using Microsoft.Maui.Networking;
using System.Security.Cryptography;
using System.Text;
using DaldaDex.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace IxveTix.Helpers;

public static class Utils
{
    private const string CrashFileName = "crash.txt";

    private static bool isCrashHandlerSet;

    /// <summary>
    /// Numbers and dates sent to servers or read from them are written in this culture.
    /// </summary>
    public static readonly CultureInfo EnCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Runs the callback on the main thread every interval for as long as it returns true.
    /// </summary>
    public static void StartTimer(TimeSpan interval, Func<bool> callback)
    {
        Device.StartTimer(interval, callback);
    }

    public static bool IsNetworkAvailible()
    {
        return Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
    }

    /// <summary>
    /// Keeps an unhandled exception of this run in a file, and offers on the page to send the one
    /// a previous run kept as a crash report.
    /// </summary>
    public static void CheckCrash(Page page)
    {
        var files = DependencyService.Get<IFileSaveLoad>();
        if (!isCrashHandlerSet)
        {
            isCrashHandlerSet = true;
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => files.SaveText(CrashFileName, DateTime.Now + ": " + e.ExceptionObject);
        }

        string crash = null;
        try
        {
            crash = files.LoadText(CrashFileName);
        }
        catch (Exception)
        {
        }

        if (string.IsNullOrEmpty(crash)) return;

        // Deleted before asking, so a report is offered once.
        files.DeleteFile(CrashFileName);
        Device.BeginInvokeOnMainThread(async () =>
        {
            if (await page.DisplayAlert(StringResource.appTitle, "The app stopped unexpectedly last time. Send the error report to the developer?", StringResource.ok, StringResource.cancel))
            {
                await ApiManager.SendCrashReport(new SaveCrash { AppVersion = "1.0", Date = DateTime.Now, Platfrom = "g4m", ErrorText = $"User: {GlobalStorage.Settings.G4MLogin}\n" + crash });
            }
        });
    }

    public static string Serialize(object obj)
    {
        return JsonConvert.SerializeObject(obj);
    }

    /// <summary>
    /// The size the view asks for with its present children, without limits.
    /// </summary>
    public static Size GetControlSize(View view)
    {
        return view.Measure(double.PositiveInfinity, double.PositiveInfinity);
    }

    /// <summary>
    /// iOS draws the page under its status bar: the header is moved below it. Only iOS calls this.
    /// </summary>
    public static void SetupPageContentForIOS(Layout layout, Layout header, Layout[] contents)
    {
        header.Padding = new Thickness(header.Padding.Left, header.Padding.Top + 20, header.Padding.Right, header.Padding.Bottom);
    }

    /// <summary>
    /// A server date such as "2024-05-01T13:45:00" in the local culture's short date and time;
    /// text that is no date is returned as it is.
    /// </summary>
    public static string GetFormatedLocalDateString(string date)
    {
        if (DateTime.TryParse(date, EnCulture, DateTimeStyles.None, out var value)) return value.ToString("g");
        return date;
    }

    public static string EncodeTo64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// MD5 of the UTF-8 text as upper-case hex.
    /// </summary>
    public static string CreateMD5(string text)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Sends the text as a crash report in the background; a failed send is dropped.
    /// </summary>
    public static void LogGlobalExceptionToServer(string text)
    {
        ApiManager.SendCrashReport(new SaveCrash { AppVersion = "1.0", Date = DateTime.Now, Platfrom = "g4m", ErrorText = text });
    }

    /// <summary>
    /// Inflates zlib data (RFC 1950: deflate with its 2-byte header and checksum).
    /// </summary>
    public static void DecompressData(byte[] input, out byte[] output)
    {
        using var zlib = new ZLibStream(new MemoryStream(input), CompressionMode.Decompress);
        using var memory = new MemoryStream();
        zlib.CopyTo(memory);
        output = memory.ToArray();
    }

    /// <summary>
    /// FNV-1a hash of the text: the same in every process, unlike string.GetHashCode, so it can
    /// name files that must be found again after a restart.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = 2166136261;
            foreach (var c in text)
            {
                hash = (hash ^ c) * 16777619;
            }

            return (int)hash;
        }
    }

    /// <summary>
    /// The token's text; empty for a missing or JSON null token.
    /// </summary>
    public static string ToStringEmptyWhenNull(this JToken token)
    {
        return token == null || token.Type == JTokenType.Null ? string.Empty : token.ToString();
    }
}
