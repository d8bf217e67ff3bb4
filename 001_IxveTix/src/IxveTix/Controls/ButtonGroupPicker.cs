/*
 * Shows a row of buttons, one per picker item, followed by a free-text entry, and tracks which one
 * is chosen. Assigning ItemSource rebuilds every child and then selects index 0. The SelectedIndex
 * setter repaints all buttons, and for any index other than MyValueIndex it clears the typed
 * value. Focusing the entry switches the selection to MyValueIndex, and SelectedItem reads back
 * either the typed item or the item at the chosen index.
 */
using IxveTix.Helpers;
using IxveTix.Model;
using DaldaDex.Localization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System.Collections.Generic;

namespace IxveTix.Controls
{
    public class ButtonGroupPicker : FlexLayout
    {
        /// <summary>
        /// Sentinel index meaning the typed entry is selected; since no button has this index,
        /// every button is painted inactive.
        /// </summary>
        public const int MyValueIndex = -1;

        /// <summary>
        /// Read only in BuildLayout, so a change takes effect at the next ItemSource assignment.
        /// </summary>
        public bool ShowMyValue { get; set; } = true;

        private List<DCCustomPickerItem> itemSource;
        private int selectedIndex;
        private List<MyButton> buttonList;

        private MyEntry myValueEntry;
        private DCCustomPickerItem myValueItem;

        public ButtonGroupPicker()
        {
            Direction = FlexDirection.Row;
            AlignItems = FlexAlignItems.End;
            Wrap = FlexWrap.NoWrap;
        }

        public List<DCCustomPickerItem> ItemSource
        {
            get => itemSource;
            set
            {
                itemSource = value;
                BuildLayout();
                SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Recreates buttonList and the entry from scratch, and the entry is always the last child.
        /// Each button sits in its own AbsoluteLayout so that an icon can overlay it.
        /// </summary>
        private void BuildLayout()
        {
            buttonList = new List<MyButton>();
            Children.Clear();
            for (int i = 0; i < itemSource.Count; i++)
            {
                DCCustomPickerItem item = itemSource[i];
                MyButton button = new MyButton()
                {
                    Text = item.Title,
                    TextColor = Colors.White,
                    Padding = new Thickness(8, 6, 8, 6),
                    BackgroundColor = UIConst.InActiveColor,
                };
                // Each button carries its own index as the boxed command parameter, which the
                // command unboxes into SelectedIndex; e.g. the third button selects 2.
                button.CommandParameter = i;
                button.Command = new Command((p) =>
                {
                    SelectedIndex = (int)p;
                });
                AbsoluteLayout layout = new AbsoluteLayout();
                layout.Children.Add(button);

                AttachImageButton(item, button, layout);

                Children.Add(layout);
                buttonList.Add(button);
            }

            myValueEntry = new MyEntry()
            {
                WidthRequest = 150,
                HeightRequest = 40,
                Margin = new Thickness(4, 2, 0, 0),
                TextColor = Colors.Black,
                BackgroundColor = Colors.White,
                Placeholder = StringResource.dcMyValue,
                PlaceholderColor = Colors.LightGray,
                IsVisible = ShowMyValue,
            };
            myValueEntry.Effects.Add(new BorderedEffect());
            myValueEntry.Focused += MyValueEntryFocused;
            myValueEntry.Unfocused += MyValueEntryUnfocused;

            Children.Add(myValueEntry);
        }

        private void MyValueEntryUnfocused(object sender, FocusEventArgs e)
        {
            // With text, the selection stays on MyValueIndex and a new item uses the text as both
            // title and value. With no text, selecting index 0 also empties the entry and drops
            // the item.
            if (!string.IsNullOrEmpty(myValueEntry.Text))
            {
                SelectedIndex = MyValueIndex;
                myValueItem = new DCCustomPickerItem()
                {
                    Title = myValueEntry.Text,
                    Value = myValueEntry.Text
                };
            }
            else
            {
                SelectedIndex = 0;
                myValueItem = null;
            }
        }

        private void MyValueEntryFocused(object sender, FocusEventArgs e)
        {
            SelectedIndex = MyValueIndex;
        }

        private void AttachImageButton(DCCustomPickerItem item, Button button, AbsoluteLayout layout)
        {
            if (item.PictureName != null)
            {
                Image image = new Image()
                {
                    Source = ImageSource.FromStream(() => MapIconHelper.Instance.GetIconStream(item.PictureName))
                };

                // The icon is placed 8 units from the left, with x absolute and y proportional, so
                // 0.5 centers it vertically. The padding then grows to 30 so the button text
                // clears the 16-unit icon.
                AbsoluteLayout.SetLayoutBounds(image, new Rect(new Microsoft.Maui.Graphics.Point(8, 0.5), new Size(16, 16)));
                AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.YProportional);
                layout.Children.Add(image);
                button.Padding = new Thickness(30, 6, 8, 6);
            }
        }

        /// <summary>
        /// Needs BuildLayout to have run, since it touches buttonList and myValueEntry. Any index
        /// other than MyValueIndex wipes the typed text, even one outside the button range.
        /// </summary>
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                selectedIndex = value;
                for (int i = 0; i < buttonList.Count; i++)
                {
                    buttonList[i].BackgroundColor = (i == selectedIndex) ? UIConst.ActiveColor : UIConst.InActiveColor;
                }

                if (selectedIndex != MyValueIndex)
                {
                    myValueItem = null;
                    myValueEntry.Text = string.Empty;
                }
            }
        }

        public DCCustomPickerItem SelectedItem
        {
            get
            {
                if (SelectedIndex == ButtonGroupPicker.MyValueIndex)
                    return myValueItem;

                // Out-of-range indexes give null, so an empty ItemSource yields null even after
                // the automatic selection of 0.
                if (selectedIndex >= 0 && selectedIndex < itemSource.Count)
                    return itemSource[selectedIndex];

                return null;
            }
        }
    }
}
