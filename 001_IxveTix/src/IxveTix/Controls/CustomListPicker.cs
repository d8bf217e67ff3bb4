/*
 * Shows the current selection as a bordered row with an optional icon, the selected items' text
 * and a dropdown arrow, and opens a modal list page when tapped. Each tap creates a fresh
 * CustomListPickerPage and copies the multi-select flag, the selection and the items into it. It
 * also subscribes OnSelect, which stores the chosen items and raises OnSelectClick. ItemSourse
 * changes are forwarded to the most recently opened page, and ClosePopup dismisses the top modal
 * page. NotValidValue replaces the label with red text until the next selection is assigned.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using IxveTix.Helpers;
using System.Linq;
using IxveTix.Model;

namespace IxveTix.Controls
{
    public class CustomListPicker : StackLayout
    {
        /// <summary>
        /// Joins the selected items' text in the label; e.g. items A and B show as A;B.
        /// </summary>
        public const string MultiSelectSeparator = ";";
        public event System.EventHandler<IEnumerable<CustomPickerDataItem>> OnSelectClick;
        public event System.EventHandler Opened;
        private MyLabel lablePicker;
        private Image iconImage;
        private string _notValidValue;
        public IEnumerable<CustomPickerDataItem> _selectedItems = new List<CustomPickerDataItem>();
        private IEnumerable<CustomPickerDataItem> itemSourse;
        private CustomListPickerPage pickerPopup;

        public bool IsEnabled { get; set; } = true;

        public CustomListPicker()
        {
            var dropdownImage = new Image
            {
                WidthRequest = 14,
                HeightRequest = 14,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Source = "n_icon_dropdown.png"
            };

            lablePicker =
                new MyLabel
                {
                    FontSize = 16,
                    Text = "",
                    TextColor = Colors.Black,
                    FontFamily = UIConst.FontFamilyBold,
                    VerticalOptions = LayoutOptions.Center
                };

            iconImage = new Image
            {
                WidthRequest = 30,
                HeightRequest = 30,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 5, 0),
                IsVisible = false
            };
            Orientation = StackOrientation.Horizontal;
            Children.Add(iconImage);
            Children.Add(lablePicker);
            Children.Add(dropdownImage);

            BackgroundColor = Colors.White;
            Margin = new Thickness(20, 0, 20, 0);
            Padding = new Thickness(15, 0, 15, 0);
            HeightRequest = 50;
            Effects.Add(new BorderedEffect());
            // IsEnabled is read only once here, so changing it later neither adds nor removes the
            // tap handler.
            if (IsEnabled)
            {
                GestureRecognizers.Add
                (
                    new TapGestureRecognizer
                    {
                        Command = new Command(OnSelfTap)
                    }
                );
            }

        }

        /// <summary>
        /// Pushes the page without animation and raises Opened only after the push has completed.
        /// </summary>
        private async void OnSelfTap(object obj)
        {
            pickerPopup = new CustomListPickerPage();
            pickerPopup.IsMultiSelect = IsMultiSelect;
            pickerPopup.SelectedItems = SelectedItems;
            pickerPopup.ItemSourse = ItemSourse;
            pickerPopup.OnSelect += OnSelect;
            await DaldaDex.App.Navigation.PushModalAsync(pickerPopup, false);
            Opened?.Invoke(this, System.EventArgs.Empty);
        }

        public IEnumerable<CustomPickerDataItem> SelectedItems
        {
            get
            {
                return _selectedItems;
            }
            set
            {
                // The value must not be null, since Select and FirstOrDefault enumerate it.
                // Assigning also turns any red invalid text back to black. Only the first item's
                // PictureName decides the icon, which is loaded lazily from the icon helper.
                _selectedItems = value;
                lablePicker.Text = string.Join(MultiSelectSeparator, _selectedItems.Select(i => i.ToString()));
                lablePicker.TextColor = Colors.Black;
                iconImage.IsVisible = false;
                var firstItem = _selectedItems.FirstOrDefault();
                if (firstItem != null && !string.IsNullOrEmpty(firstItem.PictureName))
                {
                    iconImage.IsVisible = true;
                    iconImage.Source = ImageSource.FromStream(() => MapIconHelper.Instance.GetIconStream(firstItem.PictureName));
                }
            }
        }

        public IEnumerable<CustomPickerDataItem> ItemSourse
        {
            get
            {
                return itemSourse;
            }
            set
            {
                itemSourse = value;
                // Keeps an already created page in step when the items change after it was opened.
                if (pickerPopup != null)
                {
                    pickerPopup.ItemSourse = itemSourse;
                }
            }
        }

        public bool IsMultiSelect { get; set; }

        public string NotValidValue
        {
            get
            {
                return _notValidValue;
            }
            set
            {
                _notValidValue = value;
                lablePicker.Text = _notValidValue;
                lablePicker.TextColor = Colors.Red;
            }
        }

        public MyLabel HeadLabel { get; set; }

        public void OnSelect(object sender, IEnumerable<CustomPickerDataItem> items)
        {
            // The selection is stored before OnSelectClick fires, so handlers that read
            // SelectedItems see the new items.
            SelectedItems = items;
            OnSelectClick?.Invoke(this, SelectedItems);
        }

        public MyLabel TextLabel
        {
            get
            {
                return lablePicker;
            }
        }
        public void ClosePopup()
        {
            // The pop is not awaited, and it removes whatever modal page is on top of the
            // navigation stack.
            DaldaDex.App.Navigation.PopModalAsync(false);
        }
    }
}
