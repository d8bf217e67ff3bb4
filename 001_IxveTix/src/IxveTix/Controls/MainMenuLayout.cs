/*
 * Builds a scrollable menu from the loaded configuration and reports taps as integer menu ids
 * through OnMenuItemSelect. Build fills the list of item descriptions and then adds one row per
 * item below a close icon, in the same order, so list index i maps to row i + 1. MenuState holds
 * the on/off flags, and its setters call OnMenuStateChange, which shows or hides the check mark in
 * the matching row. Build also reads the alarm theme's Alert element to fill the caller's label
 * and distance, and it may select some items itself.
 */
using System.Xml.Linq;

using IxveTix.Helpers;
using DaldaDex.Localization;

namespace IxveTix.Controls;

public class MainMenuLayout : ScrollView
{
    public const int MENU_SETTINGS = 1;
    public const int MENU_MEASURE = 2;
    public const int MENU_CACHE = 3;
    public const int MENU_SEARCH = 4;
    public const int MENU_HElP = 5;
    public const int MENU_GETLOCATION = 6;
    public const int MENU_CLICKFORINFO = 7;
    public const int MENU_DATACAPTURE = 8;
    public const int MENU_TRACKLOCATION = 9;
    public const int MENU_COLORLEGEND = 10;
    public const int MENU_ALARM = 11;
    public const int MENU_TRACKING = 12;
    public const int MENU_MULTIEDIT = 13;
    public const int MENU_CONTACTUS = 14;
    public const int MENU_ABOUT = 15;
    public const int MENU_GPS_SETTINGS = 16;

    /// <summary>
    /// Distance used when the alarm's distance attribute is present but is not a number.
    /// </summary>
    private const double DIST_METR = 10;

    const char SignCheck = '✔';

    /// <summary>
    /// Stays null until Build runs. Its order matches the row order in menuStack.
    /// </summary>
    List<MenuInfo> menuInfoList;
    StackLayout menuStack;

    public event Action<int> OnMenuItemSelect;

    public MenuState State { get; set; }

    public MainMenuLayout()
    {
        BackgroundColor = Colors.White;
        // The flags start false. Each setter calls back into OnMenuStateChange to update the check
        // mark.
        State = new MenuState(OnMenuStateChange);

        menuStack = new StackLayout()
        {
            Padding = new Thickness(20, 16, 20, 16),
            Spacing = 16
        };

        Content = menuStack;
    }

    /// <summary>
    /// Before Build, menuInfoList is null and the resulting exception is swallowed, so a state
    /// change then only updates the stored flag. The row built from IsCheckedCreate picks up the
    /// flag later.
    /// </summary>
    public void OnMenuStateChange(int menuId, bool isActive)
    {       
        try
        {
            // If an id appears twice, FindIndex returns the first match, so only that row's check
            // mark changes.
            int index = menuInfoList.FindIndex(m => m.Id == menuId);
            if (index >= 0)
            {
                // Adding 1 skips the close icon at index 0. Children[2] is the check image built
                // in each row.
                StackLayout row = menuStack.Children[index + 1] as StackLayout;

                (row.Children[2] as View).IsVisible = isActive;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rebuilds every row from the current configuration. It sets nearPoiDistance to 0 unless the
    /// alarm theme gives a distance, and it may set the label's text.
    /// </summary>
    public void Build(Label nearPoiAlertMessage, out double nearPoiDistance)
    {
        List<string> tools = GlobalStorage.Config.Tools;
        var root = GlobalStorage.Config.GetRoot();

        nearPoiDistance = 0D;

        menuInfoList = new List<MenuInfo>();

        menuInfoList.Add(new MenuInfo() { Id = MENU_SETTINGS, Text = StringResource.menuSettings, Image = "n_menu_settings.png" });        
        menuInfoList.Add(new MenuInfo() { Id = MENU_GPS_SETTINGS, Text = "GPS", Image = "n_menu_gps.png" });        

        // Tools are matched exactly and case-sensitively. Their rows appear in the order the tools
        // are listed, between GPS and Measure.
        foreach (string tool in tools)
        {
            if (tool.Equals("EjendomSMS"))
            {
                menuInfoList.Add(new MenuInfo() { Id = MENU_CLICKFORINFO, Text = StringResource.menuClickForInfo, Image = "n_menu_info.png" });                
            }
            else if (tool.Equals("Tracklocation"))
            {
                menuInfoList.Add(new MenuInfo() { Id = MENU_TRACKLOCATION, Text = StringResource.menuTracklocation, Image = "n_menu_followgps.png", IsCheckedCreate = State.IsFollowGps });                
            }
        }

        menuInfoList.Add(new MenuInfo() { Id = MENU_MEASURE, Text = StringResource.menuMeasure, Image = "n_menu_measure.png" });
        menuInfoList.Add(new MenuInfo() { Id = MENU_CACHE, Text = StringResource.menuCache, Image = "n_menu_offlinedata.png" });
        menuInfoList.Add(new MenuInfo() { Id = MENU_SEARCH, Text = StringResource.menuSearch, Image = "n_menu_search.png", IsCheckedCreate = State.IsSearchOn });
        
        menuInfoList.Add(new MenuInfo() { Id = MENU_COLORLEGEND, Text = StringResource.colorLegend, Image = "n_menu_colorlegend.png", IsCheckedCreate = State.IsColorLegendOn });

        // Tracking, Alarm, Multi-edit and Help appear only when the configuration provides them.
        // Contact and About are always last.
        if (GlobalStorage.Config.GetThemeVisibleWithTracking() != null)
        {
            menuInfoList.Add(new MenuInfo() { Id = MENU_TRACKING, Text = StringResource.menuTracking, Image = "n_menu_trackgps.png", IsCheckedCreate = State.IsTrackingOn });            
        }

        XElement alertTheme = GlobalStorage.Config.GetGDropBoxThemeVisibleWithAlarm();
        bool isAutostart = false;
        if (alertTheme != null)
        {
            menuInfoList.Add(new MenuInfo() { Id = MENU_ALARM, Text = StringResource.menuAlarm, Image = "n_menu_alarm.png", IsCheckedCreate = State.IsAlarmOn });

            XElement alert = alertTheme.Element("Alert");
            var alertMsg = alert.Attribute("message");
            if (alertMsg != null)
            {
                nearPoiAlertMessage.Text = alertMsg.Value;
            }

            // Example: distance="25" gives 25, distance="abc" gives 10, and with no attribute the
            // result stays 0.
            var distance = alert.Attribute("distance");
            if (distance != null)
            {
                double d = DIST_METR;
                if (!double.TryParse(distance.Value, out d))
                {
                    d = DIST_METR;
                }
                nearPoiDistance = d;
            }

            // Only the exact value "1" turns autostart on. "true" or "yes" do not.
            var autostart = alert.Attribute("autostart");
            if (autostart != null && autostart.Value == "1")
            {
                isAutostart = true;
            }

        }

        if (GlobalStorage.Config.Tools.Contains("AllowMultiEdit"))
        {
            menuInfoList.Add(new MenuInfo() { Id = MENU_MULTIEDIT, Text = StringResource.menuMultiEdit, Image = "n_menu_editmulti.png", }); ;
        }

        // CDATA markers are removed before the empty check, so a Helpurl holding only
        // "<![CDATA[]]>" adds no Help item.
        if ((root.Attribute("Helpurl") != null && !string.IsNullOrEmpty(root.Attribute("Helpurl").Value.Replace("<![CDATA[", "").Replace("]]>", ""))))
        {
            menuInfoList.Add(new MenuInfo() { Id = MENU_HElP, Text = StringResource.menuHelp, Image = "n_menu_help.png" });            
        }

        menuInfoList.Add(new MenuInfo() { Id = MENU_CONTACTUS, Text = TextResource.ContactUsMenu, Image = "n_icon_email_black.png" });

        menuInfoList.Add(new MenuInfo() { Id = MENU_ABOUT, Text = $"About", Image = "n_menu_info.png" });

        // Clearing first lets Build run again without duplicating rows.
        menuStack.Children.Clear();

        Image closeBtn = new Image() { Source = "n_icon_close.png", HeightRequest = 25, WidthRequest = 25, HorizontalOptions = LayoutOptions.End };        
        closeBtn.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new Command(() =>
            {
                // Hides the whole menu view, not only this row.
                IsVisible = false;
            })
        });

        menuStack.Children.Add(closeBtn);

        foreach (MenuInfo info in menuInfoList)
        {
            StackLayout horzLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 25,
                Children =
                {
                    new Image(){ HeightRequest = 24, WidthRequest = 24, Source = info.Image, VerticalOptions = LayoutOptions.Center,  },
                    new MyLabel(){ Text = info.Text, TextColor = Colors.Black, FontSize = 20, VerticalOptions = LayoutOptions.Center },
                    new Image(){ HeightRequest = 24, Source = "checked_checkbox.png", IsVisible = info.IsCheckedCreate, HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.Center }
                }
            };

            // The event's current handler list is read when the row is built, so handlers added
            // after Build are not called by taps on these rows.
            horzLayout.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command<int>(OnMenuItemSelect),
                CommandParameter = info.Id
            });

            menuStack.Children.Add(horzLayout);            

            // Autostart selects the follow-GPS and alarm items as if tapped, as their rows are
            // added, when they are off. Subscribers must be attached before Build.
            if (isAutostart)
            {
                // An item that is already on is skipped. This keeps a second Build from switching
                // off a feature that is already running.
                if ((info.Id == MENU_TRACKLOCATION && !State.IsFollowGps) || (info.Id == MENU_ALARM && !State.IsAlarmOn))
                {
                    OnMenuItemSelect?.Invoke(info.Id);
                }
            }
        }       
    }
}

/// <summary>
/// Describes one menu row. IsCheckedCreate sets only the first visibility of the check mark, and
/// later changes come through MenuState.
/// </summary>
class MenuInfo
{
    public int Id { get; set; }
    public string Image { get; set; }
    public string Text { get; set; }

    public bool IsCheckedCreate { get; set; }
}

/// <summary>
/// Holds menu toggle flags and forwards each change to the menu id and new value. No setter checks
/// whether the menu has been built.
/// </summary>
public class MenuState
{
    private bool _isGetInfo;
    private bool _isAlarmOn;
    private bool _isTrackingOn;
    private bool _isFollowGps;
    private bool _isSearchOn;
    private bool _isColorLegendOn;
    private bool _isMultiEdit;

    private Action<int, bool> OnMenuStateChange;

    public MenuState(Action<int, bool> OnMenuStateChange)
    {
        this.OnMenuStateChange = OnMenuStateChange;
    }

    public bool IsGetInfo
    {
        get { return _isGetInfo; }
        // Unlike the other setters, this one notifies only when the value actually changes.
        set
        {
            if (_isGetInfo != value)
            {
                _isGetInfo = value;

                OnMenuStateChange.Invoke(MainMenuLayout.MENU_CLICKFORINFO, value);
            }
        }
    }

    public bool IsAlarmOn
    {
        get { return _isAlarmOn; }
        // Notifies on every assignment, even when the value does not change.
        set
        {
            _isAlarmOn = value;

            OnMenuStateChange.Invoke(MainMenuLayout.MENU_ALARM, value);
        }
    }

    public bool IsTrackingOn
    {
        get { return _isTrackingOn; }
        set
        {
            _isTrackingOn = value;

            OnMenuStateChange.Invoke(MainMenuLayout.MENU_TRACKING, value);
        }
    }

    public bool IsFollowGps
    {
        get { return _isFollowGps; }
        set
        {
            _isFollowGps = value;

            OnMenuStateChange.Invoke(MainMenuLayout.MENU_TRACKLOCATION, value);
        }
    }

    public bool IsSearchOn {
        get { return _isSearchOn; }
        set
        {
            _isSearchOn = value;

            OnMenuStateChange.Invoke(MainMenuLayout.MENU_SEARCH, value);
        }
    }

    public bool IsColorLegendOn
    {
        get { return _isColorLegendOn; }
        set
        {
            _isColorLegendOn = value;

            OnMenuStateChange.Invoke(MainMenuLayout.MENU_COLORLEGEND, value);
        }
    }

    public bool IsMultiEdit
    {
        get { return _isMultiEdit; }
        set
        {
            _isMultiEdit = value;

            OnMenuStateChange.Invoke(MainMenuLayout.MENU_MULTIEDIT, value);
        }
    }
}
