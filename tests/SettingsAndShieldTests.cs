/*
 * Tests of the saved settings (settings.json, history order), the supporter key check, which must
 * refuse malformed keys, and the ad & tracker shield.
 */
using System;
using System.IO;
using GalteVio.Core;
using Xunit;

namespace GalteVio.Tests
{
    public class SettingsAndShieldTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it, so each test gets
        /// its own folder and never sees another test's settings.json.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "GalteVioTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The folder exists only once a test has saved or written into it. The missing-file
            // test reads before creating it.
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void Settings_SaveThenLoadReturnsWhatWasSaved()
        {
            var s = new BrowserSettings
            {
                Language = "ar",
                TranslateTargetLang = "de",
                AiProvider = "ollama",
                OllamaUrl = "http://127.0.0.1:9",
                CustomModel = "m1",
                AdBlockEnabled = false,
                AutoSleepSeconds = 1800,
                RamGuardLimitMb = 0,
                SearchEngine = "wiki",
                TotalRamSavedMb = 12.5
            };
            s.Bookmarks.Add(new BookmarkItem { Title = "Ex", Url = "https://example.com/" });
            // RecordVisit inserts at index 0, so Old then New leaves the list as New, Old. The
            // round trip must keep that order.
            s.RecordVisit("Old", "https://old.example/");
            s.RecordVisit("New", "https://new.example/");
            s.Save(_dir);

            var loaded = BrowserSettings.Load(_dir);
            Assert.Equal("ar", loaded.Language);
            Assert.Equal("de", loaded.TranslateTargetLang);
            Assert.Equal("ollama", loaded.AiProvider);
            Assert.Equal("http://127.0.0.1:9", loaded.OllamaUrl);
            Assert.Equal("m1", loaded.CustomModel);
            Assert.False(loaded.AdBlockEnabled);
            Assert.Equal(1800, loaded.AutoSleepSeconds);
            Assert.Equal(0, loaded.RamGuardLimitMb);
            Assert.Equal("wiki", loaded.SearchEngine);
            Assert.Equal(12.5, loaded.TotalRamSavedMb);
            Assert.Equal("https://example.com/", Assert.Single(loaded.Bookmarks).Url);
            Assert.Equal(new[] { "New", "Old" }, loaded.History.ConvertAll(h => h.Title));
        }

        [Fact]
        public void Settings_MissingOrCorruptFileGivesDefaults()
        {
            // No folder exists yet, so File.Exists is false and Load returns a new
            // BrowserSettings, whose AiProvider defaults to "builtin".
            Assert.Equal("builtin", BrowserSettings.Load(_dir).AiProvider);

            Directory.CreateDirectory(_dir);
            // Unparseable JSON makes the deserializer throw. Load's catch swallows it, so every
            // field checked below is a class default.
            File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ not json");
            var s = BrowserSettings.Load(_dir);
            Assert.Equal("en", s.Language);
            Assert.Equal("ddg", s.SearchEngine);
            Assert.Equal(600, s.RamGuardLimitMb);
            Assert.False(s.IsSupporter);
            Assert.Empty(s.History);
        }

        [Fact]
        public void SupporterKey_MalformedKeysAreRefused()
        {
            Assert.False(BrowserSettings.ValidateSupporterKey(null));
            Assert.False(BrowserSettings.ValidateSupporterKey(""));
            // Each case breaks the pattern in one place: the wrong prefix, a three-character
            // group, and a five-character group that the trailing $ rejects. Null and empty stop
            // at the IsNullOrWhiteSpace check.
            Assert.False(BrowserSettings.ValidateSupporterKey("OTHER-PRO-AB12-CD34"));
            Assert.False(BrowserSettings.ValidateSupporterKey("MELTEVAN-PRO-AB1-CD34"));
            Assert.False(BrowserSettings.ValidateSupporterKey("MELTEVAN-PRO-AB12-CD345"));
        }

        [Fact]
        public void Shield_BlocksAndCountsThirdPartyTrackers()
        {
            var shield = new AdBlocker();
            Assert.True(shield.ShouldBlock("https://www.google-analytics.com/collect?v=1", "news.example.com", false));
            Assert.Equal(1, shield.TotalBlocked);
        }

        [Fact]
        public void Shield_LetsThroughFirstPartyTopLevelDisabledAndOrdinaryRequests()
        {
            var shield = new AdBlocker();
            Assert.False(shield.ShouldBlock("https://ad.doubleclick.net/x.js", "www.doubleclick.net", false));
            Assert.False(shield.ShouldBlock("https://ad.doubleclick.net/", "news.example.com", true));
            // Neither cdn.example.org nor example.org is listed, and the walk stops at "org"
            // because it has no dot.
            Assert.False(shield.ShouldBlock("https://cdn.example.org/app.js", "news.example.com", false));
            Assert.False(shield.ShouldBlock("not a uri", "news.example.com", false));
            shield.Enabled = false;
            Assert.False(shield.ShouldBlock("https://ad.doubleclick.net/x.js", "news.example.com", false));
            // Every refusal above returns before the counter is raised, so nothing was counted.
            Assert.Equal(0, shield.TotalBlocked);
        }
    }
}
