using System;

namespace XLabs.Platform.Services.Geolocation
{
    /// <summary>
    /// Geolocation unavailable exception class.
    /// </summary>
    public class GeolocationException
        : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GeolocationException"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <exception cref="System.ArgumentException">error</exception>
        public GeolocationException(GeolocationError error)
            : base("A geolocation error occured: " + error)
        {
            // Enum.IsDefined rejects integers cast to the enum that have no named member, so Error
            // always holds a named value. The base message is built before this check runs.
            if (!Enum.IsDefined(typeof(GeolocationError), error))
                throw new ArgumentException("error is not a valid GelocationError member", "error");

            this.Error = error;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeolocationException"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="innerException">The inner exception.</param>
        /// <exception cref="System.ArgumentException">error</exception>
        public GeolocationException(GeolocationError error, Exception innerException)
            : base("A geolocation error occured: " + error, innerException)
        {
            // Same rule as the other constructor; the inner exception is kept as given.
            if (!Enum.IsDefined(typeof(GeolocationError), error))
                throw new ArgumentException("error is not a valid GelocationError member", "error");

            this.Error = error;
        }

        /// <summary>
        /// Gets the error.
        /// </summary>
        /// <value>The error.</value>
        public GeolocationError Error { get; private set; }
    }
}
