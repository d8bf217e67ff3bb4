// Stand-in for the CommunityToolkit.Maui package: only the members the app calls.
// A popup is shown as a modal page that holds it; closing the popup pops that page.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        // Pushes and pops of all popups run one after another, in the order they were asked for,
        // so a close asked right after a show (or after another popup's close) finds its page on top.
        static Task pending = Task.CompletedTask;
        static readonly object pendingLock = new object();

        PopupPage host;
        TaskCompletionSource closed;

        /// <summary>
        /// When false, the back button does not close the popup.
        /// </summary>
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        internal Task Show(Page page)
        {
            var shown = new PopupPage(this);
            host = shown;
            closed = new TaskCompletionSource();
            Enqueue(page, () => page.Navigation.PushModalAsync(shown, false));
            return closed.Task;
        }

        /// <summary>
        /// Pops the popup's page; does nothing when the popup is not shown.
        /// </summary>
        public Task CloseAsync()
        {
            var shown = host;
            if (shown == null)
                return Task.CompletedTask;
            host = null;
            return Enqueue(shown, async () =>
            {
                if (shown.Navigation.ModalStack.LastOrDefault() == shown)
                    await shown.Navigation.PopModalAsync(false);
                closed.TrySetResult();
            });
        }

        static Task Enqueue(Page page, Func<Task> navigate)
        {
            lock (pendingLock)
            {
                pending = pending.ContinueWith(_ => page.Dispatcher.DispatchAsync(navigate)).Unwrap();
                return pending;
            }
        }

        class PopupPage : ContentPage
        {
            readonly Popup popup;

            public PopupPage(Popup popup)
            {
                this.popup = popup;
                BackgroundColor = Colors.Transparent;
                Content = popup;
            }

            protected override bool OnBackButtonPressed()
            {
                if (popup.CanBeDismissedByTappingOutsideOfPopup)
                    popup.CloseAsync();
                return true;
            }
        }
    }

    public static class PopupExtensions
    {
        /// <summary>
        /// Shows the popup above the page; the task completes when the popup is closed.
        /// </summary>
        public static Task ShowPopupAsync(this Page page, Popup popup) => popup.Show(page);
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    using CommunityToolkit.Maui.Views;

    public static class PopupExtensions
    {
        /// <summary>
        /// The same call under the namespace newer toolkit versions use. In a file that imports
        /// both namespaces it is not ambiguous: overload resolution prefers this generic form,
        /// whose parameter matches the popup's own type.
        /// </summary>
        public static Task ShowPopupAsync<T>(this Page page, T popup) where T : Popup => popup.Show(page);
    }
}

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Nothing to register: popups need no handler of their own here.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}
