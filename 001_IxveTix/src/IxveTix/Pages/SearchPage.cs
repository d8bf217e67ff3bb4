/*
 * Builds a search page in code: a black header with a title and a cancel button that pops the
 * page, above a ContentView whose content is swapped to change search modes. The constructor
 * stores the MainPage and builds the layout immediately. If the config reports a search theme
 * column, the body first shows a selector with two buttons, one for address search and one for
 * searching in data. Otherwise the body goes straight to address search. Each search view is
 * created with both the MainPage and this page.
 */
using IxveTix.Controls;
using IxveTix.Controls.Search;
using IxveTix.Helpers;
using DaldaDex.Localization;

namespace IxveTix.Pages;

public class SearchPage : ContentPage
{
    /// <summary>
    /// This page never uses the MainPage itself; it only passes it on to each search view it
    /// creates.
    /// </summary>
    private MainPage _map;
    private ContentView _searchView;

    public SearchPage(MainPage map)
    {
        _map = map;
        PageHelper.SetupAreaPage(this);
        BuildLayout();
    }

    private void BuildLayout()
    {
        BackgroundColor = Colors.White;

        var button = new MyButton()
        {
            Text = StringResource.cancel,
            TextColor = Colors.White,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End
        };
        button.Clicked += CancelButton_Clicked;

        // Page Header
        var topLayout = new StackLayout()
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = UIConst.BlackColor,
            Padding = new Thickness(0, 10, 0, 10),
            Children = { new MyLabel()
                {
                    // This empty label takes expanding space on the left of the title, opposite
                    // the cancel button.
                    Text = "",
                    FontSize = 20,
                    TextColor = Colors.White,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.Center
                }, new MyLabel()
                {
                    Text = StringResource.search,
                    FontSize = 24,
                    TextColor = Colors.White,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.Center
                }, button
            }
        };

        // This is the one slot whose Content is replaced whenever a search mode is shown; the
        // header above it stays the same.
        _searchView = new ContentView()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
        };

        Content = new StackLayout()
        {
            Children = {topLayout, _searchView}
        };


        // A null result means no data column is configured, so only address search is offered.
        var searchThemeColumn = GlobalStorage.Config.GetSearchColumn();
        if (searchThemeColumn != null)
        {
            ShowSelector(searchThemeColumn);
        }
        else
        {
            _searchView.Content = new AddressSearchView(_map, this);
        }
    }

    /// <summary>
    /// Item1 and Item2 are passed to String.Format as arguments 0 and 1 of the localized
    /// searchInData text.
    /// </summary>
    private void ShowSelector(Tuple<string, string> searchThemeColumn)
    {
        var searchAddressButton = new MyButton()
        {
            Text = StringResource.searchAddress,
            FontSize = 20,
            TextColor = UIConst.ActiveColor,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Center
        };
        
        var searchInDataButton = new MyButton()
        {
            Text = String.Format(StringResource.searchInData, searchThemeColumn.Item1, searchThemeColumn.Item2),
            FontSize = 20,
            TextColor = UIConst.ActiveColor,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Center
        };

        _searchView.Content = new StackLayout()
        {
            Margin = new Thickness(0, 24, 0, 0),
            HorizontalOptions = LayoutOptions.Center,
            Children = { searchAddressButton, searchInDataButton }
        };

        // Choosing a mode replaces the selector itself, and nothing here restores it afterwards.
        searchAddressButton.Clicked += (sender, args) =>
        {
            _searchView.Content = new AddressSearchView(_map, this);
        };
        
        searchInDataButton.Clicked += (sender, args) =>
        {
            _searchView.Content = new PoiDataSearchView(_map, this);
        };
    }

    private void CancelButton_Clicked(object sender, EventArgs e)
    {
        // The PopAsync call is not awaited, so the handler returns before the navigation finishes.
        this.Navigation.PopAsync();
    }
}
