/*
 * Shows a centered spinner popup through static Show and Hide calls. Show builds a new popup,
 * keeps it in CurrentPopup and displays it on the app's TopPage without awaiting. Hide closes
 * whichever popup Show stored last, so Show must run first.
 */
using CommunityToolkit.Maui.Views;

using IxveTix.Helpers;

using DaldaDex;

using Microsoft.Maui.Controls.Shapes;

namespace IxveTix.Pages;
public class LoadingPopup : Popup
{
    private StackLayout mainLayout;

    public LoadingPopup()
	{
        mainLayout = new StackLayout
		{
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent,
            Children = {
                new ActivityIndicator
				{
					HorizontalOptions = LayoutOptions.Center,
					IsEnabled = true,
					IsRunning =true,
					IsVisible = true,
					Color = UIConst.ActiveColor,
					HeightRequest = 40,
					WidthRequest= 40,
				}
			}
        };
        Content = mainLayout;
        Padding = new Thickness(0);
        // Tapping outside cannot close the popup, so only Hide does.
        CanBeDismissedByTappingOutsideOfPopup = false;
    }

    private static LoadingPopup CurrentPopup { get; set; }

    public static void Show()
    {
        CurrentPopup = new LoadingPopup();
        ((App)Application.Current).TopPage.ShowPopupAsync(CurrentPopup);
    }

    public static void Hide()
    {
        CurrentPopup.CloseAsync();
    }
}
