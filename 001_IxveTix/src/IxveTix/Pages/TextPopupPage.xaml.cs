/*
 * Shows a message in a popup over the app's top page, with a close icon. The static Show builds
 * the popup, keeps it in CurrentPopup and displays it.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using IxveTix.Controls;

namespace IxveTix.Pages
{
    public partial class TextPopupPage : Popup
    {
        private static TextPopupPage CurrentPopup { get; set; }

        public TextPopupPage(string message)
        {
            InitializeComponent();
            textLabel.Text = message;
            closeIcon.GestureRecognizers.Add(new TapGestureRecognizer(){ Command=new Command(OnClose) });
        }

        private void OnClose(object obj)
        {
            this.CloseAsync();
        }

        public static void Show(string message)
        {
            // Each call replaces the stored reference; an earlier popup is not closed here.
            CurrentPopup = new TextPopupPage(message);
            ((DaldaDex.App)Application.Current).TopPage.ShowPopupAsync(CurrentPopup);
        }
    }
}
