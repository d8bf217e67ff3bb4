// Stand-in of the phone platform: the platform build of Microsoft.Maui.Graphics' PlatformImage,
// decoding, resizing and encoding with SkiaSharp as a phone's image codec does. It is compiled into
// the app (DaldaDex.csproj), as a platform build of the package would be, and takes the place there
// of the portable PlatformImage, which reads the size of a PNG only and resizes nothing.
using SkiaSharp;

namespace Microsoft.Maui.Graphics.Platform
{
    internal class PlatformImage : IImage
    {
        readonly SKBitmap bitmap;

        PlatformImage(SKBitmap bitmap)
        {
            this.bitmap = bitmap;
        }

        /// <summary>Any format the codec knows, as on a phone: the format is only a hint.</summary>
        public static IImage FromStream(Stream stream, ImageFormat format = ImageFormat.Png) => new PlatformImage(SKBitmap.Decode(stream));

        public float Width => bitmap.Width;

        public float Height => bitmap.Height;

        public IImage Downsize(float maxWidthOrHeight, bool disposeOriginal = false) => Downsize(maxWidthOrHeight, maxWidthOrHeight, disposeOriginal);

        /// <summary>Scaled down, keeping its proportions, to fit the size; a smaller image keeps its size.</summary>
        public IImage Downsize(float maxWidth, float maxHeight, bool disposeOriginal = false)
        {
            var scale = Math.Min(1, Math.Min(maxWidth / Width, maxHeight / Height));
            return Resize(Width * scale, Height * scale, ResizeMode.Stretch, disposeOriginal);
        }

        /// <summary>Fit scales into the size, Bleed fills it and crops, Stretch takes it.</summary>
        public IImage Resize(float width, float height, ResizeMode resizeMode = ResizeMode.Fit, bool disposeOriginal = false)
        {
            var scale = resizeMode == ResizeMode.Fit ? Math.Min(width / Width, height / Height) : Math.Max(width / Width, height / Height);
            var size = resizeMode == ResizeMode.Fit ? new SKSizeI((int)(Width * scale), (int)(Height * scale)) : new SKSizeI((int)width, (int)height);
            var result = new SKBitmap(size.Width, size.Height);
            using (var canvas = new SKCanvas(result))
            using (var image = SKImage.FromBitmap(bitmap))
            {
                var drawn = resizeMode == ResizeMode.Stretch ? SKRect.Create(size.Width, size.Height)
                    : SKRect.Create((size.Width - Width * scale) / 2, (size.Height - Height * scale) / 2, Width * scale, Height * scale);
                canvas.DrawImage(image, drawn, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            }
            if (disposeOriginal)
                Dispose();
            return new PlatformImage(result);
        }

        public void Save(Stream stream, ImageFormat format = ImageFormat.Png, float quality = 1)
        {
            var encoding = format == ImageFormat.Jpeg ? SKEncodedImageFormat.Jpeg : format == ImageFormat.Bmp ? SKEncodedImageFormat.Bmp : SKEncodedImageFormat.Png;
            bitmap.Encode(stream, encoding, (int)(quality * 100));
        }

        public Task SaveAsync(Stream stream, ImageFormat format = ImageFormat.Png, float quality = 1)
        {
            Save(stream, format, quality);
            return Task.CompletedTask;
        }

        public IImage ToPlatformImage() => this;

        public void Draw(ICanvas canvas, RectF dirtyRect) => canvas.DrawImage(this, dirtyRect.X, dirtyRect.Y, Width, Height);

        public void Dispose() => bitmap.Dispose();
    }
}
