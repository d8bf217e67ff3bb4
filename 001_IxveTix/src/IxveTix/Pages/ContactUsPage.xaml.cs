/*
 * Collects contact details in a popup and sends them, with the device id, through a SOAP client.
 * The send button first checks the required fields, then shows a loading indicator while the
 * request runs. On an OK response the popup closes and a confirmation popup opens on the app's top
 * page.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Xaml;
using IxveTix;
using DaldaDex;
using IxveTix.Controls;
using IxveTix.Helpers;
using DaldaDex.Localization;
using XLabs.Platform.Device;

namespace IxveTix.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ContactUsPage : Popup
{
    public ContactUsPage()
    {
        InitializeComponent();
        closeIcon.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(OnClose)
        });
        sendButton.Clicked +=  SendButton_Clicked;
    }

    private async void SendButton_Clicked(object sender, EventArgs e)
    {
        // Only first name, last name and email are required; telephone and message may be null or
        // empty.
        if (string.IsNullOrEmpty(fnameEntry.Text) || string.IsNullOrEmpty(lnameEntry.Text) || string.IsNullOrEmpty(emailEntry.Text))
        {
            await (Microsoft.Maui.Controls.Application.Current as App).TopPage.DisplayAlert(StringResource.appTitle, TextResource.LoginCAlertRequired, StringResource.ok);
            return;
        }

        LoadingPopup.Show();

        IDevice device = DependencyService.Get<IDevice>();

        IxveTixSoapClient client = new IxveTixSoapClient();
        // The handler is attached before the send call so that the completion event is caught. The
        // loading indicator is hidden for every response code, but only OK closes the form.
        client.SendMailToG4MCompleted += async (object o, ResponseData rd) =>
        {
            LoadingPopup.Hide();

            if (rd.Code == ResponseCode.OK)
            {
                await this.CloseAsync();
                var okPopup = new CuntactUsMsgOkPage();
                okPopup.OkButtonClick += OkPopup_OkButtonClick;

                (Microsoft.Maui.Controls.Application.Current as App).TopPage.ShowPopupAsync(okPopup);
            }
        };
        client.SendMailToG4M(device.Id, fnameEntry.Text, lnameEntry.Text, emailEntry.Text, telEntry.Text, messageEntry.Text);
    }

    private void OkPopup_OkButtonClick(object sender, EventArgs e)
    {
        this.CloseAsync();
    }

    void OnClose(object obj)
    {
        this.CloseAsync();
    }
}
