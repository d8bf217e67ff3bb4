using System.Reflection;
using DaldaDex.Localization;
using HeadlessPlatform;
using IxveTix;
using IxveTix.Controls;
using IxveTix.Helpers;
using IxveTix.Pages;
using IxveTix.Pages.Login;
using Server;

namespace DaldaDex.Tests;

/// <summary>
/// What the job tests do as a user does: start the app and log in on the onboarding and login
/// pages, find what the screen shows, tap it, open the menu and pick from lists.
/// </summary>
static class Driver
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Starts the app on the data folder (a fresh one when null) against the server and, unless the
    /// folder holds a config already, goes through the onboarding and logs in with the company
    /// account; returns when the main page is on top with the config loaded.
    /// </summary>
    public static HeadlessApp StartLoggedIn(LocalServer server, string folder = null, string company = "G4M", string user = "free", string password = "free")
    {
        var app = Headless.Program.Start(folder ?? Directory.CreateTempSubdirectory().FullName, server.BaseUrl);
        app.WaitFor(() => app.TopPage is OnboardingPage || app.TopPage is LoginSelectPage || (app.TopPage is MainPage && GlobalStorage.Config != null), Wait);
        if (app.TopPage is OnboardingPage)
        {
            app.Tap(TextResource.OnboardStartWorking);
            app.WaitFor(() => app.TopPage is LoginSelectPage, Wait);
        }
        if (app.TopPage is LoginSelectPage)
            LogIn(app, company, user, password);
        app.WaitFor(() => app.TopPage is MainPage && GlobalStorage.Config != null, Wait);
        return app;
    }

    /// <summary>A fresh start through the onboarding to the login selection.</summary>
    public static HeadlessApp StartAtLoginSelection(LocalServer server)
    {
        var app = Headless.Program.Start(Directory.CreateTempSubdirectory().FullName, server.BaseUrl);
        app.WaitFor(() => app.TopPage is OnboardingPage, Wait);
        app.Tap(TextResource.OnboardStartWorking);
        app.WaitFor(() => app.TopPage is LoginSelectPage, Wait);
        return app;
    }

    /// <summary>From the login selection: the company account form, filled in and sent.</summary>
    public static void LogIn(HeadlessApp app, string company, string user, string password)
    {
        app.Tap(TextResource.LoginCompalyAccount);
        app.WaitFor(() => app.TopPage is LoginPage, Wait);
        app.Type(TextResource.LoginHName, company);
        app.Type(TextResource.LoginHUser, user);
        app.Type(TextResource.LoginHPassword, password);
        app.Tap(TextResource.LoginLogin);
    }

    /// <summary>The phone's GPS moves; returns once the app has the new fix.</summary>
    public static void MoveGps(HeadlessApp app, double lat, double lon, double? alt = null)
    {
        HeadlessGps.Move(lat, lon, alt);
        app.WaitFor(() => IxveTix.Services.GeoLocation.Geolocator.Instance.LastKnowPosition is { } p && p.Latitude == lat && p.Longitude == lon && p.Altitude == alt, Wait);
    }

    /// <summary>Whether a line of the screen log (alerts, pages, browser) holds the text.</summary>
    public static bool Shown(string text) => Screen.Log.Any(line => line.Contains(text));

    /// <summary>
    /// The element and the elements under it, itself first: the visible ones (a hidden element
    /// hides all under it), or all when hidden is true.
    /// </summary>
    public static IEnumerable<Element> Tree(Element element, bool hidden = false) => !hidden && element is VisualElement { IsVisible: false } ? []
        : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(e => Tree(e, hidden)).Prepend(element);

    /// <summary>The first visible label of the top page that shows the text.</summary>
    public static Label Label(HeadlessApp app, string text) => app.OnUi(() => Tree(app.TopPage).OfType<Label>().First(l => l.Text == text));

    /// <summary>The row (the layout) of the label that shows the text on the top page.</summary>
    public static Layout RowOf(HeadlessApp app, string text) => (Layout)Label(app, text).Parent;

    /// <summary>The input (the first T in the view) that follows the label with the title on the top page.</summary>
    public static T Field<T>(HeadlessApp app, string title) where T : View => app.OnUi(() =>
    {
        var label = Label(app, title);
        var siblings = ((Layout)label.Parent).Children;
        return Tree((Element)siblings[siblings.IndexOf(label) + 1]).OfType<T>().First();
    });

    /// <summary>
    /// A finger on the element: an image button is clicked, else the tap gesture of the element or
    /// of its nearest parent that has one fires.
    /// </summary>
    public static void TapOn(Element e)
    {
        if (e is ImageButton button)
        {
            button.SendClicked();
            return;
        }
        for (; e != null; e = e.Parent)
            if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tap, new object[] { v, null });
                return;
            }
        throw new InvalidOperationException("Nothing to tap");
    }

    /// <summary>Taps the element once find (run on the UI thread) finds it.</summary>
    public static void Tap(HeadlessApp app, Func<Element> find)
    {
        Element found = null;
        app.WaitFor(() => (found = find()) != null, Wait);
        app.OnUi(() => TapOn(found));
    }

    /// <summary>
    /// Taps the picture (image or image button) of the top page showing the file once it shows
    /// (pressed pictures flash another file); of several, the last, which is on top.
    /// </summary>
    public static void TapImage(HeadlessApp app, string file) => Tap(app, () => Tree(app.TopPage).LastOrDefault(e => (e as Image)?.Source is FileImageSource f && f.File == file
        || (e as ImageButton)?.Source is FileImageSource b && b.File == file));

    /// <summary>Taps the first T in the row that shows the text (a checkbox or radio beside its label) once it shows.</summary>
    public static void TapInRow<T>(HeadlessApp app, string text) where T : View => Tap(app, () => RowOf(app, text).Children.OfType<T>().First());

    /// <summary>Taps the text once the top page shows it.</summary>
    public static void TapText(HeadlessApp app, string text)
    {
        app.WaitFor(() => Tree(app.TopPage).Any(e => (e.GetType().GetProperty("Text")?.GetValue(e) as string)?.Trim() == text), Wait);
        app.Tap(text);
    }

    /// <summary>The main menu opened from the bottom bar, and its item tapped once the menu shows.</summary>
    public static void OpenMenu(HeadlessApp app, string item)
    {
        TapImage(app, "icon_menu.png");
        app.WaitFor(() => Tree(app.TopPage).OfType<MainMenuLayout>().Any(), Wait);
        TapText(app, item);
    }

    /// <summary>
    /// Opens the list picker with a tap on the element (none when the picker opens by itself), taps
    /// the rows with the titles once it lists them and presses Select; returns the titles it listed
    /// once it has closed.
    /// </summary>
    public static string[] Pick(HeadlessApp app, Element picker, params string[] titles)
    {
        if (picker != null)
            app.OnUi(() => TapOn(picker));
        Page page = null;
        List<PickerItem> rows = null;
        app.WaitFor(() => (page = app.TopPage) is CustomListPickerPage && (rows = Tree(page).OfType<ListView>().First().ItemsSource?.Cast<PickerItem>().ToList()) != null
            && titles.All(t => rows.Any(r => r.Tittle == t)), Wait);
        app.OnUi(() =>
        {
            var list = Tree(page).OfType<ListView>().First();
            foreach (var title in titles)
                list.NotifyRowTapped(rows.FindIndex(r => r.Tittle == title), null);
        });
        app.Tap(StringResource.select);
        app.WaitFor(() => app.TopPage != page, Wait);
        return rows.Select(r => r.Tittle).ToArray();
    }
}
