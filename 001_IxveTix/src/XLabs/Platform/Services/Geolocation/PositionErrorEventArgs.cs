using System;

namespace XLabs.Platform.Services.Geolocation
{
    /// <summary>
    /// Position error event argument class.
    /// </summary>
    public class PositionErrorEventArgs
        : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PositionErrorEventArgs"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        public PositionErrorEventArgs(GeolocationError error)
        {
            // Unlike GeolocationException, the value is not checked, so an integer cast to the
            // enum is kept even when it has no named member.
            this.Error = error;
        }

        /// <summary>
        /// Gets the error.
        /// </summary>
        /// <value>The error.</value>
        public GeolocationError Error { get; private set; }
    }
}
