using DaldaDex.Localization;
using HeadlessPlatform;
using IxveTix;
using IxveTix.Helpers;
using IxveTix.Pages;
using Server;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>
/// Jobs 1 and 2: the start and the onboarding. Each start runs in a process of its own, since the
/// app's statics (GlobalStorage above all) hold the first data folder they read.
/// </summary>
[Collection("App")]
public class StartTests
{
    /// <summary>The main page is shown and, with no config saved, the login selection over it.</summary>
    static void WaitForLoginSelectionOverMainPage(HeadlessApp app)
    {
        app.WaitFor(() => app.TopPage is LoginSelectPage && app.TopPage.Navigation.NavigationStack.OfType<MainPage>().Any(), Driver.Wait);
    }

    [Fact]
    public void OnboardingStartSavesTheFlagAndShowsTheMainPage()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Headless.Program.Start(Directory.CreateTempSubdirectory().FullName, server.BaseUrl);
            app.WaitFor(() => app.TopPage is OnboardingPage, Driver.Wait);

            app.Tap(TextResource.OnboardStartWorking);

            WaitForLoginSelectionOverMainPage(app);
            Assert.True(GlobalStorage.Settings.IsAppNotFirstTime);
            Assert.DoesNotContain(app.TopPage.Navigation.NavigationStack, p => p is OnboardingPage);
        });
    }

    [Fact]
    public void FirstStartShowsOnboardingAndALaterStartGoesToTheMainPage()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Headless.Program.Start(args[0], server.BaseUrl);
            app.WaitFor(() => app.TopPage is OnboardingPage, Driver.Wait);
            app.Tap(TextResource.OnboardStartWorking);
            app.WaitFor(() => app.TopPage is MainPage || app.TopPage is LoginSelectPage, Driver.Wait);
        }, folder);

        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Headless.Program.Start(args[0], server.BaseUrl);

            WaitForLoginSelectionOverMainPage(app);
            Assert.DoesNotContain(Screen.Log, line => line.Contains(nameof(OnboardingPage)));
        }, folder);
    }
}
