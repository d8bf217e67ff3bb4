/*
 * Base class for address searchers. It wires an autocomplete view's text and selection events to
 * abstract handlers and keeps placeList, which maps each suggestion's display text to the value a
 * subclass later looks up.
 */
namespace IxveTix.Model.Searchers;

public abstract class SearchHelper
{
    protected MainPage _map;
    protected Page _parent;
    protected XLabs.Forms.Controls.AutoCompleteView _searchEntry;

    protected Dictionary<string, string> placeList = new();

    public SearchHelper(XLabs.Forms.Controls.AutoCompleteView entry, MainPage map, Page parent)
    {
        _searchEntry = entry;
        _map = map;
        _parent = parent;

        // The handlers are subscribed in the constructor, so subclass overrides respond as soon as
        // the object is built.
        _searchEntry.ShowSearchButton = false;
        _searchEntry.TextChanged += OnTextChanged;
        _searchEntry.SelectedItemChanged += OnSelectedItemChanged;
    }

    protected abstract void OnTextChanged(object sender, TextChangedEventArgs e);

    protected abstract void OnSelectedItemChanged(object sender, SelectedItemChangedEventArgs e);

    protected virtual void ShowSearchResult()
    {
        // Suggestions gets the key collection of placeList, and RaiseTextValueChanged then prompts
        // the view to show it.
        _searchEntry.Suggestions = placeList.Keys;
        _searchEntry.RaiseTextValueChanged();
    }
}
