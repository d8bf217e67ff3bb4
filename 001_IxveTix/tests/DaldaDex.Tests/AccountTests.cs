/*
 * UI tests that each run the app headless in a process of its own against a LocalServer, and drive
 * it through Driver and HeadlessApp. Every step taps a caption or types into a field, then waits
 * for the expected top page or shown text before it asserts. The static helpers cover login,
 * filling a field, picking a list value and reading the settings page. The restart test runs two
 * processes in turn, handing both the same temporary folder as args[0]. The second one can then
 * read what the first one saved.
 */
using DaldaDex.Localization;
using HeadlessPlatform;
using IxveTix;
using IxveTix.Controls;
using IxveTix.Helpers;
using IxveTix.Pages;
using IxveTix.Pages.Login;
using Plugin.InAppBilling;
using Server;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>Jobs 4, 5, 6, 22 and 30: e-mail verification, subscription, contact us, settings, send log.</summary>
[Collection("App")]
public class AccountTests
{
    /// <summary>
    /// Popups are told apart by the type of the view inside the ContentPage on top, not by the
    /// page's own type.
    /// </summary>
    static bool PopupOnTop<T>(HeadlessApp app) => app.TopPage is ContentPage { Content: T };

    /// <summary>A fresh start through the onboarding to the company login of G4M/user (password as the user).</summary>
    static HeadlessApp LogInAs(LocalServer server, string user)
    {
        var app = Driver.StartAtLoginSelection(server);
        Driver.LogIn(app, "G4M", user, user);
        return app;
    }

    /// <summary>Types into the entry or editor under the label that shows the caption.</summary>
    static void Fill(HeadlessApp app, string caption, string text) => app.OnUi(() => Driver.Field<InputView>(app, caption).Text = text);

    /// <summary>Opens the list picker that shows the current value, taps the row of the choice and selects it.</summary>
    static void Pick(HeadlessApp app, string current, string choice)
    {
        // The picker is found by the text it shows now, so current must match the displayed value
        // exactly; Driver.Pick then gets no caption.
        app.Tap(current);
        Driver.Pick(app, null, choice);
    }

    [Fact]
    public void ForcedVerificationHoldsTheRegisterPageUntilTheCheckAnswersOk()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = LogInAs(server, "verify");
            // The "verify" user is sent to RegisterPage right after login.
            app.WaitFor(() => app.TopPage is RegisterPage, Driver.Wait);

            // While verification is forced, back is refused: a message naming the account as
            // company/user appears and the page stays.
            app.Back();
            app.WaitFor(() => Driver.Shown(string.Format(StringResource.verifyRequiredMessage, "G4M/verify")), Driver.Wait);
            Assert.IsType<RegisterPage>(app.TopPage);

            app.Type(TextResource.RegisterEmail, "ann@mail.example");
            app.Type(TextResource.RegisterFirstLastName, "AL");
            app.Type(TextResource.RegisterPhone, "5550101");
            app.Tap(TextResource.LoginRegister);
            app.WaitFor(() => PopupOnTop<RegisterPopup>(app), Driver.Wait);
            // Both must hold: the main page is on top, and the saved user data has VerifyEmail set
            // to "ok".
            app.WaitFor(() => app.TopPage is MainPage && GlobalStorage.Config.GetUserData().Attribute("VerifyEmail").Value == "ok", Driver.Wait);
            // Single also checks that exactly one verification mail reached the server.
            Assert.Contains("verification mail to ann@mail.example", server.Verifications.Single());
            var settings = GlobalStorage.Settings;
            // The registered values have to land in the settings as well: e-mail, phone and
            // initials.
            Assert.Equal(("ann@mail.example", "5550101", "AL"), (settings.Email, settings.PhoneNumber, settings.Initials));

            // From the settings the page opens without force, and back leaves it.
            Driver.OpenMenu(app, StringResource.menuSettings);
            app.WaitFor(() => app.TopPage is SettingsPage, Driver.Wait);
            // The same caption opens the register page from the settings page.
            app.Tap(TextResource.LoginRegister);
            app.WaitFor(() => app.TopPage is RegisterPage, Driver.Wait);
            app.Back();
            app.WaitFor(() => app.TopPage is SettingsPage, Driver.Wait);
        });
    }

    [Fact]
    public void AppLicenceWithNoPurchaseShowsThePurchasePageThatStaysWhileTheStoreDoesNotPay()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = LogInAs(server, "app");
            // User "app" has an app licence without a purchase, so login stops at the purchase
            // page.
            app.WaitFor(() => app.TopPage is InAppPurchasePage, Driver.Wait);
            Assert.True(app.OnUi(() => Driver.Tree(app.TopPage, hidden: true).OfType<Label>().Any(l => l.Text.Contains("€9.99 / month"))));

            app.Tap("Make payment");
            // Before the test hook is set the store refuses payment; the error is shown and the
            // purchase page stays.
            app.WaitFor(() => Driver.Shown("Error in purchase"), Driver.Wait);
            Assert.IsType<InAppPurchasePage>(app.TopPage);

            // Only the store's own test hook pays; then the purchase page leaves.
            CrossInAppBilling.Current.CompleteNextPayment();
            app.Tap("Make payment");
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);

            // The next config load's check tells the date the paid month runs to.
            app.OnUi(InAppPurchasePage.CheckForPayment);
            // The expected date is the UTC date 31 days ahead, in the short date format.
            app.WaitFor(() => Driver.Shown("You have subscription till " + DateTime.UtcNow.AddDays(31).ToShortDateString()), Driver.Wait);
        });
    }

    [Fact]
    public void ContactUsRefusesEmptyFieldsSendsTheMessageAndShowsTheSentPage()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);
            Driver.OpenMenu(app, TextResource.ContactUsMenu);
            app.WaitFor(() => PopupOnTop<ContactUsPage>(app), Driver.Wait);

            // Sending with every field empty shows the required-fields alert, and the popup stays
            // open.
            app.Tap(TextResource.LoginCSend);
            app.WaitFor(() => Driver.Shown(TextResource.LoginCAlertRequired), Driver.Wait);
            Assert.True(PopupOnTop<ContactUsPage>(app));

            Fill(app, TextResource.LoginCFirstName, "Ann");
            Fill(app, TextResource.LoginCLastName, "Lee");
            Fill(app, TextResource.LoginCEmail, "ann@mail.example");
            Fill(app, TextResource.LoginCMessage, "Hello");
            app.Tap(TextResource.LoginCSend);
            app.WaitFor(() => PopupOnTop<CuntactUsMsgOkPage>(app), Driver.Wait);
            // No phone was filled in, so nothing follows "tel :" in the mail text the server
            // received.
            Assert.Equal("contact from Ann Lee <ann@mail.example> tel : Hello", server.Mails.Single());

            // Closing the popup returns to the page under it.
            app.Tap(StringResource.ok);
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);
        });
    }

    /// <summary>The texts of the settings page's pickers (image size, language, alarm time) and its scaling.</summary>
    static (string, string, string, double) ShownSettings(HeadlessApp app) => app.OnUi(() =>
    {
        // The three pickers are read in tree order: image size, language, alarm time.
        // ShownSettings relies on that order.
        var pickers = Driver.Tree(app.TopPage, hidden: true).OfType<CustomListPicker>().Select(p => p.TextLabel.Text).ToList();
        return (pickers[0], pickers[1], pickers[2], Driver.Tree(app.TopPage, hidden: true).OfType<Slider>().Single().Value);
    });

    [Fact]
    public void SettingsShowTheSavedValuesAndChangesSurviveARestart()
    {
        // Each lambda is static and can only reach the folder through args, which is how both
        // processes share one app folder.
        var folder = Directory.CreateTempSubdirectory().FullName;
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server, args[0]);
            Driver.OpenMenu(app, StringResource.menuSettings);
            app.WaitFor(() => app.TopPage is SettingsPage, Driver.Wait);
            // These are the values a fresh install shows: full-size camera, English, 10min and
            // scaling 1.0.
            Assert.Equal((StringResource.settingsCameraFullSize, "English", "10min", 1.0), ShownSettings(app));

            Pick(app, StringResource.settingsCameraFullSize, "800x600");
            Pick(app, "English", "Dansk");
            Pick(app, "10min", "30min");
            app.OnUi(() => Driver.Tree(app.TopPage, hidden: true).OfType<Slider>().Single().Value = 1.5);
            var config = GlobalStorage.Config;
            app.Tap(StringResource.verifySave);
            // The first process ends only once saving has replaced the Config object. Otherwise
            // the second process could start before the settings were written.
            app.WaitFor(() => app.TopPage is MainPage && GlobalStorage.Config != config, Driver.Wait);
        }, folder);

        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server, args[0]);
            var settings = GlobalStorage.Settings;
            // The picks are stored as numbers: 3 for 800x600, 1 for Dansk, 30 for 30min, and
            // scaling as the float 1.5f.
            Assert.Equal((3, 1, 30, 1.5f), (settings.Imagesize, settings.Language, settings.AlarmChangeTime, settings.Scaling));
            Driver.OpenMenu(app, StringResource.menuSettings);
            app.WaitFor(() => app.TopPage is SettingsPage, Driver.Wait);
            Assert.Equal(("800x600", "Dansk", "30min", 1.5), ShownSettings(app));
        }, folder);
    }

    [Fact]
    public void SettingsClearDataChangeAccountOpenTermsAndDeleteTheAccount()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = Driver.StartLoggedIn(server);
            // A GPS fix in the sample area: the map goes there and the sync downloads its features.
            HeadlessGps.Move(55.676, 12.568);
            app.Map.Zoom(16);
            // The move and the zoom start a sync; the test waits until "Trees" features are in the
            // local database.
            app.WaitFor(() => DBManager.Instance.SelectFeauresByTheme("Trees").Any(), Driver.Wait);
            // A tile the map kept in its cache.
            var cache = Path.Combine(Phone.AppFolder, "cache", "streets");
            Directory.CreateDirectory(cache);
            // A tile of 200 × 1024 zero bytes, so the page shows "Maps cache: 200KB".
            File.WriteAllBytes(Path.Combine(cache, "tile.cache"), new byte[200 * 1024]);
            string SizesShown() => app.OnUi(() => Driver.Tree(app.TopPage, hidden: true).OfType<Label>().Single(l => l.Text.StartsWith("Offline data:")).Text);

            // Clear offline data: the features and the map cache go, and the sizes shown drop.
            Driver.OpenMenu(app, StringResource.menuSettings);
            app.WaitFor(() => SizesShown().EndsWith("Maps cache: 200KB"), Driver.Wait);
            var before = SizesShown();
            app.Tap(StringResource.settingsClearCache);
            app.WaitFor(() => SizesShown().EndsWith("Maps cache: 0B"), Driver.Wait);
            // Only the text before " Maps" is compared: the offline-data size has to change once
            // the features are gone.
            Assert.NotEqual(before.Split(" Maps")[0], SizesShown().Split(" Maps")[0]);
            Assert.Empty(DBManager.Instance.SelectFeauresByTheme("Trees"));
            Assert.False(Directory.Exists(cache));

            // Account change opens the login in place of the settings.
            app.Tap(TextResource.SettingsAccount);
            // The login page takes the place of the settings page in the navigation stack; it is
            // not pushed on top of it.
            app.WaitFor(() => app.TopPage is LoginPage && !app.TopPage.Navigation.NavigationStack.Any(p => p is SettingsPage), Driver.Wait);
            app.Back();

            // Clear map cache: the cache alone goes.
            Directory.CreateDirectory(cache);
            File.WriteAllBytes(Path.Combine(cache, "tile.cache"), new byte[200 * 1024]);
            Driver.OpenMenu(app, StringResource.menuSettings);
            app.WaitFor(() => SizesShown().EndsWith("Maps cache: 200KB"), Driver.Wait);
            app.Tap(StringResource.settingsClearMapCache);
            app.WaitFor(() => SizesShown().EndsWith("Maps cache: 0B"), Driver.Wait);

            // Terms open in the browser; delete account clears the config and opens the web page.
            app.Tap("Please find IxveTix Privacy Policy and Terms of Use");
            app.WaitFor(() => Driver.Shown("browser: https://www.mapapp.example/legal-stuff/"), Driver.Wait);
            Assert.IsType<SettingsPage>(app.TopPage);
            app.Tap("Delete account");
            // The web address carries the MD5 of the account e-mail as upper-case hex, not the
            // e-mail itself.
            app.WaitFor(() => app.TopPage is LoginSelectPage && Driver.Shown("deleteaccount?email=" + Utils.CreateMD5("free@fieldgis.example")), Driver.Wait);
            Assert.Null(GlobalStorage.Config);

            // With no config, back leaves the login selection, and back on the settings closes the app.
            app.Back();
            // With the config gone, back on the login selection leads to the main page rather than
            // closing the app.
            app.WaitFor(() => app.TopPage is MainPage, Driver.Wait);
            Driver.OpenMenu(app, StringResource.menuSettings);
            app.WaitFor(() => app.TopPage is SettingsPage, Driver.Wait);
            app.Back();
            // Exited is awaited with the same timeout as every WaitFor.
            Assert.True(app.Exited.Wait(Driver.Wait));
        });
    }

    [Fact]
    public void SendLogSendsTheLogAndDeletesItOnlyWhenTheServerKeptIt()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            using var server = LocalServer.Start(0);
            using var app = LogInAs(server, "app");
            app.WaitFor(() => app.TopPage is InAppPurchasePage, Driver.Wait);
            // Back leaves the purchase page, so the menu can be reached without paying.
            app.Back();
            Driver.OpenMenu(app, StringResource.menuSettings);
            app.WaitFor(() => app.TopPage is SettingsPage, Driver.Wait);
            var log = Path.Combine(Phone.ExternalFolder, "g4m", "g4mlog.txt");
            // The log must exist before the send, or the later File.Exists check would prove
            // nothing.
            Assert.True(File.Exists(log));

            app.Tap("Send data to developer");
            app.WaitFor(() => Driver.Shown("Data sent"), Driver.Wait);
            // The "\\n" is a backslash followed by n: the report holds those two characters after
            // the user, not a line break.
            Assert.Contains("User: G4M/app\\n", server.CrashReports.Single());
            Assert.Contains("validPayments - false", server.CrashReports.Single());
            Assert.False(File.Exists(log));

            // A send that fails keeps the log and says so.
            app.OnUi(() => ((App)app.Application).SaveLog("after the first send"));
            server.Stop();
            app.Tap("Send data to developer");
            app.WaitFor(() => Driver.Shown("Data not sent"), Driver.Wait);
            Assert.True(File.Exists(log));
        });
    }
}
