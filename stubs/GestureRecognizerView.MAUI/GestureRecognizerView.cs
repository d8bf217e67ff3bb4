// Stand-in for the GestureRecognizerView.MAUI package: only the members the app calls.
// With no touch screen, a driver raises a pan through SendPan, as a platform's touch handler would.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace GestureRecognizerView.MAUI
{
    public enum GestureRecognizerStatus
    {
        Started,
        Running,
        Ended,
        Canceled
    }

    public class GesturePointer
    {
        public Point StartPoint { get; init; }
    }

    public class PanGestureEventArgs : EventArgs
    {
        public GestureRecognizerStatus Status { get; init; }
        public IReadOnlyList<GesturePointer> Pointers { get; init; } = Array.Empty<GesturePointer>();
        /// <summary>
        /// Offset from where the pan started.
        /// </summary>
        public double TotalX { get; init; }
        public double TotalY { get; init; }
    }

    /// <summary>
    /// A transparent view that reports pans with the point where each finger went down.
    /// </summary>
    public class GestureRecognizerView : View
    {
        public event EventHandler<PanGestureEventArgs> PanGestureListener;

        public void SendPan(PanGestureEventArgs args)
        {
            PanGestureListener?.Invoke(this, args);
        }
    }

    public static class AppHostBuilderExtensions
    {
        /// <summary>
        /// Nothing to register: the view needs no handler of its own here.
        /// </summary>
        public static MauiAppBuilder UseGestureRecognizerView(this MauiAppBuilder builder) => builder;
    }
}
