/*
 * Builds a compact data-capture form for one theme, saves each submission as a point feature, and
 * can join consecutive points into a line feature of a linked theme. The constructor resolves the
 * theme and, if its config links a line theme, adds a map layer for the line preview. Build must
 * be called next, because it creates the layout and the field controls that saving,
 * GetCurrentData, IsVisible and Height all read. Each save stores the point, updates remembered
 * and user-added values, and extends or finishes the line in the shared _linePoints list. SaveLine
 * writes that list as one line feature and then clears it.
 */
using IxveTix.Controls;
using IxveTix.Helpers;
using IxveTix.Services.GeoLocation;
using DaldaDex.Controls;
using DaldaDex.Localization;
using OsmSharp;
using OsmSharp.Math.Geo;
using OsmSharp.Math.Geo.Projections;
using OsmSharp.UI.Map.Layers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using XLabs.Platform.Services.Geolocation;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace IxveTix.Pages
{
    /// <summary>
    /// DataCapture - появляется в нижней части экрана
    /// </summary>
    public class DataCaptureFront
    {
        /// <summary>
        /// Raised after every successful save. OldData is null and NewData is the new point
        /// feature, whether or not that point was written to the database.
        /// </summary>
        public event EventHandler<PoiChangedArgs> OnPoiChanged;
        /// <summary>
        /// Stroke width passed to AddPolyline when the line preview is drawn.
        /// </summary>
        private const int LINE_WIDTH = 3;

        /// <summary>
        /// Supplies the map control, which gives the map centre and hosts the line layer, the page
        /// used for alerts, and the POI redraw called after a line is saved.
        /// </summary>
        private readonly IDrawLinePolygonHelper mainPageHelper;

        /// <summary>
        /// Title of the linked line theme, shown beside the line checkbox. It stays empty when the
        /// theme has no linked line.
        /// </summary>
        private string _regThemeLineTitle = "";
        private StackLayout dcBottomLayout;
        private string themeName;
        /// <summary>
        /// Set by BuildFields. It is read again at save time for the ForceGPS and pathRegTheme
        /// attributes, so saving before Build would fail.
        /// </summary>
        private XElement dcAttributes;
        /// <summary>
        /// Maps each field Name to the control that holds its value. The save XML, the repeat-value
        /// updates and GetCurrentData all follow this dictionary's order.
        /// </summary>
        private Dictionary<string, View> parameters;
        /// <summary>
        /// Names of fields marked RepeatValue="1". On each save their values are stored so the next
        /// form opens with them filled in.
        /// </summary>
        private List<string> repeatValues;

        public DataCaptureFront(IDrawLinePolygonHelper mainPageHelper, string themeName = null)
        {
            this.mainPageHelper = mainPageHelper;
            this.themeName = themeName;

            if (themeName == null)
            {
                // First throws when the config lists no front-page themes, so a null theme needs
                // at least one configured theme.
                this.themeName = GlobalStorage.Config.GetThemesAsFrontPageForm().First();
            }

            // Runs after mainPageHelper is assigned because it adds the line layer to that
            // helper's map. It must also run before Build, which checks _pathRegThemeLine.
            InitThemeLine();
        }

        public View Build()
        {
            // A new layout on each call, so every call rebuilds all controls and replaces the
            // parameters dictionary.
            dcBottomLayout = new StackLayout() { BackgroundColor = Colors.White, Orientation = StackOrientation.Vertical, Padding = new Thickness(16, 8, 16, 0) };

            BuildFields();

            var saveButton = new MyButton
            {
                Text = StringResource.verifySave,
                TextColor = Colors.White,
                BackgroundColor = UIConst.ActiveColor,
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = 120,
                HeightRequest = 40,
                Padding = new Thickness(16, 8, 16, 8)
            };
            saveButton.Clicked += OnSaveButtonClicked;

            // When the last field row is a horizontal StackLayout, the save button joins that row.
            // For other last children, such as a readonly RelativeLayout or a checkbox layout that
            // is not a StackLayout, it goes on its own line.
            var lastLayout = dcBottomLayout.Children.LastOrDefault();
            if (lastLayout != null && lastLayout is StackLayout)
            {
                (lastLayout as StackLayout).Children.Add(saveButton);
            }
            else
            {
                dcBottomLayout.Children.Add(saveButton);
            }

            // Line controls appear only when InitThemeLine found a linked line theme, which means
            // this theme has Geo="Point" and a pathRegTheme.
            if (!string.IsNullOrEmpty(_pathRegThemeLine))
            {
                var linearEndButton = new MyButton
                {
                    Text = "End line",
                    TextColor = Colors.White,
                    BackgroundColor = UIConst.ActiveColor,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 40,
                    Padding = new Thickness(16, 8, 16, 8)
                };
                linearEndButton.Clicked += (s, a) =>
                {
                    // Saves the line built so far. SaveLine does nothing while fewer than two
                    // points are collected.
                    SaveLine();
                };

                // Starts checked. When the user unchecks it, RebuildLine stops collecting points
                // until it is checked again.
                lineCheckbox = new CheckboxButton()
                {
                    Checked = true,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };

                MyLabel mylabel = new MyLabel()
                {
                    Text = _regThemeLineTitle,
                    TextColor = Colors.Black,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                };

                dcBottomLayout.Children.Add(new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            WidthRequest = 100,
                            Children = { lineCheckbox, mylabel }
                        },
                        linearEndButton
                    }
                });
            }

            return dcBottomLayout;
        }

        private void BuildFields()
        {
            // Each child element of the theme's attributes is one field. Every child needs Type,
            // Name and Title attributes, or reading .Value throws.
            dcAttributes = GlobalStorage.Config.GetDataCaptureAttributes(themeName);
            // Both names point to the same dictionary. A duplicate Name makes Add throw an
            // ArgumentException.
            var formWithValues = parameters = new Dictionary<string, View>();
            repeatValues = new List<string>();

            int elementWidth = 100;
            foreach (XElement xAttribute in dcAttributes.Elements())
            {
                // Type is lower-cased so that, for example, "TextBox" and "textbox" are handled
                // the same way.
                string type = xAttribute.Attribute("Type").Value.ToLower();
                string name = xAttribute.Attribute("Name").Value;
                string title = xAttribute.Attribute("Title").Value;
                // Only an exact "1" marks the field as repeated. A missing attribute or any other
                // value means the field is not repeated.
                bool fieldIsRepeated = xAttribute.Attribute("RepeatValue") != null && xAttribute.Attribute("RepeatValue").Value == "1";

                string attrValue = "";

                if (fieldIsRepeated)
                {
                    repeatValues.Add(name);
                }

                // Photo fields get no starting value and no control, because no branch below
                // handles "photo". Any other unknown type is skipped the same way.
                if (!type.Equals("photo"))
                {
                    // A value remembered from an earlier save takes priority over the configured
                    // Default. With neither present, the field starts empty.
                    if (fieldIsRepeated && GlobalStorage.UserRepeatValues.Contains(themeName, name))
                    {
                        attrValue = GlobalStorage.UserRepeatValues.GetValue(themeName, name);
                    }
                    else
                    {
                        attrValue = xAttribute.Attribute("Default") != null ? xAttribute.Attribute("Default").Value : String.Empty;
                    }

                    // если заполняем высоту, то из данных геолокации
                    if (name.ToLower() == "gpsz" && IxveTix.Services.GeoLocation.Geolocator.Instance.LastKnowPosition != null)
                    {
                        // For a field named gpsz in any letter case, the last known altitude
                        // replaces the stored or default value.
                        var altitude = IxveTix.Services.GeoLocation.Geolocator.Instance.LastKnowPosition.Altitude;
                        // Formatted with two decimals in the English culture, so 123.456 becomes
                        // "123.46". A null altitude leaves attrValue null.
                        attrValue = altitude?.ToString("0.00", Utils.EnCulture);
                    }
                }

                if (type.Equals("textbox"))
                {
                    MyLabel myLabel;
                    View myEntry;
                    DataCapturePage.GetTextBox(xAttribute, name, title, attrValue, out myLabel, out myEntry);
                    myEntry.HorizontalOptions = LayoutOptions.FillAndExpand;
                    myEntry.Margin = new Thickness(0);
                    myEntry.HeightRequest = 40;
                    myEntry.VerticalOptions = LayoutOptions.Center;
                    if (myEntry is MyEntry entry) entry.FontSize = 16;
                    myLabel.WidthRequest = elementWidth;
                    myLabel.VerticalOptions = LayoutOptions.Center;
                    myLabel.Margin = new Thickness(0);

                    dcBottomLayout.Children.Add(new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { myLabel, myEntry }
                    });

                    // The stored control is the entry, not the row, so GetValueOfControl reads the
                    // typed text.
                    formWithValues.Add(name, myEntry);
                }
                else if (type.Equals("hidden"))
                {
                    // A hidden field adds its control to the layout and to the dictionary, so its
                    // value is still saved.
                    DataCapturePage.GetHiddenField(attrValue, out var myEntry);
                    dcBottomLayout.Children.Add(myEntry);
                    formWithValues.Add(name, myEntry);
                }
                else if (type.Equals("readonly"))
                {
                    DataCapturePage.BuildReadonlyField(title, attrValue, out MyEntry valueEntry, out Microsoft.Maui.Controls.Compatibility.RelativeLayout layout, out MyLabel titleLabel);
                    // The readonly row is hidden, but its entry is still registered, so its value
                    // goes into the saved XML.
                    layout.IsVisible = false;
                    dcBottomLayout.Children.Add(layout);

                    formWithValues.Add(name, valueEntry);
                }
                else if (type.Equals("dropdown") || type.Equals("dropdownmulti"))
                {
                    // Only an exact "1" shows the choices as a button group. Otherwise a list
                    // picker is built.
                    if (xAttribute.Attribute("showAsOptionButtons")?.Value == "1")
                    {
                        MyLabel myLabel = new MyLabel()
                        {
                            Text = title,
                            TextColor = Colors.Black
                        };

                        var optionsList = new List<DCCustomPickerItem>();
                        // Each child element is one option and must have Title and Value
                        // attributes. Pic is optional.
                        foreach (XElement item in xAttribute.Elements())
                        {
                            optionsList.Add(new DCCustomPickerItem()
                            {
                                Title = item.Attribute("Title").Value,
                                Value = item.Attribute("Value").Value,
                                PictureName = item.Attribute("Pic")?.Value,
                            });
                        }

                        // Values the user added in earlier saves are appended after the configured
                        // options, so configured options keep their indices.
                        var userValues = GlobalStorage.UserOwnPickerValues.GetValues(themeName, name);
                        optionsList.AddRange(userValues);

                        ButtonGroupPicker buttonGroupPicker = new ButtonGroupPicker()
                        {
                            HeightRequest = 52,
                            VerticalOptions = LayoutOptions.Center,
                            ShowMyValue = (xAttribute.Attribute("userCanAddNewItem")?.Value == "1") ? true : false,
                            ItemSource = optionsList
                        };

                        // Preselects the first option whose Value equals the starting value. With
                        // no match, the picker keeps its own default selection.
                        var selectedItem = optionsList.Where(item => item.Value == attrValue).FirstOrDefault();

                        if (selectedItem != null)
                        {
                            buttonGroupPicker.SelectedIndex = optionsList.IndexOf(selectedItem);
                        }

                        buttonGroupPicker.HorizontalOptions = LayoutOptions.FillAndExpand;
                        myLabel.WidthRequest = elementWidth;
                        myLabel.VerticalOptions = LayoutOptions.Center;

                        dcBottomLayout.Children.Add(new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children = { myLabel, buttonGroupPicker }
                        });

                        formWithValues.Add(name, buttonGroupPicker);
                    }
                    else
                    {
                        // The list picker is built by the shared helper, which also receives the
                        // theme name. Only sizing and margins are adjusted here.
                        DataCapturePage.GetDropDown(xAttribute, type, name, title, attrValue, out CustomListPicker myPicker, out MyLabel myLabel, themeName);
                        myPicker.HorizontalOptions = LayoutOptions.FillAndExpand;
                        myPicker.Margin = new Thickness(0);
                        myPicker.TextLabel.FontSize = 16;
                        myPicker.HeightRequest = 40;
                        myLabel.WidthRequest = elementWidth;
                        myLabel.VerticalOptions = LayoutOptions.Center;
                        myLabel.Margin = new Thickness(0);

                        dcBottomLayout.Children.Add(new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children = { myLabel, myPicker }
                        });

                        formWithValues.Add(name, myPicker);
                    }
                }
                else if (type.Equals("checkbox"))
                {
                    // The checkbox row is added as built. The dictionary keeps the checkbox itself
                    // for reading its state.
                    DataCapturePage.GetCheckbox(title, attrValue, out CheckboxButton myCheckboxButton, out StackLayout myLayout);

                    dcBottomLayout.Children.Add(myLayout);

                    formWithValues.Add(name, myCheckboxButton);
                }
                else if (type.Equals("timestamp"))
                {
                    // Label and entry are added as separate children, not as one row.
                    DataCapturePage.GetTimestamp(title, out MyLabel myLable, out MyEntry myEntry);

                    dcBottomLayout.Children.Add(myLable);
                    dcBottomLayout.Children.Add(myEntry);

                    formWithValues.Add(name, myEntry);
                }
                else if (type.Equals("today_button"))
                {
                    // The label and the entry's row are added separately, and the entry is stored
                    // for reading the value.
                    DataCapturePage.GetTodayButton(title, attrValue, out MyLabel lable, out MyEntry entry, out StackLayout layout);

                    dcBottomLayout.Children.Add(lable);
                    dcBottomLayout.Children.Add(layout);

                    formWithValues.Add(name, entry);
                }
            }
        }

        private void OnSaveButtonClicked(object sender, EventArgs e)
        {
            // The id is a new GUID plus "+" plus the theme name. The g4mlink branch below splits
            // on "+" to get the GUID back.
            var id = Guid.NewGuid().ToString() + "+" + themeName;
            Position position;

            // Only "1" uses GPS. A missing or other value uses the current map centre, which
            // always gives a position.
            var forceGPS = dcAttributes.Attribute("ForceGPS")?.Value;
            //Если  ForceGPS не задан или  = 0, то берём координату экрана 
            if (forceGPS != "1")
            {
                position = new Position()
                {
                    Latitude = mainPageHelper.MapControlExtention.MapCenter.Latitude,
                    Longitude = mainPageHelper.MapControlExtention.MapCenter.Longitude
                };
            }
            else //иначе берём координату последнего gps сигнала
            {
                // Only this branch can yield null, when no GPS fix has been received yet. In that
                // case the save stops with an alert.
                position = IxveTix.Services.GeoLocation.Geolocator.Instance.LastKnowPosition;
            }

            if (position == null)
            {
                mainPageHelper.Page.DisplayAlert(StringResource.appTitle, StringResource.dcAlertNoGps, StringResource.ok);
                return;
            }

            Feature feature = new Feature();
            feature.GeoType = (int)GeometryType.Point;
            feature.Theme = themeName;
            feature.Updated = (int)SyncActions.UpdateOnServer;
            feature.Id = id;
            // The position is stored as a GML string. Min and max bounds are equal because a point
            // is its own bounding box.
            feature.Position = DrawLinePolygonPage.GetStringFromCoordinate(position.Latitude, position.Longitude, position.Altitude);
            feature.LatMax = position.Latitude;
            feature.LatMin = position.Latitude;
            feature.LonMax = position.Longitude;
            feature.LonMin = position.Longitude;

            var strBuilder = new StringBuilder();
            // Wraps the fields in gml:featureMember containing an element named after the theme.
            // SaveLine and AnyDataNotEqual rely on this layout when they take FirstNode.
            strBuilder.Append("<gml:featureMember xmlns:gml=\"http://www.opengis.net/gml\">");
            strBuilder.Append("<" + themeName + ">");
            strBuilder.Append(feature.Position);

            foreach (KeyValuePair<string, View> pair in parameters)
            {
                string value = GetValueOfControl(pair);

                // A field named g4mlink, in any letter case, ignores its control. Its value
                // becomes a URL built from the GUID part of the id and the stored login, password
                // and theme joined by "+" and passed through Utils.EncodeTo64.
                if (pair.Key.ToLower().Equals("g4mlink"))
                {
                    string pid = id.Split('+')[0];
                    string g4m_data = Utils.EncodeTo64(GlobalStorage.Settings.G4MLogin + "+" + GlobalStorage.Settings.G4MPassword + "+" + themeName);

                    value = "https://maps.ixvetix.example?pid=" + pid + "&data=" + g4m_data;
                }

                // XElement escapes the value, so markup characters typed into a field cannot break
                // the surrounding XML.
                strBuilder.Append(new XElement(pair.Key, value).ToString());

                if (repeatValues.Contains(pair.Key))
                {
                    // Stores the control's value, not the g4mlink override, so the next
                    // BuildFields starts from what the user entered.
                    GlobalStorage.UserRepeatValues.UpdateValue(themeName, pair.Key, GetValueOfControl(pair));
                }

                if (pair.Value is ButtonGroupPicker)
                {
                    var picker = pair.Value as ButtonGroupPicker;
                    // The picker's own-value slot is selected, so the typed item is kept for later
                    // forms and added to the current option list.
                    if (picker.SelectedIndex == ButtonGroupPicker.MyValueIndex)
                    {
                        GlobalStorage.UserOwnPickerValues.AddValue(themeName, pair.Key, picker.SelectedItem);

                        var itemSource = picker.ItemSource;
                        itemSource.Add(picker.SelectedItem);

                        picker.ItemSource = itemSource; //Клакашь хак

                        // Moves the selection to the newly appended item so it stays selected.
                        picker.SelectedIndex = itemSource.Count - 1;
                    }
                }
            }

            strBuilder.Append("</" + themeName + ">");
            strBuilder.Append("</gml:featureMember>");

            feature.Data = strBuilder.ToString();

            //проверяем их названия на соответствие форме регистрации "Линия", чтобы исключить повторную запись в БД
            if (themeName != dcAttributes.Attribute("pathRegTheme")?.Value)
            {
                // The point is stored only when its theme differs from the configured
                // pathRegTheme. The line logic below still runs in both cases.
                DBManager.Instance.InsertOrUpdateFeature(feature);
            }

            // Runs after the point is built so the point can extend the line or end it.
            RebuildLine(feature);

            OnPoiChanged?.Invoke(this, new PoiChangedArgs { Type = PoiChangedType.Changed, FeatureId = id, OldData = null, NewData = feature });
        }

        private string GetValueOfControl(KeyValuePair<string, View> pair)
        {
            if (pair.Value is ButtonGroupPicker)
            {
                // Button groups give the Value of their selected item. This throws if nothing is
                // selected.
                return (pair.Value as ButtonGroupPicker).SelectedItem.Value;
            }
            else
            {
                return DataCapturePage.GetValueOfControl(pair, false);
            }
        }

        public void Hide()
        {
            return;
        }

        public bool IsVisible
        {
            get
            {
                // Reads the layout created by Build, so this property needs Build to have run.
                return dcBottomLayout.IsVisible;
            }
            set
            {
                dcBottomLayout.IsVisible = value;
            }
        }

        public double Height
        {
            get
            {
                // The rendered height of the form layout, which is only available after Build.
                return dcBottomLayout.Height;
            }
        }

        public string ThemeName { get { return themeName; } }

        /// <summary>
        /// Returns a snapshot of the current field values keyed by field name, in the same order as
        /// the save XML.
        /// </summary>
        public Dictionary<string, string> GetCurrentData()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (var item in parameters)
            {
                var key = item.Key;
                var value = GetValueOfControl(item);

                result.Add(key, value);
            }

            return result;
        }

        /// <summary>
        /// Points collected for the current line, oldest first. RebuildLine adds to it, and
        /// SaveLine consumes it and clears it.
        /// </summary>
        private List<Feature> _linePoints;
        /// <summary>
        /// Stays null when there is no line theme. RebuildLine then treats line collection as
        /// enabled.
        /// </summary>
        private CheckboxButton lineCheckbox = null;
        /// <summary>
        /// Name of the linked line theme. Null or empty disables every line feature in this class.
        /// </summary>
        private string _pathRegThemeLine;
        /// <summary>
        /// Field definitions of the line theme, used to copy point values into the line and to
        /// compare points.
        /// </summary>
        private XElement _lineThemeDCAttrs;
        /// <summary>
        /// Map layer that shows the unsaved line preview. It exists only when a line theme is
        /// linked.
        /// </summary>
        private LayerPrimitives _lineLayer;

        private void InitThemeLine()
        {
            _linePoints = new List<Feature>();
            var dcAtrs = IxveTix.Helpers.GlobalStorage.Config.GetDataCaptureAttributes(themeName);

            // Only point themes can feed a line. Their pathRegTheme attribute names the line theme
            // to build.
            if (dcAtrs.Attribute("Geo")?.Value == "Point")
            {
                _pathRegThemeLine = dcAtrs.Attribute("pathRegTheme")?.Value;

                // The line theme's config must exist, or reading its Title attribute throws.
                _lineThemeDCAttrs = IxveTix.Helpers.GlobalStorage.Config.GetDataCaptureAttributes(_pathRegThemeLine);
                this._regThemeLineTitle = _lineThemeDCAttrs.Attribute("Title")?.Value;

                //Layer line
                _lineLayer = new LayerPrimitives(new OsmSharp.Math.Geo.Projections.WebMercator());
                mainPageHelper.MapControlExtention.Map.AddLayer(_lineLayer);
            }
        }

        /// <summary>
        /// Adds a saved point to the current line and redraws the preview.
        /// </summary>
        private void RebuildLine(Feature featureAdded)
        {
            if (string.IsNullOrEmpty(_pathRegThemeLine))
            {
                return;
            }

            // An unchecked line checkbox skips collection, so saved points do not join the line.
            if (lineCheckbox != null && !lineCheckbox.Checked)
            {
                return;
            }

            // Once the line has at least two points, a new point whose field values differ from
            // the last point closes the line. That point is added as the last vertex, the line is
            // saved, and the list is cleared.
            if (_linePoints.Count >= 2)
            {
                if (AnyDataNotEqual(_linePoints.Last(), featureAdded))
                {
                    _linePoints.Add(featureAdded);
                    SaveLine();
                }
            }

            // Runs in every case. After a save the differing point becomes the first vertex of the
            // next line, so two consecutive lines share that point.
            _linePoints.Add(featureAdded);
            _lineLayer.Clear();

            if (_linePoints.Count >= 2)
            {
                // For a point feature LatMin and LonMin are its exact coordinates, so they serve
                // as the vertices.
                GeoCoordinate[] coords = _linePoints.Select(f => { return new GeoCoordinate(f.LatMin, f.LonMin); }).ToArray();

                _lineLayer.AddPolyline(coords, LINE_WIDTH, POI_COLOR);
            }
        }

        private void SaveLine()
        {
            // A line needs at least two vertices. With fewer, the points are kept and nothing is
            // saved.
            if (_linePoints.Count < 2)
            {
                return;
            }

            string id = Guid.NewGuid().ToString() + "+" + _pathRegThemeLine;

            // Получаем координаты точек
            List<GeoCoordinate3d> points = _linePoints.Select(f => { return new Point(XElement.Parse(f.Position)).Coordinate; }).ToList();

            // Seeded with the first two points and then expanded by every point, so the box covers
            // the whole line.
            GeoCoordinateBox box = new GeoCoordinateBox(points[0], points[1]);
            foreach (var p in points)
            {
                box.ExpandWith(p);
            }

            Feature feature = new Feature()
            {
                GeoType = (int)GeometryType.Line,
                Theme = _pathRegThemeLine,
                Updated = (int)SyncActions.UpdateOnServer,
                Id = id,
                Position = DrawLinePolygonPage.GetGmlLinearRing(points, true),
                LatMax = box.MaxLat,
                LatMin = box.MinLat,
                LonMax = box.MaxLon,
                LonMin = box.MinLon
            };

            var strBuilder = new StringBuilder();
            strBuilder.Append("<gml:featureMember xmlns:gml=\"http://www.opengis.net/gml\">");
            strBuilder.Append("<" + _pathRegThemeLine + ">");
            strBuilder.Append(feature.Position);

            var first = _linePoints.First();
            // FirstNode is the theme element inside featureMember, which holds the point's field
            // values.
            var firstNode = (XElement)XElement.Parse(first.Data).FirstNode;

            foreach (var xAttribute in _lineThemeDCAttrs.Elements())
            {
                string type = xAttribute.Attribute("Type").Value.ToLower();
                string name = xAttribute.Attribute("Name").Value;
                string title = xAttribute.Attribute("Title").Value;
                // Default is used when the first point has no field of the same name. With no
                // Default either, the field is written empty.
                string attrValue = xAttribute.Attribute("Default")?.Value;

                if (!type.Equals("photo")) // данные фото не копируем в линию.
                {
                    //Пробуем получить данные точек. По имени
                    var el = firstNode.Element(name);
                    if (el != null)
                    {
                        // Line fields take their values from the first point of the line, matched
                        // by field name.
                        attrValue = el.Value;
                    }

                    strBuilder.Append(new XElement(name, attrValue).ToString());
                }
            }

            strBuilder.Append("</" + _pathRegThemeLine + ">");
            strBuilder.Append("</gml:featureMember>");

            feature.Data = strBuilder.ToString();

            // Saves the line, then clears both the collected points and the preview, so the next
            // saved point starts a new line.
            DBManager.Instance.InsertOrUpdateFeature(feature);

            _linePoints.Clear();
            _lineLayer.Clear();

            this.mainPageHelper.RedrawPois();
        }


        /// <summary>
        /// Returns true only when a line-theme field other than photo exists in both points with
        /// different values. Fields missing from either point are ignored, so, for example,
        /// Name="depth" present only in the second point does not count.
        /// </summary>
        bool AnyDataNotEqual(Feature first, Feature second)
        {
            var firstNode = (XElement)XElement.Parse(first.Data).FirstNode;
            var secondNode = (XElement)XElement.Parse(second.Data).FirstNode;

            foreach (var xAttribute in _lineThemeDCAttrs.Elements())
            {
                string type = xAttribute.Attribute("Type").Value.ToLower();
                string name = xAttribute.Attribute("Name").Value;

                //Сравниваем данные точек. По имени
                if (!type.Equals("photo"))
                {
                    XElement el1 = firstNode.Element(name);
                    XElement el2 = secondNode.Element(name);

                    if (el1 != null
                        && el2 != null
                        && el1.Value != el2.Value)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// BitConverter packs the four bytes into an int in the machine's byte order, and that int
        /// is used as the preview line colour.
        /// </summary>
        private static int POI_COLOR = BitConverter.ToInt32(new byte[] { 0xFF, 0x00, 0x00, 0xFF }, 0);
    }
}
