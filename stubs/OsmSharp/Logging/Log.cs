// Stand-in for the old OsmSharp map library: only the members the app calls.
namespace OsmSharp.Logging
{
    public static class Log
    {
        /// <summary>
        /// Turns the library's logging off; this stand-in writes no log, so there is nothing to stop.
        /// </summary>
        public static void Disable()
        {
        }
    }
}
