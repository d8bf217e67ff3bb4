/*
 * Hosts a web view with a back icon that steps through the browsing history before leaving the
 * page. OpenUrl pushes a new instance onto the app's navigation stack.
 */
using IxveTix.Helpers;

namespace IxveTix.Pages
{
    public partial class WebViewPage : ContentPage
    {
        private string startUrl;
        /// <summary>
        /// With a null URL, the constructor below sets no source.
        /// </summary>
        public WebViewPage() : this(null)
        {
        }

        public WebViewPage(string url)
        {
            PageHelper.SetupAreaPage(this);
            InitializeComponent();
            startUrl = url;
            backIcon.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(OnBack) });
            if (!string.IsNullOrEmpty(url))
            {
                webview.Source = new UrlWebViewSource { Url = url };
            }
        }

        private void OnBack(object obj)
        {
            // The page is popped when the current source URL still equals the starting one or
            // there is no history; otherwise the web view goes back one step.
            if ((this.webview.Source as UrlWebViewSource)?.Url == startUrl || !this.webview.CanGoBack)
                Navigation.PopAsync();
            else
                this.webview.GoBack();
        }
        public static void OpenUrl(string url)
        {
            DaldaDex.App.Navigation.PushAsync(new WebViewPage(url));
        }

    }
}
