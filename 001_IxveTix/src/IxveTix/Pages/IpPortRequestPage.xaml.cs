/*
 * Shows a popup for entering a four-part IP address and a port. The constructor fills in fixed
 * defaults, then overwrites them from the stored "address:port" setting if one exists. OK joins
 * the fields back into that format, saves the settings and passes the address and port to OnDone
 * subscribers.
 */
using CommunityToolkit.Maui.Views;
using IxveTix.Controls;
using IxveTix.Helpers;
using DaldaDex.Localization;

namespace IxveTix.Pages;

public partial class IpPortRequestPage : Popup
{
    public event EventHandler<IpPortRequest> OnDone;

    public IpPortRequestPage()
    {
        InitializeComponent();
        okButton.Clicked += OkButton_Clicked;

        ipAddress1.Text = "192";
        ipAddress2.Text = "168";
        ipAddress3.Text = "4";
        ipAddress4.Text = "1";
        port.Text = "23";
        if(!string.IsNullOrEmpty(GlobalStorage.Settings.WifiGpsIpAddress))
        {
            try
            {
                var parts = GlobalStorage.Settings.WifiGpsIpAddress.Split(':');
                var subParts = parts[0].Split('.');
                ipAddress1.Text = subParts[0];
                ipAddress2.Text = subParts[1];
                ipAddress3.Text = subParts[2];
                ipAddress4.Text = subParts[3];
                port.Text = parts[1];
            }
            catch
            { 
                // nothing
            }
        }
    }

    private void OkButton_Clicked(object sender, EventArgs e)
    {
        var portNumber = 0;
        // Non-numeric or empty port text leaves portNumber at 0, and 0 is saved and reported.
        int.TryParse(port.Text, out portNumber);
        // The octet texts are joined as typed, without checks.
        var ip = $"{ipAddress1.Text}.{ipAddress2.Text}.{ipAddress3.Text}.{ipAddress4.Text}";
        GlobalStorage.Settings.WifiGpsIpAddress = ip + ":" + portNumber.ToString();
        GlobalStorage.SaveSettings();

        OnDone?.Invoke(this, new IpPortRequest { IpAddress=ip, Port=portNumber});
    }
}

public class IpPortRequest
{
    public string IpAddress { get; set; }
    public int Port { get; set; }
}
