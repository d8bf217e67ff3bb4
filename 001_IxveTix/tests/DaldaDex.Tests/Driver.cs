using DaldaDex.Localization;
using HeadlessPlatform;
using IxveTix;
using IxveTix.Helpers;
using IxveTix.Pages;
using IxveTix.Pages.Login;
using Server;

namespace DaldaDex.Tests;

/// <summary>
/// What most job tests do first: start the app through the headless start and log in as a user
/// does, on the onboarding and login pages.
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
}
