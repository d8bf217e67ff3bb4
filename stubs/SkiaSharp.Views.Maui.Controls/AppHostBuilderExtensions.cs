// Stand-in for the SkiaSharp.Views.Maui.Controls package: only UseSkiaSharp, which the app calls.
using Microsoft.Maui.Hosting;

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>
        /// Nothing to register: the app uses none of the Skia views.
        /// </summary>
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}
