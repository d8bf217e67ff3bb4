/*
 * Wraps an Entry, a search Button and a ListView that starts hidden in one vertical stack. The
 * view keeps no text of its own: Text, Placeholder and the colour and layout properties read and
 * write the inner controls directly. Typing in the entry and clicking the button both come out as
 * this view's TextChanged, which is the owner's cue to set Suggestions. Setting Suggestions
 * rebuilds the rows and shows the list only when there is at least one row. Picking a row hides
 * the list, stores the picked object and raises SelectedItemChanged with the row's text.
 */
using System;
using System.Collections;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace XLabs.Forms.Controls
{
    /// <summary>
    /// Text entry with a list of suggestions under it. The owner fills Suggestions when the text
    /// changes; picking a row raises SelectedItemChanged with the row's text.
    /// </summary>
    public class AutoCompleteView : ContentView
    {
        public Entry _entText;
        private readonly Button _btnSearch;
        private readonly ListView _lstSuggestions;
        /// <summary>
        /// The collection last given to Suggestions; null after Clear, which leaves no rows and
        /// hides the list.
        /// </summary>
        private IEnumerable _suggestions;

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<SelectedItemChangedEventArgs> SelectedItemChanged;

        public AutoCompleteView()
        {
            _entText = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand };
            _btnSearch = new Button { Text = "Search" };
            _lstSuggestions = new ListView
            {
                IsVisible = false,
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    // Each row shows HelperList.Address, which ShowSuggestions fills from the
                    // suggestion's ToString.
                    cell.SetBinding(TextCell.TextProperty, nameof(HelperList.Address));
                    return cell;
                })
            };

            // Raised again with this view as sender, so handlers get the wrapper and not the inner
            // Entry.
            _entText.TextChanged += (s, e) => TextChanged?.Invoke(this, e);
            // The search button asks the owner to search again for the text as it stands.
            _btnSearch.Clicked += (s, e) => TextChanged?.Invoke(this, new TextChangedEventArgs(Text, Text));
            _lstSuggestions.ItemSelected += OnSuggestionSelected;

            Content = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _entText, _btnSearch } },
                    _lstSuggestions
                }
            };
        }

        public string Placeholder
        {
            get => _entText.Placeholder;
            set => _entText.Placeholder = value;
        }

        public string Text
        {
            get => _entText.Text;
            set => _entText.Text = value;
        }

        public Color TextColor
        {
            get => _entText.TextColor;
            set => _entText.TextColor = value;
        }

        public Color SearchTextColor
        {
            get => _btnSearch.TextColor;
            set => _btnSearch.TextColor = value;
        }

        public LayoutOptions TextVerticalOptions
        {
            get => _entText.VerticalOptions;
            set => _entText.VerticalOptions = value;
        }

        public LayoutOptions TextHorizontalOptions
        {
            get => _entText.HorizontalOptions;
            set => _entText.HorizontalOptions = value;
        }

        public bool ShowSearchButton
        {
            get => _btnSearch.IsVisible;
            set => _btnSearch.IsVisible = value;
        }

        public Color SuggestionBackgroundColor
        {
            get => _lstSuggestions.BackgroundColor;
            set => _lstSuggestions.BackgroundColor = value;
        }

        /// <summary>
        /// Rows are shown by their ToString.
        /// </summary>
        public IEnumerable Suggestions
        {
            get => _suggestions;
            set
            {
                _suggestions = value;
                ShowSuggestions();
            }
        }

        /// <summary>
        /// The suggestion object of the row picked last.
        /// </summary>
        public object SelectedSuggestionObjectItem { get; private set; }

        /// <summary>
        /// Shows the suggestions again, for an owner that changed the collection it gave.
        /// </summary>
        public void RaiseTextValueChanged()
        {
            ShowSuggestions();
        }

        public void Clear()
        {
            _suggestions = null;
            ShowSuggestions();
            // Emptying the entry fires its TextChanged, and so this view's TextChanged, whenever
            // the text was not already empty.
            _entText.Text = string.Empty;
        }

        private void ShowSuggestions()
        {
            // A null collection gives null rather than an empty list. Each row keeps its original
            // object for OnSuggestionSelected. For example, ["Main St 1", "Main St 2"] gives two
            // rows and shows the list, while an empty collection gives zero rows and hides it.
            var rows = _suggestions?.Cast<object>().Select(o => new HelperList { Address = o.ToString(), SuggestionObject = o }).ToList();
            _lstSuggestions.ItemsSource = rows;
            _lstSuggestions.IsVisible = rows != null && rows.Count > 0;
        }

        private void OnSuggestionSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is not HelperList row)
                return;
            // Resetting the selection lets the same row be picked again. It also raises
            // ItemSelected with a null item, which the type check above drops.
            _lstSuggestions.SelectedItem = null;
            _lstSuggestions.IsVisible = false;
            SelectedSuggestionObjectItem = row.SuggestionObject;
            // The event carries the row's text, not the object; SelectedSuggestionObjectItem is
            // set first so a handler can read the object.
            SelectedItemChanged?.Invoke(this, new SelectedItemChangedEventArgs(row.Address, e.SelectedItemIndex));
        }
    }
}
