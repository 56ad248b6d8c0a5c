/*
 * Tests of the new-tab page HTML, the localized interface strings and the memory readout.
 */
using GalteVio.Core;
using Xunit;

namespace GalteVio.Tests
{
    public class PageAndChromeTests
    {
        [Fact]
        public void NewTabPage_FollowsLanguageEngineBadgesAndLogo()
        {
            // The two calls flip both boolean flags. The asserts tie the PRO badge to this call
            // and the "Isolated Clean Session" text to the next one. A non-empty last argument
            // becomes the src of an img.
            var ar = NewTabPage.BuildHtml("ar", "wiki", 0, 2, 120.5, 0, false, true, "data:image/png;base64,AAAA");
            Assert.Contains("<html lang=\"ar\" dir=\"rtl\">", ar);
            Assert.Contains("action=\"https://en.wikipedia.org/w/index.php\"", ar);
            Assert.Contains("name=\"search\"", ar);
            Assert.Contains("<span class=\"pro\">PRO</span>", ar);
            Assert.Contains("<img src=\"data:image/png;base64,AAAA\"", ar);

            // An empty logo argument gives an inline svg inside logo-wrap instead of an img, and
            // "google" posts to the search path with the field named q.
            var en = NewTabPage.BuildHtml("en", "google", 0, 0, 0, 0, true, false, "");
            Assert.Contains("dir=\"ltr\"", en);
            Assert.Contains("action=\"https://www.google.com/search\"", en);
            Assert.Contains("name=\"q\"", en);
            Assert.Contains("Isolated Clean Session", en);
            Assert.DoesNotContain("<span class=\"pro\">", en);
            Assert.Contains("<div class=\"logo-wrap\"><svg", en);

            // The logo argument is left out here, so it is optional; "ddg" posts to the DuckDuckGo
            // root.
            Assert.Contains("action=\"https://duckduckgo.com/\"", NewTabPage.BuildHtml("tr", "ddg", 0, 0, 0, 0, false, false));
        }

        [Fact]
        public void Locales_FallBackToEnglishThenToTheKey()
        {
            Assert.Equal("Sor", Locales.Tr("tr", "ai_send"));
            // "de" has no text of its own, so the English "Ask" comes back. A key missing from
            // every table comes back as itself.
            Assert.Equal("Ask", Locales.Tr("de", "ai_send"));
            Assert.Equal("no_such_key", Locales.Tr("ar", "no_such_key"));
        }

        [Fact]
        public void CaptureBrowserMemory_WithoutWebEnvironmentMeasuresThisProcess()
        {
            // With null, only this test process is measured, hence exactly one process.
            var snap = ProcessMemoryMonitor.CaptureBrowserMemory(null);
            Assert.Equal(1, snap.ProcessCount);
            Assert.True(snap.WorkingMb > 0);
        }
    }
}
