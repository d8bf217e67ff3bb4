namespace IxveTix
{
    /// <summary>
    /// The one place where the remote addresses the app holds can be pointed elsewhere (the local
    /// server of the headless start and the tests). Null keeps the app's own addresses.
    /// </summary>
    public static class ServiceUrls
    {
        /// <summary>
        /// Scheme, host and port that replace those of every remote address, e.g.
        /// "http://127.0.0.1:5080".
        /// </summary>
        public static string Override { get; set; }

        /// <summary>
        /// Returns url with its scheme, host and port replaced by Override; path and query are kept
        /// as written. "https://api.example/api/x?a=1" gives "http://127.0.0.1:5080/api/x?a=1".
        /// </summary>
        public static string Resolve(string url)
        {
            if (Override == null)
                return url;

            int pathStart = url.IndexOf('/', url.IndexOf("://") + 3);
            return Override.TrimEnd('/') + (pathStart < 0 ? "" : url.Substring(pathStart));
        }
    }
}
