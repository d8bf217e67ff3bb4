/*
 * Popup that lists POIs over a RelativeLayout parent, near a screen point. Show rebuilds all
 * children: a draggable header image, one row per POI, and a grey cancel row. Each POI row has a
 * label numbered within its theme and an arrow image. Show then adds the popup to the parent at a
 * position that keeps it on screen. Tapping a label raises OnSelect with that POI and leaves the
 * popup shown; tapping the arrow hides it and raises OnPreSelect. The cancel label hides it and
 * raises OnSelect with null, and the back arrow only hides it.
 */
using System;
using OsmSharp.Math.Primitives;

namespace IxveTix.Controls
{
    public class PoiSelectorPopupView : StackLayout
    {
        /// <summary>
        /// Row Tag values are indexes into this list, so its order and length must stay as they
        /// were at Show until a row is tapped.
        /// </summary>
        List<Poi> poiList;
        Microsoft.Maui.Controls.Compatibility.RelativeLayout parent;
        PanGestureRecognizer panGesture;

        public event EventHandler<Poi> OnSelect;
        public event EventHandler<Poi> OnPreSelect;
        /// <summary>
        /// Treated as pixels on Android, where Show divides it by display density, and used as-is
        /// on other platforms.
        /// </summary>
        PointF2D screenPoint;
        /// <summary>
        /// Holds the drag offset between gestures.
        /// </summary>
        double offsetX, offsetY;
        /// <summary>
        /// Per-theme running counter that Show increments once per row, so themes A, B, A are
        /// labelled 1, 1, 2.
        /// </summary>
        Dictionary<string, int> themeIndexes;

        public PoiSelectorPopupView(List<Poi> poiList, Microsoft.Maui.Controls.Compatibility.RelativeLayout parent,
            PointF2D screenPoint)
        {
            this.poiList = poiList;
            this.parent = parent;            
            this.screenPoint = screenPoint;
            this.Spacing = 0;
            themeIndexes = new Dictionary<string, int>();
            // Attached only to the header image in Show, so the popup can be dragged only by its
            // header.
            panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += PanGesture_PanUpdated;            
        }

        public void Show()
        {
            // Rows of an earlier Show are removed, so a popup shown again lists each row once.
            this.Children.Clear();
            Image image = new Image()
            {
                Source = "header.png",
                HeightRequest = 32,
                WidthRequest = 200
            };
            image.GestureRecognizers.Add(panGesture);

            this.Children.Add(image);
            // Every theme must be seeded before the loop, because the ++ lookup below throws
            // KeyNotFoundException on a missing key.
            InitThemeIndexes();

            for (int i = 0; i < poiList.Count; i++)
            {
                // Tag holds the row's index into poiList for OnItemSelect.
                MyLabel poiLabel = new MyLabel
                {
                    Tag = i,
                    FontSize = 15,
                    Text = (++themeIndexes[poiList[i].Theme]).ToString() + " " + poiList[i].ThemeTitle,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = Colors.Black,
                    BackgroundColor = Colors.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                };

                // The label itself is the command parameter; OnItemSelect casts it back and reads
                // its Tag.
                poiLabel.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(OnItemSelect),
                    CommandParameter = poiLabel
                });

                // The arrow carries the same index as its label, but its handler hides the popup
                // before raising OnPreSelect.
                ImageWithTag openImage = new ImageWithTag()
                {
                    HeightRequest = 22,
                    WidthRequest = 22,
                    Source = "glyphicons218circlearrowright.png",
                    Tag = i,
                    BackgroundColor = Colors.White,
                    HorizontalOptions = LayoutOptions.EndAndExpand
                };
                openImage.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(OnImageButtonClicked),
                    CommandParameter = openImage
                });

                StackLayout stackLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    BackgroundColor = Colors.White,
                    HeightRequest = 30,
                    WidthRequest = 200,
                    Spacing = 0
                };


                stackLayout.Children.Add(poiLabel);
                stackLayout.Children.Add(openImage);

                this.Children.Add(stackLayout);
            }

            // Tag -1 marks the cancel entry, which OnItemSelect turns into Hide plus OnSelect with
            // a null POI.
            MyLabel cancelLabel = new MyLabel
            {
                Tag = -1,
                FontSize = 15,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Text = DaldaDex.Localization.StringResource.cancel,
                TextColor = Colors.Black,
                BackgroundColor = Colors.Gray,
                Margin = new Thickness(5, 0, 0, 0)
            };

            cancelLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(OnItemSelect),
                CommandParameter = cancelLabel
            });

            // Has no Tag, and its command only calls Hide, so tapping it raises no event.
            ImageWithTag backImage = new ImageWithTag()
            {
                Source = "glyphicons217circlearrowleft.png",
                BackgroundColor = Colors.White,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 22,
                WidthRequest = 22,
                VerticalOptions = LayoutOptions.Center
            };
            backImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { Hide(); })
            });

            StackLayout cancelRow = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Colors.Gray,
                HeightRequest = 30,
                WidthRequest = 200
            };

            cancelRow.Children.Add(backImage);
            cancelRow.Children.Add(cancelLabel);

            this.Children.Add(cancelRow);


            // Density converts Android pixels to layout units; for example, x 600 at density 2.0
            // gives 300.
            double viewX = (DeviceInfo.Platform == DevicePlatform.Android) ? screenPoint[0] / DeviceDisplay.Current.MainDisplayInfo.Density : screenPoint[0];
            double viewY = (DeviceInfo.Platform == DevicePlatform.Android) ? screenPoint[1] / DeviceDisplay.Current.MainDisplayInfo.Density : screenPoint[1];

            // Measured after every row is added, so the fit checks below use the full popup size.
            Size controlSize = Utils.GetControlSize(this);

            // Keeps the tap x when the popup fits, else pins it 5 from the left edge; for example,
            // viewX 300, width 200 and parent 400 give 5.
            double x = (viewX + controlSize.Width) < parent.Width ? viewX : 5;
            // Falls back to vertical centring on overflow; for example, viewY 600, height 300 and
            // parent 800 give 400 − 150 = 250.
            double y = (viewY + controlSize.Height) < parent.Height ? viewY : parent.Height / 2 - controlSize.Height / 2;
            parent.Children.Add(this, Microsoft.Maui.Controls.Compatibility.Constraint.Constant(x), Microsoft.Maui.Controls.Compatibility.Constraint.Constant(y));
        }

        /// <summary>
        /// Adds a zero counter only for themes not yet present and leaves existing counts
        /// unchanged.
        /// </summary>
        void InitThemeIndexes()
        {
            foreach (var poi in poiList)
            {
                var theme = poi.Theme;
                if (!themeIndexes.ContainsKey(theme))
                {
                    themeIndexes.Add(theme, 0);
                }
            }
        }

        /// <summary>
        /// Hides first and then raises OnPreSelect with the row's POI; with no subscriber the tap
        /// only hides.
        /// </summary>
        private void OnImageButtonClicked(object v)
        {
            Poi poi = null;
            int index = (int)((ImageWithTag)v).Tag;

            poi = poiList[index];

            Hide();

            if (OnPreSelect != null)
            {
                this.OnPreSelect(this, poi);
            }
        }

        /// <summary>
        /// A real index raises OnSelect but does not hide, so the popup stays until a handler calls
        /// Hide. Index -1 hides and raises OnSelect with null.
        /// </summary>
        private void OnItemSelect(object v)
        {
            Poi poi = null;
            int index = (int)((MyLabel)v).Tag;

            if (index != -1)
            {
                poi = poiList[index];
            }
            else
            {
                Hide();
            }

            if (OnSelect != null)
            {
                this.OnSelect(this, poi);
            }
        }

        /// <summary>
        /// Clearing the counters lets the next Show number each theme from 1 again.
        /// </summary>
        public void Hide()
        {
            parent.Children.Remove(this);
            themeIndexes.Clear();
        }

        /// <summary>
        /// Runs on the main thread and adds the pan total to the offset saved at the last completed
        /// drag, so each drag continues from where the popup was left; for example, offset 40 plus
        /// TotalX 15 gives TranslationX 55.
        /// </summary>
        private void PanGesture_PanUpdated(object sender, PanUpdatedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                switch (e.StatusType)
                {
                    case GestureStatus.Running:
                        this.TranslationX = offsetX + e.TotalX;
                        this.TranslationY = offsetY + e.TotalY;
                        break;

                    // The offset is stored only here, so TotalX, which restarts at each new drag,
                    // builds on the position where the previous drag finished.
                    case GestureStatus.Completed:
                        offsetX = this.TranslationX;
                        offsetY = this.TranslationY;
                        break;
                }
            });
        }
    }
}
