/*
 * Builds a scrollable color legend from the global configuration and shows it only while its own
 * visibility flag is on. Setting IsVisible to true rebuilds the content through Refresh, and
 * setting it to false removes all children, so the legend is recreated each time it is shown. For
 * each theme, Refresh lists an optional default swatch, then swatches from the attribute symbol
 * map that match the theme's visible attributes, then swatches from the calculated map keyed by
 * attribute. The theme heading is added only when at least one row was produced. The close button
 * and a tap on the content both hide the view and raise OnVisibleChange.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using IxveTix.Helpers;
using DaldaDex.Localization;
using RelativeLayout = Microsoft.Maui.Controls.Compatibility.RelativeLayout;
using Constraint = Microsoft.Maui.Controls.Compatibility.Constraint;

namespace IxveTix.Controls
{
    public class ColorLegendView : RelativeLayout
    {
        /// <summary>
        /// Backs the hiding IsVisible; Refresh checks this field, so the view builds nothing until
        /// IsVisible is first set to true.
        /// </summary>
        private bool isVisible;

        /// <summary>
        /// Raised only when the view hides itself through its close button or a tap, not when
        /// IsVisible is set from outside.
        /// </summary>
        public event EventHandler OnVisibleChange;

        public ColorLegendView()
        {
        }

        /// <summary>
        /// Declared with new, so it runs only when called through a ColorLegendView reference.
        /// Through a base reference, only the base property changes and no rebuild or clearing
        /// happens.
        /// </summary>
        new public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                isVisible = value;
                base.IsVisible = value;
                if (!value)
                {
                    Children.Clear();
                }
                else
                {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Public fields overwritten during Refresh; after a rebuild they hold the last theme name
        /// and the last swatch label produced.
        /// </summary>
        public string nameTheme;
        public string nameColor;
       
        public void Refresh()
        {
            // Refresh does nothing while hidden or before a configuration is loaded, and in that
            // case it leaves any existing children in place.
            if (!isVisible)
                return;
            if (GlobalStorage.Config == null)
                return;

            BackgroundColor = Colors.White;

            // All four maps are read again on each refresh. Themes come from the
            // theme-to-attribute map, whose values are the visible attributes iterated below.
            var legendMap = GlobalStorage.Config.CAttrSymbolMap;
            var attrMap = GlobalStorage.Config.CThemeAttrMap;
            var themeDefaultDictionary = GlobalStorage.Config.CThemeDefaultMap;
            var legendCalcMap = GlobalStorage.Config.CAttrCalcSymbolMap;

            var mainView = new StackLayout();

            mainView.Margin = new Thickness(0, 0, 0, 10);

            MyButton closeButton = new MyButton()
            {
                Text = StringResource.close,
                TextColor = Colors.White,
                BackgroundColor = Colors.Transparent,
                HorizontalOptions = LayoutOptions.End
            };
            closeButton.Clicked += (s, e) =>
            {
                IsVisible = false;
                OnVisibleChange?.Invoke(this, EventArgs.Empty);
            };

            StackLayout legendHeader = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UIConst.BlackColor,
                Children =
                {
                    new MyLabel
                    {
                        Text = "",
                        FontSize = 24,
                        TextColor = Colors.White,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.Center
                    },
                     new MyLabel
                    {
                        Text = StringResource.legendTitle,
                        FontSize = 24,
                        TextColor = Colors.White,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.Center
                    },
                    closeButton
                }
            };

            mainView.Children.Add(legendHeader);

            mainView.Orientation = StackOrientation.Vertical;

            foreach (var kv in attrMap)
            {
                nameTheme = kv.Key;
                var resultsVisibleItems = kv.Value;
                var labelThemeName = new MyLabel
                {
                    Text = nameTheme,
                    TextColor = Colors.Black,
                    FontSize = 18,
                    Margin = new Thickness(20, 5, 20, 0)
                };
                // Remembers where this theme's rows begin, so that its heading can later be
                // inserted above them.
                int index = mainView.Children.Count;

                bool added = false;
                if (themeDefaultDictionary.ContainsKey(nameTheme))
                {
                    // area of default color
                    var colorBytes = BitConverter.GetBytes(themeDefaultDictionary[nameTheme].Color);
                    // BitConverter returns the value's bytes in machine order. Bytes 1, 2 and 3
                    // become red, green and blue, and byte 0 is not used.
                    var colorDefault = Color.FromRgb(colorBytes[1], colorBytes[2], colorBytes[3]);
                    var item = new StackLayout();
                    item.Orientation = StackOrientation.Horizontal;
                    item.Children.Add(new BoxView()
                    {
                        Color = colorDefault,
                        CornerRadius = 3,
                        WidthRequest = 34,
                        HeightRequest = 14,
                        HorizontalOptions = LayoutOptions.Start,
                        Margin = new Thickness(20, 5, 10, 5)

                    });
                    item.Children.Add(new MyLabel()
                    {
                        Text = "Default",
                        TextColor = Colors.Black,
                        FontSize = 16,
                        HorizontalOptions = LayoutOptions.Center,
                        Margin = new Thickness(0, 5, 20, 5)
                    });
                    mainView.Children.Add(item);
                    added = true;
                }

                foreach (var visibleAttrItem in resultsVisibleItems)
                {
                    foreach (var kp in legendMap)
                    {
                        // Every occurrence of the theme name plus a dash is removed from the key.
                        // E.g. theme Road, key Road-Type-Main and attribute Type give Type-Main,
                        // which is longer than Type and whose first four characters equal it, so
                        // it matches.
                        var value = kp.Key.Replace(nameTheme + "-", "");
                        // Matches keys whose remainder starts with the visible attribute.
                        if (value.Length > visibleAttrItem.Length && visibleAttrItem == value.Remove(visibleAttrItem.Length))
                        {
                            // Dashes become equals signs for display, so Type-Main is labelled
                            // Type=Main.
                            nameColor = value.Replace("-", "=");
                            var colorBytes = BitConverter.GetBytes(kp.Value.Color);
                            var color = Color.FromRgb(colorBytes[1], colorBytes[2], colorBytes[3]);
                            var item = new StackLayout();

                            item.Orientation = StackOrientation.Horizontal;
                            item.HeightRequest = 35;
                            item.Children.Add(new BoxView()
                            {
                                Color = color,
                                CornerRadius = 3,
                                WidthRequest = 34,
                                HeightRequest = 14,
                                HorizontalOptions = LayoutOptions.Start,
                                Margin = new Thickness(20, 5, 10, 5)

                            });
                            item.Children.Add(new MyLabel()
                            {
                                Text = nameColor,
                                TextColor = Colors.Black,
                                FontSize = 16,
                                HorizontalOptions = LayoutOptions.Center,
                                Margin = new Thickness(0, 5, 20, 5)

                            });
                            mainView.Children.Add(item);

                            added = true;
                        }
                    }
                    // non attr calc color
                    foreach (var kp in legendCalcMap)
                    {
                        // Date rules are keyed by their attribute; only this attribute's belong here.
                        if (!kp.Key.StartsWith(visibleAttrItem + "-"))
                            continue;
                        // The longer pattern must be replaced first, since -1= also occurs inside
                        // --1=. E.g. Size--1=5 becomes Size<5, Size-1=5 becomes Size>5, and
                        // Size-0=5 becomes Size=5.
                        nameColor = kp.Key.Replace("--1=", "<").Replace("-1=", ">").Replace("-0=", "=");
                        var colorBytes = BitConverter.GetBytes(kp.Value.Color);
                        var color = Color.FromRgb(colorBytes[1], colorBytes[2], colorBytes[3]);
                        var item = new StackLayout();

                        item.Orientation = StackOrientation.Horizontal;
                        item.HeightRequest = 35;
                        item.Children.Add(new BoxView()
                        {
                            Color = color,
                            CornerRadius = 3,
                            WidthRequest = 34,
                            HeightRequest = 14,
                            HorizontalOptions = LayoutOptions.Start,
                            Margin = new Thickness(20, 5, 10, 5)

                        });
                        item.Children.Add(new MyLabel()
                        {
                            Text = nameColor,
                            TextColor = Colors.Black,
                            FontSize = 16,
                            HorizontalOptions = LayoutOptions.Center,
                            Margin = new Thickness(0, 5, 20, 5)

                        });

                        mainView.Children.Add(item);
                        added = true;
                    }
                }

                // Inserting at the saved index puts the heading above this theme's rows. Themes
                // with neither a default nor any matching row get no heading.
                if (added)
                {
                    mainView.Children.Insert(index, labelThemeName);
                }
            }

            var tapLabel = new MyLabel();
            tapLabel.Text = "Legend";
            tapLabel.TextColor = Colors.Black;
            tapLabel.FontSize = 18;
            tapLabel.HorizontalOptions = LayoutOptions.Center;
            // A tap anywhere on the legend content hides it in the same way as the close button.
            mainView.GestureRecognizers.Add
            (
                new TapGestureRecognizer
                {
                    Command = new Command(() =>
                    {
                        IsVisible = false;
                        OnVisibleChange?.Invoke(this, EventArgs.Empty);
                    })
                }
            );

            // Old content is removed only here, after the new tree is complete. The scroll view is
            // pinned to the top-left corner of this layout.
            Children.Clear();
            var scroll = new ScrollView
            {
                Content = new StackLayout()
                {
                    BackgroundColor = Colors.White,
                    Spacing = 0,
                    Children = { mainView },
                }
            };
            Children.Add(scroll,
                    Constraint.Constant(0),
                    Constraint.Constant(0));

            // After a 100 ms delay, the layout is invalidated and the parent is forced to lay out
            // again. The cast requires the parent to be a compatibility RelativeLayout at that
            // moment.
            Utils.StartTimer(TimeSpan.FromMilliseconds(100), () =>
            {
                InvalidateLayout();
                ((RelativeLayout)Parent).ForceLayout();
                return false;
            });
        }
    }
}
