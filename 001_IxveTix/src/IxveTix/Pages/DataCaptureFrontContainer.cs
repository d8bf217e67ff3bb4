/*
 * Stacks one or two front-page data-capture forms vertically, with a one-pixel grey line between
 * them, and pins the stack to the bottom of the main page's layout. ConfigurationChanged rebuilds
 * the forms from the global configuration and places the container. RefreshIcons rebuilds only the
 * views of forms that already exist. Each form's POI change is passed on as a new event that adds
 * the theme name of the form that raised it.
 */
using IxveTix.Helpers;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using System;
using System.Collections.Generic;
using Constraint = Microsoft.Maui.Controls.Compatibility.Constraint;

namespace IxveTix.Pages
{
    public class DataCaptureFrontContainer : StackLayout
    {
        private readonly IDrawLinePolygonHelper mainPageHelper;
        private DataCaptureFront datacaptureFront1;
        private DataCaptureFront datacaptureFront2;
        private bool isFrontPageActive;
        private bool wasShown;

        public event EventHandler<FrontFormPoiChangedArgs> OnPoiChanged;

        public DataCaptureFrontContainer(IDrawLinePolygonHelper mainPageHelper)
        {
            Orientation = StackOrientation.Vertical;
            Spacing = 0;
            this.mainPageHelper = mainPageHelper;
        }

        public bool IsFrontPageActive => isFrontPageActive;
        public DataCaptureFront DataCaptureFront1 => datacaptureFront1;
        public DataCaptureFront DataCaptureFront2 => datacaptureFront2;
        /// <summary>
        /// Checks the first form before the second, so if both share a theme name the first wins;
        /// returns null when no form matches or none has been created yet.
        /// </summary>
        public DataCaptureFront DataCaptureFrontByThemeName(string themeName)
        {
            if (datacaptureFront1?.ThemeName == themeName)
                return datacaptureFront1;
            if (datacaptureFront2?.ThemeName == themeName)
                return datacaptureFront2;
            return null;
        }

        public void ConfigurationChanged(double bottomMargin)
        {
            // Clearing first means that when the selected theme is not a front page, the container
            // ends up empty and inactive, though the old form objects stay in their fields.
            isFrontPageActive = false;
            Children.Clear();
            if (GlobalStorage.Config.IsSelectedThemeIsFrontPage)
            {
                isFrontPageActive = true;
                var themes = GlobalStorage.Config.GetThemesAsFrontPageForm();

                datacaptureFront1 = new DataCaptureFront(mainPageHelper, null);
                datacaptureFront1.OnPoiChanged += OnDataCaptureFrontPoiChanged;
                Children.Add(datacaptureFront1.Build());

                // A second form from an earlier configuration is dropped.
                datacaptureFront2 = null;
                // The second form uses index 1 of the theme list and is only created when that
                // list has at least two entries.
                if (themes.Count >= 2)
                {
                    datacaptureFront2 = new DataCaptureFront(mainPageHelper, themes[1]);
                    datacaptureFront2.OnPoiChanged += OnDataCaptureFrontPoiChanged;

                    Children.Add(new AbsoluteLayout() { BackgroundColor = UIConst.GreyColor, HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 1 });
                    Children.Add(datacaptureFront2.Build());
                }

                // The container is always attached on the first call, but on later calls it is
                // only re-attached on Android; removing it first keeps it from being added twice.
                if (!wasShown || DeviceInfo.Platform == DevicePlatform.Android)
                {
                    mainPageHelper.MainLayout.Children.Remove(this);

                    Margin = new Thickness(0, 0, 0, bottomMargin);
                    mainPageHelper.MainLayout.Children.Add(this,
                        Constraint.Constant(0),
                        Constraint.RelativeToParent((p) =>
                        {
                            // The top edge sits so the bottom lands bottomMargin above the
                            // parent's bottom, e.g. parent 800, container 120, margin 50 gives
                            // 630.
                            return p.Height - Height - bottomMargin;
                        }),
                        Constraint.RelativeToParent((p) =>
                        {
                            return p.Width;
                        }),
                        null
                    );
                }
                wasShown = true;
            }
        }

        /// <summary>
        /// Reuses the existing form objects and only calls Build again, so no new event handlers
        /// are attached; it checks a different config flag than ConfigurationChanged.
        /// </summary>
        public void RefreshIcons(double bottomMargin)
        {
            Children.Clear();
            if (GlobalStorage.Config.IsAnyThemeAsFrontPageForm)
            {
                if (datacaptureFront1 != null)
                    Children.Add(datacaptureFront1.Build());
                if (datacaptureFront2 != null)
                {
                    Children.Add(new AbsoluteLayout() { BackgroundColor = UIConst.GreyColor, HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 1 });
                    Children.Add(datacaptureFront2.Build());
                }
            }
        }

        private void OnDataCaptureFrontPoiChanged(object sender, PoiChangedArgs e)
        {
            string themeName = null;
            // The sender's identity selects the theme name; a sender that is neither form gives a
            // null ThemeName.
            if (sender == datacaptureFront1)
            {
                themeName = datacaptureFront1.ThemeName;
            }
            else if (sender == datacaptureFront2)
            {
                themeName = datacaptureFront2.ThemeName;
            }
            if (OnPoiChanged != null)
            {
                OnPoiChanged?.Invoke(this, new FrontFormPoiChangedArgs() {
                    ThemeName = themeName,
                    FeatureId = e.FeatureId,
                    NewData = e.NewData,
                    OldData = e.OldData,
                    Type = e.Type
                });
            }
        }
    }

    public class FrontFormPoiChangedArgs : PoiChangedArgs
    {
        public string ThemeName { set; get; }
    }
}
