/*
 * Holds every user setting the window and dialogs read and change: language, translation target,
 * AI provider fields, shield and bookmarks-bar switches, auto-sleep and RAM guardian limits, the
 * search engine, supporter state, bookmarks and history. Load and Save keep it as settings.json in
 * one folder, written with JavaScriptSerializer; a missing or unreadable file loads the defaults.
 * It also builds the omnibox's fallback search URL and checks the format of supporter keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GalteVio.Core
{
    /// <summary>A bookmark shown on the bookmarks bar.</summary>
    public sealed class BookmarkItem
    {
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
    }

    /// <summary>One visited page in the browsing history.</summary>
    public sealed class HistoryItem
    {
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
    }

    /// <summary>Persisted browser settings.</summary>
    public sealed class BrowserSettings
    {
        /// <summary>
        /// Keys follow MELTEVAN-PRO-XXXX-XXXX with letters or digits in each group; case is
        /// ignored so that a key typed in lower case is accepted.
        /// </summary>
        private static readonly Regex SupporterKeyRegex = new Regex(
            @"^MELTEVAN-PRO-[A-Z0-9]{4}-[A-Z0-9]{4}$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>The GalteVio folder under the user's local application data.</summary>
        public static string DefaultDataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteVio");

        public string Language { get; set; } = "en";
        public string TranslateTargetLang { get; set; } = "auto";
        public string AiProvider { get; set; } = "builtin";
        public string GeminiApiKey { get; set; } = "";
        public string GeminiModel { get; set; } = "gemini-2.5-flash";
        public string OllamaUrl { get; set; } = "http://127.0.0.1:11434";
        public string OllamaModel { get; set; } = "llama3.2";
        public string CustomApiUrl { get; set; } = "";
        public string CustomApiKey { get; set; } = "";
        public string CustomModel { get; set; } = "";
        public bool FloatingTranslateEnabled { get; set; } = true;
        public bool AdBlockEnabled { get; set; } = true;
        public bool ShowBookmarksBar { get; set; } = true;
        /// <summary>Idle seconds before a background tab sleeps; 0 turns auto-sleep off.</summary>
        public int AutoSleepSeconds { get; set; } = 600;
        /// <summary>Working-set ceiling for the RAM guardian in MB; 0 turns it off.</summary>
        public int RamGuardLimitMb { get; set; } = 600;
        /// <summary>One of ddg, google or wiki.</summary>
        public string SearchEngine { get; set; } = "ddg";
        public double TotalRamSavedMb { get; set; }
        public string SupporterKey { get; set; } = "";
        public bool IsSupporter { get; set; }
        public List<BookmarkItem> Bookmarks { get; set; } = new List<BookmarkItem>();
        /// <summary>Newest visit first.</summary>
        public List<HistoryItem> History { get; set; } = new List<HistoryItem>();

        /// <summary>
        /// Reads settings.json from dir; a missing file or one that cannot be read or parsed gives
        /// the defaults.
        /// </summary>
        public static BrowserSettings Load(string dir)
        {
            try
            {
                var path = Path.Combine(dir, "settings.json");
                if (File.Exists(path))
                {
                    var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    var loaded = ser.Deserialize<BrowserSettings>(File.ReadAllText(path));
                    if (loaded != null) return loaded;
                }
            }
            catch { }
            return new BrowserSettings();
        }

        /// <summary>Writes settings.json into dir, creating the folder when it is missing.</summary>
        public void Save(string dir)
        {
            Directory.CreateDirectory(dir);
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            File.WriteAllText(Path.Combine(dir, "settings.json"), ser.Serialize(this));
        }

        /// <summary>Puts the visit at the top of History.</summary>
        public void RecordVisit(string title, string url)
        {
            History.Insert(0, new HistoryItem { Title = title, Url = url });
        }

        /// <summary>
        /// Search URL for the chosen engine, with the same engines and parameters as the new-tab
        /// page's search box; anything but google or wiki searches DuckDuckGo.
        /// </summary>
        public string BuildSearchUrl(string query)
        {
            var q = Uri.EscapeDataString(query);
            return SearchEngine switch
            {
                "google" => "https://www.google.com/search?q=" + q,
                "wiki" => "https://en.wikipedia.org/w/index.php?search=" + q,
                _ => "https://duckduckgo.com/?q=" + q
            };
        }

        /// <summary>Checks that a supporter key has the MELTEVAN-PRO-XXXX-XXXX form.</summary>
        public static bool ValidateSupporterKey(string key)
        {
            return !string.IsNullOrWhiteSpace(key) && SupporterKeyRegex.IsMatch(key);
        }
    }
}
