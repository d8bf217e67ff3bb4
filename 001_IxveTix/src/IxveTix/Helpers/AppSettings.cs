namespace IxveTix.Helpers;

/// <summary>
/// The user's settings, kept by GlobalStorage as JSON. Each default is a value the settings
/// pickers offer, because they preselect by matching the stored value.
/// </summary>
public class AppSettings
{
    public string G4MLogin { get; set; } = "";

    public string G4MPassword { get; set; } = "";

    public string Email { get; set; }

    /// <summary>
    /// Recipient and message last used in the e-mail dialog.
    /// </summary>
    public string ToEmail { get; set; }

    public string MsgEmail { get; set; }

    public string PhoneNumber { get; set; }

    public string Initials { get; set; } = "";

    /// <summary>
    /// "lat&amp;lon&amp;zoom" of the map when it was last left; null before that.
    /// </summary>
    public string LastPosition { get; set; }

    /// <summary>
    /// "ip:port" of the Wi-Fi GPS receiver.
    /// </summary>
    public string WifiGpsIpAddress { get; set; }

    public bool IsAccepted { get; set; }

    public bool IsAppNotFirstTime { get; set; }

    public bool ShowPoiLabels { get; set; } = true;

    public bool ShowStatusbar { get; set; } = true;

    /// <summary>
    /// An ImageSize value.
    /// </summary>
    public int Imagesize { get; set; }

    /// <summary>
    /// 0 English, 1 Danish, 2 German.
    /// </summary>
    public int Language { get; set; }

    /// <summary>
    /// Minutes before the alarm of the same feature sounds again (10 to 100).
    /// </summary>
    public int AlarmChangeTime { get; set; } = 10;

    /// <summary>
    /// 0 phone GPS, 1 USB, 2 Bluetooth, 3 Bluetooth LE, 4 Wi-Fi.
    /// </summary>
    public int GpsSourceIndex { get; set; }

    public AlarmSoundVolume AlarmSoundVolume { get; set; } = AlarmSoundVolume.On;

    public float Scaling { get; set; } = 1;

    /// <summary>
    /// Metres subtracted from every GPS altitude.
    /// </summary>
    public double GpsPoleHeight { get; set; }

    /// <summary>
    /// Largest accuracy in metres of a fix that tracking records.
    /// </summary>
    public double TrackingGpsAccuracy { get; set; } = 10;

    public NtripClientSettings ntripClientSettings { get; set; } = new NtripClientSettings();

    /// <summary>
    /// Culture name of Language, for the resource cultures and the server.
    /// </summary>
    public string GetLanguageString()
    {
        switch (Language)
        {
            case 1:
                return "da";
            case 2:
                return "de";
            default:
                return "en";
        }
    }
}

/// <summary>
/// NTRIP caster account and mount point for RTK corrections.
/// </summary>
public class NtripClientSettings
{
    public string User { get; set; }

    public string Password { get; set; }

    public string Address { get; set; }

    public string Port { get; set; }

    public string Mountpoint { get; set; }
}
