/*
 * Crash record that SendCrashReport converts to JSON and posts to the server.
 */
using System;

namespace IxveTix
{
    public class SaveCrash
    {
        public DateTime Date { get; set; }
        public string AppVersion { get; set; }
        public string Platfrom { get; set; }
        public string ErrorText { get; set; }
    }
}
