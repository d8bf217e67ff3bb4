/*
 * Lets the user draw freehand strokes over an optional background picture in a modal page, then
 * hands the result to subscribers as a JPEG stream. Pan gestures on the recognizer view append
 * points to the last stroke in DrawingPageDrawable, and the graphics view repaints after each
 * change. Setting BackgroundImage starts a background load that fetches or opens the picture
 * through IFileSaveLoad. It then sizes the drawing area and sets the drawable's image and scale on
 * the main thread. Saving either captures the view or redraws all strokes over the full-size
 * picture with Skia, then closes the page and raises SaveClicked.
 */
using GestureRecognizerView.MAUI;
using Maui.ColorPicker;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Microsoft.Maui.Media;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics.Skia;
using IImage = Microsoft.Maui.Graphics.IImage;

namespace IxveTix.Controls;

public partial class DrawingPage : ContentPage
{
    /// <summary>
    /// Raised after the page is closed, with a stream of JPEG bytes rewound to its start.
    /// </summary>
    public event EventHandler<Stream> SaveClicked;
    /// <summary>
    /// Stroke width in view units. Draw uses it as is, and saving divides it by the image scale so
    /// lines keep their on-screen thickness in the full-size picture.
    /// </summary>
    public const int LineWidth = 3;
    private DrawingPageDrawable drawable;
    private PointF startOffset;
    private ImageItem backgroundImage;
    private IFileSaveLoad fileManager;
    /// <summary>
    /// Path of the picture for IFileSaveLoad.OpenFile, kept so saving can decode it again at full
    /// resolution.
    /// </summary>
    private string backgroundImageFile;

    public DrawingPage()
    {
        InitializeComponent();
        fileManager = DependencyService.Get<IFileSaveLoad>();

        closeIcon.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new Command(OnCloseClick),
        });

        saveButton.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new Command(OnSaveClick),
        });

        clearButton.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new Command(OnClearClick),
        });

        DisplayInfo displayInfo = DeviceDisplay.Current.MainDisplayInfo;
        // With no picture, the area is the display width minus 50 units at a 2:1 ratio. A 1080 px
        // display at density 2.625 gives 411.4 - 50 = 361.4 by 180.7.
        double drawAriaWidth = displayInfo.Width / displayInfo.Density - 50;
        DrawAriaWidth = drawAriaWidth;
        DrawAriaHeight = drawAriaWidth / 2;

        drawable = new DrawingPageDrawable();
        graphicsView.Drawable = drawable;

        recognizerView.PanGestureListener += RecognizerView_PanGestureListener;

        colorFrame.BackgroundColor = drawable.PaintColor;
        colorFrame.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new Command(OnColorSelectClick),
        });

        colorPicker.PickedColor = drawable.PaintColor;
        colorPicker.PickedColorChanged += ColorPicker_PickedColorChanged;
    }

    public ImageItem BackgroundImage
    {
        // Each assignment starts a new load, and LoadImage ignores null.
        set
        {
            backgroundImage = value;
            LoadImage();
        }

        get => backgroundImage;
    }

    private void LoadImage()
    {
        if (backgroundImage == null)
        {
            return;
        }
        // Download and decoding run off the UI thread. Only the sizing and drawable updates go
        // back to the main thread.
        Task.Run(async () =>
        {
            IImage image = null;

            if (backgroundImage.Type == ImageItem.TYPE_SERVER)
            {
                using var client = new System.Net.Http.HttpClient();
                // A server picture is first copied into a new uniquely named file, so one path
                // serves both decoding here and full-size rendering on save.
                backgroundImageFile = "img\\tmp\\" + Guid.NewGuid();

                using (var internetStream = await client.GetStreamAsync(backgroundImage.Url))
                using (var stream = fileManager.OpenFile(backgroundImageFile))
                {
                    internetStream.CopyTo(stream);
                }
            }
            else
            {
                backgroundImageFile = backgroundImage.Url;
            }

            using (var stream = fileManager.OpenFile(backgroundImageFile))
            {
                image = PlatformImage.FromStream(stream);
            }

            if (image != null)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    DisplayInfo displayInfo = DeviceDisplay.Current.MainDisplayInfo;
                    double maxWidth = displayInfo.Width / displayInfo.Density - 50;
                    double maxHeigth = displayInfo.Height / displayInfo.Density - 200;

                    // The larger ratio makes the picture fit both limits. For example, 2000x1500
                    // against 361.4x691.4 gives max(5.53, 2.17) = 5.53, so the area becomes
                    // 361.4x271.2. A picture smaller than the limits gets a factor below 1 and is
                    // enlarged.
                    double scaleFactor = Math.Max(image.Width / maxWidth, image.Height / maxHeigth);

                    DrawAriaWidth = image.Width / scaleFactor;
                    DrawAriaHeight = image.Height / scaleFactor;

                    drawable.BackgroundImage = image;
                    // Inverse of scaleFactor. Draw multiplies the picture size by it, and saving
                    // divides stroke coordinates by it to map back to picture pixels.
                    drawable.ImageScaleFactor = (float)(1 / scaleFactor);
                    graphicsView.Invalidate();
                });
            }
        });
    }

    double DrawAriaWidth
    {
        set
        {
            // The canvas, gesture layer and grid get the same size, so touch coordinates match
            // canvas coordinates.
            graphicsView.WidthRequest = recognizerView.WidthRequest = drawGrid.WidthRequest = value;
        }
    }

    double DrawAriaHeight
    {
        set
        {
            graphicsView.HeightRequest = recognizerView.HeightRequest = drawGrid.HeightRequest = value;
        }
    }

    private void RecognizerView_PanGestureListener(object sender, PanGestureEventArgs e)
    {
        switch (e.Status)
        {
            case GestureRecognizerStatus.Started:
                // A new stroke starts only when the gesture reports a pointer. Its start point
                // becomes the offset added to the pan totals.
                if (e.Pointers.Any())
                {
                    startOffset = new PointF(
                        (float)e.Pointers.First().StartPoint.X,
                        (float)e.Pointers.First().StartPoint.Y);
                    drawable.CreateNewPointList();
                }
                break;
            // Ended adds no point; it repaints and resets the offset. Canceled returns without
            // adding or repainting.
            case GestureRecognizerStatus.Ended:
                graphicsView.Invalidate();
                startOffset = new PointF(0, 0);
                return;
            case GestureRecognizerStatus.Canceled:
                return;
        }

        // Started and any status other than Ended or Canceled fall through here and add a point.
        PointF currentPoint = new PointF(
            (float)e.TotalX + startOffset.X,
            (float)e.TotalY + startOffset.Y);
        // Repeated identical positions are skipped, so no zero-length segments or needless
        // repaints are produced.
        if (!drawable.CurrentDrawingList.Any() || drawable.CurrentDrawingList.Last() != currentPoint)
        {
            drawable.CurrentDrawingList.Add(currentPoint);
            graphicsView.Invalidate();
        }
    }

    private void OnColorSelectClick(object obj)
    {
        colorPicker.IsVisible = !colorPicker.IsVisible;
    }

    private void ColorPicker_PickedColorChanged(object sender, PickedColorChangedEventArgs e)
    {
        colorPicker.IsVisible = false;
        // Only strokes started after this change use the new color, since each PointList copies
        // PaintColor when it is created.
        drawable.PaintColor = e.NewPickedColorValue;
        colorFrame.BackgroundColor = drawable.PaintColor;
    }

    private void OnClearClick(object obj)
    {
        // Removes every stroke. The picture, color and scale stay.
        drawable.PointsList.Clear();
        graphicsView.Invalidate();
    }

    private async void OnSaveClick()
    {
        MemoryStream memStream;
        // Without a picture, the view is captured as shown, at screen resolution.
        if (backgroundImage == null)
        {
            memStream = new MemoryStream();
            var stream = await graphicsView.CaptureAsync();
            await stream.CopyToAsync(memStream, ScreenshotFormat.Jpeg);
        }
        else
        {
            IImage backgroundImage = drawable.BackgroundImage;
            // Until the picture has loaded and decoded there is nothing to draw on, so the tap
            // is ignored.
            if (backgroundImage == null)
                return;
            // The output takes the decoded picture's own pixel size, not the on-screen size.
            SKBitmap resultBitmap = new SKBitmap((int)backgroundImage.Width, (int)backgroundImage.Height, false);
            SKCanvas resultCanvas = new SKCanvas(resultBitmap);

            using (var stream = fileManager.OpenFile(backgroundImageFile))
            {
                var bitmap = SKImage.FromEncodedData(stream);
                resultCanvas.DrawImage(bitmap, 0, 0);
            }

            float scaleFactor = drawable.ImageScaleFactor;
            SKPaint paint;
            foreach (PointList pointList in drawable.PointsList)
            {
                // As in Draw, a stroke with a single point, such as a tap, leaves no mark.
                if (pointList.Points.Count > 1)
                {
                    // With ImageScaleFactor 0.181, a 3-unit line becomes about 16.6 pixels wide,
                    // and a point at (100, 50) lands near (552, 276).
                    paint = new SKPaint
                    {
                        StrokeWidth = LineWidth / scaleFactor,
                        Color = pointList.Color.AsSKColor(),
                    };

                    for (int i = 0; i < pointList.Points.Count - 1; i++)
                    {
                        resultCanvas.DrawLine(
                            pointList.Points[i].X / scaleFactor,
                            pointList.Points[i].Y / scaleFactor,
                            pointList.Points[i + 1].X / scaleFactor,
                            pointList.Points[i + 1].Y / scaleFactor,
                            paint);
                    }
                }
            }

            memStream = new MemoryStream();
            resultBitmap.Encode(memStream, SKEncodedImageFormat.Jpeg, 100);
        }

        // Rewound so the subscriber reads from the first byte.
        memStream.Seek(0, SeekOrigin.Begin);

        await Navigation.PopModalAsync(false);
        SaveClicked?.Invoke(this, memStream);
    }

    private void OnCloseClick()
    {
        // Closing this way raises no SaveClicked.
        Navigation.PopModalAsync(false);
    }
}

/// <summary>
/// Holds the strokes, current color, picture and scale that DrawingPage updates, and paints them
/// whenever the graphics view is invalidated.
/// </summary>
public class DrawingPageDrawable : IDrawable
{
    public List<PointList> PointsList { get; set; } = new List<PointList>();
    public Color PaintColor { get; set; } = Colors.Black;
    public List<PointF> CurrentDrawingList
    {
        // The stroke being drawn is the last in PointsList. Last() throws on an empty list, so
        // CreateNewPointList must run first.
        get => PointsList.Last().Points;
    }
    public float ImageScaleFactor { get; set; } = 1;

    public void CreateNewPointList()
    {
        PointsList.Add(new PointList()
        {
            Color = PaintColor
        });
    }

    public IImage BackgroundImage { get; set; }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        if (BackgroundImage != null)
        {
            // The picture is drawn at the origin, scaled to the area size LoadImage chose.
            canvas.DrawImage(
                BackgroundImage,
                0, 0,
                BackgroundImage.Width * ImageScaleFactor,
                BackgroundImage.Height * ImageScaleFactor);
        }

        foreach (PointList pointList in PointsList)
        {
            if (pointList.Points.Count > 1)
            {
                canvas.StrokeSize = DrawingPage.LineWidth;
                canvas.StrokeColor = pointList.Color;
                for (int i = 0; i < pointList.Points.Count - 1; i++)
                {
                    canvas.DrawLine(pointList.Points[i], pointList.Points[i + 1]);
                }
            }
        }
    }
}

/// <summary>
/// One stroke: its points in view coordinates in drawing order, and the color it started with.
/// </summary>
public class PointList
{
    public List<PointF> Points { get; set; } = new List<PointF>();
    public Color Color { get; set; } = Colors.Black;
}
