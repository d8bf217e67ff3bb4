using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;

namespace IxveTix.Controls
{
    /// <summary>
    /// Round dial whose needle points north, turned by the device compass heading.
    /// </summary>
    public class CompassView : GraphicsView, IDrawable
    {
        /// <summary>
        /// Degrees clockwise from magnetic north that the device points to.
        /// </summary>
        public double Heading { get; private set; }

        public CompassView()
        {
            this.WidthRequest = 50;
            this.HeightRequest = 50;
            this.Drawable = this;
            // The sensor runs only while the view is on screen.
            this.Loaded += CompassView_Loaded;
            this.Unloaded += CompassView_Unloaded;
        }

        private void CompassView_Loaded(object sender, EventArgs e)
        {
            if (Compass.Default.IsSupported)
            {
                Compass.Default.ReadingChanged += Compass_ReadingChanged;
                if (!Compass.Default.IsMonitoring)
                {
                    Compass.Default.Start(SensorSpeed.UI);
                }
            }
        }

        private void CompassView_Unloaded(object sender, EventArgs e)
        {
            if (Compass.Default.IsSupported)
            {
                Compass.Default.ReadingChanged -= Compass_ReadingChanged;
                Compass.Default.Stop();
            }
        }

        private void Compass_ReadingChanged(object sender, CompassChangedEventArgs e)
        {
            this.Heading = e.Reading.HeadingMagneticNorth;
            // Readings may arrive off the UI thread.
            this.Dispatcher.Dispatch(this.Invalidate);
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            float radius = Math.Min(dirtyRect.Width, dirtyRect.Height) / 2 - 1;
            PointF center = dirtyRect.Center;
            canvas.FillColor = Colors.White;
            canvas.FillCircle(center, radius);
            canvas.StrokeColor = Colors.Black;
            canvas.DrawCircle(center, radius);

            // North is drawn where the device heading says it lies on screen.
            canvas.Rotate((float)-this.Heading, center.X, center.Y);
            float half = radius / 4;
            var north = new PathF();
            north.MoveTo(center.X - half, center.Y);
            north.LineTo(center.X, center.Y - radius + 2);
            north.LineTo(center.X + half, center.Y);
            north.Close();
            canvas.FillColor = Colors.Red;
            canvas.FillPath(north);
            var south = new PathF();
            south.MoveTo(center.X - half, center.Y);
            south.LineTo(center.X, center.Y + radius - 2);
            south.LineTo(center.X + half, center.Y);
            south.Close();
            canvas.FillColor = Colors.Gray;
            canvas.FillPath(south);
        }
    }
}
