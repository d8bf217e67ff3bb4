/*
 * Keeps user-added picker items for each theme and attribute pair, stored as one JSON text through
 * the IFileSaveLoad dependency service. The constructor loads that text. Each AddValue appends to
 * the list for its key and then rewrites the whole file.
 */
#region

using Newtonsoft.Json;

#endregion

namespace IxveTix.Model;

public class UserOwnPickerValues
{
    private const string FileName = "UserOwnPickerValues";

    private Dictionary<string, List<DCCustomPickerItem>> data = new();


    public UserOwnPickerValues()
    {
        Load();
    }

    public void Load()
    {
        try
        {
            var json = DependencyService.Get<IFileSaveLoad>().LoadText(FileName);
            // Empty or missing text keeps the empty dictionary; if loading throws, the exception
            // is caught and the current data stays.
            if (!string.IsNullOrEmpty(json)) data = JsonConvert.DeserializeObject<Dictionary<string, List<DCCustomPickerItem>>>(json);
        }
        catch (Exception)
        {
        }
    }

    private void Save()
    {
        var json = JsonConvert.SerializeObject(data);
        // The old file is deleted before the new text is saved.
        DependencyService.Get<IFileSaveLoad>().DeleteFile(FileName);
        DependencyService.Get<IFileSaveLoad>().SaveText(FileName, json);
    }

    public List<DCCustomPickerItem> GetValues(string themeName, string attributeName)
    {
        // Keys join both names with a plus sign, so theme "Roads" and attribute "Width" give the
        // key "Roads+Width".
        var key = themeName + "+" + attributeName;
        // The stored list itself is returned, not a copy; a key that is not found gets a new list
        // that is not saved.
        if (data.ContainsKey(key)) return data[key];
        return new List<DCCustomPickerItem>();
    }

    public void AddValue(string themeName, string attributeName, DCCustomPickerItem item)
    {
        var key = themeName + "+" + attributeName;
        List<DCCustomPickerItem> list = null;
        if (data.ContainsKey(key))
        {
            list = data[key];
        }
        else
        {
            list = new List<DCCustomPickerItem>();
            data.Add(key, list);
        }

        list.Add(item);
        Save();
    }
}
