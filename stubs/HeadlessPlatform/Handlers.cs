// Stand-in of the phone platform: handlers that make pages, the window and the application
// "platform enabled", with no native view behind them.
using Microsoft.Maui.Handlers;

namespace HeadlessPlatform
{
    /// <summary>A view handler whose native view is a plain object.</summary>
    public class HeadlessViewHandler : ViewHandler<IView, object>
    {
        public HeadlessViewHandler() : base(ViewMapper) { }

        protected override object CreatePlatformView() => new object();
    }

    /// <summary>
    /// A navigation page's handler: each navigation it is asked for is done at once, as the
    /// native navigation would end.
    /// </summary>
    public class HeadlessNavigationHandler : ViewHandler<IStackNavigationView, object>
    {
        static readonly CommandMapper<IStackNavigationView, HeadlessNavigationHandler> Commands = new CommandMapper<IStackNavigationView, HeadlessNavigationHandler>(ViewCommandMapper)
        {
            [nameof(IStackNavigation.RequestNavigation)] = (handler, view, request) => view.NavigationFinished(((NavigationRequest)request).NavigationStack),
        };

        public HeadlessNavigationHandler() : base(ViewMapper, Commands) { }

        protected override object CreatePlatformView() => new object();
    }

    /// <summary>The window's handler: with it the window's alert manager reaches the answers.</summary>
    public class HeadlessWindowHandler : ElementHandler<IWindow, object>
    {
        public HeadlessWindowHandler() : base(ElementMapper) { }

        protected override object CreatePlatformElement() => new object();
    }

    /// <summary>The application's handler: Quit ends the run.</summary>
    public class HeadlessApplicationHandler : ElementHandler<IApplication, object>
    {
        static readonly CommandMapper<IApplication, HeadlessApplicationHandler> Commands = new CommandMapper<IApplication, HeadlessApplicationHandler>(ElementCommandMapper)
        {
            ["Terminate"] = (handler, app, arg) => handler.terminated(),
        };

        readonly Action terminated;

        public HeadlessApplicationHandler(Action terminated) : base(ElementMapper, Commands)
        {
            this.terminated = terminated;
        }

        protected override object CreatePlatformElement() => new object();
    }
}
