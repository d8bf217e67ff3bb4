/*
 * Offers an autocomplete search over the locally stored features of one configured theme, matching
 * text in one configured data column. Once two or more characters are typed, it loads that theme's
 * features, wraps each one in a SearchItem that parses its XML data, and shows up to ten
 * case-insensitive substring matches. Choosing a suggestion pops the parent page, clears the box,
 * centres the map on the item's coordinate, refreshes and syncs the map, and then highlights the
 * feature.
 */
using System.Timers;
using System.Xml.Linq;
using IxveTix.Helpers;
using IxveTix.Pages;
using DaldaDex;
using DaldaDex.Localization;
using OsmSharp.Math.Geo;
using XLabs.Forms.Controls;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;
using Point = Microsoft.Maui.Graphics.Point;
using Size = Microsoft.Maui.Graphics.Size;

namespace IxveTix.Controls.Search
{
    class PoiDataSearchView : StackLayout
    {
        AutoCompleteView _searchText;

        MainPage _map;
        string _searchInTheme;
        string _searchInColumn;
        List<SearchItem> _resultList;

        readonly Page _parrentPage;

        public PoiDataSearchView(MainPage map, Page parrent)
        {
            _map = map;
            _parrentPage = parrent;

            BuildLayout();

            // Item1 names the theme whose features are searched, and Item2 names the XML element
            // whose text is matched.
            var searchColumn = GlobalStorage.Config.GetSearchColumn();
            _searchInTheme = searchColumn.Item1;
            _searchInColumn = searchColumn.Item2;
        }

        void BuildLayout()
        {
            _searchText = new AutoCompleteView();
            _searchText.Margin = new Thickness(0, 20, 10, 0);
            _searchText.SuggestionBackgroundColor = Colors.White;
            _searchText.BackgroundColor = Colors.White;
            _searchText._entText.HeightRequest = 26;
            _searchText._entText.FontSize = 21;
            _searchText.Placeholder = StringResource.searchInDataPlaceholder;
            _searchText.TextColor = UIConst.BlackColor;
            _searchText.TextVerticalOptions = LayoutOptions.FillAndExpand;
            _searchText.SearchTextColor = UIConst.BlackColor;
            _searchText.TextHorizontalOptions = LayoutOptions.FillAndExpand;
            _searchText.ShowSearchButton = false;

            _searchText.TextChanged += OnTextChanged;
            _searchText.SelectedItemChanged += OnSelectedItemChanged;

            Children.Add(_searchText);

            Utils.StartTimer(TimeSpan.FromSeconds(2), () =>
            {
                var h = _searchText._entText.Height;
                return false;
            });
        }

        /// <summary>
        /// The suggestion is cast back to SearchItem, because the Suggestions list is filled with
        /// SearchItem objects.
        /// </summary>
        async void OnSelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            var item = _searchText.SelectedSuggestionObjectItem as SearchItem;
            await _parrentPage.Navigation.PopAsync();
            _searchText.Clear();
            _map.MapControlExtention.MapCenter = item.Coordinate;
            _map.RefreshView();
            _map.MakeSync();
            await Task.Delay(500);
            _map.HighlightPoi(item.Feature.Id);
        }

        void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // With fewer than two characters no query runs, and the previous suggestions stay as
            // they were.
            if (_searchText.Text.Length < 2)
                return;

            // Every feature of the theme is loaded and parsed again on each qualifying keystroke.
            // The matching happens in memory, not in the query.
            var allFeatures = DBManager.Instance.SelectFeauresByTheme(_searchInTheme);

            // Both sides are upper-cased to get a case-insensitive substring test, so typing "ab"
            // matches the value "Cabin". Only the first ten matches, in the order returned, are
            // kept.
            _resultList = allFeatures
                .Select(f => new SearchItem(f, _searchInColumn))
                .Where(item => item.SearchColumnValue.ToUpper().Contains(_searchText.Text.ToUpper()))
                .Take(10)
                .ToList();

            _searchText.Suggestions = _resultList;
        }


        /// <summary>
        /// Wraps one feature for the suggestion list, holding its parsed data element and the name
        /// of the column to search.
        /// </summary>
        class SearchItem
        {
            Feature _feature;

            public Feature Feature
            {
                get { return _feature; }
            }

            readonly string searchColumn;
            XElement _data;

            public SearchItem(Feature feature, string searchColumn)
            {
                _feature = feature;
                this.searchColumn = searchColumn;
                // Keeps the first child node of the data's root element as an element. The search
                // column is then looked up as a child of that node.
                _data = XElement.Parse(feature.Data).FirstNode as XElement;
            }

            public string SearchColumnValue
            {
                get
                {
                    // A missing column gives an empty string. An empty string never contains
                    // search text of two or more characters, so such features never match.
                    var el = _data.Element(searchColumn);
                    if (el != null)
                        return el.Value;
                    return "";
                }
            }

            public OsmSharp.Math.Geo.GeoCoordinate Coordinate
            {
                get
                {
                    // For line geometry, the coordinate is the first point of the last coordinate
                    // part in the parsed position. Every other type uses the centre of its
                    // bounding box; for example, LatMin 10 and LatMax 12 give latitude 11.
                    if (Feature.GeoType == (int)GeometryType.Line)
                    {
                        var line = new Line(XElement.Parse(Feature.Position));
                        return line.Coordinate.Last().FirstOrDefault();
                    }
                    return new GeoCoordinate(
                        Feature.LatMin + (Feature.LatMax - Feature.LatMin) / 2,
                        Feature.LonMin + (Feature.LonMax - Feature.LonMin) / 2);
                }
            }

            /// <summary>
            /// Renders as column=value, for example Name=Cabin.
            /// </summary>
            public override string ToString()
            {
                return searchColumn + "=" + SearchColumnValue;
            }
        }
    }
}
