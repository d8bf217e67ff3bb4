// Stand-in for the Microsoft.Maui.Graphics.Skia package: only the AsSKColor extension the app calls.
using SkiaSharp;

namespace Microsoft.Maui.Graphics.Skia
{
    public static class SkiaGraphicsExtensions
    {
        public static SKColor AsSKColor(this Color color)
        {
            color.ToRgba(out byte red, out byte green, out byte blue, out byte alpha);
            return new SKColor(red, green, blue, alpha);
        }
    }
}
