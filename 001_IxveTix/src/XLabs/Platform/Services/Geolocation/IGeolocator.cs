using System;

namespace XLabs.Platform.Services.Geolocation
{
    /// <summary>
    /// The device's own location service; positions arrive through PositionChanged while
    /// listening.
    /// </summary>
    public interface IGeolocator
    {
        /// <summary>
        /// Occurs when the position changes.
        /// </summary>
        event EventHandler<PositionEventArgs> PositionChanged;

        /// <summary>
        /// Gets or sets the desired accuracy, in metres.
        /// </summary>
        double DesiredAccuracy { get; set; }

        /// <summary>
        /// Gets whether the geolocator is listening for position updates.
        /// </summary>
        bool IsListening { get; }

        /// <summary>
        /// Starts listening; updates come at most every minTime milliseconds and after a move of
        /// at least minDistance metres.
        /// </summary>
        void StartListening(uint minTime, double minDistance, bool includeHeading = false);

        /// <summary>
        /// Stops listening.
        /// </summary>
        void StopListening();
    }
}
