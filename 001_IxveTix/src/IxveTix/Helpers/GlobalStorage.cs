global using IxveTix.Helpers;

#region

using System.IO;
using System.Linq;
using IxveTix.Model;
using Newtonsoft.Json;

#endregion

namespace IxveTix.Helpers;

/// <summary>
/// App-wide state: the settings, the server configuration, small key/value pairs and the user
/// value files. Each is kept in a text file through IFileSaveLoad and read on first use.
/// </summary>
public static class GlobalStorage
{
    private const string FileSettings = "AppSettings";
    private const string FileConfig = "Config";
    private const string FileKeyValues = "KeyValues";

    private static AppSettings settings;
    private static Configuration config;
    private static bool isConfigRead;
    private static Dictionary<string, string> keyValues;
    private static UserValues userRepeatValues;
    private static UserSavedValuesFiles userSavedValuesFiles;
    private static UserOwnPickerValues userOwnPickerValues;

    /// <summary>
    /// Defaults until settings were saved. Setting saves at once.
    /// </summary>
    public static AppSettings Settings
    {
        get
        {
            if (settings == null)
            {
                var str = LoadText(FileSettings);
                settings = string.IsNullOrEmpty(str) ? new AppSettings() : JsonConvert.DeserializeObject<AppSettings>(str);
            }

            return settings;
        }
        set
        {
            settings = value;
            SaveSettings();
        }
    }

    /// <summary>
    /// The configuration of the last login, read from its file on first use, so the map starts
    /// before any login. Setting saves it; null deletes it.
    /// </summary>
    public static Configuration Config
    {
        get
        {
            if (!isConfigRead)
            {
                isConfigRead = true;
                var xml = LoadText(FileConfig);
                if (!string.IsNullOrEmpty(xml)) config = new Configuration(xml);
            }

            return config;
        }
        set
        {
            isConfigRead = true;
            config = value;
            if (value == null)
                DependencyService.Get<IFileSaveLoad>().DeleteFile(FileConfig);
            else
                SaveConfig(value);
        }
    }

    public static UserValues UserRepeatValues => userRepeatValues ??= new UserValues();

    public static UserSavedValuesFiles UserSavedValuesFiles => userSavedValuesFiles ??= new UserSavedValuesFiles();

    public static UserOwnPickerValues UserOwnPickerValues => userOwnPickerValues ??= new UserOwnPickerValues();

    public static void SaveSettings()
    {
        SaveText(FileSettings, JsonConvert.SerializeObject(Settings));
    }

    /// <summary>
    /// Saves the configuration's XML as it stands, with the changes made to it since it was loaded.
    /// </summary>
    public static void SaveConfig(Configuration cfg)
    {
        SaveText(FileConfig, cfg.GetXmlStr());
    }

    /// <summary>
    /// The value stored under the key, converted to T, or def when there is none.
    /// </summary>
    public static T GetValueByKey<T>(string key, T def)
    {
        if (!KeyValues.TryGetValue(key, out var value)) return def;
        return (T)Convert.ChangeType(value, typeof(T), Utils.EnCulture);
    }

    public static void SetKeyValue(string key, string value)
    {
        KeyValues[key] = value;
        SaveText(FileKeyValues, JsonConvert.SerializeObject(KeyValues));
    }

    /// <summary>
    /// Bytes of the resource embedded in the app under the file name; null when there is none.
    /// </summary>
    public static byte[] LoadResource(string name)
    {
        var assembly = typeof(GlobalStorage).Assembly;
        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + name));
        if (resourceName == null) return null;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private static Dictionary<string, string> KeyValues
    {
        get
        {
            if (keyValues == null)
            {
                var str = LoadText(FileKeyValues);
                keyValues = string.IsNullOrEmpty(str) ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(str);
            }

            return keyValues;
        }
    }

    /// <summary>
    /// A missing or unreadable file reads as null.
    /// </summary>
    private static string LoadText(string fileName)
    {
        try
        {
            return DependencyService.Get<IFileSaveLoad>().LoadText(fileName);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The old file is deleted before the new text is written, as UserOwnPickerValues does.
    /// </summary>
    private static void SaveText(string fileName, string text)
    {
        DependencyService.Get<IFileSaveLoad>().DeleteFile(fileName);
        DependencyService.Get<IFileSaveLoad>().SaveText(fileName, text);
    }
}
