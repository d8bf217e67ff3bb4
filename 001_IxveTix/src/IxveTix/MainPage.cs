/*
 * Hosts the main map screen: it builds a RelativeLayout of the map, menus, status bars and
 * overlays, then polls until the native map view has loaded before it wires map events, restores
 * the saved position and starts sync. Redraw requests from viewport, zoom, sync and edit events
 * all go to ShowPois, which queues the visible box and lets one background pass at a time query
 * the database and swap the point layer list while holding a lock on it. Taps on the map become a
 * small search square around the touch point and then open data capture for a single hit or a
 * selector popup for several. A background alarm loop reads the same layer list to warn about
 * nearby points. Configuration changes clear the map and re-add the layers in a fixed order.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using System.Xml.Linq;
using System.Collections.Generic;
using OsmSharp.Math.Geo;
using OsmSharp.UI.Map.Layers;
using XLabs.Platform.Services.Geolocation;
using OsmSharp.UI;
using OsmSharp.Math.Primitives;
using IxveTix.Services.GeoLocation;
using System.Diagnostics;
using IxveTix.Controls;
using IxveTix.Helpers;
using System.Threading.Tasks;
using System.Linq;
using IxveTix.Services;
using System.Threading;
using OsmSharp.Math;
using IxveTix.Model;
using OsmSharp;
using Microsoft.Maui.Devices;
using IxveTix.Pages.Login;
using IxveTix.Pages;
using DaldaDex;
using DaldaDex.Controls;
using DaldaDex.Localization;
using CommunityToolkit.Maui.Extensions;
using RelativeLayout = Microsoft.Maui.Controls.Compatibility.RelativeLayout;
using Constraint = Microsoft.Maui.Controls.Compatibility.Constraint;

namespace IxveTix {
    /// <summary>
    /// The page implements the helper interfaces, so the sync, cache, drawing, list view and
    /// multi-select components reach the map, status bars and navigation through this one object.
    /// </summary>
    public class MainPage : ContentPage, ISyncManagerHelper, ICacheManagerHelper, IDrawLinePolygonHelper, IListViewLayoutHelper, IMultiSelectViewHelper {
        /// <summary>
        /// The minimum number of whole hours since the last config load before ReloadConfig fetches
        /// the configuration again.
        /// </summary>
        const int RELOAD_CONFIG_HOURS_PAUSE = 24;
        public OsmMapControl mapControl;
        MainMenuLayout menuLayout;
        Label topStatusLabel;
        StackLayout topStatusLabelL;
        Label topStatusLabel2;
        StackLayout topStatusLabel2L;
        StackLayout bottomMenu;
        MyLabel topStatusLabel3;
        Label bottomStatusBar;
        MyLabel statusBarRight;
        RelativeLayout gpsMessageError;
        StackLayout nearPoiAlert;
        Label nearPoiAlertMessage;
        /// <summary>
        /// The alarm radius, filled as an out value by menuLayout.Build in OnConfigChange.
        /// AlarmNearPoi compares each point's DistanceTo result against it.
        /// </summary>
        double nearPoiDistance;
        PoiSelectorPopupView poiSelectorPopup;
        LayerTile bgMapLayer;
        /// <summary>
        /// The current point layers, one per drawn theme. DoShowPois replaces the list as a whole,
        /// while click handling, zoom visibility and the alarm loop read it, so code that changes
        /// or copies it locks on the list instance.
        /// </summary>
        List<MapLayer> poiLayerList;
        LayerPrimitives gpsLayer;
        LayerPrimitives selectedPoiLayer;
        LayerPrimitives alarmPoiLayer;
        ColorLegendView colorLegend;
        MultiSelectView multiSelectView;
        MyImageButton listViewImage;
        ListViewLayout listViewLayout;

        DataCapturePage dcPage;

        XLabs.Platform.Device.IDisplay display;
        /// <summary>
        /// Half the side of the tap search square, in screen units. It is set in the constructor
        /// from the display and used in OnMapClick.
        /// </summary>
        double deltaPoiSearch;
        double tolleranceInMeters = 50;

        /// <summary>
        /// The time of the last OnConfigChange that got through the rebuild. ReloadConfig compares
        /// it with RELOAD_CONFIG_HOURS_PAUSE.
        /// </summary>
        DateTime loadConfigDateTime = DateTime.Now;
        /// <summary>
        /// Pending top status messages. The StatusMessage setter appends to it and a one-second
        /// timer steps through it on the UI thread.
        /// </summary>
        List<string> statusMessageStack = new List<string>();

        /// <summary>
        /// Lets OnAppearing jump to the GPS position only on the first appearance, and only when no
        /// last position is saved.
        /// </summary>
        bool isFirstTimeShow = true;
        /// <summary>
        /// Debounce clock for zoom changes. Each change restarts it, so the delayed ShowPois in
        /// OnMapZoomChange runs only when no further change came within the last 1.8 seconds.
        /// </summary>
        Stopwatch mapZoomChangeLastTime = new Stopwatch();
        /// <summary>
        /// Throttles the layer visibility pass in OnMapZoomChange to at most one run per 100 ms.
        /// </summary>
        DateTime layerVisibilityLastTime = DateTime.Now;
        /// <summary>
        /// Token source of the running alarm loop; AlarmNearPoiTask creates a new one on start and
        /// cancels it on stop.
        /// </summary>
        CancellationTokenSource cancelTokenSource;

        /// <summary>
        /// Debounce clock for viewport changes. OnViewportChange restarts it, and the delayed sync
        /// fires only if more than 4 seconds have passed since the last restart.
        /// </summary>
        Stopwatch stopwatch;

        /// <summary>
        /// Maps a point id to the time its alarm last fired, so a point that stays in range does
        /// not alarm again within AlarmChangeTime minutes.
        /// </summary>
        Dictionary<string, DateTime> alarmIdDataTimeDictionary;

        StackLayout bottomTrackingLayout;
        IxveTix.Pages.DataCaptureFrontContainer dataCaptureFrontContainer;

        /// <summary>
        /// Set when the GPS button is pressed without a valid fix. The next valid position update
        /// then centers the map and clears the flag.
        /// </summary>
        bool isNeedMoveToGps;
        /// <summary>
        /// Space taken from the bottom of the map control's height. It is nonzero only while the
        /// front data capture form is active and the map chrome is visible.
        /// </summary>
        double bottomMarginMap;
        /// <summary>
        /// Bottom menu height plus tracking bar height plus 10, computed in OnConfigChange and
        /// handed to the front form container.
        /// </summary>
        double bottomMargin;

        MyLabel gpsInfoBar;

        /// <summary>
        /// True while ShowPoisStarter is draining the queue. Further requests then only cancel the
        /// running pass and leave their box in the queue.
        /// </summary>
        bool isDoShowPoisActive;
        /// <summary>
        /// Viewport boxes requested since the last draw. Only the most recent one is drawn and the
        /// others are dropped.
        /// </summary>
        List<GeoCoordinateBox> showPoisPool = new List<GeoCoordinateBox>();
        /// <summary>
        /// Cancels the DoShowPois pass that is currently in flight.
        /// </summary>
        CancellationTokenSource showPoisCancellationToken;

        CompassView compassView;

        /// <summary>
        /// The constructor builds the controls, schedules map setup and derives the tap search size
        /// from the device display.
        /// </summary>
        public MainPage() {
            PageHelper.SetupAreaPage(this);
            this.stopwatch = new Stopwatch();
            alarmIdDataTimeDictionary = new Dictionary<string, DateTime>();

            // BuildLayout must run before InitMap, because InitMap's timer reads mapControl and
            // the other controls it creates.
            BuildLayout();
            InitMap();
            Utils.CheckCrash(this);
            display = DependencyService.Get<XLabs.Platform.Device.IDevice>().Display;
            this.deltaPoiSearch = 12 * Math.Max(display.Height, display.Width) / 200;
            // The value kept is the display helper's size for 0.08 inches, so the tap search
            // square is 0.16 inches wide.
            this.deltaPoiSearch = display.WidthRequestInInches(0.08);
        }

        /// <summary>
        /// Polls once a second until the native map view reports it is loaded. Each retry calls
        /// InitMap again to schedule a new one-shot timer and returns false to end the current one,
        /// so only one timer is pending at a time.
        /// </summary>
        void InitMap() {
            Utils.StartTimer(new TimeSpan(0, 0, 1), () => {
                if (!this.mapControl.IsNativeLoaded) {
                    InitMap();
                    return false;
                }

                // Subscribed only after the native map exists, because ShowGpsImage adds a layer
                // to mapControl.Map and returns early while it is null.
                Geolocator.Instance.PositionChanged += OnGpsPositionChanged;

                // Fallback center and zoom, used when no position has been saved.
                GeoCoordinate mapCenter = new GeoCoordinate(55.4037560, 10.4023700);
                float zoom = 16;
                // SaveMapState writes LastPosition as latitude&longitude&zoom. For example
                // "12.5&-3.25&14" gives the center 12.5, -3.25 and zoom 14. Both sides use the
                // current culture, so the parse matches the format written on the same device.
                string lastpos = GlobalStorage.Settings.LastPosition;
                if (lastpos != null) {
                    string[] posArr = lastpos.Split('&');
                    mapCenter = new GeoCoordinate(double.Parse(posArr[0]), double.Parse(posArr[1]));
                    zoom = float.Parse(posArr[2]);
                }
                // An empty map is assigned before the event handlers are wired, so every handler
                // finds a map to work on.
                var map = new OsmSharp.UI.Map.Map();
                this.mapControl.Map = map;
                this.mapControl.MapCenter = mapCenter;
                this.mapControl.MapZoom = zoom;
                this.mapControl.MapControlExtention.OnViewportChange += OnViewportChange;
                this.mapControl.MapControlExtention.OnMapZoomChange += OnMapZoomChange;
                this.mapControl.MapControlExtention.OnMapClick += OnMapClick;
                this.mapControl.MapControlExtention.OnMapRenderError += OnMapRenderError;


                // The selection highlight layer is created once here and kept for the page's
                // lifetime. OnConfigChange and DoShowPois add it again so it stays above the point
                // layers.
                selectedPoiLayer = new OsmSharp.UI.Map.Layers.LayerPrimitives(new OsmSharp.Math.Geo.Projections.WebMercator());
                this.mapControl.Map.AddLayer(selectedPoiLayer);

                // Sync starts with this page as its helper, and every finished sync triggers a
                // point redraw through OnSyncDone.
                SyncManager.Instance.Start(this);
                SyncManager.Instance.OnSyncDone += OnSyncDone;

                // Without a stored configuration the user has to log in first. Otherwise the
                // configuration is fetched again in the background and applied by OnConfigChange
                // in the LoadConfig callback.
                if (GlobalStorage.Config == null) {
                    ShowLogin();    // Login Page
                } else {
                    LoadConfig();

                }

                // Update Statubar
                Geolocator.Instance.PositionChanged += (sender, e) =>
                    Device.BeginInvokeOnMainThread(() => UpdateStatusbar());

                // Returning false ends this timer after a single run.
                return false;
            });
        }

        /// <summary>
        /// Render errors are only written to the app log and are never shown to the user.
        /// </summary>
        void OnMapRenderError(object sender, MapRenderErrorEventArgs e) {
            (Application.Current as DaldaDex.App).SaveLog(e.Error);
        }

        /// <summary>
        /// Reloads the map icons, passing statusBarRight for status text, then redraws the current
        /// viewport. Because the method is async void, OnConfigChange continues rebuilding the map
        /// while the icons load.
        /// </summary>
        async void RefreshMapIcons() {
            await MapIconHelper.Instance.LoadIcons(statusBarRight);

            RefreshView();

            // When the front data capture form is open, its container gets the current taskbar
            // height again and the menu is raised above it.
            if (dataCaptureFrontContainer.IsFrontPageActive) {
                MainThread.BeginInvokeOnMainThread(() => {
                    // Taskbar height is the bottom menu height plus 10 plus the tracking bar's
                    // laid-out height; a 60 menu and a 40 tracking bar give 110.
                    double taskbarHeight = bottomMenu.HeightRequest + 10 + bottomTrackingLayout.Height;
                    dataCaptureFrontContainer.ConfigurationChanged(taskbarHeight);
                    MainLayout.RaiseChild(menuLayout);
                });
            }
        }

        /// <summary>
        /// Sync writes into the local database, so the points for the current box are queried and
        /// drawn again.
        /// </summary>
        void OnSyncDone(object sender, EventArgs e) {
            ShowPois();
        }

        /// <summary>
        /// Handles a tap in one of three ways. Get-info mode opens an external info page for the
        /// tapped coordinate. With the map chrome hidden, taps are ignored. Otherwise the point
        /// layers are searched in a small box around the tap.
        /// </summary>
        void OnMapClick(object sender, CoordinateEventArgs e) {
            try {
                if (this.menuLayout.State.IsGetInfo) {
                    // The Lyrs attribute of the background theme names the layers for the info
                    // request. Coordinates and zoom are formatted with Utils.EnCulture, so the
                    // request text does not depend on the device culture.
                    string bgShowName = GlobalStorage.Config.GetBgMapThemeSelected().Attribute("Lyrs").Value;
                    string gis4GetInfoUrl = "http://wms1.mapinfo.example/info.aspx?uid=" + GlobalStorage.Settings.G4MLogin + "&x=" + e.Postion.Longitude.ToString(Utils.EnCulture) + "&y=" + e.Postion.Latitude.ToString(Utils.EnCulture) + "&lyrs=" + bgShowName + "&z=" + mapControl.MapZoom.ToString(Utils.EnCulture);
                    DependencyService.Get<IURILauncher>().OpenUrl(gis4GetInfoUrl);
                    // Get-info mode lasts for one tap and is reset as soon as that tap is handled.
                    this.menuLayout.State.IsGetInfo = false;
                    return;
                } else if (IsVisibleNotMapControls) {
                    // Outside multi-edit, a new tap hides the previous popup and drops its
                    // highlight. In multi-edit, earlier selections stay highlighted.
                    if (this.poiSelectorPopup != null && !this.menuLayout.State.IsMultiEdit) {
                        this.poiSelectorPopup.Hide();
                        selectedPoiLayer.Clear();
                    }

                    // The square extends deltaPoiSearch on each side of the tap in screen units. A
                    // tap at (200, 300) with delta 10 gives corners (190, 310) and (210, 290),
                    // which are then converted to geographic coordinates for the box.
                    PointF2D topLeftScreen = new PointF2D(e.PointScreen[0] - deltaPoiSearch, e.PointScreen[1] + deltaPoiSearch);
                    PointF2D bottomRightScreen = new PointF2D(e.PointScreen[0] + deltaPoiSearch, e.PointScreen[1] - deltaPoiSearch);
                    GeoCoordinateBox boxClicked = new GeoCoordinateBox(mapControl.MapControlExtention.ScreenPointToGeo(topLeftScreen), mapControl.MapControlExtention.ScreenPointToGeo(bottomRightScreen));
                    List<Poi> poisClicked = new List<Poi>();
                    // poiLayerList stays null until the first DoShowPois pass completes, so taps
                    // before that find nothing.
                    if (this.poiLayerList != null) {
                        foreach (MapLayer poiLayer in this.poiLayerList) {
                            poisClicked.AddRange(poiLayer.GetPoiClicked(boxClicked));
                        }
                    }
                    // Zero hits end the tap, one hit opens data capture directly, and several hits
                    // show a selector popup at the tap position.
                    if (poisClicked.Count == 0) {
                        return;
                    } else if (poisClicked.Count == 1) {
                        ShowDataCapture(poisClicked[0]);
                        return;
                    } else if (poisClicked.Count > 0) {
                        // A new popup replaces the field each time, so the next tap hides this
                        // one.
                        this.poiSelectorPopup = new PoiSelectorPopupView(poisClicked, MainLayout, e.PointScreen);
                        // A chosen point is drawn on the selection layer with a clone of its
                        // symbol at three times the width and an icon scale of 1.5; a width of 2
                        // becomes 6. A null choice only clears the highlight, and outside
                        // multi-edit earlier highlights are cleared first.
                        this.poiSelectorPopup.OnSelect += (object o, Poi arg) => {
                            if (arg != null) {
                                if (!this.menuLayout.State.IsMultiEdit) {
                                    selectedPoiLayer.Clear();
                                }
                                CSymbol symbol = arg.Color.Clone();
                                symbol.Width *= 3;
                                symbol.IconScale = 1.5f;
                                arg.AddToMap(selectedPoiLayer, symbol);
                            } else {
                                if (!this.menuLayout.State.IsMultiEdit) {
                                    selectedPoiLayer.Clear();
                                }
                            }
                        };
                        // A pre-selection opens the data capture page for that point, which goes
                        // through the same multi-edit checks as a single hit.
                        this.poiSelectorPopup.OnPreSelect += (object o, Poi arg) => {
                            if (arg != null) {
                                ShowDataCapture(arg);
                            }
                        };
                        this.poiSelectorPopup.Show();
                    }
                }
            } catch (Exception ex) {
                string msg = ex.Message;
            }
        }
        
        /// <summary>
        /// Narrows a list of tapped points per theme by distance from the tap, scaled to the
        /// current viewport and screen.
        /// </summary>
        List<Poi> FilterPoisForSelector(List<Poi> inList, GeoCoordinate tap, PointF2D screenPoint) {
            List<Poi> outList = new List<Poi>();

            if (inList.Count == 1) {
                return inList;
            }

            List<string> themeList = new List<string>();
            foreach (Poi p in inList) {
                if (!themeList.Contains(p.Theme)) {
                    themeList.Add(p.Theme);
                }
            }

            GeoCoordinateBox box = this.mapControl.CurrentViewPort;
            double tolleranceKoeff = box.BottomLeft.DistanceReal(box.TopRight).Value / 50;

            Poi closest = null;
            double tolleranceInMetersCurrent = tolleranceKoeff;
            foreach (string theme in themeList) {
                closest = null;
                foreach (Poi p in inList) {
                    closest = null;
                    tolleranceInMetersCurrent = tolleranceKoeff;

                    if (p.Theme != theme) {
                        continue;
                    }

                    if (p is Polygon) {
                        closest = p;
                    } else {
                        if (p is Line) {
                            tolleranceInMetersCurrent *= 5;
                        }
                        GeoCoordinate poiCenter = p.GetEnvelope().Center;
                        double distance = tap.DistanceReal(poiCenter).Value;
                        if (distance < tolleranceInMetersCurrent) {
                            if (closest == null) {
                                closest = p;
                            }
                            tolleranceInMetersCurrent = distance;
                            closest = p;
                        }
                    }


                    if (closest != null) {
                        outList.Add(closest);
                    }
                }

                for (int i = inList.Count; i > 0; i--) {
                    Poi p = inList[i - 1];
                    if (p.Theme == theme) {
                        inList.Remove(p);
                    }
                }
            }

            int pixelsCoord = 12;
            if (DeviceInfo.Platform == DevicePlatform.Android) {
                XLabs.Platform.Device.IDisplay display = DependencyService.Get<XLabs.Platform.Device.IDevice>().Display;
                pixelsCoord = (int)(pixelsCoord * display.Width / 350.0F);
            }
            GeoCoordinate geoCoordRight = mapControl.MapControlExtention.ScreenPointToGeo(new PointF2D(screenPoint[0] + pixelsCoord, screenPoint[1]));
            tolleranceInMeters = tap.DistanceReal(geoCoordRight).Value; // in meters

            GeoCoordinate tapCoord = tap;
            foreach (Poi p in inList) {
                if (p is Polygon) {
                    outList.Add(p);
                } else if (p is Line) {
                    outList.Add(p);
                } else {
                    GeoCoordinate poiCenter = p.GetEnvelope().Center;
                    double distance = tapCoord.DistanceReal(poiCenter).Value;
                    if (distance < tolleranceInMeters) {
                        outList.Add(p);
                    }
                }
            }

            return outList;
        }

        /// <summary>
        /// Applies the current configuration to the whole page: menu, list view, background tile
        /// layer, status bar, overlay layers and front form. The point redraw and sync are
        /// scheduled a second later. Any exception schedules one more attempt after a second with
        /// needOneMoreTry false, so at most two attempts run per call.
        /// </summary>
        public void OnConfigChange(bool showWelcomeMsg = false, bool needOneMoreTry = true) {
            Configuration config = GlobalStorage.Config;
            if (config == null) {
                return;
            }
            try {
                // Not awaited: icon loading runs on while the map below is rebuilt.
                RefreshMapIcons();

                // Rebuilding the menu also returns the alarm distance from the configuration.
                this.menuLayout.Build(this.nearPoiAlertMessage, out this.nearPoiDistance);

                // Map.Clear drops every layer, so the list view adds its layer after it, selection,
                // GPS and alarm layers are re-added below and point layers are rebuilt by ShowPois.
                mapControl.Map.Clear();

                // The list view exists only when the configuration defines one, and its button and
                // active flag follow that.
                if (config.IsListViewExist()) {
                    this.listViewLayout.Init();
                    this.listViewLayout.Refresh(false);
                    this.listViewImage.IsVisible = true;
                    this.listViewLayout.IsActive = true;
                } else {
                    this.listViewImage.IsVisible = false;
                    this.listViewLayout.IsActive = false;
                }

                XElement bgMapConfig = config.GetBgMapThemeSelected();

                // A configuration without a selected background theme cannot show a map, so the
                // user is sent back to login after the alert. The continuation is marshalled to
                // the main thread before it navigates.
                if (bgMapConfig == null) {
                    DisplayAlert(StringResource.appTitle, StringResource.configWithoutMapTheme, StringResource.ok).ContinueWith((r) => {
                        Device.BeginInvokeOnMainThread(() => ShowLogin());
                    });

                    return;
                }

                // The previous tile layer is removed before a new one replaces the field.
                if (bgMapLayer != null) {
                    mapControl.Map.RemoveLayer(bgMapLayer);
                }

                // Bg Map
                string tileServerUrl = bgMapConfig.Attribute("URL").Value;
                // For themes whose Type is not "Params", the layer name and the tile placeholders
                // are appended to the base address. A base ending in "lyrs=" with Lyrs "road" ends
                // up as "lyrs=road&x={x}&y={y}&z={z}". "Params" themes use the address as given.
                if (bgMapConfig.Attribute("Type").Value != "Params") {
                    tileServerUrl = tileServerUrl + bgMapConfig.Attribute("Lyrs").Value + "&x={x}&y={y}&z={z}";
                }

                // The cache folder is named after the theme's Lyrs value, so each background theme
                // caches its tiles separately.
                bgMapLayer = new OsmSharp.UI.Map.Layers.LayerTile(tileServerUrl, 100) { CacheFolder = bgMapConfig.Attribute("Lyrs").Value };
                // Inserting at index 0 puts the tiles beneath every other layer.
                this.mapControl.Map.InsertLayer(0, bgMapLayer);
                // Assigning the current zoom to itself runs the MapZoom setter again after the
                // background swap.
                this.mapControl.MapZoom = this.mapControl.MapZoom;

                // Statusbar
                if (GlobalStorage.Settings.ShowStatusbar) {
                    this.bottomStatusBar.IsVisible = true;
                    // The first status bar update runs once, a second later, after the rest of the
                    // rebuild.
                    Utils.StartTimer(TimeSpan.FromSeconds(1), () => {
                        UpdateStatusbar();
                        return false;
                    });
                } else {
                    this.bottomStatusBar.IsVisible = false;
                }


                // Clear
                if (this.poiLayerList != null) {
                    // Cleared under its lock, because the alarm loop copies the list under the
                    // same lock.
                    lock (this.poiLayerList) {
                        this.poiLayerList.Clear();
                    }
                }
                // After Map.Clear the layers are added back in this order: selection first, then
                // the GPS and alarm layers if they already exist. Point layers come later from
                // ShowPois, and DoShowPois moves the selection layer back to the top.
                this.mapControl.Map.AddLayer(this.selectedPoiLayer);
                if (this.gpsLayer != null) {
                    this.mapControl.Map.AddLayer(this.gpsLayer);
                }
                if (this.alarmPoiLayer != null) {
                    this.mapControl.Map.AddLayer(this.alarmPoiLayer);
                }


                // Refresh
                config.ReloadColorDictionary();
                config.CleanSqlFilterDictionary();
                // The point redraw, a full sync with the ViewPort cleared first, and the legend
                // refresh run once, a second after the new layers and controls are in place.
                Utils.StartTimer(TimeSpan.FromSeconds(1), () => {
                    ShowPois();

                    // Sync
                    SyncManager.Instance.ViewPort = null;
                    SyncManager.Instance.DoSync(false);

                    // Color Legend
                    colorLegend.Refresh();
                    return false;
                });

                // Welcome Message
                if (showWelcomeMsg) {
                    Utils.StartTimer(TimeSpan.FromSeconds(1), () => {
                        // The root Message attribute may contain literal backslash-r and
                        // backslash-n pairs, which are turned into real line breaks; "Hi\nThere"
                        // shows on two lines. An empty message shows no alert.
                        var message = GlobalStorage.Config.GetRoot().Attribute("Message");
                        if (message != null) {
                            var value = message.Value.Replace("\\r", "\r").Replace("\\n", "\n");
                            if (!string.IsNullOrEmpty(value)) {
                                DisplayAlert(StringResource.appTitle, value, StringResource.ok);
                            }
                        }
                        return false;
                    });
                }

                // Stamped only when the rebuild got this far without throwing, so a failed attempt
                // does not delay ReloadConfig.
                loadConfigDateTime = DateTime.Now;

                // Tracking
                bool showTracking = GlobalStorage.Config != null && GlobalStorage.Config.GetThemeVisibleWithTracking() != null;
                // The tracking bar is shown only when the configuration has a theme visible with
                // tracking.
                this.bottomTrackingLayout.IsVisible = showTracking;

                // FP Taskbar
                this.bottomMargin = this.bottomMenu.HeightRequest + this.bottomTrackingLayout.Height + 10;
                this.dataCaptureFrontContainer.ConfigurationChanged(bottomMargin);
                // Keeps the main menu above the front form container, which may have been rebuilt.
                MainLayout.RaiseChild(menuLayout);
                
                // After 100 ms the container has a measured height. While the front form is
                // active, the map is then shortened by that height plus bottomMargin, and
                // ForceLayout re-evaluates the map's height constraint.
                Utils.StartTimer(TimeSpan.FromMilliseconds(100, 0), () => {
                    // Make map center check button visible
                    if (this.dataCaptureFrontContainer.IsFrontPageActive) {
                        this.bottomMarginMap = this.dataCaptureFrontContainer.Height + this.bottomMargin;
                    } else {
                        this.bottomMarginMap = 0;
                    }

                    // Adopt to be changed MapControl
                    MainLayout.ForceLayout();

                    return false;
                });
            } catch {
                // Only the first failure schedules a retry; the retry passes needOneMoreTry false.
                if (needOneMoreTry) {
                    Utils.StartTimer(TimeSpan.FromSeconds(1), () => {
                        this.OnConfigChange(showWelcomeMsg, needOneMoreTry: false);
                        return false;
                    });
                }
            }
        }

        /// <summary>
        /// Shows the terms and records acceptance in settings once the alert closes.
        /// </summary>
        public async void ShowPolicyDialog() {
            await this.DisplayAlert(StringResource.appTitle, StringResource.termsText, "Accept");
            GlobalStorage.Settings.IsAccepted = true;
            GlobalStorage.SaveSettings();
        }

        /// <summary>
        /// Builds the bottom status line from spans. It shows the list count when the list view is
        /// active, half the viewport diagonal in km, the selected theme title, GPS accuracy and the
        /// tracking state. Any exception leaves the previous text in place.
        /// </summary>
        public void UpdateStatusbar() {
            try {
                if (GlobalStorage.Config != null) {
                    string gdbTitle = GlobalStorage.Config.GetGDropBoxThemeSelected().Attribute("Title").Value;
                    string distStr = "";
                    GeoCoordinateBox box = this.mapControl.CurrentViewPort;
                    if (box != null) {
                        // Half the distance between the box corners, in km with three decimals; a
                        // 3000 m diagonal shows "1.500km".
                        distStr = (box.BottomLeft.DistanceReal(box.TopRight).Value / 2 / 1000).ToString("0.000km", Utils.EnCulture);
                    }

                    FormattedString msg = new FormattedString();

                    if (listViewLayout.IsActive) {
                        msg.Spans.Add(new Span { Text = "List: " + listViewLayout.GetItemsCount().ToString() + " | " +  distStr + " | " + gdbTitle });
                    } else {
                        msg.Spans.Add(new Span { Text = distStr + " | " + gdbTitle });
                    }

                    // Accuracy
                    if (Geolocator.Instance.LastKnowPosition != null && Geolocator.Instance.LastKnowPosition.IsValid) {
                        if (Geolocator.Instance.LastKnowPosition.AccuracyString != null) {
                            msg.Spans.Add(new Span { Text = " | " });
                            msg.Spans.Add(new Span { Text = string.Format(StringResource.dcAccuracy, Geolocator.Instance.LastKnowPosition.AccuracyString), TextColor = Color.FromHex("85C1E9") });
                        } else {
                            double? accuracy = Geolocator.Instance.LastKnowPosition.Accuracy;
                            if (accuracy != null) {
                                msg.Spans.Add(new Span { Text = " | " + string.Format(StringResource.dcAccuracy, ((double)accuracy).ToString("0.00"))});
                            }
                        }
                    }

                    // Tracking
                    if (this.menuLayout.State.IsTrackingOn) {
                        msg.Spans.Add(new Span { Text = " | " + StringResource.menuTracking });
                    }

                    this.bottomStatusBar.FormattedText = msg;
                }
            } catch (Exception ex) {
                string msg = ex.Message;
            }
        }

        /// <summary>
        /// Creates every control inside a RelativeLayout whose constraints are lambdas evaluated at
        /// layout time. Fields read inside them, such as bottomMarginMap, therefore take effect at
        /// the next layout pass. Children added later draw over earlier ones, so the map is at the
        /// bottom and the menu, GPS error and alarm box are near the top.
        /// </summary>
        void BuildLayout() {
            RelativeLayout content = new RelativeLayout {
                BackgroundColor = Colors.White
            };

            //
            // Map Control
            //
            this.mapControl = new OsmMapControl {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // The map fills the page width and the page height minus bottomMarginMap.
            content.Children.Add(this.mapControl,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                Constraint.RelativeToParent((parent) => { return parent.Height - this.bottomMarginMap; })
            );

            // Copyright
            var copyRightNoticeLabel = new Label { Text = "© 2017 HERE", TextColor = Colors.Black, FontSize = 12 };
            // The label sits 5 units from the right edge and 20 above the bottom menu and status
            // bar.
            content.Children.Add(copyRightNoticeLabel, Constraint.RelativeToParent((p) => {
                return p.Width - (copyRightNoticeLabel.Width + 5);
            }), Constraint.RelativeToParent((p) => {
                return p.Height - this.bottomMenu.Height - this.bottomStatusBar.Height - 20;
            }));

            //
            // Map Control - Center
            //
            Image centerImg = new Image();
            centerImg.HeightRequest = 20;
            centerImg.WidthRequest = 20;
            centerImg.Source = "center.png";
            centerImg.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(OnCenterImageClick), CommandParameter = centerImg });
            // The center marker sits in the middle of the map area, above bottomMarginMap. Tapping
            // it runs the tap logic at the map center.
            content.Children.Add(centerImg,
                Constraint.RelativeToParent((p) => { return (p.Width - centerImg.Width) / 2; }),
                Constraint.RelativeToParent((p) => { return (p.Height - this.bottomMarginMap - centerImg.Height) / 2; })
            );

            //
            // Bottom Menu
            //
            this.listViewImage = new MyImageButton("icon_list.png", "icon_list.png") {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30,
                IsVisible = false
            };
            // Hidden until a configuration with a list view makes it visible.
            this.listViewImage.OnClick += (v) => {
                listViewLayout.ListViewChangeVisibility();
            };
            var syncImg = new MyImageButton("icon_sync.png", "icon_sync_s.png") {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30
            };
            syncImg.OnClick += OnMenuSyncClick;

            var gpsImg = new MyImageButton("icon_gps.png", "icon_gps_s.png") {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30
            };
            gpsImg.OnClick += OnMenuGpsClick;

            var mapImg = new MyImageButton("icon_map.png", "icon_map_s.png") {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30
            };
            mapImg.OnClick += OnMenuMapClick;

            var poiImg = new MyImageButton("icon_pin.png", "icon_pin_s.png") {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30
            };
            poiImg.OnClick += OnMenuPoiClick;

            var showImg = new MyImageButton("icon_menu.png", "icon_menu_s.png") {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30
            };
            showImg.OnClick += OnMenuShowClick;

            this.bottomMenu = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 60,
                BackgroundColor = UIConst.BlackColor,
                Children = { listViewImage, syncImg, gpsImg, mapImg, poiImg, showImg }
            };

            // The bottom menu spans the page width at the bottom. It is positioned from
            // HeightRequest (60), so its place is known before it is measured.
            content.Children.Add(this.bottomMenu,
                Constraint.Constant(0),
                Constraint.RelativeToParent((parent) => {
                    return parent.Height - this.bottomMenu.HeightRequest;
                }),
                Constraint.RelativeToParent((parent) => {
                    return parent.Width;
                })
            );

            //
            // Top Line
            // 

            // Status
            topStatusLabel = new MyLabel {
                TextColor = Colors.White,
                FontSize = 14,
                HeightRequest = 30,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // Top status pill, hidden until StatusMessage shows text.
            this.topStatusLabelL = new StackLayout {
                HeightRequest = 30,
                IsVisible = false,
                Padding = new Thickness(10, 0, 10, 0),
                Children = { topStatusLabel }
            };
            // Rounded
            this.topStatusLabelL.Effects.Add(new BgTransparentRoundEffect());

            topStatusLabel2 = new MyLabel {
                TextColor = Colors.White,
                FontSize = 14,
                HeightRequest = 30,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            this.topStatusLabel2L = new StackLayout {
                HeightRequest = 30,
                IsVisible = false,
                Padding = new Thickness(10, 0, 10, 0),
                Children = { topStatusLabel2 }
            };
            // Rounded
            this.topStatusLabel2L.Effects.Add(new BgTransparentRoundEffect());

            topStatusLabel3 = new MyLabel {
                TextColor = Colors.Black,
                FontSize = 14,
                HeightRequest = 30,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(10, 0, 10, 0),
                BackgroundColor = Color.FromHex("#77FFD800"),
                IsVisible = false,
            };

            // Bottom Statusbar
            bottomStatusBar = new MyLabel {
                TextColor = Colors.White,
                FontSize = 14,
                HeightRequest = 30,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            statusBarRight = new MyLabel {
                TextColor = Colors.White,
                FontSize = 14,
                HeightRequest = 30,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            };

            var bottomStatusBarL = new StackLayout {
                HeightRequest = 30,
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.FromHex("#99111111"),
                Padding = new Thickness(10, 0, 10, 0),
                Children = { bottomStatusBar, statusBarRight }
            };
            // The status bar sits directly above the bottom menu: on an 800 high page, y = 800 -
            // 60 - 30 = 710.
            content.Children.Add(bottomStatusBarL,
                Constraint.Constant(0),
                Constraint.RelativeToParent((p) => {
                    return p.Height - this.bottomMenu.HeightRequest - bottomStatusBarL.HeightRequest;
                }),
                Constraint.RelativeToParent((p) => {
                    return p.Width;
                })
            );

            // GPS Info Bar
            this.gpsInfoBar = new MyLabel {
                TextColor = Colors.White,
                FontSize = 14,
                HeightRequest = 30,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#99111111"),
                IsVisible = false
            };

            // The GPS info bar sits 30 above the status bar; on an 800 high page, y = 800 - 60 -
            // 30 - 30 = 680.
            content.Children.Add(this.gpsInfoBar,
                Constraint.Constant(0),
                Constraint.RelativeToParent((p) => {
                    return p.Height - this.bottomMenu.HeightRequest - bottomStatusBarL.HeightRequest - 30;
                }),
                Constraint.RelativeToParent((p) => {
                    return p.Width;
                })
            );

            // Tracking
            var showTracking = GlobalStorage.Config != null && GlobalStorage.Config.GetThemeVisibleWithTracking() != null;
            var trackingButton = new MyButton {
                Text = StringResource.trackingStart,
                TextColor = Colors.White,
                BackgroundColor = UIConst.InActiveColor,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 30
            };

            // Children[0] must stay the label and Children[1] the button, because
            // UpdateBottomTrackingBar casts by index.
            bottomTrackingLayout = new StackLayout {
                IsVisible = showTracking,
                BackgroundColor = Color.FromHex("#99111111"),
                HeightRequest = 40,
                Spacing = 8,
                Padding = new Thickness(10, 0, 10, 0),
                Orientation = StackOrientation.Horizontal,
                Children = {
                    new MyLabel {
                        Text = StringResource.trackingStoppedLabel,
                        TextColor = Colors.White,
                        FontSize = 14,
                        HeightRequest = 30,
                        VerticalTextAlignment = TextAlignment.Center,
                        MaxLines = 1,
                        LineBreakMode = LineBreakMode.NoWrap,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Start
                    },
                    trackingButton
                }
            };

            trackingButton.Clicked += ToggleTrackingMode;

            content.Children.Add(this.bottomTrackingLayout,
                Constraint.Constant(0),
                Constraint.RelativeToParent((p) => {
                    // The tracking bar sits above the status bar: on an 800 high page, y = 800 -
                    // 60 - 30 - 40 = 670.
                    return p.Height - bottomMenu.HeightRequest - bottomStatusBarL.HeightRequest - bottomTrackingLayout.HeightRequest;
                }),
                Constraint.RelativeToParent((p) => {
                    return p.Width;
                })
            );

            //
            // ListView
            //
            this.listViewLayout = new ListViewLayout(this, this, content);

            content.Children.Add(this.topStatusLabelL, 
                Constraint.Constant(10),
                Constraint.Constant(50)
            );

            content.Children.Add(this.topStatusLabel2L,
                Constraint.RelativeToParent((p) => {
                    // Right-aligned with a 10 margin, using the second label's WidthRequest.
                    return p.Width - topStatusLabel2.WidthRequest - 10;
                }),
                Constraint.Constant(50)
            );

            content.Children.Add(this.topStatusLabel3,
                Constraint.Constant(10),
                Constraint.Constant(50 + topStatusLabel3.HeightRequest + 5)
            );

            //
            // ColorLegend
            //
            this.colorLegend = new ColorLegendView();
            // Menu state follows the legend's own visibility changes, as well as toggles from the
            // menu.
            this.colorLegend.OnVisibleChange += (object o, EventArgs arg) => {
                this.menuLayout.State.IsColorLegendOn = this.colorLegend.IsVisible;
            };
            content.Children.Add(this.colorLegend, Constraint.RelativeToParent((p) => {
                return p.Width - this.colorLegend.Width;
            }), Constraint.RelativeToParent((p) => {
                return (p.Height - this.colorLegend.Height) / 2;
            }));

            //
            // MultiSelectView
            //
            this.multiSelectView = new MultiSelectView(this, this);
            this.multiSelectView.IsVisible = false;
            content.Children.Add(this.multiSelectView, Constraint.Constant(25), Constraint.Constant(45));

            // Navigation
            Image zoominImg = new Image();
            zoominImg.HeightRequest = 40;
            zoominImg.WidthRequest = 40;
            zoominImg.Source = "zoomin.png";
            zoominImg.GestureRecognizers.Add(new TapGestureRecognizer() {
                Command = new Command(() => {
                    // The zoom buttons snap to whole levels: 15.6 rounds to 16 and then becomes 17
                    // for zoom in or 15 for zoom out. Points are redrawn right away.
                    this.mapControl.MapZoom = (int)Math.Round(this.mapControl.MapZoom) + 1;
                    this.ShowPois();
                })
            });

            Image zoomoutImg = new Image();
            zoomoutImg.HeightRequest = 40;
            zoomoutImg.WidthRequest = 40;
            zoomoutImg.Source = "zoomout.png";
            zoomoutImg.GestureRecognizers.Add(new TapGestureRecognizer() {
                Command = new Command(() => {
                    this.mapControl.MapZoom = (int)Math.Round(this.mapControl.MapZoom) - 1;
                    this.ShowPois();
                })
            });

            content.Children.Add(zoominImg,
                Constraint.RelativeToParent(p => {
                    return p.Width - zoominImg.WidthRequest - 10;
                }), Constraint.Constant(100)
            );

            content.Children.Add(zoomoutImg,
                Constraint.RelativeToParent(p => {
                    // Both buttons use the zoom-in width for x; zoom-out sits 2 below zoom-in at y
                    // = 100 + 40 + 2 = 142.
                    return p.Width - zoominImg.WidthRequest - 10;
                }), Constraint.Constant(100 + zoominImg.HeightRequest + 2)
            );

            compassView = new CompassView();
            content.Children.Add(compassView,
                Constraint.RelativeToParent(p => {
                    return p.Width - compassView.WidthRequest - 10;
                }), Constraint.Constant(10)
            );


            // Frond Form Data Capture - Create as NotVisible 
            this.dataCaptureFrontContainer = new DataCaptureFrontContainer(this);
            // Changes from the front form go through OnDataCaptureFrontPoiChanged, which also
            // saves tracking data.
            this.dataCaptureFrontContainer.OnPoiChanged += OnDataCaptureFrontPoiChanged;


            //
            // Main Menu
            //   
            this.menuLayout = new MainMenuLayout();
            this.menuLayout.OnMenuItemSelect += OnMenuItemSelect;

            this.menuLayout.IsVisible = false;
            this.menuLayout.WidthRequest = 350;
            // The menu is right-aligned and sits above the bottom menu. Its height is its measured
            // height, capped at the space above the bottom menu, and y is clamped at 0. On an 800
            // page with a 60 menu bar and a menu 900 high, y = 800 - 900 - 60 < 0 becomes 0 and
            // the height is 740.
            content.Children.Add(this.menuLayout,
                Constraint.RelativeToParent((p) => {
                    return p.Width - this.menuLayout.Width;
                }),
                Constraint.RelativeToParent((p) => {
                    double y = p.Height - Utils.GetControlSize(this.menuLayout).Height - this.bottomMenu.HeightRequest;
                    if (y > 0) {
                        return y;
                    }
                    return 0;
                }),
                null,
                Constraint.RelativeToParent((p) => {
                    double menuHeight = Utils.GetControlSize(this.menuLayout).Height;
                    if (p.Height - this.bottomMenu.HeightRequest > menuHeight) {
                        return menuHeight;
                    }
                    return p.Height - this.bottomMenu.HeightRequest;
                })
            );


            //
            // Error info student gps is close.
            //    
            this.gpsMessageError = new RelativeLayout {
                IsVisible = false,
                Children = {
                    {new Label{
                            Text = "There is not gps signal. Check the connection",
                            TextColor = Colors.Black,
                            BackgroundColor = Colors.White,
                        }, 
                        Constraint.Constant(0),
                        Constraint.Constant(0),
                        Constraint.RelativeToParent((parent)=>{return parent.Width;})
                    }
                } 
            };
            content.Children.Add(this.gpsMessageError, Constraint.Constant(10), Constraint.Constant(20), Constraint.RelativeToParent((p) => { return p.Width - 20; }));

            //
            // NearPoiAlert
            //
            this.nearPoiAlert = new StackLayout {
                IsVisible = false,
                BackgroundColor = Colors.Red
            };
            this.nearPoiAlertMessage = new MyLabel {
                Text = StringResource.nearPoiAlertMessage,
                TextColor = Colors.Black,
                FontSize = 25,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            var okNearPoi = new Button();
            okNearPoi.Text = StringResource.ok;
            okNearPoi.VerticalOptions = LayoutOptions.EndAndExpand;
            okNearPoi.Clicked += delegate (object o, EventArgs args) {
                this.nearPoiAlert.IsVisible = false;
            };

            this.nearPoiAlert.Children.Add(this.nearPoiAlertMessage);
            this.nearPoiAlert.Children.Add(okNearPoi);

            // The alarm box is 250 wide, centered and 10 from the top, with a height of page
            // height / 3.5 / 1.5; an 840 page gives 160.
            content.Children.Add(this.nearPoiAlert,
                Constraint.RelativeToParent((p) => {
                    return (p.Width - this.nearPoiAlert.Width) / 2;
                }),
                Constraint.RelativeToParent((p) => {
                    return 10;
                }),
                Constraint.RelativeToParent((p) => {
                    return 250;
                }),
                Constraint.RelativeToParent((p) => {
                    return p.Height / 3.5 / 1.5;
                })
            );

            base.Content = content;

            // Sets the tracking label and button text for the current tracking state.
            this.UpdateBottomTrackingBar();

            IxveTix.Pages.GpsSettingsView._currentSettingView = null;
        }

        /// <summary>
        /// Simulates a map tap at the center marker. The geographic point is the map center. The
        /// screen point is the marker's center, or on Android half the native map view's size.
        /// </summary>
        void OnCenterImageClick (object s) {
            var view = s as View;
            var centerCoord = this.MapControlExtention.MapCenter;
            var centerScreen = new PointF2D(view.X + view.Width / 2, view.Y + view.Height / 2);
            if (DeviceInfo.Platform == DevicePlatform.Android) {
                var mapView = (OsmSharp.UI.IMapView)this.MapControlExtention;
                centerScreen = new PointF2D(mapView.CurrentWidth / 2, mapView.CurrentHeight / 2);
            }
            this.OnMapClick(this, new CoordinateEventArgs { Postion = new GeoCoordinate3d(centerCoord), PointScreen = centerScreen});
        }

        /// <summary>
        /// Hides the menu and leaves get-info mode before acting, so only MENU_CLICKFORINFO turns
        /// get-info on again. Exceptions from any action are swallowed.
        /// </summary>
        void OnMenuItemSelect(int menuId) {
            try {
                this.menuLayout.IsVisible = false;
                this.menuLayout.State.IsGetInfo = false;
                switch (menuId) {
                    case MainMenuLayout.MENU_SETTINGS:
                        Navigation.PushAsync(new SettingsPage());
                        break;
                    case MainMenuLayout.MENU_MEASURE:
                        DrawLinePolygonPage drawLinePolygonPage = new DrawLinePolygonPage(this);
                        drawLinePolygonPage.Show(true);
                        break;
                    case MainMenuLayout.MENU_CACHE:
                        Navigation.PushAsync(new OfflineDataManagerPage(this.MapControlExtention.CurrentScreen, this));
                        break;
                    case MainMenuLayout.MENU_SEARCH:
                        Navigation.PushAsync(new SearchPage(this));
                        break;
                    case MainMenuLayout.MENU_HElP:
                        // The help address may be wrapped in CDATA markers inside the attribute
                        // text, and these are stripped before it is opened.
                        string helpUrl = GlobalStorage.Config.GetRoot().Attribute("Helpurl").Value;
                        helpUrl = helpUrl.Replace("<![CDATA[", "").Replace("]]>", "");
                        DependencyService.Get<IURILauncher>().OpenUrl(helpUrl);
                        break;
                    case MainMenuLayout.MENU_CLICKFORINFO:
                        this.menuLayout.State.IsGetInfo = true;
                        break;
                    case MainMenuLayout.MENU_TRACKLOCATION:
                        TrackLocation();
                        break;
                    case MainMenuLayout.MENU_COLORLEGEND:
                        this.colorLegend.IsVisible = !this.colorLegend.IsVisible;
                        this.menuLayout.State.IsColorLegendOn = this.colorLegend.IsVisible;
                        break;
                    case MainMenuLayout.MENU_ALARM:
                        // Turning the alarm off hides the GPS error and clears the alarm icons.
                        // The flag is flipped after the call, so AlarmNearPoiTask receives the new
                        // state.
                        if (this.menuLayout.State.IsAlarmOn) {
                            this.gpsMessageError.IsVisible = false;
                            if (alarmPoiLayer != null) {
                                this.alarmPoiLayer.Clear();
                            }
                        }
                        AlarmNearPoiTask(!this.menuLayout.State.IsAlarmOn);
                        this.menuLayout.State.IsAlarmOn = !this.menuLayout.State.IsAlarmOn;
                        break;
                    case MainMenuLayout.MENU_TRACKING:
                        ToggleTrackingMode(null, null);
                        break;
                    case MainMenuLayout.MENU_MULTIEDIT:
                        // The selection view and multi-edit mode are toggled together.
                        this.multiSelectView.IsVisible = !this.multiSelectView.IsVisible;
                        this.menuLayout.State.IsMultiEdit = !this.menuLayout.State.IsMultiEdit;
                        break;
                    case MainMenuLayout.MENU_CONTACTUS:
                        this.ShowPopupAsync(new ContactUsPage());
                        break;
                    case MainMenuLayout.MENU_ABOUT:
                        Navigation.PushAsync(new OnboardingPage());
                        break;
                    case MainMenuLayout.MENU_GPS_SETTINGS:
                        // The menu is raised again after the settings view is added so that it
                        // stays on top.
                        IxveTix.Pages.GpsSettingsView.Show(this.Content as RelativeLayout);
                        MainLayout.RaiseChild(menuLayout);
                        break;
                }
            } catch (System.Exception) {
            }
        }

        /// <summary>
        /// Starts the alarm loop on a thread-pool task with a fresh token, or cancels the running
        /// one. The loop notices the cancel at its next check, up to 5 seconds later.
        /// </summary>
        void AlarmNearPoiTask(bool start) {
            if (!start) {
                cancelTokenSource.Cancel();
                return;
            }
            cancelTokenSource = new CancellationTokenSource();
            var token = cancelTokenSource.Token;

            Task.Run(() => { AlarmNearPoi(token); }, token);
        }

        void AlarmNearPoi(CancellationToken token) {
            // Runs every 5 seconds on a background thread. Each pass shows or hides the GPS error,
            // copies the layers whose theme has an alert, and fires the icon, optional sound and
            // alert box for each point within nearPoiDistance. A point that leaves the range is
            // forgotten, and once no point is tracked the alarm icons are cleared.
            while (!token.IsCancellationRequested) {

                GeoCoordinate gpsCoordinate = null;
                // Read on each pass, so a change to the sound setting applies from the next cycle.
                var isMultimediaEnabled = GlobalStorage.Settings.AlarmSoundVolume == AlarmSoundVolume.On;
                if (Geolocator.Instance.LastKnowPosition != null) {
                    gpsCoordinate = new GeoCoordinate(Geolocator.Instance.LastKnowPosition.Latitude, Geolocator.Instance.LastKnowPosition.Longitude);
                }

                if (gpsCoordinate == null) {
                    Device.BeginInvokeOnMainThread(() => { this.gpsMessageError.IsVisible = true; });
                } else {
                    Device.BeginInvokeOnMainThread(() => { this.gpsMessageError.IsVisible = false; });
                }

                // The field is read once into a local, because DoShowPois may replace it during
                // the pass.
                var layers = this.poiLayerList;
                if (layers != null && gpsCoordinate != null) {
                    // Get themes wit alert defined, copied under the lock that the layer rebuild
                    // clears the list under
                    List<MapLayer> poiLayerListAlert;
                    lock (layers) {
                        poiLayerListAlert = layers.Where((l) => { return GlobalStorage.Config.IsThemeHasAlert(l.ThemeName); }).ToList();
                    }

                    foreach (MapLayer mapLayer in poiLayerListAlert) {
                        foreach (Poi poi in mapLayer.Pois) {
                            var distance = poi.DistanceTo(gpsCoordinate);
                            var dateTime = DateTime.Now;
                            // On the first pass in range, the time is recorded and the alarm
                            // fires. Later passes skip the point while the last alarm plus
                            // AlarmChangeTime minutes is still after now; otherwise the time is
                            // reset and it fires again. With 10 minutes, an alarm at time t stays
                            // silent until after t + 10 min.
                            if (distance <= nearPoiDistance) {
                                if (!alarmIdDataTimeDictionary.ContainsKey(poi.Id)) {
                                    alarmIdDataTimeDictionary.Add(poi.Id, dateTime);
                                } else if (alarmIdDataTimeDictionary[poi.Id].AddMinutes(GlobalStorage.Settings.AlarmChangeTime) > dateTime) {
                                    continue;
                                }
                                alarmIdDataTimeDictionary[poi.Id] = dateTime;
                                ShowAlarmImage(poi.GetEnvelope().Center);
                                if (isMultimediaEnabled) DependencyService.Get<INearPoiAlarm>().NearPoiMedia();
                                Device.BeginInvokeOnMainThread(() => { this.nearPoiAlert.IsVisible = true; });
                            } else {
                                if (alarmIdDataTimeDictionary.ContainsKey(poi.Id)) {
                                    alarmIdDataTimeDictionary.Remove(poi.Id);
                                }
                                if (alarmIdDataTimeDictionary.Count == 0 && this.alarmPoiLayer != null) {
                                    this.alarmPoiLayer.Clear();
                                }
                            }
                        }
                    }
                }
                // Blocks this background thread for 5 seconds between passes.
                Task.Delay(5000).Wait();
            }
        }

        /// <summary>
        /// Creates the alarm layer on first use and adds one icon per call. Icons accumulate until
        /// the layer is cleared by the alarm loop or the menu.
        /// </summary>
        public void ShowAlarmImage(GeoCoordinate alarmPoiCoord) {
            if (this.alarmPoiLayer == null) {
                this.alarmPoiLayer = new OsmSharp.UI.Map.Layers.LayerPrimitives(new OsmSharp.Math.Geo.Projections.WebMercator());
                this.mapControl.Map.AddLayer(this.alarmPoiLayer);
            }
            byte[] imageData = GlobalStorage.LoadResource("alarm.png");
            this.alarmPoiLayer.AddImage(alarmPoiCoord, imageData);
        }

        /// <summary>
        /// With a list view, the list runs its own sync on a background task. Otherwise SyncManager
        /// is asked for a sync with true. Nothing happens without a configuration.
        /// </summary>
        void OnMenuSyncClick(View v) {
            if (GlobalStorage.Config == null) {
                return;
            }

            if (!GlobalStorage.Config.IsListViewExist()) {
                SyncManager.Instance.DoSync(true);
            } else {
                Task.Run(() => {
                    this.listViewLayout.DoSync();
                });
            }
        }

        /// <summary>
        /// Lets helper callers trigger the same sync as the menu button.
        /// </summary>
        public void MakeSync() {
            OnMenuSyncClick(null);
        }

        /// <summary>
        /// With a valid fix the map jumps there. Otherwise a waiting message and a toast are shown,
        /// and isNeedMoveToGps makes the next valid update move the map.
        /// </summary>
        void OnMenuGpsClick(View v) {
            var pos = Geolocator.Instance.LastKnowPosition;
            if (pos != null && pos.IsValid) {
                GeoCoordinate coord = new GeoCoordinate(Geolocator.Instance.LastKnowPosition.Latitude, Geolocator.Instance.LastKnowPosition.Longitude);
                ShowGpsImage(coord, true);
            } else {
                this.StatusMessage = StringResource.waitingGps;
                this.StatusMessage = null;
                this.isNeedMoveToGps = true;
                DependencyService.Get<IToast>().Show(StringResource.waitingGps);
            }
        }

        /// <summary>
        /// Every valid update redraws the GPS icon. The map moves only when a move was requested,
        /// and the request is then consumed.
        /// </summary>
        void OnGpsPositionChanged(object sender, PositionEventArgs e) {
            if (Geolocator.Instance.LastKnowPosition.IsValid) {
                GeoCoordinate coord = new GeoCoordinate(Geolocator.Instance.LastKnowPosition.Latitude, Geolocator.Instance.LastKnowPosition.Longitude);
                ShowGpsImage(coord, this.isNeedMoveToGps);
                this.isNeedMoveToGps = false;
            }
        }

        /// <summary>
        /// Keeps a single GPS icon by clearing the layer before adding one. When moving, zoom is
        /// clamped to 13..20 (10 becomes 13, 22 becomes 20, 15 stays), and points are redrawn on
        /// the UI thread. Does nothing before the map exists.
        /// </summary>
        public void ShowGpsImage(GeoCoordinate gpsCoord, bool isMoveToGps) {
            if (this.mapControl.Map == null) {
                return;
            }

            if (this.gpsLayer == null) {
                this.gpsLayer = new OsmSharp.UI.Map.Layers.LayerPrimitives(new OsmSharp.Math.Geo.Projections.WebMercator());
                this.mapControl.Map.AddLayer(this.gpsLayer);
            }
            this.gpsLayer.Clear();
            try {
                byte[] imageData = GlobalStorage.LoadResource("gps.png");
                this.gpsLayer.AddImage(gpsCoord, imageData);
                if (isMoveToGps) {
                    this.mapControl.MapCenter = gpsCoord;
                    float zoom = this.mapControl.MapZoom < 13 ? 13 : this.mapControl.MapZoom;
                    zoom = zoom > 20 ? 20 : zoom;
                    this.mapControl.MapZoom = zoom;
                    Device.BeginInvokeOnMainThread(() => {
                        ShowPois();
                    });
                }
            } catch (System.Exception) {
            }
        }

        void OnMenuMapClick(View v) {
            try {
                MapSettingPage settingPage = new MapSettingPage();
                Navigation.PushAsync(settingPage);
            } catch (System.Exception) {
                DisplayAlert(StringResource.appTitle, StringResource.errorGeneral, StringResource.ok);
            }
        }

        /// <summary>
        /// New points are allowed only when the data capture config of the selected theme has
        /// AllowEditAttr equal to "1". A missing config or attribute shows the not-allowed alert.
        /// </summary>
        void OnMenuPoiClick(View v) {
            try {
                string gdbName = GlobalStorage.Config.GetGDropBoxThemeSelected().Attribute("Name").Value;
                XElement dcConfig = GlobalStorage.Config.GetDataCaptureAttributes(gdbName);

                if (dcConfig.Attribute("AllowEditAttr") != null && dcConfig.Attribute("AllowEditAttr").Value == "1") {
                    ShowDataCapture();
                } else {
                    DisplayAlert(StringResource.appTitle, StringResource.dcNewPoiNotAllowed, StringResource.ok);
                }
            } catch {
                DisplayAlert(StringResource.appTitle, StringResource.dcNewPoiNotAllowed, StringResource.ok);
            }
        }

        /// <summary>
        /// ForceLayout re-evaluates the menu's height and position constraints, which depend on its
        /// measured size.
        /// </summary>
        void OnMenuShowClick(View v) {
            this.menuLayout.IsVisible = !this.menuLayout.IsVisible;
            if (this.menuLayout.IsVisible) this.menuLayout.ForceLayout();
        }

        /// <summary>
        /// Toggles follow mode and starts a 5-second check. The map moves only when the fix lies
        /// outside the screen box scaled by 0.5, so small moves near the center do not pan it. The
        /// timer stops at the first check after follow mode is off.
        /// </summary>
        void TrackLocation() {
            this.menuLayout.State.IsFollowGps = !this.menuLayout.State.IsFollowGps;
            Utils.StartTimer(TimeSpan.FromSeconds(5), () => {
                if (!this.menuLayout.State.IsFollowGps) {
                    return false;
                }

                GeoCoordinateBox mapCurrentScreen = this.mapControl.CurrentScreen;
                if (Geolocator.Instance.LastKnowPosition != null && Geolocator.Instance.LastKnowPosition.IsValid && mapCurrentScreen != null) {
                    GeoCoordinate coord = new GeoCoordinate(Geolocator.Instance.LastKnowPosition.Latitude, Geolocator.Instance.LastKnowPosition.Longitude);
                    bool needMove = !mapCurrentScreen.Scale(0.5).Contains(coord.Longitude, coord.Latitude);
                    ShowGpsImage(coord, needMove);
                }
                return this.menuLayout.State.IsFollowGps;
            });
        }

        /// <summary>
        /// Login is pushed on top of the main page.
        /// </summary>
        void ShowLogin() {
            Navigation.PushAsync(new LoginSelectPage());
        }

        /// <summary>
        /// Points are redrawn at once, but sync is debounced. Each change restarts the stopwatch
        /// and schedules a check 4.5 s later, which syncs only if no change came in the last 4 s.
        /// Changes at 0 s and 1 s give one sync, from the second timer at 5.5 s.
        /// </summary>
        void OnViewportChange(object sender, EventArgs e) {
            stopwatch.Restart();
            
            this.ShowPois();
            
            Device.BeginInvokeOnMainThread(() => {
                UpdateStatusbar();
            });
            Utils.StartTimer(TimeSpan.FromSeconds(4.5), () => {
                if (this.stopwatch.Elapsed.TotalSeconds > 4.0) {
                    stopwatch.Reset();
                    SyncManager.Instance.DoSync(false);
                }
                return false;
            });
        }

        /// <summary>
        /// Used after the icons reload, to redraw as if the viewport had changed.
        /// </summary>
        public void RefreshView() {
            OnViewportChange(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ends multi-edit, clears the highlights and redraws on the UI thread, so callers can be
        /// on other threads.
        /// </summary>
        public void RefreshAfterMultiEdit() {
            Device.BeginInvokeOnMainThread(() => {
                this.menuLayout.State.IsMultiEdit = false;
                if (this.selectedPoiLayer != null) {
                    selectedPoiLayer.Clear();
                }
                ShowPois();
            });
        }

        /// <summary>
        /// Hides layers whose ConfigMaxScale is at or below half the viewport diagonal, throttled
        /// to once per 100 ms. A redraw is then debounced: the timer 2 s after the last zoom change
        /// finds more than 1.8 s elapsed and runs ShowPois.
        /// </summary>
        void OnMapZoomChange(object sender, EventArgs e) {
            // Rendering map layers
            if ((DateTime.Now - layerVisibilityLastTime).TotalMilliseconds > 100) {
                layerVisibilityLastTime = DateTime.Now;
                GeoCoordinateBox box = this.mapControl.CurrentViewPort;
                if (box != null && this.poiLayerList != null) {
                    // The cast truncates before the division, so integer division applies: 12001.7
                    // m gives 12001 / 2 = 6000. A layer with ConfigMaxScale 5000 then hides, and
                    // one with 8000 stays visible.
                    int screenWidth = (int)box.BottomLeft.DistanceReal(box.TopRight).Value / 2;
                    foreach (MapLayer layer in this.poiLayerList) {
                        layer.Layer.IsVisible = (screenWidth < layer.ConfigMaxScale);
                    }
                }
            }

            mapZoomChangeLastTime.Restart();
            // On the UI thread, like the other ShowPois calls.
            Utils.StartTimer(TimeSpan.FromSeconds(2), () => {
                if (mapZoomChangeLastTime.Elapsed.TotalSeconds > 1.8) {
                    mapZoomChangeLastTime.Reset();
                    ShowPois();
                }
                return false;
            });
        }

        /// <summary>
        /// Queues the current viewport and starts draining the queue. Does nothing before the map
        /// has a viewport or before a configuration exists.
        /// </summary>
        void ShowPois() {
            GeoCoordinateBox bbox = this.mapControl.CurrentViewPort;
            if (bbox == null || GlobalStorage.Config == null) {
                return;
            }

            showPoisPool.Add(bbox);
            ShowPoisStarter();
        }

        /// <summary>
        /// Runs one drain loop at a time. If a pass is already active, the new box stays queued and
        /// the running pass is cancelled, so the loop picks up the newest box next. Only the last
        /// queued box is drawn. An exception ends the loop and calls ShowPois, which queues the
        /// current viewport again.
        /// </summary>
        async void ShowPoisStarter() {
            if (isDoShowPoisActive) {
                showPoisCancellationToken?.Cancel();               
                return;
            }
            isDoShowPoisActive = true;

            try {
                while (showPoisPool.Any()) {
                    var bboxDraw = showPoisPool.LastOrDefault();
                    showPoisPool.Clear();
                    if (bboxDraw != null) {
                        showPoisCancellationToken = new CancellationTokenSource();
                        await DoShowPois(bboxDraw, showPoisCancellationToken); // bbox
                    }
                }
            } catch (Exception) {
                this.ShowPois();
            }

            isDoShowPoisActive = false; 
        }
        
        /// <summary>
        /// Runs on a thread-pool task. It builds one MapLayer per theme in scale from the database
        /// for the box, checking cancellation after each query and each load. It then swaps layers:
        /// the old ones are removed and cleared under the old list's lock, the new list is
        /// published, its layers are added, and the selection layer goes back on top. A cancel
        /// before the swap leaves the current layers untouched.
        /// </summary>
        Task DoShowPois(GeoCoordinateBox bbox, CancellationTokenSource cancellationToken) {
            return Task.Run(() => {
                List<MapLayer> mapLayerListTemp = new List<MapLayer>();

                List<XElement> themes = GlobalStorage.Config.GetGDropBoxThemes(true);

                int screenWidth;
                string themeName;
                string sqlFilter;
                List<Feature> features;
                MapLayer mapLayer;

                foreach (XElement theme in themes) {
                    // A theme is skipped when half the box diagonal, as an integer, reaches its
                    // MaxScale. A 4000 m diagonal gives 2000, so a MaxScale of 2000 is skipped and
                    // 2500 is drawn.
                    screenWidth = (int)bbox.BottomLeft.DistanceReal(bbox.TopRight).Value / 2;
                    int themeMaxScale = int.Parse(theme.Attribute("MaxScale").Value);
                    if (screenWidth >= themeMaxScale) {
                        continue;
                    }

                    themeName = theme.Attribute("Name").Value;

                    // The list view's theme uses the list's own filter, so the map and the list
                    // show the same points.
                    if (themeName == GlobalStorage.Config.GetListViewTheme()) {
                        sqlFilter = listViewLayout.SqlFilter;
                    } else {
                        sqlFilter = GlobalStorage.Config.BuildSqlFilter(themeName);
                    }

                    features = DBManager.Instance.SelectFeauresByRect(themeName, bbox, sqlFilter);
                    if (cancellationToken.IsCancellationRequested) {
                        return;
                    }

                    mapLayer = new MapLayer(themeName);
                    // The title falls back to the theme name when no Title attribute exists.
                    mapLayer.ThemeTitle = theme.Attribute("Title") != null ? theme.Attribute("Title").Value : theme.Attribute("Name").Value;
                    mapLayer.ConfigMaxScale = themeMaxScale;
                    mapLayer.LoadFeatures(features, screenWidth);

                    if (cancellationToken.IsCancellationRequested) {
                        return;
                    }

                    mapLayerListTemp.Add(mapLayer);
                }

                if (cancellationToken.IsCancellationRequested) {
                    return;
                }

                if (this.poiLayerList != null) {
                    lock (this.poiLayerList) {
                        foreach (MapLayer oldLayer in this.poiLayerList) {
                            this.mapControl.Map.RemoveLayer(oldLayer.Layer);
                        }
                        this.poiLayerList.Clear();
                    }
                }

                // A new list instance is published. Readers still holding the old reference see it
                // emptied rather than partly rebuilt.
                this.poiLayerList = mapLayerListTemp;

                lock (this.poiLayerList) {
                    foreach (MapLayer newLayer in this.poiLayerList) {
                        this.mapControl.Map.AddLayer(newLayer.Layer);
                    }

                    // Removing and re-adding the selection layer moves it to the top of the stack.
                    this.mapControl.Map.RemoveLayer(this.selectedPoiLayer);
                    this.mapControl.Map.AddLayer(this.selectedPoiLayer);
                }
            });
        }

        public GeoCoordinateBox CurrentViewPort {
            get {
                return this.mapControl.CurrentViewPort;
            }
        }

        /// <summary>
        /// The first message shown starts a one-second timer on the UI thread that steps through
        /// statusMessageStack. The pill is hidden once the queue is empty. Messages arriving while
        /// the timer runs are only appended.
        /// </summary>
        public string StatusMessage {
            set {
                Device.BeginInvokeOnMainThread(() => {
                    if (statusMessageStack.Count == 0) {
                        topStatusLabel.Text = value;
                        this.topStatusLabelL.IsVisible = true;
                        Utils.StartTimer(TimeSpan.FromSeconds(1), () => {
                            
                            if (topStatusLabel.Text == statusMessageStack[0]) {
                                statusMessageStack.RemoveAt(0);
                            }
                            
                            if (statusMessageStack.Count != 0) {
                                topStatusLabel.Text = statusMessageStack[0];
                                statusMessageStack.RemoveAt(0);
                            }
                            if (statusMessageStack.Count == 0) {
                                this.topStatusLabelL.IsVisible = false;
                            }
                            return statusMessageStack.Count != 0;
                        });
                    }
                    statusMessageStack.Add(value);
                });
            }
        }

        /// <summary>
        /// Non-empty text shows the upload label at once. Null or empty hides it a second later, so
        /// the last text stays readable briefly.
        /// </summary>
        public string StatusMessageUpload {
            set {
                Device.BeginInvokeOnMainThread(() => {
                    if (!string.IsNullOrEmpty(value)) {
                        this.topStatusLabel2.Text = value;
                        this.topStatusLabel2L.IsVisible = true;
                    } else {
                        Utils.StartTimer(TimeSpan.FromSeconds(1), () => {
                            this.topStatusLabel2L.IsVisible = false;
                            return false;
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Same as the upload message, for the third label. Hiding also clears its text.
        /// </summary>
        public string StatusImageUpload {
            set {
                Device.BeginInvokeOnMainThread(() => {
                    if (!string.IsNullOrEmpty(value)) {
                        this.topStatusLabel3.Text = value;
                        this.topStatusLabel3.IsVisible = true;
                    } else {
                        Utils.StartTimer(TimeSpan.FromSeconds(1), () => {
                            this.topStatusLabel3.Text = "";
                            this.topStatusLabel3.IsVisible = false;
                            return false;
                        });
                    }
                });
            }
        }

        /// <summary>
        /// The getter reads only the bottom menu's visibility, while the setter shows or hides the
        /// map chrome together. The tracking bar is shown again only when the configuration has a
        /// tracking theme, and is never hidden here. The map height is recomputed so that space for
        /// the front form is reserved only while the chrome is visible and the form is active.
        /// </summary>
        public bool IsVisibleNotMapControls {
            get {
                return this.bottomMenu.IsVisible;
            }
            set {
                this.bottomMenu.IsVisible = value;
                this.topStatusLabel.IsVisible = value;
                this.bottomStatusBar.IsVisible = value;
                if (this.bottomTrackingLayout != null) {
                    if (value) {
                        bool showTracking = GlobalStorage.Config != null && GlobalStorage.Config.GetThemeVisibleWithTracking() != null;
                        this.bottomTrackingLayout.IsVisible = showTracking;
                    }
                }
                if (this.dataCaptureFrontContainer != null) {
                    this.dataCaptureFrontContainer.IsVisible = value;
                    if (value && this.dataCaptureFrontContainer.IsFrontPageActive) {
                        this.bottomMarginMap = this.dataCaptureFrontContainer.Height + this.bottomMargin;
                    } else {
                        this.bottomMarginMap = 0;
                    }
                    // Adopt to be changed MapControl
                    this.MainLayout.ForceLayout();
                }
            }
        }

        public OsmMapControl MapControl {
            get {
                return this.mapControl;
            }
        }

        public OsmSharp.UI.IMapControlExtention MapControlExtention {
            get {
                return this.mapControl.MapControlExtention;
            }
        }

        public float CurrentMapZoom {
            get {
                return this.mapControl.MapZoom;
            }
        }

        /// <summary>
        /// Content is the RelativeLayout assigned in BuildLayout.
        /// </summary>
        public RelativeLayout MainLayout {
            get {
                return (RelativeLayout)this.Content;
            }
        }

        public GeoCoordinateBox CurrentScreen {
            get {
                return this.MapControlExtention.CurrentScreen;
            }
        }

        public List<MapLayer> CurrentPoiLayerList {
            get {
                return this.poiLayerList;
            }
        }

        public Page Page {
            get {
                return this;
            }
        }

        /// <summary>
        /// Saves the map position before leaving, and on Android also calls App.StopDelayed.
        /// </summary>
        protected override bool OnBackButtonPressed() {
            this.SaveMapState();
            if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android) DaldaDex.App.StopDelayed();
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Stores the center and zoom as latitude&amp;longitude&amp;zoom in the current culture,
        /// the format InitMap parses. Errors are ignored, so a failed save leaves the previous
        /// value.
        /// </summary>
        public void SaveMapState() {
            try {
                if (mapControl != null && mapControl.MapCenter != null) {
                    GeoCoordinate mapCenter = mapControl.MapCenter;
                    GlobalStorage.Settings.LastPosition = mapCenter.Latitude.ToString() + "&" + mapCenter.Longitude.ToString() + "&" + mapControl.MapZoom.ToString();
                    GlobalStorage.SaveSettings();
                }
            } catch {
            }
        }


        /// <summary>
        /// Returning from data capture clears dcPage, so another page can open, and drops any
        /// highlight. On the first appearance with no saved position, the map jumps to GPS after 2
        /// seconds if this page is still on top.
        /// </summary>
        protected override void OnAppearing() {
            base.OnAppearing();

            dcPage = null;

            if (this.selectedPoiLayer != null) {
                this.selectedPoiLayer.Clear();
            }
            var pos = GlobalStorage.Settings.LastPosition;
            if (this.isFirstTimeShow && pos == null) {
                Utils.StartTimer(TimeSpan.FromSeconds(2), () => {
                    if (this.Navigation.NavigationStack.Last() is MainPage) {
                        isFirstTimeShow = false;
                        OnMenuGpsClick(null);
                    }

                    return false;
                });
            }
        }

        /// <summary>
        /// Opens data capture for a point, for a point id, or for a new point at the screen center.
        /// While dcPage is set, further calls return early until OnAppearing clears it. In
        /// multi-edit mode, a tapped point is only highlighted and added to the list, and only if
        /// it belongs to the selected theme and is not already listed; no page opens.
        /// </summary>
        public void ShowDataCapture(Poi p = null, string poiId = null) {
            try {
                if (dcPage != null) {
                    return;
                }

                GeoCoordinate coord;
                if (p != null) {
                    string gdbName = GlobalStorage.Config.GetGDropBoxThemeSelected().Attribute("Name").Value;

                    if (this.menuLayout.State.IsMultiEdit) {
                        if (!this.multiSelectView.IsDoSelect) {
                            return;
                        } else {
                            if (p.Theme != gdbName) {
                                return;
                            } else if (this.multiSelectView.IsPoiInList(p.Id)) {
                                return;
                            }
                        }
                    }

                    var symbol = p.Color.Clone();
                    symbol.Width *= 3;
                    symbol.IconScale = 1.5f;
                    p.AddToMap(this.selectedPoiLayer, symbol);

                    if (this.menuLayout.State.IsMultiEdit) {
                        this.multiSelectView.PoiIds.Add(p.Id);
                        return;
                    }
                }

                // A new point is placed at the center of the current screen.
                coord = this.MapControlExtention.CurrentScreen.Center;

                if (p != null) {
                    dcPage = new DataCapturePage(p.Id);
                } else if (poiId != null) {
                    dcPage = new DataCapturePage(poiId);
                } else {
                    // If the selected theme uses the front form, new points go through that
                    // container and no page is pushed.
                    if (GlobalStorage.Config.IsSelectedThemeIsFrontPage) {
                        // It shoul displayed in FrontPage Form
                        return;
                    } else {
                        dcPage = new DataCapturePage(null, coord);
                    }
                }

                if (dcPage != null) {
                    dcPage.DrawLinePolygonHelper = this;
                    dcPage.OnPoiChanged += OnDataCapturePoiChanged;
                    // The push is delayed by a second. dcPage is already set, so repeat taps are
                    // ignored during that time.
                    Utils.StartTimer(TimeSpan.FromSeconds(1), () => {
                        Navigation.PushAsync(dcPage);
                        return false;
                    });
                }
            } catch (System.Exception) {
                // On failure the alert is shown, and once it closes the highlight is cleared.
                DisplayAlert(StringResource.appTitle, StringResource.dcShowError, StringResource.ok).ContinueWith((t) => {
                    if (this.selectedPoiLayer != null) {
                        selectedPoiLayer.Clear();
                    }
                });
            }
        }

        /// <summary>
        /// After half a second, the list view receives the change if it is active, points are
        /// redrawn and a viewport sync runs.
        /// </summary>
        void OnDataCapturePoiChanged(object o, PoiChangedArgs arg) {
            Utils.StartTimer(TimeSpan.FromMilliseconds(500, 0), () => {
                if (listViewLayout.IsActive) {
                    listViewLayout.OnPoiChanged(arg);
                }

                this.ShowPois();
                SyncManager.Instance.DoSync(false);
                return false;
            });
        }

        /// <summary>
        /// Front form changes take the same refresh path, and also save a tracking point for the
        /// theme while tracking is on.
        /// </summary>
        void OnDataCaptureFrontPoiChanged(object sender, IxveTix.Pages.FrontFormPoiChangedArgs args) {
            OnDataCapturePoiChanged(sender, args);

            if (this.menuLayout.State.IsTrackingOn) {
                Controls.PositionTracking.Instance.SaveData(args.ThemeName, false);
            }
        }

        /// <summary>
        /// Fetches the configuration with the stored login and language. The callback applies it on
        /// the UI thread with the welcome message, checks in-app payment when the configuration is
        /// licensed that way, and then runs the email validation check.
        /// </summary>
        void LoadConfig() {
            string lang = GlobalStorage.Settings.GetLanguageString();

            LoginPage.LoadConfig( GlobalStorage.Settings.G4MLogin, GlobalStorage.Settings.G4MPassword, lang , (LoginResult isSuccess, Configuration configNew) => {
                Device.BeginInvokeOnMainThread(() => {
                    this.OnConfigChange(true);
                    if (GlobalStorage.Config.IsInAppLicence) InAppPurchasePage.CheckForPayment();
                });

                LoginPage.CheckForceEmailValidation(false);
            });
        }

        /// <summary>
        /// Reloads at most once per RELOAD_CONFIG_HOURS_PAUSE. Hours are truncated, so 23.9 hours
        /// since the last load counts as 23 and does nothing.
        /// </summary>
        public void ReloadConfig() {
            var span = DateTime.Now - loadConfigDateTime;
            if ((int)span.TotalHours >= RELOAD_CONFIG_HOURS_PAUSE) {
                LoadConfig();
            }
        }

        /// <summary>
        /// Starts or stops tracking using the inverse of the current flag, then flips the flag,
        /// refreshes both bars and toggles follow mode through TrackLocation.
        /// </summary>
        void ToggleTrackingMode(object sender, EventArgs e) {
            PositionTracking.Instance.TogglePositionTrackerTask(this, !menuLayout.State.IsTrackingOn);
            menuLayout.State.IsTrackingOn = !menuLayout.State.IsTrackingOn;
            UpdateStatusbar();
            UpdateBottomTrackingBar();

            TrackLocation();
        }

        /// <summary>
        /// While tracking, shows the point count and the stop text; otherwise the stopped label and
        /// the start text. Relies on the child order set in BuildLayout.
        /// </summary>
        public void UpdateBottomTrackingBar() {
            if (bottomTrackingLayout == null) {
                return;
            }

            if (this.menuLayout.State.IsTrackingOn) {
                var label = string.Format(StringResource.trackingRunningLabel, PositionTracking.Instance.PointCount);
                (bottomTrackingLayout.Children[0] as Label).Text = label;
                (bottomTrackingLayout.Children[1] as Button).Text = StringResource.trackingStop;
            } else {
                (bottomTrackingLayout.Children[0] as Label).Text = StringResource.trackingStoppedLabel;
                (bottomTrackingLayout.Children[1] as Button).Text = StringResource.trackingStart;
            }

        }

        /// <summary>
        /// Searches the current layers for the id and highlights the first match for 2 seconds. It
        /// then clears the whole selection layer, including any other highlights. Does nothing if
        /// no layer has the id.
        /// </summary>
        public async void HighlightPoi(string poiId) {
            if (selectedPoiLayer != null) {
                Poi poi = null;
                foreach (MapLayer poiLayer in this.poiLayerList) {
                    poi = poiLayer.Pois.FirstOrDefault(pp => pp.Id == poiId);
                    if (poi != null) {
                        break;
                    }
                }

                if (poi != null) {
                    CSymbol symbol = poi.Color.Clone();
                    symbol.Width *= 3;
                    symbol.IconScale = 1.5f;
                    poi.AddToMap(this.selectedPoiLayer, symbol);
                    await Task.Delay(2000);
                    selectedPoiLayer.Clear();
                }
            }
        }

        /// <summary>
        /// Marshals the redraw to the UI thread for helper callers.
        /// </summary>
        public void RedrawPois() {
            Device.BeginInvokeOnMainThread(() => {
                this.ShowPois();
            });
        }

        public DataCaptureFrontContainer DataCaptureFrontContainer {
            get {
                return this.dataCaptureFrontContainer;
            }
        }

        /// <summary>
        /// Sets the right-hand status text directly, without marshalling to the UI thread as the
        /// top status setters do.
        /// </summary>
        public string BottomStatusBarMessage {
            set {
                statusBarRight.Text = value;
            }
        }

        /// <summary>
        /// Null or empty hides the bar. Any other text is shown with two leading spaces.
        /// </summary>
        public string GpsInfoMessage {
            set {
                if (String.IsNullOrEmpty(value)) {
                    if (this.gpsInfoBar.IsVisible) {
                        this.gpsInfoBar.IsVisible = false;
                    }
                } else {
                    this.gpsInfoBar.Text = "  " + value;
                    this.gpsInfoBar.IsVisible = true;
                }
            }
        }

        #region Proofing
        /// <summary>
        /// Both helper interfaces expose the page's own Navigation through explicit
        /// implementations.
        /// </summary>
        INavigation IDrawLinePolygonHelper.Navigation { get { return Navigation; } }
        INavigation IListViewLayoutHelper.Navigation { get { return Navigation; } }
        #endregion
    }
}
