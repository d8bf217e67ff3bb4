using HeadlessPlatform;
using IxveTix;
using IxveTix.Helpers;
using OsmSharp.UI.Map.Layers;
using Server;
using Xunit;

namespace DaldaDex.Tests;

/// <summary>Job 3: log in against the local services.</summary>
[Collection("App")]
public class LoginTests
{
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
}
