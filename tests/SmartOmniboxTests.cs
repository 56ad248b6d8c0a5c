/*
 * Tests of the omnibox: the hint shown while typing (TryPreview) and the action taken on Enter
 * (ResolveOnEnter), including the search fallback built by BrowserSettings.
 */
using GalteVio.Core;
using Xunit;

namespace GalteVio.Tests
{
    public class SmartOmniboxTests
    {
        [Fact]
        public void TryPreview_HintsMathConversionQuestionAndTranslation()
        {
            // 3*4 is worked out before the addition: 2+12 = 14.
            var math = SmartOmnibox.TryPreview("2+3*4");
            Assert.Equal(OmniboxActionKind.InstantAnswer, math.Kind);
            Assert.Equal("14", math.Payload);

            // 5 km times about 0.6214 is 3.107, shown to two decimals as 3.11, with the units in
            // upper case.
            Assert.Equal("5 KM = 3.11 MI", SmartOmnibox.TryPreview("5 km to mi").Payload);

            // The leading "?" and the space after it are stripped from the payload.
            var ask = SmartOmnibox.TryPreview("? what is this");
            Assert.Equal(OmniboxActionKind.AskAi, ask.Kind);
            Assert.Equal("what is this", ask.Payload);

            var tr = SmartOmnibox.TryPreview("!tr merhaba dünya");
            Assert.Equal(OmniboxActionKind.TranslateText, tr.Kind);
            Assert.Equal("merhaba dünya", tr.Payload);

            // Plain words give no hint. "?a" gives none while typing either, even though Enter
            // sends it to the AI (see the next test).
            Assert.Null(SmartOmnibox.TryPreview("hello world"));
            Assert.Null(SmartOmnibox.TryPreview("?a"));
        }

        [Fact]
        public void ResolveOnEnter_OpensAddressesAndShortcuts()
        {
            var s = new BrowserSettings();
            Assert.Equal("https://example.com/a", SmartOmnibox.ResolveOnEnter("https://example.com/a", s).Payload);
            Assert.Equal("https://example.com", SmartOmnibox.ResolveOnEnter(" example.com ", s).Payload);
            // The query is percent-escaped: the space becomes %20 and the ampersand %26.
            Assert.Equal("https://www.youtube.com/results?search_query=cats%20%26%20dogs", SmartOmnibox.ResolveOnEnter("!yt cats & dogs", s).Payload);
            Assert.Equal("https://en.wikipedia.org/w/index.php?search=rome", SmartOmnibox.ResolveOnEnter("!w rome", s).Payload);
            Assert.Equal("https://github.com/search?q=xunit", SmartOmnibox.ResolveOnEnter("!gh xunit", s).Payload);
            Assert.Equal("https://www.google.com/search?q=rome", SmartOmnibox.ResolveOnEnter("!g rome", s).Payload);
            Assert.Equal("https://duckduckgo.com/?q=rome", SmartOmnibox.ResolveOnEnter("!ddg rome", s).Payload);
            Assert.Equal(OmniboxActionKind.AskAi, SmartOmnibox.ResolveOnEnter("?a", s).Kind);
            // Blank input opens the new-tab page.
            Assert.Equal("meltevan://newtab", SmartOmnibox.ResolveOnEnter("  ", s).Payload);
        }

        [Fact]
        public void ResolveOnEnter_SearchesWithTheChosenEngine()
        {
            var s = new BrowserSettings();
            // The default engine is ddg. Each later SearchEngine change takes effect at once
            // because BuildSearchUrl reads it on every call.
            Assert.Equal("https://duckduckgo.com/?q=old%20rome", SmartOmnibox.ResolveOnEnter("old rome", s).Payload);
            s.SearchEngine = "google";
            Assert.Equal("https://www.google.com/search?q=old%20rome", SmartOmnibox.ResolveOnEnter("old rome", s).Payload);
            s.SearchEngine = "wiki";
            var wiki = SmartOmnibox.ResolveOnEnter("old rome", s);
            // A search is a Navigate action carrying the same URL that BuildSearchUrl builds.
            Assert.Equal(OmniboxActionKind.Navigate, wiki.Kind);
            Assert.Equal("https://en.wikipedia.org/w/index.php?search=old%20rome", wiki.Payload);
        }

        [Fact]
        public void ResolveOnEnter_AnswersMathButNotBrokenExpressions()
        {
            var s = new BrowserSettings();
            // "^" groups from the right: 3^2 = 9, then 2^9 = 512, where left grouping would give
            // 64. The leading "=" is accepted before the expression.
            var answer = SmartOmnibox.ResolveOnEnter("=2^3^2", s);
            Assert.Equal(OmniboxActionKind.InstantAnswer, answer.Kind);
            Assert.Equal("512", answer.Payload);
            // (100 − 32) × 5 / 9 = 37.777…, rounded to 37.78.
            Assert.Equal("100 F = 37.78 C", SmartOmnibox.ResolveOnEnter("100 F to C", s).Payload);

            // Division by zero, an unfinished expression and an unknown function are searched.
            Assert.Equal("https://duckduckgo.com/?q=1%2F0", SmartOmnibox.ResolveOnEnter("1/0", s).Payload);
            // The search fallback escapes "/" as %2F and "+" as %2B.
            Assert.Equal("https://duckduckgo.com/?q=2%2B", SmartOmnibox.ResolveOnEnter("2+", s).Payload);
            // Only the Kind is checked here: the unknown function ends up as an ordinary search
            // navigation.
            Assert.Equal(OmniboxActionKind.Navigate, SmartOmnibox.ResolveOnEnter("sin(2)+1", s).Kind);
        }
    }
}
