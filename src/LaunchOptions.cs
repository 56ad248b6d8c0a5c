/*
 * Holds the settings parsed from the command line. App.ParseArgs fills one instance and passes it
 * to MainWindow, and App.Options keeps it for later reads.
 */
using System.Collections.Generic;

namespace GalteVio
{
    /// <summary>
    /// Parsed command-line options.
    /// </summary>
    public sealed class LaunchOptions
    {
        public string CustomProfileDir { get; set; }
        /// <summary>
        /// Set only when --remote-debugging-port= carries a positive integer; null means no port
        /// was asked for.
        /// </summary>
        public int? RemoteDebuggingPort { get; set; }
        public bool CleanSession { get; set; }
        public bool AutoSleepDisabled { get; set; }
        public bool OpenAiSidekickOnStart { get; set; }
        public bool AutoSummarizeOnStart { get; set; }
        public bool AutoZenReaderOnStart { get; set; }
        public bool AutoTranslateOnStart { get; set; }

        /// <summary>
        /// --test-sleep-after N (seconds, positive only).
        /// </summary>
        public int? TestSleepAfterSec { get; set; }

        /// <summary>
        /// --shot PATH
        /// </summary>
        public string ShotBeforePath { get; set; }

        /// <summary>
        /// --shot-after-sleep PATH
        /// </summary>
        public string ShotAfterPath { get; set; }

        public List<string> StartupUrls { get; } = new List<string>();
    }
}
