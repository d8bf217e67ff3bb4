using HeadlessPlatform;

namespace DaldaDex.Headless;

/// <summary>
/// The headless platform head: the shared app on the stand-in phone platform.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();

        builder
            .UseSharedMauiApp()
            .UseHeadlessPlatform();

        return builder.Build();
    }
}
