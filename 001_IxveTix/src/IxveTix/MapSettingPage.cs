/*
 * Builds a settings page where the user picks, for each theme from GetGDropBoxThemes, whether it
 * is visible and which one is selected, and picks one background map theme; it also toggles POI
 * labels. The constructor reads theme XElements from GlobalStorage.Config and builds one row per
 * theme, keeping its controls in lists whose indexes match the theme lists. OnAppearing makes the
 * radio buttons in each group exclusive. Tapping the close image writes the control states back
 * into the theme elements, saves the configuration, notifies the root MainPage and pops. If any
 * step fails, a snapshot of the configuration is restored instead.
 */
using DaldaDex.Localization;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using IxveTix.Helpers;
using IxveTix.Controls;
using DaldaDex.Controls;
using RadioButton = DaldaDex.Controls.RadioButton;

namespace IxveTix
{
    public class MapSettingPage : ContentPage
    {
        /// <summary>
        /// Entry i belongs to gdbThemes[i], as do entries in gdbRadioList; OkButton_Clicked pairs
        /// them by index.
        /// </summary>
        List<CheckboxButton> gdbCheckboxList;
        List<RadioButton> gdbRadioList;
        List<RadioButton> bgMapRadioList;
        /// <summary>
        /// OkButton_Clicked sets attributes on these elements and then saves GlobalStorage.Config.
        /// </summary>
        List<XElement> gdbThemes;
        List<XElement> bgMapThemes;
        CheckboxButton showLabelsCB;

        public MapSettingPage()
        {
            PageHelper.SetupAreaPage(this);
            // The lists are created before the null check, so OnAppearing can loop over them even
            // when the constructor returns early.
            gdbCheckboxList = new List<CheckboxButton>();
            gdbRadioList = new List<RadioButton>();
            bgMapRadioList = new List<RadioButton>();

            var config = GlobalStorage.Config;
            // With no configuration the page gets no Content, and the close image that leads to
            // OkButton_Clicked is never created.
            if (config == null)
                return;

            gdbThemes = config.GetGDropBoxThemes(false);
            var cthemedefault = GlobalStorage.Config.CThemeDefaultMap;

            var featurePickersStack = new StackLayout() { Padding = new Thickness(0, 10, 0, 10) };
            foreach (var gdb in gdbThemes)
            {
                // Name, Title, Visible and Selected are read with a plain .Value, so a missing
                // attribute throws here; ThemeUsage is optional through ?. and counts as not
                // "display".
                var name = gdb.Attribute("Name").Value;
                var title = gdb.Attribute("Title").Value;
                var isVisible = gdb.Attribute("Visible").Value == "1";
                var isSelected = (gdb.Attribute("Selected").Value == "1");
                var isUsageDisplay = gdb.Attribute("ThemeUsage")?.Value == "display";

                var rb = new RadioButton();
                // CheckedNoEvent is the same setter the exclusivity handlers use to clear the
                // other buttons.
                rb.CheckedNoEvent = isSelected;
                // A theme used for "display" can still be shown or hidden with its checkbox, but
                // it cannot be made the selected one.
                rb.IsEnabled = !isUsageDisplay;
                gdbRadioList.Add(rb);
                var cb = new CheckboxButton() { HeightRequest = 30, WidthRequest = 30 };
                cb.Checked = isVisible;
                gdbCheckboxList.Add(cb);

                var featurePicker = new StackLayout() { Orientation = StackOrientation.Horizontal };
                featurePicker.Padding = new Thickness(16, 10, 16, 10);
                featurePicker.Spacing = 16;
                featurePicker.Children.Add(cb);
                featurePicker.Children.Add(rb);
                featurePicker.Children.Add(new MyLabel() { FontSize = 16, Text = title, VerticalOptions = LayoutOptions.Center, TextColor = Colors.Black });
                // A colour swatch appears only for themes that have an entry in CThemeDefaultMap.
                if (cthemedefault.ContainsKey(name))
                {
                    // Bytes 1, 2 and 3 of the value, in machine byte order, become red, green and
                    // blue, and byte 0 is skipped. For example, 0x00FF8040 on a little-endian
                    // device gives bytes 40,80,FF,00, so R=0x80, G=0xFF, B=0x00.
                    byte[] colorBytes = BitConverter.GetBytes(cthemedefault[name].Color);
                    var color = Color.FromRgb(colorBytes[1], colorBytes[2], colorBytes[3]);
                    featurePicker.Children.Add(new BoxView() { Color = color, CornerRadius = 1, WidthRequest = 12, HeightRequest = 12, VerticalOptions = LayoutOptions.Center });
                }

                featurePickersStack.Children.Add(featurePicker);
            }

            bgMapThemes = config.GetBgMapThemes();
            var mapPickersStack = new StackLayout() { Padding = new Thickness(0, 10, 0, 10) };
            foreach (var mapTheme in bgMapThemes)
            {
                var title = mapTheme.Attribute("Title").Value;
                var visible = mapTheme.Attribute("Visible").Value == "1";
                var rb = new RadioButton();
                // The radio starts checked when the theme's Visible attribute is "1"; on save, its
                // state becomes that attribute again.
                rb.CheckedNoEvent = visible;
                bgMapRadioList.Add(rb);

                var refreshButton = new MyButton { Text = "Refresh", HeightRequest = 30, FontSize = 14, Padding = new Thickness(10, 0), TextColor = UIConst.ActiveColor, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.Center };
                // Each handler captures its own mapTheme, because the foreach variable is new on
                // every pass.
                refreshButton.Clicked += (o, args) =>
                {
                    try
                    {
                        (o as Button).IsEnabled = false;
                        // The cache folder is "cache" joined with the theme's Lyrs value, e.g.
                        // Lyrs "m" gives "cache/m". Where that relative path resolves is up to the
                        // IFileSaveLoad implementation.
                        var mapName = mapTheme.Attribute("Lyrs").Value;
                        var strCacheFolder = System.IO.Path.Combine("cache", mapName);
                        DependencyService.Get<IFileSaveLoad>().DeleteDirectory(strCacheFolder, (s, a) => {
                            // The delete callback may run off the UI thread, so the alert is sent
                            // to the main thread.
                            Device.BeginInvokeOnMainThread(() => {
                                DisplayAlert(StringResource.appTitle, StringResource.cacheDeleteForThemeComplete, StringResource.ok);
                            });
                        });
                    }
                    catch { }
                };

                var mapPicker = new StackLayout() { Orientation = StackOrientation.Horizontal };
                mapPicker.Padding = new Thickness(16, 6, 16, 6);
                mapPicker.Spacing = 15;
                mapPicker.Children.Add(rb);
                mapPicker.Children.Add(new MyLabel() { FontSize = 16, Text = title, TextColor = Colors.Black, VerticalOptions = LayoutOptions.Center });
                mapPicker.Children.Add(refreshButton);

                mapPickersStack.Children.Add(mapPicker);
            }

            var btnCancel = new Image { Source = "n_close_inv.png", HeightRequest = 30, WidthRequest = 30, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 10, 0) };
            // Tapping the close image commits the changes through OkButton_Clicked rather than
            // discarding them.
            btnCancel.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command((o) => OkButton_Clicked(o)) });

            var barContainer = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = UIConst.BlackColor, HeightRequest = 50 };
            var titleLabel = new MyLabel { Text = StringResource.mapTitle, FontSize = 24, TextColor = Colors.White, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center };
            barContainer.Children.Add(titleLabel);
            barContainer.Children.Add(btnCancel);

            showLabelsCB = new CheckboxButton() { Checked = GlobalStorage.Settings.ShowPoiLabels };
            showLabelsCB.CheckedChanged += ShowLabelsCB_CheckedChanged;

            var contentscroll = new ScrollView();
            var mainsstack = new StackLayout() { BackgroundColor = Colors.White, Spacing = 0 };
            // The sections are stacked in this order: theme header, theme rows, labels toggle,
            // background header, background rows.
            mainsstack.Children.Add(new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(16), BackgroundColor = UIConst.LightColor, Children = { new MyLabel { FontSize = 16, TextColor = Colors.Black, Text = StringResource.gdbListTitle } } });
            mainsstack.Children.Add(featurePickersStack);
            mainsstack.Children.Add(new StackLayout() { Orientation = StackOrientation.Horizontal, Padding = new Thickness(16, 10, 16, 10), Spacing = 16, Children = { showLabelsCB, new MyLabel() { FontSize = 16, Text = StringResource.msLabels, VerticalOptions = LayoutOptions.Center, TextColor = Colors.Black } } });
            mainsstack.Children.Add(new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(16), BackgroundColor = UIConst.LightColor, Children = { new MyLabel { FontSize = 16, TextColor = Colors.Black, Text = StringResource.bgListTitle } } });
            mainsstack.Children.Add(mapPickersStack);
            contentscroll.Content = mainsstack;

            var content = new Grid();
            // Row 0 sizes to the title bar, and row 1 takes the remaining height, so the scroll
            // view scrolls inside it.
            content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            content.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            content.BackgroundColor = Colors.White;
            content.Add(barContainer, 0, 0);
            content.Add(contentscroll, 0, 1);
            Content = content;
        }

        private void ShowLabelsCB_CheckedChanged(object sender, bool ischecked)
        {
            // The settings are written only when the value really changes, which avoids saving
            // when nothing changed.
            if (GlobalStorage.Settings.ShowPoiLabels != ischecked)
            {
                GlobalStorage.Settings.ShowPoiLabels = ischecked;
                GlobalStorage.SaveSettings();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            foreach (var rb in gdbRadioList)
            {
                // When a button becomes checked, every other button in the same list is cleared
                // with CheckedNoEvent, so clearing does not start this handler again.
                rb.CheckedChanged += (o, isChecked) =>
                {
                    if (isChecked)
                    {
                        foreach (var other in gdbRadioList)
                        {
                            if (o != other)
                                other.CheckedNoEvent = false;
                        }
                    }
                };
            }
            foreach (var rb in bgMapRadioList)
            {
                rb.CheckedChanged += (o, isChecked) =>
                {
                    if (isChecked)
                    {
                        foreach (var other in bgMapRadioList)
                        {
                            if (o != other)
                                other.CheckedNoEvent = false;
                        }
                    }
                };
            }
        }

        void OkButton_Clicked(object sender)
        {
            // The snapshot is rebuilt from the current XML string, so the edits made below do not
            // touch it and the catch block can restore it.
            var prev = new Configuration(GlobalStorage.Config.GetXmlStr());
            try
            {
                // The lists have the same count because the constructor filled them in the same
                // loop as the themes.
                for (var i = 0; i < gdbThemes.Count; i++)
                {
                    var selected = gdbRadioList[i].Checked;
                    var visible = gdbCheckboxList[i].Checked;
                    // The selected theme is always saved as visible. For example, radio on and
                    // checkbox off writes Visible="1" and Selected="1".
                    if (selected) visible = true;
                    gdbThemes[i].SetAttributeValue("Visible", visible ? "1" : "0");
                    gdbThemes[i].SetAttributeValue("Selected", selected ? "1" : "0");
                }
                for (var i = 0; i < bgMapThemes.Count; i++)
                {
                    var visible = bgMapRadioList[i].Checked;
                    bgMapThemes[i].SetAttributeValue("Visible", visible ? "1" : "0");
                }
                GlobalStorage.SaveConfig(GlobalStorage.Config);
                ((MainPage)Navigation.NavigationStack[0]).OnConfigChange(false, true);
                Navigation.PopAsync();
            }
            catch (Exception)
            {
                // The snapshot replaces the configuration, and the main page is told again so it
                // goes back to the old settings. The page closes only after the user dismisses the
                // alert.
                GlobalStorage.Config = prev;
                ((MainPage)Navigation.NavigationStack[0]).OnConfigChange(false, true);
                DisplayAlert(StringResource.appTitle, StringResource.incorrectConfigSettings, StringResource.ok).ContinueWith(t => {
                    Device.BeginInvokeOnMainThread(() => {
                        Navigation.PopAsync();
                    });
                });
            }
        }

        void CancelButton_Clicked(object sender, EventArgs e)
        {
            // Closes the page without writing anything from the controls.
            Navigation.PopAsync();
        }
    }
}
