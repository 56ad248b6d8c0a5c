/*
 * Starts the application by parsing the command-line switches into a LaunchOptions, storing it in
 * the static Options property, and opening the main window with it. ParseArgs reads the arguments
 * once from left to right, setting flags for bare switches and taking the next argument for
 * switches that carry a value. Unknown arguments are ignored, and a repeated switch keeps its last
 * value.
 */
using System;
using System.IO;
using System.Windows;

namespace GalteVio
{
    public partial class App : Application
    {
        /// <summary>
        /// Starts as an empty LaunchOptions so that reads before OnStartup get defaults rather than
        /// null; OnStartup replaces it.
        /// </summary>
        public static LaunchOptions Options { get; private set; } = new LaunchOptions();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Parsing runs before the window is built because MainWindow receives the options in
            // its constructor.
            Options = ParseArgs(e.Args);
            var main = new MainWindow(Options);
            MainWindow = main;
            main.Show();
        }

        private static LaunchOptions ParseArgs(string[] args)
        {
            var o = new LaunchOptions();
            for (var i = 0; i < args.Length; i++)
            {
                var a = args[i];
                if (a.Equals("--clean", StringComparison.OrdinalIgnoreCase)
                    || a.Equals("--private", StringComparison.OrdinalIgnoreCase))
                {
                    o.CleanSession = true;
                }
                else if (a.Equals("--no-sleep", StringComparison.OrdinalIgnoreCase))
                {
                    o.AutoSleepDisabled = true;
                }
                else if (a.Equals("--open-ai", StringComparison.OrdinalIgnoreCase))
                {
                    o.OpenAiSidekickOnStart = true;
                }
                else if (a.Equals("--auto-summarize", StringComparison.OrdinalIgnoreCase))
                {
                    o.OpenAiSidekickOnStart = true;
                    o.AutoSummarizeOnStart = true;
                }
                else if (a.Equals("--auto-zen", StringComparison.OrdinalIgnoreCase))
                {
                    o.AutoZenReaderOnStart = true;
                }
                else if (a.Equals("--auto-translate", StringComparison.OrdinalIgnoreCase))
                {
                    o.AutoTranslateOnStart = true;
                }
                else if (a.Equals("--test-sleep-after", StringComparison.OrdinalIgnoreCase)
                    && i + 1 < args.Length)
                {
                    // args[++i] takes the value so the loop never reads it as a switch. A
                    // non-numeric or non-positive value such as 0 or -5 is still taken but leaves
                    // TestSleepAfterSec null. A value switch given as the last argument matches no
                    // branch and is skipped.
                    if (int.TryParse(args[++i], out var s) && s > 0)
                        o.TestSleepAfterSec = s;
                }
                else if (a.Equals("--shot", StringComparison.OrdinalIgnoreCase)
                    && i + 1 < args.Length)
                {
                    o.ShotBeforePath = args[++i];
                }
                else if (a.Equals("--shot-after-sleep", StringComparison.OrdinalIgnoreCase)
                    && i + 1 < args.Length)
                {
                    o.ShotAfterPath = args[++i];
                }
                else if ((a.Equals("--profile", StringComparison.OrdinalIgnoreCase)
                         || a.Equals("-profile", StringComparison.OrdinalIgnoreCase))
                         && i + 1 < args.Length)
                {
                    o.CustomProfileDir = args[++i];
                }
                else if (a.StartsWith("--user-data-dir=", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, --user-data-dir="C:\p" gives C:\p, because Trim removes quotes
                    // only at the ends.
                    o.CustomProfileDir = a.Substring("--user-data-dir=".Length).Trim('"');
                }
                else if (a.StartsWith("--remote-debugging-port=", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(a.Substring("--remote-debugging-port=".Length), out var p) && p > 0)
                        o.RemoteDebuggingPort = p;
                }
                else if (a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                         || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    o.StartupUrls.Add(a);
                }
            }

            // This check runs after the loop, so an explicit --profile or --user-data-dir wins
            // over --clean whatever their order.
            if (o.CleanSession && string.IsNullOrEmpty(o.CustomProfileDir))
            {
                // The folder name uses the first 8 hex digits of a new GUID, so each clean launch
                // gets its own folder under the temp path.
                o.CustomProfileDir = Path.Combine(
                    Path.GetTempPath(),
                    "GalteVio_Clean_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            }
            return o;
        }
    }
}
