/*
 * Checks GlobalStorage and the Configuration built from the server's XML outside the app's pages,
 * each part in a process of its own. The first test writes settings, a configuration and a key
 * value in one process, then reads them in a second process that uses the same data folder. The
 * second logs in three ways against a local server through LoginPage.LoadConfig, then checks login
 * codes, map themes, SQL filters, the colour rules and the choice of selected theme.
 */
using System.Xml.Linq;
using HeadlessPlatform;
using IxveTix;
using IxveTix.Helpers;
using IxveTix.Pages.Login;
using Server;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>
/// Issue 3, the core: GlobalStorage across a restart, and the Configuration the server hands out,
/// as the map and list jobs read it. Each part runs in a process of its own on the phone stand-in's
/// files, without the app's pages.
/// </summary>
public class CoreTests
{
    [Fact]
    public void SettingsConfigAndKeyValuesSurviveARestart()
    {
        // One folder goes to both processes as args[0], so the second reads what the first stored.
        var folder = Directory.CreateTempSubdirectory().FullName;
        HeadlessApp.RunInOwnProcess(static args =>
        {
            Phone.DataFolder = args[0];
            Phone.Setup();
            GlobalStorage.Settings.Initials = "AL";
            GlobalStorage.SaveSettings();
            GlobalStorage.Config = new Configuration("<Config code=\"0\"><userdata USERID=\"7\" /><MapThemes /></Config>");
            GlobalStorage.SetKeyValue("zoom", "17");
        }, folder);

        HeadlessApp.RunInOwnProcess(static args =>
        {
            Phone.DataFolder = args[0];
            Phone.Setup();
            Assert.Equal("AL", GlobalStorage.Settings.Initials);
            Assert.Equal("7", GlobalStorage.Config.GetUserData().Attribute("USERID").Value);
            // With an int default, the stored "17" comes back as 17; a missing key gives the
            // default, as "none" does below.
            Assert.Equal(17, GlobalStorage.GetValueByKey("zoom", 0));
            Assert.Equal("none", GlobalStorage.GetValueByKey("other", "none"));
        }, folder);
    }

    static (LoginResult, Configuration) LoadConfig(string login, string password)
    {
        // LoadConfig answers through a callback; the TaskCompletionSource turns that into a
        // blocking return of both values.
        var answer = new TaskCompletionSource<(LoginResult, Configuration)>();
        LoginPage.LoadConfig(login, password, "en", (result, config) => answer.SetResult((result, config)));
        return answer.Task.Result;
    }

    /// <summary>A feature record of the theme with its attributes, as the map layers hand it to GetColor.</summary>
    static XElement Feature(string theme, params (string Name, string Value)[] attributes) =>
        new XElement("featureMember", new XElement(theme, attributes.Select(a => new XElement(a.Name, a.Value))));

    /// <summary>A colour as Configuration packs it: transparency, red, green, blue bytes.</summary>
    static int Color(byte a, byte r, byte g, byte b) => BitConverter.ToInt32(new[] { a, r, g, b }, 0);

    [Fact]
    public void TheServersAnswersGiveTheLoginCodesThemesColoursAndFilters()
    {
        HeadlessApp.RunInOwnProcess(static args =>
        {
            Phone.DataFolder = Directory.CreateTempSubdirectory().FullName;
            Phone.Setup();
            using var server = LocalServer.Start(0);
            // Points service URLs at the local server, which also appears in the tile URL checked
            // below.
            ServiceUrls.Override = server.BaseUrl;

            var (wrong, wrongConfig) = LoadConfig("G4M/free", "bad");
            var (company, companyConfig) = LoadConfig("worker@company.example", "worker");
            var (ok, config) = LoadConfig("G4M/free", "free");
            // The wrong password gives WrongLogin with code "2", and the company account gives
            // ChangeToCompany with code "124".
            Assert.Equal((LoginResult.WrongLogin, false, "2"), (wrong, wrongConfig.IsLoginCodeOk, wrongConfig.LoginCode));
            Assert.Equal((LoginResult.ChangeToCompany, "124", "G4M"), (company, companyConfig.LoginCode, companyConfig.GetRoot().Attribute("company").Value));
            Assert.Equal((LoginResult.Ok, true, "0"), (ok, config.IsLoginCodeOk, config.LoginCode));
            // The config from the last, successful login is the one GlobalStorage holds.
            Assert.Same(config, GlobalStorage.Config);

            Assert.Equal(server.BaseUrl + "/tiles/streets/{z}/{x}/{y}.png", config.GetBgMapThemeSelected().Attribute("URL").Value);
            Assert.Equal("Trees", config.GetGDropBoxThemeSelected().Attribute("Name").Value);
            Assert.Contains("ForceVerifyEmail", config.Tools);
            // Trees gets a clause hiding removed trees; Pipes has no filter and gives an empty
            // string.
            Assert.Equal("and ((( Data not like '%removed</Condition>%' )) )", config.BuildSqlFilter("Trees"));
            Assert.Equal("", config.BuildSqlFilter("Pipes"));

            // Colours: attribute rules, the theme default, symbols, dashes and date rules.
            config.ReloadColorDictionary();
            var dead = config.GetColor(Feature("Trees", ("Condition", "dead")), "Trees");
            Assert.Equal((Color(255, 200, 0, 0), "tree_dead.png"), (dead.Color, dead.ExtraStyle.PointIconName));
            Assert.Equal(Color(255, 0, 128, 0), config.GetColor(Feature("Trees", ("Condition", "unknown")), "Trees").Color);
            Assert.Equal("\u25B2", config.GetColor(Feature("Hazards"), "Hazards").ExtraStyle.PointSymbol);
            var dash = config.GetColor(Feature("Pipes", ("Material", "pvc")), "Pipes").ExtraStyle.DashStyle;
            Assert.Equal((6, 3), ((int)dash.StrokeLength, (int)dash.SpaceLength));
            string DaysAgo(int days) => DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd");
            // Inspected exactly 30 days ago with Days 30 gives the first colour pair. At 31 days
            // the colour is 200, 0, 0, and at 29 it is 0, 150, 0, so the boundary day takes the
            // first colour.
            var due = config.GetColor(Feature("Parcels", ("Inspected", DaysAgo(30)), ("Days", "30")), "Parcels");
            Assert.Equal((Color(255, 220, 150, 0), Color(110, 255, 220, 120)), (due.Color, due.FillColor));
            Assert.Equal(Color(255, 200, 0, 0), config.GetColor(Feature("Parcels", ("Inspected", DaysAgo(31)), ("Days", "30")), "Parcels").Color);
            Assert.Equal(Color(255, 0, 150, 0), config.GetColor(Feature("Parcels", ("Inspected", DaysAgo(29)), ("Days", "30")), "Parcels").Color);

            // A selected display-only theme gives way to the first theme that is not, and the fixed
            // config is kept.
            var xml = XElement.Parse(config.GetXmlStr());
            // Among the GDropBox themes, only Districts is marked selected.
            foreach (var theme in xml.Element("MapThemes").Elements().Where(t => t.Attribute("Type").Value == "GDropBox"))
                theme.SetAttributeValue("Selected", theme.Attribute("Name").Value == "Districts" ? "1" : "0");
            var fixedConfig = new Configuration(xml.ToString());
            // Districts is display-only, so the rebuilt config selects Trees instead, and
            // GlobalStorage holds that rebuilt config.
            Assert.Equal(new[] { "Trees" }, fixedConfig.GetGDropBoxThemes(false).Where(t => t.Attribute("Selected").Value == "1").Select(t => t.Attribute("Name").Value));
            Assert.Same(fixedConfig, GlobalStorage.Config);
        });
    }
}
