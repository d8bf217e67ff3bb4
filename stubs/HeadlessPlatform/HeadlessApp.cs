// Stand-in of the phone platform: the phone's part of starting the app, and a driver for what a
// user does on its screen. The headless start and the tests share it.
using System.Diagnostics;
using System.Reflection;
using IxveTix;
using IxveTix.Services.GeoLocation;
using Microsoft.Maui.Hosting;

namespace HeadlessPlatform
{
    /// <summary>
    /// A started app: its window on the UI thread, what its screen shows, and the user's taps.
    /// </summary>
    public class HeadlessApp : IDisposable
    {
        readonly UiThread ui = UiThread.Current;
        readonly TaskCompletionSource<bool> exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool stopped;

        public Application Application { get; private set; }
        public Window Window { get; private set; }

        /// <summary>The map view attached last, which is the one of the map page.</summary>
        public HeadlessMapView Map { get; private set; }

        /// <summary>Completes when the app quits by itself.</summary>
        public Task Exited => exited.Task;

        /// <summary>
        /// Does what a phone does to start the app on the data folder: sets up the platform,
        /// builds the app, creates its window (which runs OnStart) and grants the location
        /// permission.
        /// </summary>
        public static HeadlessApp Start(string dataFolder, Func<MauiApp> createMauiApp)
        {
            Phone.DataFolder = Path.GetFullPath(dataFolder);
            Screen.Clear();
            Answers.Clear();
            Phone.Setup();
            var app = new HeadlessApp();
            app.ui.Invoke(() => app.Create(createMauiApp));
            return app;
        }

        void Create(Func<MauiApp> createMauiApp)
        {
            var services = createMauiApp().Services;
            var context = new MauiContext(services);
            Application = (Application)services.GetRequiredService<IApplication>();
            var appHandler = new HeadlessApplicationHandler(() => exited.TrySetResult(true));
            appHandler.SetMauiContext(context);
            Application.Handler = appHandler;
            ((DaldaDex.App)Application).OnCloseAppRequest += (s, e) => exited.TrySetResult(true);

            // What a platform does as pages and views enter the screen: pages get a handler, a map
            // control gets its native map view, a web view prints the address it would load.
            Application.DescendantAdded += (s, e) =>
            {
                if (e.Element is Page page)
                {
                    if (page is not NavigationPage)
                        Screen.Show("push " + Describe(page));
                    if (page.Handler == null)
                    {
                        var handler = page is NavigationPage ? (IViewHandler)new HeadlessNavigationHandler() : new HeadlessViewHandler();
                        handler.SetMauiContext(context);
                        page.Handler = handler;
                    }
                }
                else if (e.Element is OsmMapControl map && map.MapControlExtention == null)
                {
                    Map = new HeadlessMapView();
                    map.MapControlExtention = Map;
                }
                else if (e.Element is WebView { Source: UrlWebViewSource web })
                    Screen.Show("web view: " + web.Url);
            };
            Application.DescendantRemoved += (s, e) =>
            {
                if (e.Element is Page page && page is not NavigationPage)
                    Screen.Show("pop " + Describe(page));
            };

            Window = (Window)((IApplication)Application).CreateWindow(null);
            var windowHandler = new HeadlessWindowHandler();
            windowHandler.SetMauiContext(context);
            Window.Handler = windowHandler;
            var alertManager = typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
            alertManager.GetType().GetMethod("Subscribe").Invoke(alertManager, null);
            ((IWindow)Window).Created();
            ((IWindow)Window).Activated();

            Geolocator.Instance.LocationGranted();
        }

        /// <summary>A page by its type and title; a popup's page by the popup's type.</summary>
        static string Describe(Page page) =>
            page is ContentPage { Content: CommunityToolkit.Maui.Views.Popup popup } ? "popup " + popup.GetType().Name : $"{page.GetType().Name} \"{page.Title}\"";

        /// <summary>The page on top: the last modal page, else the navigation page's current one.</summary>
        public Page TopPage => ui.Invoke(() =>
        {
            var page = Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page;
            return page is NavigationPage navigation ? navigation.CurrentPage : page;
        });

        /// <summary>Runs func on the UI thread, as the app's own code runs.</summary>
        public T OnUi<T>(Func<T> func) => ui.Invoke(func);

        public void OnUi(Action action) => ui.Invoke(action);

        /// <summary>
        /// Waits until the condition, checked on the UI thread, holds; throws after the timeout
        /// with the end of the screen log.
        /// </summary>
        public void WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            Exception last = null;
            while (true)
            {
                try
                {
                    if (ui.Invoke(condition))
                        return;
                }
                catch (Exception e)
                {
                    last = e;
                }
                if (watch.Elapsed > timeout)
                    throw new TimeoutException("Condition not met. Screen:\n" + string.Join("\n", Screen.Log.TakeLast(30)), last);
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Taps the first visible element of the top page that shows the text and can be tapped: a
        /// button is clicked, else the tap gesture of it or of its nearest parent that has one fires.
        /// Items of a carousel or collection are built from their template to be found.
        /// </summary>
        public void Tap(string text) => ui.Invoke(() =>
        {
            var targets = Visible(TopPage).Where(e => (e.GetType().GetProperty("Text")?.GetValue(e) as string)?.Trim() == text).ToList();
            if (targets.Count == 0)
                throw new InvalidOperationException($"Nothing shows \"{text}\" on {TopPage.GetType().Name}");
            foreach (var target in targets)
                for (Element e = target; e != null; e = e.Parent)
                {
                    if (e is Button button)
                    {
                        button.SendClicked();
                        return;
                    }
                    if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
                    {
                        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tap, new object[] { view, null });
                        return;
                    }
                }
            throw new InvalidOperationException($"\"{text}\" cannot be tapped");
        });

        /// <summary>Types the text into the visible entry or editor of the top page that shows the placeholder.</summary>
        public void Type(string placeholder, string text) => ui.Invoke(() =>
        {
            var input = Visible(TopPage).OfType<InputView>().FirstOrDefault(i => i.Placeholder == placeholder)
                ?? throw new InvalidOperationException($"No entry \"{placeholder}\" on {TopPage.GetType().Name}");
            input.Text = text;
        });

        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                yield break;
            yield return element;
            var children = ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().ToList();
            if (element is ItemsView items && items.ItemTemplate != null && items.ItemsSource != null)
            {
                foreach (var item in items.ItemsSource)
                {
                    var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
                    var content = (Element)template.CreateContent();
                    content.BindingContext = item;
                    children.Add(content);
                }
            }
            foreach (var child in children)
                foreach (var e in Visible(child))
                    yield return e;
        }

        /// <summary>
        /// The back button: the page (a modal one first) may handle it, else the top page is
        /// popped.
        /// </summary>
        public void Back() => ui.Invoke(() =>
        {
            var modal = Window.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    Window.Navigation.PopModalAsync();
            }
            else if (!Window.Page.SendBackButtonPressed() && TopPage.Navigation.NavigationStack.Count > 1)
                TopPage.Navigation.PopAsync();
        });

        /// <summary>
        /// Ends the run as a phone closing the app: the app goes to sleep and closes its
        /// services.
        /// </summary>
        public void Stop()
        {
            if (stopped)
                return;
            stopped = true;
            ui.Invoke(() =>
            {
                ((IWindow)Window).Deactivated();
                ((IWindow)Window).Stopped();
                ((DaldaDex.App)Application).Close();
                ((IWindow)Window).Destroying();
            });
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Runs the test with the arguments in a process of its own, since the app keeps state in
        /// statics that do not start twice. The test must capture nothing (a static lambda); its
        /// failure is rethrown here with what the process printed.
        /// </summary>
        public static void RunInOwnProcess(Action<string[]> test, params string[] args)
        {
            const int timeoutSeconds = 180;
            var method = test.Method;
            if (method.DeclaringType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any())
                throw new ArgumentException("The test must capture nothing.");
            var folder = Path.GetDirectoryName(method.DeclaringType.Assembly.Location);
            var name = method.DeclaringType.Assembly.GetName().Name;
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in new[] { "exec", "--runtimeconfig", Path.Combine(folder, name + ".runtimeconfig.json"), "--depsfile", Path.Combine(folder, name + ".deps.json"),
                Path.Combine(folder, "DaldaDex.Headless.dll"), "--test", method.DeclaringType.Assembly.Location, method.DeclaringType.FullName, method.Name }.Concat(args))
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            var output = new System.Text.StringBuilder();
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!process.WaitForExit(timeoutSeconds * 1000))
            {
                process.Kill(true);
                throw new TimeoutException($"The test ran past {timeoutSeconds} s:\n{output}");
            }
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception($"The test failed in its own process:\n{output}");
        }

        /// <summary>
        /// The other side of RunInOwnProcess: runs the test method named by the arguments
        /// (assembly path, type, method, then the test's arguments) and ends the process with 0
        /// when it passed.
        /// </summary>
        public static void RunTest(string[] args)
        {
            int code = 0;
            try
            {
                var type = Assembly.LoadFrom(args[0]).GetType(args[1], true);
                var method = type.GetMethod(args[2], BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type, true), new object[] { args.Skip(3).ToArray() });
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
                code = 1;
            }
            Console.Out.Flush();
            Environment.Exit(code);
        }
    }
}
