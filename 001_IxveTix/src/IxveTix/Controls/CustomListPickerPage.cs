/*
 * Shows a modal picker page that lists `CustomPickerDataItem` values as rows with a radio or
 * checkbox image, an optional icon and a title, and reports the chosen items back through events.
 * Assigning `ItemSourse` wraps each data item in a `PickerItem` whose `IsSelected` flag drives the
 * row images. Taps update those flags and the `SelectedItems` sequence. The select button pops the
 * modal and raises `OnSelect`, while the close icon pops it and raises `OnClose`. `PickerItem` and
 * `CustomPickerDataItem` compare by their data, which is how existing selections are matched to
 * new rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using System.Collections.ObjectModel;
using IxveTix.Helpers;
using IxveTix.Model;

namespace IxveTix.Controls
{
    public class CustomListPickerPage : ContentPage
    {
        IEnumerable<CustomPickerDataItem> _itemSourse;
        /// <summary>
        /// Rows bound to the list view; `RefreshListview` replaces this collection, so the tap and
        /// select handlers always work on the instance currently shown.
        /// </summary>
        ObservableCollection<PickerItem> listData;
        ListView listview;
        /// <summary>
        /// Read inside the item template each time a cell is built, so it must be set before
        /// `ItemSourse` if the rows are to get checkboxes.
        /// </summary>
        public bool IsMultiSelect { get; set; }
        /// <summary>
        /// Every assignment rebuilds the rows at once, keeping the flags of items already in
        /// `SelectedItems`.
        /// </summary>
        public IEnumerable<CustomPickerDataItem> ItemSourse { 
            get { return _itemSourse; } 
            set
            {
                _itemSourse = value;
                RefreshListview();
            }
        }

        public event EventHandler<IEnumerable<CustomPickerDataItem>> OnSelect;
        /// <summary>
        /// Raised only from the close icon, with the fixed reason string "usercloseddialog".
        /// </summary>
        public event EventHandler<string> OnClose;

        public CustomListPickerPage()
        {
            listData = new ObservableCollection<PickerItem>();


            var closeIcon = new Image()
            {
                WidthRequest = 40,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.End,
                Source = "n_close_inv.png"
            };

            closeIcon.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => {
                    DaldaDex.App.Navigation.PopModalAsync(false);
                    OnClose?.Invoke(this, "usercloseddialog");
                })
            });

            listview = new ListView
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                RowHeight = 50,
                SeparatorVisibility = SeparatorVisibility.None,
                ItemTemplate = new DataTemplate(() =>
                {
                    var tittleL = new MyLabel() { VerticalOptions = LayoutOptions.CenterAndExpand, FontSize = 18, TextColor = Colors.Black };
                    tittleL.SetBinding(Label.TextProperty, "Tittle");

                    var imageRadio = new Image() { HeightRequest = 20, WidthRequest = 20, VerticalOptions = LayoutOptions.CenterAndExpand };
                    imageRadio.SetBinding(Image.SourceProperty, "ImageRadio");

                    var imageCheckBox = new Image() { HeightRequest = 20, WidthRequest = 20, VerticalOptions = LayoutOptions.CenterAndExpand };
                    imageCheckBox.SetBinding(Image.SourceProperty, "ImageCheckbox");

                    var iconImageSource = new Image() { HeightRequest = 30, WidthRequest = 30, VerticalOptions = LayoutOptions.CenterAndExpand };
                    iconImageSource.SetBinding(Image.SourceProperty, "IconImageSource");
                    iconImageSource.SetBinding(VisualElement.IsVisibleProperty, "IsIconVisible");

                    // Multi-select rows show the checkbox image; single-select rows show the radio
                    // image and get an extra 20-unit side margin.
                    if (IsMultiSelect)
                    {
                        return new ViewCell
                        {
                            View = new StackLayout
                            {
                                Padding = new Thickness(10, 10, 0, 0), 
                                Spacing =20,
                                Orientation = StackOrientation.Horizontal,
                                Children =
                                {
                                    imageCheckBox,
                                    iconImageSource,
                                    tittleL
                                }
                            }
                        };
                    }

                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(10, 10, 0, 0), 
                            Margin = new Thickness(20, 0, 20, 0),
                            Spacing =20,
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                imageRadio,
                                 iconImageSource,
                                tittleL
                            }
                        }
                    };
                })
            };

            // Selection is handled through taps, not the ListView's own `SelectedItem`.
            listview.ItemTapped += Listview_ItemTapped;


            var selectBtn = new MyButton()
            {
                Text = DaldaDex.Localization.StringResource.select,
                TextColor = Colors.White,
                WidthRequest = 150,
                HorizontalOptions = LayoutOptions.End,
                CornerRadius = 2,
                Margin = new Thickness(0, 20, 20, 20),
                BackgroundColor = Helpers.UIConst.ActiveColor
            };
            selectBtn.Clicked += SelectButton_Clicked;

            loadingView = new ActivityIndicator
            {
                IsVisible = false,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 20, 0, 0),
                Color = Helpers.UIConst.GreyColor
            };

            // Rows: auto height for the close icon, the remaining space for the list, and a fixed
            // 60 for the select button.
            var grid = new Grid()
            {
                RowDefinitions = {
                                    new RowDefinition{ Height = GridLength.Auto },
                                    new RowDefinition { Height = GridLength.Star },
                                    new RowDefinition { Height = 60 }
                                    },
            };
            grid.Add(closeIcon, 0, 0);
            // Cells added later in the same row draw above earlier ones, so this white backing
            // sits under the list and the loading indicator, which overlays the list.
            grid.Add(new Grid { BackgroundColor = Colors.White, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill }, 0, 1);
            grid.Add(listview, 0, 1);
            grid.Add(loadingView, 0, 1);
            grid.Add(new Grid { BackgroundColor = Colors.White, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill }, 0, 2);
            grid.Add(selectBtn, 0, 2);

            // Proportional bounds centre the grid and size it to 90% of the page each way, leaving
            // a strip of the dark, mostly opaque page background around it.
            AbsoluteLayout.SetLayoutBounds(grid, new Rect(0.5, 0.5, 0.9, 0.9));
            AbsoluteLayout.SetLayoutFlags(grid, AbsoluteLayoutFlags.All);
            var absoluteLayout = new AbsoluteLayout();
            absoluteLayout.Children.Add(grid);
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromRgba(24, 24, 24, 240);
            Content = absoluteLayout;
        }

        private void Listview_ItemTapped(object sender, ItemTappedEventArgs e)
        {
           
            var tapeItem = e.Item as PickerItem;

            if (IsMultiSelect)
            {
                // Multi-select toggles only the tapped row and leaves the others unchanged.
                tapeItem.IsSelected = !tapeItem.IsSelected;
            }
            else 
            {
                // Single-select clears every row first, so exactly one row ends up selected.
                foreach (var item in listData)
                {
                    item.IsSelected = false;
                }
                tapeItem.IsSelected = true;
            }
            // Clears the native highlight so that selection shows only through the bound images.
            listview.SelectedItem = null;
            var alreadySelectedItems = listData.Where(item => item.IsSelected);

            // Stores a deferred query over the current `listData`; later reads reflect the flags
            // at that moment, not a snapshot.
            SelectedItems = alreadySelectedItems.Select(item => item.Data);
        }

        /// <summary>
        /// The setter only turns flags on for rows whose data is in the new set. Turning flags off
        /// is done by the tap handler before it assigns.
        /// </summary>
        public IEnumerable<CustomPickerDataItem> SelectedItems { 
            get => _selectedItems;
            set {
                _selectedItems = value;
                foreach (var item in listData)
                {
                    // `Contains` uses the data items' `Equals`, so a `TitleValue` matches by
                    // `Value` and a plain `CustomPickerDataItem` matches by `Title`.
                    if (_selectedItems.Contains(item.Data))
                    item.IsSelected = true;
                }
            }
        }
        IEnumerable<CustomPickerDataItem> _selectedItems = new List<CustomPickerDataItem>();
        void RefreshListview()
        {
            // A null source leaves the previous rows in place.
            if (ItemSourse == null)
                return;
           

            // Each row starts selected if its item is in `SelectedItems`. For example, if
            // `SelectedItems` holds an item titled "A" and the source has "A" and "B", only the
            // "A" row starts checked.
            listData = new ObservableCollection<PickerItem>(ItemSourse.Select(item => new PickerItem { Data = item, IsSelected = SelectedItems.Contains(item) }));

            listview.ItemsSource = listData;
        }

        /// <summary>
        /// Takes the selection from the row flags, closes the page, then hands the selection to
        /// `OnSelect`.
        /// </summary>
        async void SelectButton_Clicked(object sender, EventArgs e)
        {
            var alreadySelectedItems = listData.Where(item => item.IsSelected);

            SelectedItems = alreadySelectedItems.Select(item => item.Data);

            await DaldaDex.App.Navigation.PopModalAsync(false);
            // Raised after the pop has completed, so subscribers see the page already closed.
            OnSelect?.Invoke(this, SelectedItems);
        }

        bool isShowLoading;
        public bool IsShowLoading 
        {
            get
            {
                return isShowLoading;
            }
            set
            {
                isShowLoading = value;
                // The indicator's visibility and spinning always change together.
                loadingView.IsVisible = loadingView.IsRunning = isShowLoading;
                // The list moves 100 down below the indicator while it shows.
                listview.Margin = new Thickness(listview.Margin.Left, isShowLoading ? 100 : 0, listview.Margin.Right, listview.Margin.Bottom);
            }
        }

        ActivityIndicator loadingView;
        

    }

    /// <summary>
    /// Row view model that wraps one data item and exposes the computed values that the cell
    /// template binds to.
    /// </summary>
    public class PickerItem : BindableObject
    {
        public string Tittle 
        { 
            get
            {
                // Uses the data's `ToString`, which for `CustomPickerDataItem` returns its
                // `Title`.
                return Data.ToString(); 
            }
        }

        bool _isSelected;
        public bool IsSelected 
        { 
            get 
            { 
                return _isSelected; 
            } 
            set
            {
                _isSelected = value;
                // `ImageRadio` and `ImageCheckbox` are computed from the flag, so their change
                // notifications are raised here to refresh the bound images.
                OnPropertyChanged("IsSelected");
                OnPropertyChanged("ImageRadio");
                OnPropertyChanged("ImageCheckbox");
            }
        }
        public ImageSource ImageRadio
        {
            get
            {
                return _isSelected ? "checked_radio.png" : "unchecked_radio.png";
            }
        }
        public ImageSource ImageCheckbox
        {
            get
            {
                return _isSelected ? "checked_checkbox.png" : "unchecked_checkbox.png";
            }
        }

        public ImageSource IconImageSource
        {
            get {
                // The stream is opened lazily when the image loads. An empty `PictureName` yields
                // no stream, and `IsIconVisible` then hides the image.
                return ImageSource.FromStream(() =>
                { 
                    if (String.IsNullOrEmpty(Data.PictureName))
                        return null;
                    return MapIconHelper.Instance.GetIconStream(Data.PictureName);
                });
            }
        }

        public bool IsIconVisible { get { return !String.IsNullOrEmpty(Data.PictureName); } }

        public CustomPickerDataItem Data { get; set; }

        /// <summary>
        /// Two rows are equal when their data items are equal, so row equality follows the data
        /// type's own rule.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is PickerItem pickerItem)
            {
                return Data.Equals(pickerItem.Data);
            }

            return base.Equals(obj);
        }
    }

    /// <summary>
    /// Base data item shown by the picker; its `Title` is the row text and its optional
    /// `PictureName` selects the icon.
    /// </summary>
    public class CustomPickerDataItem
    {
        public virtual string Title { get; set; }
        public virtual string PictureName { get; set; }
        public override string ToString()
        {
            return Title;
        }
        /// <summary>
        /// Equality and hash both use `Title` alone, so two items with the same title count as the
        /// same selection.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is CustomPickerDataItem cpdi)
            {
                return Title.Equals(cpdi.Title);
            }

            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return Title.GetHashCode();
        }
    }
}
