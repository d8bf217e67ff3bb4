/*
 * Shows a popup asking for a destination address and a message, both prefilled from the saved
 * settings. OK with a non-empty address writes both values back to the settings, saves them,
 * closes the popup and passes the address and then the message to the callback. Cancel only closes
 * the popup and never calls back. An empty address raises an alert on the owning page and leaves
 * the popup open.
 */
using CommunityToolkit.Maui.Extensions;

using IxveTix.Helpers;
using DaldaDex.Localization;

namespace IxveTix.Controls;

internal static class EmailSendDialog
{
    public static void ShowEmailSendDialog(this ContentPage page, Action<string,string> callback)
    {        
        // The popup task is not awaited, so this returns before the user answers. The result
        // arrives only through the callback.
        page.ShowPopupAsync(new EmailSendPopup(page, callback));

    }
}

internal class EmailSendPopup : CommunityToolkit.Maui.Views.Popup
{
    public EmailSendPopup(ContentPage page, Action<string, string> callback)
    {
        Entry mailEntry = new Entry()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HeightRequest = DeviceInfo.Platform == DevicePlatform.iOS ? 30 : 40,
            Keyboard = Keyboard.Email,
            TextColor = Colors.Black,
            Placeholder = StringResource.sendMailTo,
            Text = GlobalStorage.Settings.ToEmail,
        };

        Entry msgEntry = new Entry()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HeightRequest = DeviceInfo.Platform == DevicePlatform.iOS ? 30 : 40,
            TextColor = Colors.Black,
            Placeholder = StringResource.sendMailMessage,
            Text = GlobalStorage.Settings.MsgEmail,
        };

        Button cancelButton = new Button()
        {
            Text = StringResource.cancel,
            BackgroundColor = Colors.LightGray,
        };

        Button okButton = new Button()
        {
            Text = StringResource.ok,
            BackgroundColor = UIConst.ActiveColor,
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.EndAndExpand,
        };

        StackLayout layout = new StackLayout()
        {
            Orientation = StackOrientation.Vertical,
            WidthRequest = 250,
            Padding = new Thickness(10),
            BackgroundColor = Colors.White,
            Spacing = 6,
            Children =
            {
                new Label() { Text = StringResource.sendMailTitle },
                mailEntry,
                msgEntry,
                new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(10, 0, 10, 0),
                    Children = { cancelButton, okButton }
                }
            }
        };

        cancelButton.Clicked += (s, a) => { CloseAsync(); };

        okButton.Clicked += (s, a) =>
        {
            // IsNullOrEmpty lets an address of only spaces through. The message field is not
            // checked and may be empty.
            if (string.IsNullOrEmpty(mailEntry.Text))
            {
                // The alert is shown by the page behind the popup. Returning here keeps the popup
                // open so the address can be corrected.
                page.DisplayAlert(StringResource.appTitle, StringResource.sendMailAlertNoDest, StringResource.ok);
                return;
            }
            // Settings are saved before the callback runs, so the next popup is prefilled with
            // these values even if the callback fails.
            GlobalStorage.Settings.ToEmail = mailEntry.Text;
            GlobalStorage.Settings.MsgEmail = msgEntry.Text;
            GlobalStorage.SaveSettings();

            // CloseAsync is not awaited, so the callback can run while the popup is still closing.
            CloseAsync();
            callback.Invoke(mailEntry.Text, msgEntry.Text);
        };

        Content = layout;
    }
}
