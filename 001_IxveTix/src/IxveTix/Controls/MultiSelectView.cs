/*
 * A panel for picking several points by id and opening one data-capture page for all of them. The
 * Select button toggles IsDoSelect, and IsPoiInList and the list returned by PoiIds let callers
 * check membership and change the selection. Hiding the panel through its own IsVisible clears the
 * ids and select mode. The close icon then asks the helper to refresh, and OK pushes a
 * DataCapturePage for the ids before hiding the panel.
 */
using IxveTix.Helpers;
using DaldaDex.Localization;

using Microsoft.Maui.Controls.Compatibility;

namespace IxveTix.Controls;

public class MultiSelectView : RelativeLayout
{
    Page _page;
    IMultiSelectViewHelper _helper;
    bool isVisible;
    Label selectedCount;
    Label title;
    Button selectBtn;
    /// <summary>
    /// One list instance lives for the whole view. PoiIds hands out this same list, and the panel
    /// clears it when hidden.
    /// </summary>
    List<string> poiIds = new List<string>();

    public MultiSelectView(Page page, IMultiSelectViewHelper helper)
    {
        _page = page;
        _helper = helper;

        BuildLayout();
    }

    public bool IsDoSelect { get; private set; }
    /// <summary>
    /// Each read schedules a label update 100 ms later and returns the live list. Items a caller
    /// adds right after reading are therefore counted when the label refreshes.
    /// </summary>
    public List<string> PoiIds { 
        get 
        {
            Utils.StartTimer(TimeSpan.FromMilliseconds(100), () =>
            {
                selectedCount.Text = $"Selected: {poiIds.Count}";
                return false;
            });

            return poiIds;
        } 
    }

    /// <summary>
    /// This member hides VisualElement.IsVisible, so the reset and title logic runs only when set
    /// through a MultiSelectView reference.
    /// </summary>
    public bool IsVisible
    {
        get
        {
            return isVisible;
        }

        set
        {
            isVisible = value;

            base.IsVisible = value;

            if (!value)
            {                
                // Going through PoiIds also schedules the label refresh, so the count drops to 0
                // after hiding.
                PoiIds.Clear();
                IsDoSelect = false;
                selectBtn.BackgroundColor = Colors.White;
            }
            else
            {
                // The title is recomputed on each show because the selected theme can change
                // between uses.
                title.Text = StringResource.menuMultiEdit + " " + GlobalStorage.Config.GetGDropBoxThemeSelected().Attribute("Title").Value;
            }
        }
    }

    private void BuildLayout()
    {
        Children.Clear();

        string titleText = StringResource.menuMultiEdit;
        // Config may not be loaded yet when the view is built, so the theme name is added only
        // when available.
        if (GlobalStorage.Config?.GetGDropBoxThemeSelected() != null)
        {
            titleText += " " + GlobalStorage.Config?.GetGDropBoxThemeSelected().Attribute("Title").Value;
        }

        title = new MyLabel() { Text = titleText, TextColor = UIConst.BlackColor, FontAttributes = FontAttributes.Bold, FontSize = 18, FontFamily = UIConst.FontFamily };
        Image close = new Image() { Source = "n_icon_close.png", HeightRequest = 18, Margin = new Thickness(0, 10, 15, 0) };
        close.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new Command(() =>
            {                
                // Hiding clears the selection before the helper refreshes, so the refresh sees no
                // selected ids.
                IsVisible = false;

                _helper.RefreshAfterMultiEdit();
            })
        });

        selectBtn = new MyButton()
        {
            Text = StringResource.dcSelect,
            BorderWidth = 1,
            FontFamily = UIConst.FontFamily,
            BorderColor = Colors.Black,
            BackgroundColor = Colors.White,
            TextColor = UIConst.BlackColor,
            WidthRequest = 100,
            HeightRequest = 40
        };
        selectBtn.Clicked += (s, e) =>
        {
            IsDoSelect = !IsDoSelect;
            selectBtn.BackgroundColor = IsDoSelect ? Colors.Gray : Colors.White;
        };

        selectedCount = new MyLabel()
        {
            Text = $"Selected: {poiIds.Count}",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 10,0, 20),
            FontFamily = UIConst.FontFamily,
            TextColor = UIConst.ActiveColor
        };

        MyButton fullscreenButton = new MyButton()
        {
            Text = "ok",
            BorderWidth = 1,
            HeightRequest = 40,
            WidthRequest = 100,
            BorderColor = UIConst.BlackColor,
            BackgroundColor = Colors.White,
            TextColor = UIConst.BlackColor,
            FontFamily = UIConst.FontFamily
        };
        fullscreenButton.Clicked += (o, e) =>
        {
            // With no ids selected, OK does nothing and the panel stays open.
            if (PoiIds.Count == 0)
            {
                return;
            }

            // The page receives the same list instance the panel holds. Hiding right after the
            // push clears that list.
            var page = new DataCapturePage(poiIds);
            page.OnPoiListChanged += (s, args) =>
            {
                _helper.RefreshAfterMultiEdit();
            };

            _page.Navigation.PushAsync(page);
            IsVisible = false;           
        };

        BackgroundColor = Colors.White;
        // Fixed positions: title at (20, 30), close icon at x 280, the 100-wide Select and OK
        // buttons at x 20 and 140 on row y 70, and the count label at y 110.
        Children.Add(title, xConstraint: Constraint.Constant(20), yConstraint: Constraint.Constant(30), widthConstraint: Constraint.Constant(250));
        Children.Add(close, xConstraint: Constraint.Constant(280), yConstraint: Constraint.Constant(8));
        Children.Add(selectBtn, xConstraint: Constraint.Constant(20), yConstraint:Constraint.Constant(70));
        Children.Add(fullscreenButton, xConstraint: Constraint.Constant(140), yConstraint: Constraint.Constant(70));
        Children.Add(selectedCount, xConstraint: Constraint.Constant(20), yConstraint: Constraint.Constant(110));
    }

    public bool IsPoiInList(string id)
    {
        return poiIds.Contains(id);
    }
}
