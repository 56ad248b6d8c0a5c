/*
 * Tests of the AI sidekick through MeltevanIntelligenceService: the built-in local methods with no
 * model, and the configured-model paths against the stand-in model server in stubs/, which each
 * test starts itself on 127.0.0.1.
 */
using System.Linq;
using System.Threading.Tasks;
using GalteVio.Core;
using GalteVio.Stubs;
using Xunit;

namespace GalteVio.Tests
{
    public class SidekickTests
    {
        private static readonly PageContext Page = new PageContext
        {
            Title = "Rome Guide",
            Url = "https://travel.example/rome",
            WordCount = 1000,
            BodyText = "Rome is the capital city of Italy and one of the oldest cities in Europe.\n" +
                       "The Colosseum was completed in the year 80 under the emperor Titus.\n" +
                       "Visitors usually spend three days exploring the ancient forum and museums.\n" +
                       "Local food includes carbonara, supplì and many kinds of fresh pasta."
        };

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own service
        /// object.
        /// </summary>
        private readonly MeltevanIntelligenceService _ai = new MeltevanIntelligenceService();

        [Fact]
        public async Task Builtin_SummarizeGivesLocalSummaryOrAsksForAPage()
        {
            var s = new BrowserSettings();
            var summary = await _ai.SummarizePageAsync(Page, s);
            Assert.StartsWith("📄 Rome Guide", summary);
            // With WordCount 1000 the summary reports "~5 min". The bullet shows that whole
            // sentences from the body are kept.
            Assert.Contains("~5 min", summary);
            Assert.Contains("• The Colosseum was completed in the year 80 under the emperor Titus.", summary);

            // A body of just "Hi" gives no summary; the built-in path asks for a page instead.
            var empty = await _ai.SummarizePageAsync(new PageContext { Title = "Blank", BodyText = "Hi" }, s);
            Assert.StartsWith("Open an article or webpage first", empty);

            // With an English UI and an auto target, the translated summary is asked for in
            // English: the reply cached for "en" comes back.
            using (var server = new StandInModelServer())
                await _ai.TranslateAsync(summary, new BrowserSettings { AiProvider = "ollama", OllamaUrl = server.BaseUrl }, "en");
            // OllamaUrl is empty and the earlier server is already closed, so no model can answer.
            // A "[llama3.2]" reply can only be the translation cached by the TranslateAsync call
            // above.
            var translated = await _ai.SummarizePageAsync(Page, new BrowserSettings { AiProvider = "ollama", OllamaUrl = "" }, translateToUiLang: true);
            Assert.StartsWith("[llama3.2]", translated);
        }

        [Fact]
        public async Task Builtin_AskGivesMatchingPassagesOrTheFixedMessage()
        {
            var s = new BrowserSettings();
            var answer = await _ai.AskPageAsync("When was the Colosseum completed?", Page, s);
            Assert.StartsWith("🔍 Most relevant passages", answer);
            Assert.Contains("• The Colosseum was completed", answer);

            var none = await _ai.AskPageAsync("quantum xylophones", Page, s);
            Assert.StartsWith("You are in Instant Zero-Key Mode", none);
        }

        [Fact]
        public async Task Model_SummarizeSendsTitleUrlAndTextToOllama()
        {
            using var server = new StandInModelServer();
            var s = new BrowserSettings { AiProvider = "ollama", OllamaUrl = server.BaseUrl + "/" };
            var summary = await _ai.SummarizePageAsync(Page, s);
            // The reply echoes the body's last line, so the page text is what ends the summarize
            // prompt.
            Assert.Equal("[llama3.2] Local food includes carbonara, supplì and many kinds of fresh pasta.", summary);
            Assert.Equal("/api/chat", server.LastPath);
            Assert.Contains("Title: Rome Guide", server.LastPrompt);
            Assert.Contains("URL: https://travel.example/rome", server.LastPrompt);
            Assert.Contains("The Colosseum was completed", server.LastPrompt);
        }

        [Fact]
        public async Task Model_AskSendsQuestionAndPageExcerpt()
        {
            using var server = new StandInModelServer();
            var s = new BrowserSettings { AiProvider = "ollama", OllamaUrl = server.BaseUrl, OllamaModel = "qwen2.5" };
            var answer = await _ai.AskPageAsync("How long do visitors stay?", Page, s);
            // The reply echoes "User question: ...", so the question is the prompt's last line. It
            // comes after the page excerpt, which opens with the body's first line.
            Assert.Equal("[qwen2.5] User question: How long do visitors stay?", answer);
            Assert.Contains("Page excerpt:\nRome is the capital", server.LastPrompt);
        }

        [Fact]
        public async Task Model_ExplainsSelection()
        {
            using var server = new StandInModelServer();
            var s = new BrowserSettings { AiProvider = "ollama", OllamaUrl = server.BaseUrl };
            var reply = await _ai.ExplainSelectionAsync("emperor Titus", Page, s);
            // The quoted selection is the prompt's last line, with the page title sent along as
            // context.
            Assert.Equal("[llama3.2] \"emperor Titus\"", reply);
            Assert.Contains("Page context: Rome Guide", server.LastPrompt);
        }

        [Fact]
        public async Task Model_TranslatesThenServesTheSameTextFromCache()
        {
            // A failed model call is neither returned nor cached as the translation.
            string downUrl;
            // Leaving the using block closes the listener, so this URL has nothing listening
            // behind it.
            using (var down = new StandInModelServer())
                downUrl = down.BaseUrl;
            var s = new BrowserSettings { AiProvider = "ollama", OllamaUrl = downUrl };
            var failed = await _ai.TranslateAsync("merhaba dünya", s);
            // AskPageAsync returns error text when the provider is down (see the
            // unreachable-provider test), but a failed translation must not put it in Result. The
            // fresh "✨ AI" label at the next call proves nothing was cached here.
            Assert.DoesNotContain("AI provider error", failed.Result);

            using var server = new StandInModelServer();
            s.OllamaUrl = server.BaseUrl;
            var first = await _ai.TranslateAsync("merhaba dünya", s);
            // The "✨ AI" label marks a fresh model answer. English is the target because the
            // default language is English and the target is auto.
            Assert.Equal("✨ AI → English", first.Label);
            Assert.Equal("[llama3.2] merhaba dünya", first.Result);
            Assert.StartsWith("Translate the following text accurately and naturally into English.", server.LastPrompt);

            // With the server closed, the next call can only succeed from the cache, and the "🕊"
            // label marks that path.
            server.Dispose();
            var again = await _ai.TranslateAsync("merhaba dünya", s);
            Assert.Equal("🕊 → English", again.Label);
            Assert.Equal(first.Result, again.Result);
        }

        [Fact]
        public async Task Model_OpenAiCompatibleSendsBearerKey()
        {
            using var server = new StandInModelServer();
            var s = new BrowserSettings
            {
                AiProvider = "openai",
                CustomApiUrl = server.BaseUrl + "/v1/chat/completions",
                CustomApiKey = "test-key"
            };
            // CustomModel is left empty, yet the reply names gpt-4o-mini, so that is the model
            // name that was sent.
            var answer = await _ai.AskPageAsync("Which pasta?", Page, s);
            Assert.Equal("[gpt-4o-mini] User question: Which pasta?", answer);
            // The key travels as a Bearer Authorization header, and the request goes to the path
            // of CustomApiUrl exactly as given.
            Assert.Equal("Bearer test-key", server.LastAuthorization);
            Assert.Equal("/v1/chat/completions", server.LastPath);
        }

        [Fact]
        public async Task Model_UnreachableProviderGivesErrorText()
        {
            string url;
            using (var server = new StandInModelServer())
                url = server.BaseUrl;
            var s = new BrowserSettings { AiProvider = "ollama", OllamaUrl = url };
            var answer = await _ai.AskPageAsync("Anything?", Page, s);
            // The error text names the provider in parentheses.
            Assert.StartsWith("⚠ AI provider error (ollama)", answer);
        }

        [Fact]
        public async Task TranslateBatch_KeepsOriginalsInOrderWhenEndpointUnreachable()
        {
            var texts = new[] { "Hello world", "Second   line", "Third" };
            // Default settings give Arabic as the target. With no translation coming back, each
            // original returns at its own index, repeated spaces included.
            var result = await _ai.TranslateBatchAsync(texts, new BrowserSettings());
            Assert.Equal("ar", result.Target);
            Assert.Equal("العربية (Arabic)", result.Label);
            Assert.Equal(texts, result.Translations.ToArray());
        }
    }
}
