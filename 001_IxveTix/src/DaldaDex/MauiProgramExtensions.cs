/*
 * Registers App with the MAUI builder, enables the compatibility, toolkit, gesture and SkiaSharp
 * hosting extensions, and adds four fonts. It returns the same builder so the caller can keep
 * chaining configuration.
 */
using CommunityToolkit.Maui;
using IxveTix;
using DaldaDex.Localization;
using GestureRecognizerView.MAUI;
using Microsoft.Maui.Controls.Compatibility.Hosting;
using SkiaSharp.Views.Maui.Controls.Hosting;

namespace DaldaDex;

public static class MauiProgramExtensions
{
    public static MauiAppBuilder UseSharedMauiApp(this MauiAppBuilder builder)
    {
        builder
            .UseMauiApp<App>()
            .UseMauiCompatibility()
            .UseMauiCommunityToolkit()
            .UseGestureRecognizerView()
            .UseSkiaSharp()
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that FontFamily values refer to.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("HelveticaNeueLTStd-Bd.otf", "HelveticaNeueLTStd-Bd");
                fonts.AddFont("HelveticaNeueLTStd-Lt.otf", "HelveticaNeueLTStd-Lt");
            });

        return builder;
    }
}
