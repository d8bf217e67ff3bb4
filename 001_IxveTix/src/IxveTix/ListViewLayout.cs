/*
 * Lists the features of one configured theme beside the map, lets the user tick rows so those
 * features are drawn on a map layer, and keeps the local database in step with a remote SOAP
 * feature service. Init must run first: it reads the theme, attribute rows, filter and sort field
 * from configuration and adds the map layer that Refresh, the checkbox handler and DoSync use.
 * Refresh rebuilds the ListViewItem rows from the database, and each row renders up to three text
 * lines from its feature's XML. Setting IsActive to true shows the list and starts a sync that
 * runs at once and then every two minutes off the UI thread. DoSync uploads, downloads and prunes
 * the theme, then pulls the other themes and refreshes the list on the main thread.
 */
using IxveTix.Controls;
using DaldaDex.Localization;
using OsmSharp.UI.Map.Layers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Maui.Controls;
using Constraint = Microsoft.Maui.Controls.Compatibility.Constraint;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Application = Microsoft.Maui.Controls.Application;
using DeviceType = Microsoft.Maui.Devices.DeviceType;

namespace IxveTix
{
    public class ListViewLayout
    {
        private ListView listView;
        public ImageSource imageGPS2Source { get; private set; }

        public bool isActive;
        /// <summary>
        /// Generation counter for sync timers. StartSync increments it and each timer keeps the
        /// value it was started with.
        /// </summary>
        int syncTimerId;
        private string sqlFilter = "";
        private string theme;
        /// <summary>
        /// Running row number used while Refresh builds items. It only advances for rows actually
        /// added, so an item's Index equals its position in listViewItems, which the up/down
        /// handlers rely on.
        /// </summary>
        private int index;
        /// <summary>
        /// One string array per text line of a row. Each string is an attribute name, a literal
        /// containing ':', or other literal text, resolved by ListViewItem.FillItem.
        /// </summary>
        private string[][] atributes;
        private XElement data;
        /// <summary>
        /// On iOS, the id of the first row checked or unchecked since the last Refresh; Refresh
        /// scrolls back to that row and then clears it.
        /// </summary>
        private string currentId = "";
        ImageSource imageEditSource;
        ImageSource imageEdit2Source;
        ImageSource imageGPSSource;
        ImageSource imageDownSource;
        ImageSource imageUpSource;

        ObservableCollection<ListViewItem> listViewItems;
        /// <summary>
        /// Features currently drawn on the map layer. Refresh rebuilds this list from
        /// checkedFeatures, so ticks survive a reload while the Feature objects are re-read.
        /// </summary>
        List<Feature> checkedPois;
        /// <summary>
        /// Ids of checked features. This list is not cleared by Refresh, so it is what carries the
        /// user's ticks across reloads and syncs.
        /// </summary>
        List<string> checkedFeatures;

        /// <summary>
        /// Orders features by the text of the first XML element named by the sort field. A feature
        /// without that element sorts as the empty string, so it comes before any feature that has
        /// a non-empty value.
        /// </summary>
        private class Featurecomparer : IComparer<Feature>
        {
            private string sortField;
            public Featurecomparer(string sortField)
            {
                this.sortField = sortField;
            }
            /// <summary>
            /// Each comparison parses both features' Data again, so sorting n features parses XML
            /// on the order of n log n times.
            /// </summary>
            public int Compare(Feature x, Feature y)
            {
                string xs = string.Empty;
                string ys = string.Empty;

                var xe = XDocument.Parse(x.Data).Descendants(sortField);
                if (xe.Count() > 0)
                {
                    xs = xe.First().Value;
                }
                var ye = XDocument.Parse(y.Data).Descendants(sortField);
                if (ye.Count() > 0)
                {
                    ys = ye.First().Value;
                }
                // String.CompareTo is culture-sensitive, so the order follows the current
                // culture's text rules, not ordinal character codes.
                return xs.CompareTo(ys);
            }
        }

        /// <summary>
        /// Bindable row model for one feature. Line1 to Line3 are computed once in the constructor;
        /// only IsExtended and Line1LineBreakMode raise change notifications afterwards.
        /// </summary>
        public class ListViewItem : BindableObject
        {
            string[] textLabels = new string[3];
            LineBreakMode _line1LineBreakMode = LineBreakMode.TailTruncation;
            XElement element;
            string[][] atributes;
            XElement attrTemplate;
            string id;
            int index;
            bool check;
            private bool _isExtended;
            Action<ListViewItem> onSizeRefresh;

            public string Line1 { get { return textLabels[0]; } }
            public string Line2 { get { return textLabels[1]; } }
            public string Line3 { get { return textLabels[2]; } }
            public string Id { get { return id; } }
            public int Index { get { return index; } }
            public bool Check { get { return check; } }
            /// <summary>
            /// Toggled by tapping the first line. When true, the bound template shows lines two and
            /// three plus the icon bar, and line one wraps instead of being cut off with an
            /// ellipsis.
            /// </summary>
            public bool IsExtended
            {
                get { return _isExtended; }
                set
                {
                    _isExtended = value;
                    OnPropertyChanged(nameof(IsExtended));

                    Line1LineBreakMode = _isExtended ? LineBreakMode.CharacterWrap : LineBreakMode.TailTruncation;
                }
            }

            public LineBreakMode Line1LineBreakMode
            {
                get { return _line1LineBreakMode; }
                set
                {
                    _line1LineBreakMode = value; OnPropertyChanged(nameof(Line1LineBreakMode));
                }
            }

            /// <summary>
            /// Alternates row colours by Index: even rows white, odd rows silver, so rows 0, 2, 4
            /// are white and 1, 3, 5 silver.
            /// </summary>
            public Color BackgroundColor
            {
                get
                {
                    if (index % 2 == 0)
                    {
                        return Colors.White;
                    }
                    else
                    {
                        return Colors.Silver;
                    }
                }
            }

            public Command OnFirstRowTapCommand { get; set; }

            /// <summary>
            /// onSizeRefresh is called after the row expands or collapses, so the owner can get the
            /// list to measure the row again.
            /// </summary>
            public ListViewItem(XElement element, XElement attrTemplate, string[][] atributes, int index, string id, bool check, Action<ListViewItem> onSizeRefresh = null)
            {
                this.check = check;
                this.index = index;
                this.element = element;
                this.atributes = atributes;
                this.attrTemplate = attrTemplate;
                this.id = id;
                this.onSizeRefresh = onSizeRefresh;
                FillItem();
                OnFirstRowTapCommand = new Command(OnFirstRowTap);
            }

            /// <summary>
            /// Flips the extended state and then lets the owner re-measure the row, because with
            /// uneven rows the height changes when lines two and three appear.
            /// </summary>
            private void OnFirstRowTap(object obj)
            {
                IsExtended = !IsExtended;
                onSizeRefresh?.Invoke(this);
            }

            /// <summary>
            /// Builds one text line per entry of atributes by resolving each token and joining the
            /// results with a trailing space. A token named in the capture template takes the
            /// feature's element value, translated to its Title when the template type is DropDown;
            /// a token containing ':' stays literal text; anything else takes the element value if
            /// the feature has one, otherwise the token itself. For example, [["Note:", "Name"]]
            /// with Name=Bench gives "Note: Bench ".
            /// </summary>
            private void FillItem()
            {
                for (int i = 0; i < atributes.Length; i++)
                {
                    string textLine = "";
                    for (int j = 0; j < atributes[i].Length; j++)
                    {
                        string attrValue = "";
                        foreach (XElement el in attrTemplate.Elements())
                        {
                            // A match ends the scan of the template. Before a match, each
                            // non-matching template element resets attrValue through the else
                            // branch, so an empty template leaves the token as an empty string.
                            if (el.Attribute(XName.Get("Name")).Value.Equals(atributes[i][j]))
                            {
                                if (atributes[i][j].Length > 0 && element.Element(XName.Get(atributes[i][j])) != null)
                                {
                                    attrValue = element.Element(XName.Get(atributes[i][j])).Value;
                                    // DropDown values are stored codes; the template lists
                                    // Value/Title pairs, and the first pair whose Value equals the
                                    // stored text replaces it with the Title. An unknown code
                                    // stays as stored.
                                    if (el.Attribute(XName.Get("Type")).Value.Equals("DropDown"))
                                    {
                                        foreach (XElement elDrop in el.Elements())
                                        {
                                            if (elDrop.Attribute(XName.Get("Value")).Value.Equals(attrValue))
                                            {
                                                attrValue = elDrop.Attribute(XName.Get("Title")).Value;
                                                break;
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                            else
                            {
                                if (atributes[i][j].IndexOf(':') >= 0)
                                {
                                    attrValue = atributes[i][j];
                                }
                                else
                                {
                                    if (atributes[i][j].Length > 0 && element.Element(XName.Get(atributes[i][j])) != null)
                                    {
                                        attrValue = element.Element(XName.Get(atributes[i][j])).Value;
                                    }
                                    else
                                    {
                                        attrValue = atributes[i][j];
                                    }
                                }
                            }
                        }

                        textLine += attrValue + " ";
                    }

                    // Writes label i, so there is one label per row of atributes.
                    textLabels[i] = textLine;
                }
            }
        }
        private IListViewLayoutHelper helper;
        private IDrawLinePolygonHelper drawHelper;
        MapLayer mapLayer;

        Microsoft.Maui.Controls.Compatibility.RelativeLayout mainLayout;

        /// <summary>
        /// Builds the ListView into mainLayout at once but keeps it hidden until IsActive is set or
        /// ListViewChangeVisibility is called.
        /// </summary>
        public ListViewLayout(IListViewLayoutHelper helper, IDrawLinePolygonHelper drawHelper, Microsoft.Maui.Controls.Compatibility.RelativeLayout mainLayout)
        {
            this.helper = helper;
            this.drawHelper = drawHelper;
            this.mainLayout = mainLayout;
            isActive = false;
            listViewItems = new ObservableCollection<ListViewItem>();
            checkedPois = new List<Feature>();
            checkedFeatures = new List<string>();
            imageDownSource = ImageSource.FromFile("glyphicons213downarrow.png");
            imageUpSource = ImageSource.FromFile("glyphicons214uparrow.png");
            BuildLayout();
            listView.IsVisible = false;

            listView.ItemTapped += ListView_ItemTapped;

        }

        /// <summary>
        /// Schedules DoSync every two minutes and also runs it once right away. Both run on the
        /// thread pool, so DoSync must not touch UI elements directly.
        /// </summary>
        void StartSync()
        {
            // A timer of an earlier activation stops once a newer one has started.
            int timerId = ++syncTimerId;
            Utils.StartTimer(TimeSpan.FromMinutes(2), () =>
            {
                if (isActive && timerId == syncTimerId)
                {
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        DoSync();
                    });
                }
                // Returning false stops the repeating timer, which happens once the list is
                // deactivated or a newer StartSync has begun.
                return isActive && timerId == syncTimerId;
            });

            System.Threading.Tasks.Task.Run(() =>
            {
                DoSync();
            });
        }

        /// <summary>
        /// Clearing the selection on every tap keeps rows from staying highlighted and lets the
        /// same row be tapped again.
        /// </summary>
        private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }

        /// <summary>
        /// Reloads all rows for the current theme and filter in their stored list order. When
        /// refreshMap is true, it also redraws the checked features on the map two seconds later.
        /// </summary>
        public void Refresh(bool refreshMap=false)
        {
            // Without a list view in the configuration, Init never set the theme or layer, so
            // there is nothing to load.
            if (!GlobalStorage.Config.IsListViewExist())
                return;
            index = 0;
            listViewItems.Clear();
            checkedPois.Clear();
            var features = DBManager.Instance.GetListViewFeatures(theme, sqlFilter);

            // Attaches the saved manual order to the features, so rows appear in the order the
            // up/down buttons and sync stored.
            DBManager.Instance.FillListOrder(features);

            XElement attrTemplate = GlobalStorage.Config.GetDataCaptureAttributes(theme);
            foreach (var f in features)
            {
                // A feature whose Data fails to parse is silently skipped, along with its checked
                // state.
                try {
                    bool isChecked = checkedFeatures.Contains(f.Id);
                    XElement featureMember = XElement.Parse(f.Data);
                    // Feature Data is a wrapper element whose first child is the record itself;
                    // that record's child elements are the attributes that FillItem reads.
                    data = (XElement)featureMember.FirstNode;
                    // Rows whose record text begins with a space or is empty are not shown. Such a
                    // feature can still be checked and drawn, because the checked test below runs
                    // either way.
                    if (!string.IsNullOrEmpty(data.Value.ToString().Split(' ')[0]))
                    {
                        listViewItems.Add(new ListViewItem(data, attrTemplate, atributes, index++, f.Id, isChecked, OnListItemSizeRefresh));
                    }
                    if (isChecked)
                        checkedPois.Add(f);
                }
                catch { }
            }
            listView.ItemsSource = null;
            // Setting the source to null first makes the ListView rebind even though the same
            // collection instance is assigned again.
            listView.ItemsSource = listViewItems;

            // One-shot timer: returning false means the status bar is updated once, two seconds
            // later.
            Utils.StartTimer(TimeSpan.FromSeconds(2), () =>
            {
                helper.UpdateStatusbar();
                return false;
            });
            if (DeviceInfo.Platform == DevicePlatform.iOS && !string.IsNullOrEmpty(currentId))
            {
                foreach (var item in listView.ItemsSource)
                {
                    if (currentId.Equals((item as ListViewItem).Id))
                    {
                        listView.ScrollTo(item, ScrollToPosition.Start, true);
                        break;
                    }
                }
                currentId = "";
            }
            if (refreshMap)
            {
                Utils.StartTimer(TimeSpan.FromSeconds(2), () =>
                {
                    RefreshSelectedPois();
                    return false;
                });
            }
        }

        /// <summary>
        /// Removing and reinserting the item at the same position raises collection notifications,
        /// so the ListView recreates that row's cell and measures its new height.
        /// </summary>
        private void OnListItemSizeRefresh(ListViewItem item)
        {
            var index = listViewItems.IndexOf(item);
            listViewItems.RemoveAt(index);
            listViewItems.Insert(index, item);
        }

        /// <summary>
        /// Sets up everything that depends on configuration. It must run before Refresh, the
        /// checkbox handler or DoSync, which all read theme, atributes and mapLayer.
        /// </summary>
        public void Init()
        {
            if (!GlobalStorage.Config.IsListViewExist())
                return;
            theme = GlobalStorage.Config.GetListViewTheme();
            atributes = GlobalStorage.Config.GetListViewAtributes();
            var lv = GlobalStorage.Config.GetListview();
            if (lv.Attribute("sortfield") != null)
            {
                // Stores the field DoSync uses to sort downloaded features before saving their
                // order. If the attribute is absent, no sort is applied.
                this.sortfield = lv.Attribute("sortfield").Value;
            }

            sqlFilter = GlobalStorage.Config.BuildSqlFilter(theme);
            mapLayer = new MapLayer(theme);
            helper.MapControl.Map.AddLayer(mapLayer.Layer);
            // Draws the checked features twice the layer's default width, so they stand out on the
            // map.
            mapLayer.WidthCoefficient = 2.0f;

            // A sync may complete on a background thread, so the list is reloaded on the main
            // thread.
            SyncManager.Instance.OnSyncDone += (sender, e) =>
            {
                Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(() =>
                {
                    Refresh();
                });
            };
        }
        public string SqlFilter { get { return sqlFilter; } }
        public void ListViewChangeVisibility()
        {
            listView.IsVisible = !listView.IsVisible;
        }
        /// <summary>
        /// Only a change from inactive to active starts a sync. Setting true again while active
        /// does nothing, and setting false stops the timer on its next tick.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return isActive;
            }
            set
            {
                if (value && !isActive)
                {
                    StartSync();
                }
                isActive = value; listView.IsVisible = isActive;
            }
        }

        /// <summary>
        /// Creates the ListView and its row template. Line one is always shown and toggles
        /// expansion when tapped, while lines two and three and the icon bar are bound to
        /// IsExtended.
        /// </summary>
        void BuildLayout()
        {
            listView = new ListView
            {
                ItemsSource = listViewItems,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label line1 = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Colors.Black };
                    line1.SetBinding(Label.TextProperty, "Line1");
                    line1.SetBinding(Label.LineBreakModeProperty, nameof(ListViewItem.Line1LineBreakMode));
                    Label line2 = new Label { TextColor = Colors.Black };
                    line2.SetBinding(Label.TextProperty, "Line2");
                    Label line3 = new Label { TextColor = Colors.Black };
                    line3.SetBinding(Label.TextProperty, "Line3");

                    //checkbox
                    CheckBoxWithTag cb = new CheckBoxWithTag();
                    cb.CheckedChanged += CheckBox_CheckedChanged;
                    // Check has no setter, so this binding only pushes the item's stored state
                    // into the box. User changes reach the model through CheckBox_CheckedChanged,
                    // which keys on the Id bound to Tag.
                    cb.SetBinding(CheckBoxWithTag.IsCheckedProperty, "Check");
                    cb.SetBinding(CheckBoxWithTag.TagProperty, "Id");
                    cb.HorizontalOptions = LayoutOptions.Start;
                    cb.VerticalOptions = LayoutOptions.Center;
                    //image1
                    MyImageButton img1 = new MyImageButton("listview_edit_black.png", "listview_edit_s.png");
                    img1.SetBinding(ImageWithTag.TagProperty, "Id");
                    img1.WidthRequest = 30;
                    img1.OnClick += OnImageEditClick;
                    //image2
                    MyImageButton img2 = new MyImageButton("listview_arrow_black.png", "listview_arrow_s.png");
                    img2.WidthRequest = 30;
                    img2.SetBinding(ImageWithTag.TagProperty, "Id");
                    img2.OnClick += OnImageGPSClick;
                    img2.HorizontalOptions = LayoutOptions.EndAndExpand;

                    ImageWithTag imgDown = InitIcon(imageDownSource, imageDownSource, OnImageDownClick);
                    // Up and down icons carry the row Index, not the Id, because their handlers
                    // swap positions in listViewItems.
                    imgDown.SetBinding(ImageWithTag.TagProperty, "Index");
                    ImageWithTag imgUp = InitIcon(imageUpSource, imageUpSource, OnImageUpClick);
                    imgUp.SetBinding(ImageWithTag.TagProperty, "Index");

                    Label divider = new Label { BackgroundColor = Colors.Black, HeightRequest = 1, HorizontalOptions = LayoutOptions.Fill };
                    StackLayout slIcons = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
                    slIcons.Children.Add(cb);
                    slIcons.Children.Add(img1);
                    slIcons.Children.Add(img2);

                    line2.SetBinding(VisualElement.IsVisibleProperty, nameof(ListViewItem.IsExtended));
                    line3.SetBinding(VisualElement.IsVisibleProperty, nameof(ListViewItem.IsExtended));
                    slIcons.SetBinding(VisualElement.IsVisibleProperty, nameof(ListViewItem.IsExtended));

                    var tapRecognizer = new TapGestureRecognizer();
                    tapRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, nameof(ListViewItem.OnFirstRowTapCommand));
                    line1.GestureRecognizers.Add(tapRecognizer);


                    StackLayout slRow1 = new StackLayout
                    {
                        Padding = new Thickness(8, 16),
                        Children =
                        {
                            line1, line2, line3, slIcons
                        },
                        HorizontalOptions = LayoutOptions.Fill
                    };
                    slRow1.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");

                    return new ViewCell { View = slRow1 };
                })
            };

            listView.BackgroundColor = Colors.White;
            listView.SeparatorVisibility = SeparatorVisibility.None;
            listView.HasUnevenRows = true;
            // Pinned to the top-left, 40% of the parent's width but at least 260, and the parent's
            // height minus 90. A 500-wide parent gives 260; a 1000-wide parent gives 400.
            this.mainLayout.Children.Add(this.listView,
                                Constraint.Constant(0), Constraint.Constant(0),
                                Constraint.RelativeToParent((p) => Math.Max(p.Width * 0.4, 260)),
                                Constraint.RelativeToParent((p) => p.Height - 90));
        }

        /// <summary>
        /// Builds a 30-by-30 tappable image. A tap shows imgSource2 for 300 ms as feedback, then
        /// restores imgSource, and passes the image to the callback, which reads its Tag.
        /// </summary>
        ImageWithTag InitIcon(ImageSource imgSource, ImageSource imgSource2, Action<View> tapCallback)
        {
            ImageWithTag img = new ImageWithTag();
            img.HeightRequest = 30;
            img.WidthRequest = 30;
            img.Aspect = Aspect.AspectFit;
            img.Source = imgSource;
            img.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    img.Source = imgSource2;
                    Utils.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                    {
                        img.Source = imgSource;
                        return false;
                    });

                    tapCallback?.Invoke(img);
                })
            });
            return img;
        }

        /// <summary>
        /// Adds or removes the feature in both checked lists, then clears the map layer and redraws
        /// all checked features with a radius taken from the current viewport.
        /// </summary>
        void CheckBox_CheckedChanged(object sender, bool ischecked)
        {
            CheckBoxWithTag cb = (CheckBoxWithTag)sender;
            string featureId = cb.Tag.ToString();
            // Rows with no Id bound yet are ignored.
            if (string.IsNullOrEmpty(featureId))
                return;

            if (DeviceInfo.Platform == DevicePlatform.iOS && currentId.Equals(""))
            {
                currentId = featureId;
            }

            var bb = helper.MapControl.CurrentViewPort;
            // The radius passed to LoadFeatures is half the viewport diagonal, as an integer. For
            // example, a diagonal of 1001 gives 500; 0 while the map has no viewport yet.
            int r = bb == null ? 0 : (int)bb.BottomLeft.DistanceReal(bb.TopRight).Value / 2;
            if (ischecked)
            {
                var feature = DBManager.Instance.GetFeatureById(featureId);
                checkedPois.Add(feature);
                // The id from the loaded feature is stored, so checkedFeatures matches what
                // Refresh later compares against f.Id.
                checkedFeatures.Add(feature.Id);
            }
            else
            {
                foreach (var f in checkedPois)
                {
                    if (f.Id.Equals(featureId))
                    {
                        // Leaving the loop right after Remove is what keeps the foreach enumerator
                        // valid; it also removes only the first match.
                        checkedPois.Remove(f);
                        checkedFeatures.Remove(f.Id);
                        break;
                    }
                }
            }
            mapLayer.Layer.Clear();
            mapLayer.LoadFeatures(checkedPois, r);
        }

        /// <summary>
        /// Redraws the checked features with the same half-diagonal radius as the checkbox handler.
        /// Nothing changes while the map has no viewport.
        /// </summary>
        void RefreshSelectedPois()
        {
            var bb = helper.MapControl.CurrentViewPort;
            if (bb != null)
            {
                int r = (int)bb.BottomLeft.DistanceReal(bb.TopRight).Value / 2;

                mapLayer.Layer.Clear();

                mapLayer.LoadFeatures(checkedPois, r);

                
            }
        }
        /// <summary>
        /// The edit icon's Tag holds the feature Id, which opens the data capture view for that
        /// feature.
        /// </summary>
        void OnImageEditClick(View v)
        {
            var featureId = v.GetValue(ImageWithTag.TagProperty).ToString();
            helper.ShowDataCapture(null, featureId);
        }
        /// <summary>
        /// Centers the map on the middle of the feature's bounding box, for example latitudes 55.0
        /// and 55.2 give 55.1. Any failure, such as an unknown Id, is swallowed and the map stays
        /// where it was.
        /// </summary>
        void OnImageGPSClick(View v)
        {
            try
            {
                var featureId = v.GetValue(ImageWithTag.TagProperty).ToString();
                Feature f = DBManager.Instance.GetFeatureById(featureId);
                var y = (f.LatMax + f.LatMin) / 2d;
                var x = (f.LonMax + f.LonMin) / 2d;
                var c = new OsmSharp.Math.Geo.GeoCoordinate(y, x);
                helper.MapControlExtention.MapCenter = c;
                helper.RefreshView();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Swaps the row with the one below it by writing their new positions to the stored list
        /// order, then reloads the list. Moving the row at index 2 gives it order 3 and gives the
        /// row at 3 order 2. The last row cannot move down.
        /// </summary>
        void OnImageDownClick(View v)
        {
            int index = (int)((ImageWithTag)v).Tag;
            if (index >= listViewItems.Count - 1)
                return;
            String id1 = listViewItems[index].Id;
            String id2 = listViewItems[index+1].Id;
            DBManager.Instance.UpdateListOrder(id1, index +1);
            DBManager.Instance.UpdateListOrder(id2, index);
            Refresh(false);
        }

        /// <summary>
        /// Mirror of OnImageDownClick: swaps with the row above, and the first row cannot move up.
        /// </summary>
        void OnImageUpClick(View v)
        {
            int index = (int)((ImageWithTag)v).Tag;
            if (index == 0)
                return;
            String id1 = listViewItems[index].Id;
            String id2 = listViewItems[index-1].Id;
            DBManager.Instance.UpdateListOrder(id1, index - 1);
            DBManager.Instance.UpdateListOrder(id2, index);
            Refresh(false);
        }

        /// <summary>
        /// Reloads the list and schedules a map redraw, then, for edits only, records when the
        /// feature's status changed.
        /// </summary>
        public void OnPoiChanged(PoiChangedArgs args)
        {
            Refresh(true);
            if (args.Type == PoiChangedType.Changed)
            {
                this.UpdateStatusTimestamp(args.NewData, args.OldData);
            }
        }

        private void CheckMailSend(Feature fNew, Feature fOld)
        {
            try
            {

                var xa = (XDocument.Parse(fNew.Data).FirstNode) as XElement;
                XElement root = xa.FirstNode as XElement;
                var c = root.Element("Status").Value;
                if (c != "Afsluttet" && c != "Afvist")
                    return;

                var data = fNew.Data;
                var pos = data.IndexOf("@");
                if (pos == -1)
                {
                    data = fOld.Data;
                    pos = data.IndexOf("@");
                    if (pos == -1)
                        return;
                }
                var end = data.IndexOf('<', pos);
                var start = pos;
                do
                {
                    start--;
                } while (data[start - 1] != '>');

                var email = data.Substring(start, end - start);

                StringBuilder sb = new StringBuilder();
                sb.Append("<p>Dit tip er nu behandlet, og nedenfor kan du se vores bemærkninger/kommentarer</p><table>");
                foreach (var attr in root.Elements()) 
                {
                    var attrName = attr.Name.LocalName;
                    var attrVal = attr.Value;
                    sb.Append(string.Format("<tr><td>{0}</td><td>{1}</td></tr>", attrName, attrVal));
                }
                sb.Append("</table>");

                string theClientMessage = sb.ToString();
                string municipalName = GlobalStorage.Settings.G4MLogin.ToLower().Contains("briridex") ? "Briridex" : "Ralriria";

                string mailArgs = string.Format("addr={0}&body={1}&subj=Tip behandlet&municipalname={2}", email, Uri.EscapeUriString(theClientMessage), municipalName);

            }
            catch { }

        }

        /// <summary>
        /// When an edited feature's Status value differs from its old one, writes the current local
        /// time, formatted as yyyy-MM-ddTHH:mm:ss, into the sibling element named Status_ plus the
        /// new value (Status X updates Status_X) and saves the feature. Nothing is written when
        /// Status is missing, unchanged, or has no matching element, and parse errors are
        /// swallowed.
        /// </summary>
        private void UpdateStatusTimestamp(Feature fNew, Feature fOld)
        {
            try
            {

                var xa = XDocument.Parse(fNew.Data);
                // Same layout as in Refresh: document root, then wrapper, then the record holding
                // Status.
                var root = (xa.FirstNode as XElement).FirstNode as XElement;
                var status = root.Element("Status");
                if (status == null)
                    return;
                var xfOld = (XDocument.Parse(fOld.Data).FirstNode as XElement).FirstNode as XElement;
                var oldStatus = xfOld.Element("Status");
                if (xfOld != null && status.Value == oldStatus?.Value)
                    return;
                XElement element = root.Element("Status_" + status.Value);
                if (element != null)
                {
                    element.Value = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    fNew.Data = xa.ToString();
                    DBManager.Instance.InsertOrUpdateFeature(fNew);
                }
            }
            catch { }
        }


        public int GetItemsCount()
        {
            return listViewItems.Count;
        }

        /// <summary>
        /// Runs off the UI thread. It uploads local changes first, then downloads this theme's
        /// features and treats the server list as the complete set: local features whose ServerId
        /// is not in it are deleted, the rest are inserted or updated, and their order is saved as
        /// received or sorted. The other themes are then pulled before the list is refreshed on the
        /// main thread.
        /// </summary>
        public void DoSync()
        {

            GeoDropBoxSoapLient geodl = new GeoDropBoxSoapLient();

            XElement elementTheme = GlobalStorage.Config.GetElementByThemeName(theme);
            string password = elementTheme.Attribute("GDBPW").Value;
            string login = GlobalStorage.Settings.G4MLogin;
            // Joins the theme's service user name with the part of the login after its first '/'.
            // A login of "abc/def" gives "def"; a login without '/' is used whole, because IndexOf
            // returns -1 and the substring starts at 0.
            string userName = elementTheme.Attribute("GDBUserName").Value + "/" + login.Substring(login.IndexOf("/") + 1);
            // The server-side theme name defaults to the local Name when GDBThemeName is absent.
            string gdbThemeName = elementTheme.Attribute("GDBThemeName") != null ? elementTheme.Attribute("GDBThemeName").Value : elementTheme.Attribute("Name").Value;
            string themeName = elementTheme.Attribute("Name").Value;

            helper.StatusMessage = StringResource.syncStartDownload;

            SyncManager.Instance.DoUpload(true);

            geodl.GetFeaturesSinceDateStringMaxRecCompleted += (o, args) =>
            {
                // A failed download changes nothing locally and skips the refresh.
                if (args.Code != ResponseCode.OK)
                    return;
                List<Feature> featureList = Feature.ParseCsvList(args, theme);
                if (!string.IsNullOrEmpty(sortfield))
                {
                    featureList.Sort(new Featurecomparer(sortfield));
                }

                DBManager dbm = DBManager.Instance;
                var dbfeatures = dbm.GetListViewFeatures(theme, string.Empty);
                foreach (var dbf in dbfeatures)
                {
                    var dServerId = dbf.ServerId;
                    var exists = false;
                    for (int i = 0; i < featureList.Count; i++)
                    {
                        var serverId = featureList[i].ServerId;
                        if (dServerId.Equals(serverId))
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        dbm.DeleteFeature(dServerId, themeName);
                    }
                }

                dbm.InsertOrUpdateFeatureList(featureList);
                // Saves list positions in featureList order, so after the optional sort the sort
                // field decides the initial row order.
                dbm.saveOrder(featureList);                    

                SyncOtherThemes(() =>
                {
                    Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(() =>
                    {
                        helper.RefreshView();
                        Refresh();
                    });
                    
                });
            };

            geodl.GetFeaturesSinceDateStringMaxRecAsync(userName, password, gdbThemeName, "TXTCSV", 4326, 0, 0, 0, 0, "2001-01-01", 200);
            // Cleared as soon as the request is issued; the reply is handled later by the
            // completion handler.
            this.helper.StatusMessage = "";
        }

        /// <summary>
        /// Downloads deleted records, then fetches every other configured remote theme one at a
        /// time, limited to the current map viewport, and finally invokes callback. It blocks its
        /// thread until each request completes.
        /// </summary>
        void SyncOtherThemes(System.Action callback)
        {
            SyncManager.Instance.DoDownloadDeleted();

            var gdbThemes = GlobalStorage.Config.GetGDropBoxThemes(true);
            var bb = helper.MapControl.CurrentViewPort;
            GeoDropBoxSoapLient geodl = new GeoDropBoxSoapLient();
            System.Threading.AutoResetEvent loadEvent = new System.Threading.AutoResetEvent(false);
            string gdbThemeName = null;
            string themeLocalName = null;

            // themeLocalName is read when the reply arrives. Because the loop waits for each reply
            // before moving on, it still names the theme that was requested.
            geodl.GetFeaturesSinceDateStringMaxRecCompleted += (o, args) =>
            {
                if (args.Code == ResponseCode.OK && args.ContentStream != null)
                {
                    Feature.ParseCsvAndSaveList(args, themeLocalName);
                }
                // Signalled whether or not the download succeeded, so the loop never waits forever
                // on a failed reply.
                loadEvent.Set();
            };

            foreach (var gdbTheme in gdbThemes)
            {
                loadEvent.Reset();
                try
                {
                    string userName = gdbTheme.Attribute("GDBUserName").Value;
                    string password = gdbTheme.Attribute("GDBPW").Value;
                    gdbThemeName = gdbTheme.Attribute("GDBThemeName") != null ? gdbTheme.Attribute("GDBThemeName").Value : gdbTheme.Attribute("Name").Value;
                    themeLocalName = gdbTheme.Attribute("Name").Value;
                    if (themeLocalName == theme)
                    {
                        // The list's own theme was already synced by DoSync. Continuing here also
                        // skips WaitOne, because no request is pending.
                        continue;
                    }

                    geodl.GetFeaturesSinceDateStringMaxRecAsync(userName, password, gdbThemeName, "TXTCSV", 4326,
                            bb.MinLon % 180,
                            bb.MinLat % 90,
                            bb.MaxLon % 180,
                            bb.MaxLat % 90,
                            "2001-01-01", 0
                        );
                }
                catch (Exception)
                {
                    // A request that could not start, for example because of a missing attribute
                    // or no viewport, releases the wait so the next theme is tried.
                    loadEvent.Set();
                }
                loadEvent.WaitOne();
            }
            callback.Invoke();
        }
        /// <summary>
        /// Sort field read by Init from the listview's sortfield attribute; null or empty means
        /// downloaded features keep the server order.
        /// </summary>
        private string sortfield;
    }
}
