/*
 * Page that closes itself when its OK button is clicked, then relays the click to OkButtonClick
 * subscribers.
 */
using IxveTix.Controls;
using IxveTix.Helpers;
using DaldaDex.Localization;

namespace IxveTix.Pages;

public partial class CuntactUsMsgOkPage
{
    public event EventHandler OkButtonClick;

    public CuntactUsMsgOkPage()
    {
        InitializeComponent();

        okButton.Clicked += OkButton_Clicked;
    }

    private async void OkButton_Clicked(object sender, EventArgs e)
    {
        this.CloseAsync();
        // The original sender and args are passed through unchanged.
        OkButtonClick?.Invoke(sender, e);
    }
}
