/*
 * Holds three UserValues slots, each created with its own index the first time it is read through
 * the indexer, and reports whether any slot contains a given theme.
 */
namespace IxveTix.Model;

public class UserSavedValuesFiles
{
    private const int Length = 3;

    private readonly UserValues[] savedFiles;

    public UserSavedValuesFiles()
    {
        savedFiles = new UserValues[Length];
    }

    public UserValues this[int index]
    {
        get
        {
            // Reading a slot creates it, so Contains creates all three; an index outside 0 to 2
            // throws from the array.
            if (savedFiles[index] == null) savedFiles[index] = new UserValues(index);
            return savedFiles[index];
        }
        set => savedFiles[index] = value;
    }

    public bool Contains(string themeName)
    {
        for (var i = 0; i < savedFiles.Length; i++)
            if (this[i].Contains(themeName))
                return true;

        return false;
    }
}
