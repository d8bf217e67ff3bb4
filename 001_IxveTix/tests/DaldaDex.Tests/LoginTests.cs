/*
 * Tests of the login flows, each run in its own process against a fresh local server and driven
 * through the headless app. Every step waits with Driver.Wait on what the user would see: the top
 * page type, "alert:" lines in Screen.Log, and the loaded GlobalStorage.Config. The saved result
 * of a login is checked in GlobalStorage.Settings.G4MLogin. This is the demo login, the company
 * form's "company/user" pair, or "" after every failure.
 */
using DaldaDex.Localization;
using HeadlessPlatform;
using IxveTix;
using IxveTix.Helpers;
using IxveTix.Pages;
using IxveTix.Pages.Login;
using OsmSharp.UI.Map.Layers;
using Server;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>Job 3: log in against the local services.</summary>
[Collection("App")]
public class LoginTests
{
    /// <summary>Waits until an alert showed the message and the page of type T is on top again.</summary>
    static void WaitForAlert<T>(HeadlessApp app, string message) =>
        app.WaitFor(() => Screen.Log.Any(l => l.StartsWith("alert:") && l.Contains(message)) && app.TopPage is T, Driver.Wait);

    /// <summary>
    /// The wait needs exactly one tile layer, taken from this server. It also needs strictly more
    /// primitive layers than the config's visible themes.
    /// </summary>
    [Fact]
    public void KnownUserGetsTheConfigAndItsThemesOnTheMap()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);

            // The background map of the config and a layer per visible theme are on the map.
            app.WaitFor(() => app.Map.Map.Layers.OfType<LayerTile>().Single().Url.StartsWith(server.BaseUrl)
                && app.Map.Map.Layers.OfType<LayerPrimitives>().Count() > GlobalStorage.Config.GetGDropBoxThemes(true).Count, Driver.Wait);
        });
    }

    [Fact]
    public void FreeAccountLogsInWithTheDemoLogin()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartAtLoginSelection(server);

            // The free account leads to the login page, whose login button then logs in without
            // any typing.
            app.Tap(TextResource.LoginFreeAccount);
            app.WaitFor(() => app.TopPage is LoginPage, Driver.Wait);
            app.Tap(TextResource.LoginLogin);

            app.WaitFor(() => app.TopPage is MainPage && GlobalStorage.Config != null, Driver.Wait);
            // The free account saves the demo login, not an empty one.
            Assert.Equal(SettingsPage.DemoLogin, GlobalStorage.Settings.G4MLogin);
        });
    }

    [Fact]
    public void SingleLoginOfACompanyGetsTheCompanyFormAndLogsInThere()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartAtLoginSelection(server);
            // Email and password of a single user whose account belongs to a company.
            app.Tap(TextResource.LoginSingleAccount);
            app.WaitFor(() => app.TopPage is LoginPage, Driver.Wait);
            app.Type("Email", "worker@company.example");
            app.Type(TextResource.LoginHPassword, "worker");
            app.Tap(TextResource.LoginLogin);

            // Code 124: the server's message, then the company form with the company filled in.
            WaitForAlert<LoginPage>(app, "belongs to the company account G4M");
            // No config is loaded while the server answers code 124.
            Assert.Null(GlobalStorage.Config);
            // The company field becomes visible and is filled with the company name from the
            // server's message. Only the user name is still needed.
            app.WaitFor(() => app.TopPage.FindByName<View>("companyLayout").IsVisible && app.TopPage.FindByName<Entry>("companyEntry").Text == "G4M", Driver.Wait);
            app.Type(TextResource.LoginHUser, "worker");
            app.Tap(TextResource.LoginLogin);

            app.WaitFor(() => app.TopPage is MainPage && GlobalStorage.Config != null, Driver.Wait);
            // The company form saves the login as company and user joined by a slash.
            Assert.Equal("G4M/worker", GlobalStorage.Settings.G4MLogin);
        });
    }

    [Fact]
    public void ForgotPasswordAndRegisterOpenTheirWebPages()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartAtLoginSelection(server);
            app.Tap(TextResource.LoginSingleAccount);
            app.WaitFor(() => app.TopPage is LoginPage, Driver.Wait);

            // Each pair is a button on the login page and the last segment of the web page it
            // opens.
            foreach (var (button, page) in new[] { (TextResource.LoginForgotPassword, "Forgot"), (TextResource.RegisterSingleAccount, "Register") })
            {
                app.Tap(button);
                // The log line must be an https web view ending in "/Account/" plus the page name.
                app.WaitFor(() => app.TopPage is WebViewPage && Screen.Log.Any(l => l.StartsWith("web view: https://") && l.EndsWith("/Account/" + page)), Driver.Wait);
                // Going back to the login page lets the next pass find its button.
                app.Back();
                app.WaitFor(() => app.TopPage is LoginPage, Driver.Wait);
            }
        });
    }

    /// <summary>
    /// Missing fields, a wrong password, a config with no visible map theme and a server that does
    /// not answer each get their alert and save no login; the login selection's back returns to the main page.
    /// </summary>
    [Fact]
    public void FailedLoginsGetTheirAlertAndSaveNoLogin()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            // The server is not disposed by a using here, because it is stopped mid-test.
            var server = LocalServer.Start(0);
            using var app = Driver.StartAtLoginSelection(server);

            // The empty password is a missing field, so the required-fields alert comes before any
            // request.
            Driver.LogIn(app, "G4M", "free", "");
            WaitForAlert<LoginPage>(app, TextResource.LoginCAlertRequired);

            // The user "free" is still typed in; only the password changes.
            app.Type(TextResource.LoginHPassword, "wrong");
            app.Tap(TextResource.LoginLogin);
            WaitForAlert<LoginPage>(app, TextResource.WrongLoginAlert);
            Assert.Null(GlobalStorage.Config);

            // This account's config has no visible map theme, so the login is refused after the
            // config arrives.
            app.Type(TextResource.LoginHUser, "nomap");
            app.Type(TextResource.LoginHPassword, "nomap");
            app.Tap(TextResource.LoginLogin);
            WaitForAlert<LoginPage>(app, StringResource.configWithoutMapTheme);

            // With the server stopped, the alert appears while the login selection page is on top.
            server.Stop();
            app.Tap(TextResource.LoginLogin);
            WaitForAlert<LoginSelectPage>(app, "Server does not respond");
            // None of the four failures saved a login.
            Assert.Equal("", GlobalStorage.Settings.G4MLogin);

            app.Back();
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);
        });
    }
}
