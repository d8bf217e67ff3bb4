/*
 * Builds one styled autocomplete box for address search and gives all search behaviour to a
 * GoogleSearcher, which receives the box, the map page and the parent page. The constructor stores
 * the map and the parent page before BuildLayout runs, because InitSearchHelper reads both fields
 * when it creates the searcher. The layout itself attaches no event handlers to the box.
 */
using System.Collections.Concurrent;
using IxveTix.Controls;
using IxveTix.Controls.Search;
using IxveTix.Helpers;
using IxveTix.Pages;
using IxveTix.Services;
using IxveTix.Services.GeoLocation;
using DaldaDex;
using DaldaDex.Localization;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Platform;
using Newtonsoft.Json;
using OsmSharp;
using OsmSharp.Math.Geo;
using OsmSharp.UI;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using System.Security;
using System.Xml.XPath;
using XLabs;
using XLabs.Forms.Controls;
using XLabs.Platform.Device;
using XLabs.Platform.Services;
using XLabs.Platform.Services.Email;
using XLabs.Platform.Services.Geolocation;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;
using FileMode = System.IO.FileMode;
using Layout = Microsoft.Maui.Controls.Layout;
using Point = Microsoft.Maui.Graphics.Point;
using Size = Microsoft.Maui.Graphics.Size;

namespace IxveTix.Controls.Search
{
    /// <summary>
    /// This view delegates most of its UI and functional responsibility to its parents
    /// </summary>
    class AddressSearchView : StackLayout
    {
        AutoCompleteView _searchText;

        MainPage _map;

        readonly Page _parrentPage;

        public AddressSearchView(MainPage map, Page parrent)
        {
            _map = map;
            _parrentPage = parrent;

            BuildLayout();
        }

        void BuildLayout()
        {
            _searchText = new AutoCompleteView();
            _searchText.Margin = new Thickness(0, 20, 10, 0);
            _searchText.SuggestionBackgroundColor = Colors.White;
            _searchText.BackgroundColor = Colors.White;
            _searchText._entText.HeightRequest = 26;
            _searchText._entText.FontSize = 21;
            _searchText.Placeholder = StringResource.searchPlaceholder;
            _searchText.TextColor = UIConst.BlackColor;
            _searchText.TextVerticalOptions = LayoutOptions.FillAndExpand;
            _searchText.SearchTextColor = UIConst.BlackColor;
            _searchText.TextHorizontalOptions = LayoutOptions.FillAndExpand;

            // The searcher is created before the box is added to Children. It is therefore wired
            // to the box before the view is shown.
            InitSearchHelper();

            Children.Add(_searchText);

            Utils.StartTimer(TimeSpan.FromSeconds(2), () =>
            {
                var h = _searchText._entText.Height;
                return false;
            });
        }


        /// <summary>
        /// The GoogleSearcher instance is kept alive only through whatever it subscribes to on
        /// _searchText.
        /// </summary>
        void InitSearchHelper()
        {
            new IxveTix.Model.Searchers.GoogleSearcher(_searchText, _map, _parrentPage);
        }
    }
}
