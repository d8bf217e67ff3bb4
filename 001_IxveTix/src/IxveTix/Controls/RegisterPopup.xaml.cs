/*
 * Popup with a dark, nearly opaque background. A click on its OK button is raised again as the
 * public OkButtonClicked event, passing on the original sender and arguments.
 */
using CommunityToolkit.Maui.Views;
using DaldaDex.Localization;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace IxveTix.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterPopup : Popup
    {
        public RegisterPopup()
        {
            InitializeComponent();

            // An alpha of 240 out of 255 leaves the dark backdrop slightly see-through.
            BackgroundColor = Color.FromRgba(24, 24, 24, 240);
            okButton.Clicked += OkButton_Clicked;
        }
        private void OkButton_Clicked(object sender, EventArgs e)
        {
            OkButtonClicked?.Invoke(sender, e);
        }
        public event EventHandler OkButtonClicked;
    }
}
