/*
 * Answers translation, summary, explanation and page-question requests by trying the configured
 * chat model first and falling back to free or local methods when none is set up or it returns
 * blank text. All network traffic goes through one shared static HttpClient, and model replies are
 * parsed from JSON with JavaScriptSerializer. TranslateAsync and TranslateBatchAsync choose a
 * target language through ResolveTargetLanguage and call the gtx translate endpoint, and single
 * translations are cached per instance. SummarizePageAsync and AskPageAsync build prompts from a
 * PageContext. Without a model they use BuildLocalExtractiveSummary, which ranks sentences by word
 * frequency, or FindRelevantPassages, which ranks sentences by keyword hits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GalteVio.Core
{
    /// <summary>
    /// Everything except the translation cache is static, so separate instances share the
    /// HttpClient but each keeps its own cache.
    /// </summary>
    public sealed class MeltevanIntelligenceService
    {
        /// <summary>
        /// One client is reused for every translate and model request, so its timeout and
        /// User-Agent apply to all of them.
        /// </summary>
        private static readonly HttpClient Http;

        static MeltevanIntelligenceService()
        {
            // If setting the protocol flag fails, the error is swallowed and the client is still
            // created, so requests go out with whatever protocols the process already allows.
            try
            {
                // Enforce TLS 1.2 for cloud translation endpoints on older/restricted Windows builds
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch { }

            // The timeout covers the whole request, including slow local model replies; when it
            // runs out the call throws and that request's catch block handles it.
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(28) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("GalteVio/0.2");
        }

        #region Core Intelligence Operations

        /// <summary>
        /// An explicit target other than "auto" is returned as is. Otherwise the result depends on
        /// the UI language and on the script of the text. Example: with UI "tr", text containing
        /// 'ş' goes to "en" and plain Latin text goes to "tr". With any other UI language, Arabic
        /// or Turkish letters give "en" and anything else gives "ar".
        /// </summary>
        public string ResolveTargetLanguage(BrowserSettings settings, string sourceText)
        {
            if (!string.IsNullOrWhiteSpace(settings.TranslateTargetLang) &&
                !settings.TranslateTargetLang.Equals("auto", StringComparison.OrdinalIgnoreCase))
                return settings.TranslateTargetLang;

            // Smart Context-Aware Auto-Routing
            var hasArabicChars = sourceText.Any(c => c >= 0x0600 && c <= 0x06FF);
            // Only these Turkish-specific letters count. Text written in Turkish without any of
            // them is treated as non-Turkish.
            var hasTurkishChars = sourceText.IndexOfAny(new[] { 'ğ', 'Ğ', 'ş', 'Ş', 'ı', 'İ', 'ç', 'Ç', 'ö', 'Ö', 'ü', 'Ü' }) >= 0;

            return settings.Language switch
            {
                "ar" => hasArabicChars ? "en" : "ar",
                "tr" => hasTurkishChars ? "en" : "tr",
                _ => hasArabicChars ? "en" : (hasTurkishChars ? "en" : "ar")
            };
        }

        /// <summary>
        /// Known codes map to a fixed name and anything else is shown upper-cased, so "ja" displays
        /// as "JA".
        /// </summary>
        public static string LangDisplayName(string code) => code.ToLowerInvariant() switch
        {
            "ar" => "العربية (Arabic)",
            "tr" => "Türkçe (Turkish)",
            "en" => "English",
            "fr" => "Français",
            "de" => "Deutsch",
            "es" => "Español",
            _ => code.ToUpperInvariant()
        };

        /// <summary>
        /// Returns a pair of a display label and the text. The model is tried first, then the gtx
        /// endpoint. If the endpoint throws, the pair is an offline message instead of a
        /// translation.
        /// </summary>
        public async Task<(string Label, string Result)> TranslateAsync(string text, BrowserSettings settings, string overrideTarget = null)
        {
            var clean = text.Trim();
            if (string.IsNullOrEmpty(clean))
                return ("Translation", "");

            // Input is capped at 2500 characters before the cache key is built, so two texts that
            // share their first 2500 characters share one cache entry.
            if (clean.Length > 2500)
                clean = clean.Substring(0, 2500);

            var target = string.IsNullOrWhiteSpace(overrideTarget) ? ResolveTargetLanguage(settings, clean) : overrideTarget;
            // The provider is part of the key, so switching provider does not reuse a translation
            // produced by the other path.
            var cacheKey = $"{settings.AiProvider}:{target}:{clean}";

            // A cache hit always gets the 🕊 label, even if the cached text came from the model.
            if (_translateCache.TryGetValue(cacheKey, out var cached))
                return ($"🕊 → {LangDisplayName(target)}", cached);

            // 1) Try Professional External AI Models First (if configured)
            if (HasActiveExternalAi(settings))
            {
                // The prompt asks for the translation only, because the reply is returned and
                // cached word for word; a provider error text falls through to the free endpoint.
                var prompt = "Translate the following text accurately and naturally into " + LangDisplayName(target) + ". Return ONLY the translation, with no extra commentary:\n\n" + clean;
                var aiOut = await CallExternalAiAsync(prompt, settings);
                if (!string.IsNullOrWhiteSpace(aiOut) && !aiOut.StartsWith("⚠ AI provider error (", StringComparison.Ordinal))
                {
                    _translateCache[cacheKey] = aiOut;
                    return ("✨ AI → " + LangDisplayName(target), aiOut);
                }
            }

            // 2) Zero-Key Instant Fallback: Cloud Translate Engine (gtx)
            try
            {
                // sl=auto lets the service detect the source language. Both the target and the
                // text are URL-escaped because they travel in the query string.
                var url = "https://translate.googleapis.com/translate_a/single?client=gtx&sl=auto&tl=" + Uri.EscapeDataString(target) + "&dt=t&q=" + Uri.EscapeDataString(clean);
                using (var resp = await Http.GetAsync(url))
                {
                    resp.EnsureSuccessStatusCode();
                    var json = await resp.Content.ReadAsStringAsync();
                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    // The reply is a nested JSON array. Its first element lists segments, and the
                    // first item of each segment is a translated piece. The pieces are joined with
                    // no separator.
                    var root = serializer.DeserializeObject(json) as object[];

                    var sb = new StringBuilder();
                    if (root != null && root.Length > 0 && root[0] is object[] segments)
                    {
                        foreach (var seg in segments)
                        {
                            if (seg is object[] parts && parts.Length > 0 && parts[0] is string tr)
                                sb.Append(tr);
                        }
                    }
                    var outText = sb.ToString().Trim();
                    if (!string.IsNullOrEmpty(outText))
                    {
                        _translateCache[cacheKey] = outText;
                        return ($"🕊 → {LangDisplayName(target)}", outText);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures such as network errors, non-success status or bad JSON reach this
                // branch. The returned pair carries the exception message, not a translation.
                return ("Translation Offline", "Could not reach instant translation service (" + ex.Message + "). Configure Local Ollama in ⚙ AI Setup for 100% offline AI.");
            }

            // Reached when the service answered but no text could be extracted. The input comes
            // back unchanged under the normal label.
            return ("🕊 → " + LangDisplayName(target), clean);
        }

        /// <summary>
        /// Translates many page texts in as few requests as possible. It returns one entry per
        /// input, in input order, and any entry that was not translated keeps its original text.
        /// The target is guessed from the first 12 texts only.
        /// </summary>
        public async Task<(string Target, string Label, List<string> Translations)> TranslateBatchAsync(IList<string> texts, BrowserSettings settings, string overrideTarget = null)
        {
            var sample = string.Join(" ", texts.Take(12));
            var target = string.IsNullOrWhiteSpace(overrideTarget) ? ResolveTargetLanguage(settings, sample) : overrideTarget;
            var label = LangDisplayName(target);

            // Pre-filling with the originals makes a failed or short chunk leave those texts
            // untranslated instead of null.
            var output = new string[texts.Count];
            for (int i = 0; i < texts.Count; i++)
                output[i] = texts[i];

            // Chunk smaller texts to avoid GET URL length caps and ensure high precision / no timeouts
            var chunks = new List<(List<int> Indexes, string JoinedText)>();
            var currentIdx = new List<int>();
            var sb = new StringBuilder();

            for (int i = 0; i < texts.Count; i++)
            {
                // Collapsing all whitespace removes newlines inside a text, so the '\n' joiner
                // below is the only line break and the result can be split back by position.
                var t = Regex.Replace(texts[i], @"\s+", " ").Trim();
                // A chunk is flushed when adding the next text (plus one newline) would pass 1500
                // characters. Example: texts of 700, 700 and 700 characters give 700, then 1401,
                // then 2102 > 1500, so indexes 0 and 1 form one chunk and 2 starts the next. A
                // single text longer than 1500 still gets its own chunk.
                if (sb.Length > 0 && sb.Length + 1 + t.Length > 1500)
                {
                    chunks.Add((currentIdx, sb.ToString()));
                    currentIdx = new List<int>();
                    sb.Clear();
                }
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(t);
                currentIdx.Add(i);
            }
            if (currentIdx.Count > 0)
                chunks.Add((currentIdx, sb.ToString()));

            // Execute up to 6 chunk requests concurrently for instant full-page completion
            var sem = new SemaphoreSlim(6);
            try
            {
                // ToList starts every chunk task at once, and the semaphore keeps at most 6
                // requests in flight. Each output slot belongs to exactly one chunk, so the tasks
                // never write the same index.
                await Task.WhenAll(chunks.Select(async chunk =>
                {
                    await sem.WaitAsync();
                    try
                    {
                        var resultJoined = await TranslateRawFastAsync(chunk.JoinedText, target);
                        var parts = resultJoined.Replace("\r\n", "\n").Split('\n');

                        // When the line count matches, lines map to texts by position.
                        if (parts.Length == chunk.Indexes.Count)
                        {
                            for (int i = 0; i < chunk.Indexes.Count; i++)
                                output[chunk.Indexes[i]] = parts[i].Trim();
                        }
                        else
                        {
                            // Otherwise blank lines are dropped and the remaining lines are
                            // assigned in order. Texts beyond the number of lines keep their
                            // originals, and any misalignment is not detected.
                            var filtered = parts.Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                            for (int i = 0; i < chunk.Indexes.Count && i < filtered.Length; i++)
                                output[chunk.Indexes[i]] = filtered[i];
                        }
                    }
                    catch
                    {
                        // Fallback to keep the page un-translated on transient network issues
                    }
                    finally
                    {
                        // Releasing in finally keeps a failed request from permanently taking one
                        // of the 6 slots.
                        sem.Release();
                    }
                }).ToList());

                return (target, label, output.ToList());
            }
            finally
            {
                // Disposal waits until WhenAll has finished, so no task still holds or waits on
                // the semaphore.
                sem.Dispose();
            }
        }

        /// <summary>
        /// Makes the same gtx request and parse as TranslateAsync, but with no cache, no label and
        /// no catch. Exceptions go to the caller, and the batch loop catches them per chunk.
        /// </summary>
        private async Task<string> TranslateRawFastAsync(string clean, string target)
        {
            var url = "https://translate.googleapis.com/translate_a/single?client=gtx&sl=auto&tl=" + Uri.EscapeDataString(target) + "&dt=t&q=" + Uri.EscapeDataString(clean);
            using (var resp = await Http.GetAsync(url))
            {
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync();
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(json) as object[];

                var sb = new StringBuilder();
                if (root != null && root.Length > 0 && root[0] is object[] segments)
                {
                    foreach (var seg in segments)
                    {
                        if (seg is object[] parts && parts.Length > 0 && parts[0] is string tr)
                            sb.Append(tr);
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Pages with no text or fewer than 40 characters of body text get a prompt to open a page,
        /// in Arabic or English.
        /// </summary>
        public async Task<string> SummarizePageAsync(PageContext ctx, BrowserSettings settings, bool translateToUiLang = false)
        {
            if (string.IsNullOrWhiteSpace(ctx.BodyText) || ctx.BodyText.Length < 40)
            {
                return settings.Language == "ar"
                    ? "افتح مقالاً أو موقعاً أولاً ثم اضغط على «تلخيص» لقراءة أهم الأفكار فوراً."
                    : "Open an article or webpage first, then click Summarize to extract the key insights.";
            }

            // The output language comes from the UI language only, not from the translation target
            // settings.
            var targetName = settings.Language switch
            {
                "ar" => "Arabic",
                "tr" => "Turkish",
                _ => "English"
            };

            // 1) Attempt premium external AI summarization
            if (HasActiveExternalAi(settings))
            {
                var typeDesc = ctx.IsYouTube ? "YouTube video page" : "webpage";
                var prompt = "You are Meltevan AI, a concise, ultra-clear smart browser assistant.\n" +
                             "Summarize the following " + typeDesc + " in " + targetName + " using:\n" +
                             "1) A 1-sentence core takeaway.\n" +
                             "2) 4–6 crisp bullet points covering the most valuable facts or steps.\n\n" +
                             "Title: " + ctx.Title + "\nURL: " + ctx.Url + "\n" +
                             (string.IsNullOrEmpty(ctx.YouTubeChannel) ? "" : "Channel: " + ctx.YouTubeChannel + "\n") +
                             "Content:\n" + TrimForPrompt(ctx.BodyText, 7500);

                var aiSummary = await CallExternalAiAsync(prompt, settings);
                if (!string.IsNullOrWhiteSpace(aiSummary))
                    return aiSummary;
            }

            // 2) Extremely fast zero-dependency advanced extractive algorithm (instant, offline)
            var localSummary = BuildLocalExtractiveSummary(ctx, settings.Language);
            if (translateToUiLang)
            {
                // Arabic and Turkish UIs translate into their own language. Other UIs use any
                // explicit target setting, else English. Because TranslateAsync caps input at 2500
                // characters, long summaries are translated only in part, and only the text is
                // returned, without the label.
                var target = settings.Language == "ar" || settings.Language == "tr" ? settings.Language
                    : string.IsNullOrWhiteSpace(settings.TranslateTargetLang) || settings.TranslateTargetLang.Equals("auto", StringComparison.OrdinalIgnoreCase) ? "en" : settings.TranslateTargetLang;
                var translated = await TranslateAsync(localSummary, settings, target);
                return translated.Result;
            }
            return localSummary;
        }

        /// <summary>
        /// With a model, returns a short explanation of the selection. Otherwise returns a
        /// translation of the selection plus a setup tip, all in the UI language.
        /// </summary>
        public async Task<string> ExplainSelectionAsync(string selection, PageContext ctx, BrowserSettings settings)
        {
            var targetName = settings.Language switch
            {
                "ar" => "Arabic",
                "tr" => "Turkish",
                _ => "English"
            };

            // 1) Deep AI context-aware explanation
            if (HasActiveExternalAi(settings))
            {
                var prompt = "You are Meltevan AI inside a lightweight smart browser.\n" +
                             "Explain the highlighted text clearly and simply in " + targetName + " (2–4 concise sentences + a practical takeaway if relevant).\n" +
                             "Page context: " + ctx.Title + "\n\n" +
                             "Highlighted text:\n\"" + TrimForPrompt(selection, 1800) + "\"";
                var ai = await CallExternalAiAsync(prompt, settings);
                if (!string.IsNullOrWhiteSpace(ai))
                    return ai;
            }

            // 2) Instant fallback: Local Translation + quick intelligent contextual tip
            var translated = await TranslateAsync(selection, settings);
            var label = translated.Label;
            var outText = translated.Result;

            var hint = settings.Language == "ar"
                ? "\n\n💡 نصيحة: للشرح العميق والدردشة الحرة، أضف مفتاح Gemini المجاني أو شغّل Ollama محلياً من «⚙ إعداد الذكاء»."
                : "\n\n💡 Tip: Add a free Gemini API key or Local Ollama in ⚙ AI Setup for deep conversational explanations.";

            return label + "\n" + outText + hint;
        }

        /// <summary>
        /// Answers in three tiers: the model with page context, then matching passages from the
        /// page, then a fixed message explaining that full chat needs a configured model.
        /// </summary>
        public async Task<string> AskPageAsync(string question, PageContext ctx, BrowserSettings settings)
        {
            var targetName = settings.Language switch
            {
                "ar" => "Arabic",
                "tr" => "Turkish",
                _ => "English"
            };

            // 1) Premium external LLM context response
            if (HasActiveExternalAi(settings))
            {
                // Page text is added only when it is longer than 40 characters, so on empty pages
                // the question goes to the model on its own.
                var pageCtx = string.IsNullOrWhiteSpace(ctx.BodyText) || ctx.BodyText.Length <= 40
                    ? ""
                    : "Active page title: " + ctx.Title + "\nURL: " + ctx.Url + "\nPage excerpt:\n" + TrimForPrompt(ctx.BodyText, 7000) + "\n\n";

                var prompt = "You are Meltevan AI, an ultra-fast, helpful smart browser assistant. Reply clearly in " + targetName + ".\n" +
                             pageCtx +
                             "User question: " + question;

                var ai = await CallExternalAiAsync(prompt, settings);
                if (!string.IsNullOrWhiteSpace(ai))
                    return ai;
            }

            // 2) Instant local context match (zero latency, no key required)
            if (!string.IsNullOrWhiteSpace(ctx.BodyText) && ctx.BodyText.Length > 40)
            {
                // Returns up to three sentences from the page that contain the most question
                // keywords.
                var matches = FindRelevantPassages(ctx.BodyText, question, maxCount: 3);
                if (matches.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(settings.Language == "ar" ? "🔍 أهم المقاطع المطابقة داخل هذه الصفحة (الوضع المحلي السريع):" : "🔍 Most relevant passages found on this page (Instant Local Mode):");
                    sb.AppendLine();
                    foreach (var m in matches)
                        sb.AppendLine("• " + m);
                    sb.AppendLine();
                    sb.Append(settings.Language == "ar"
                        ? "💡 للحصول على إجابات ذكاء اصطناعي كاملة، أضف مفتاح Gemini مجاني أو Ollama في «⚙ إعداد الذكاء»."
                        : "💡 Connect a free Gemini API key or Local Ollama in ⚙ AI Setup for full generative answers.");
                    return sb.ToString();
                }
            }

            return settings.Language == "ar"
                ? "أنت تعمل حالياً على «الوضع السريع بدون مفتاح» (يدعم الترجمة الفورية + تلخيص الصفحات).\nلتفعيل الدردشة الكاملة بالذكاء الاصطناعي، اضغط على «⚙ إعداد الذكاء» وأضف مفتاح Gemini المجاني أو Ollama المحلي."
                : "You are in Instant Zero-Key Mode (Instant Translate + Local Page Summarizer active).\nTo unlock full generative AI chat, open ⚙ AI Setup and add a free Gemini API key or connect Local Ollama.";
        }

        #endregion

        #region Backends & External AI Call Logic

        /// <summary>
        /// A provider counts as active only when its own required fields are filled in. The
        /// "openai" provider needs both a key and a URL.
        /// </summary>
        public static bool HasActiveExternalAi(BrowserSettings s)
        {
            return (s.AiProvider == "gemini" && !string.IsNullOrWhiteSpace(s.GeminiApiKey)) ||
                   (s.AiProvider == "ollama" && !string.IsNullOrWhiteSpace(s.OllamaUrl)) ||
                   (s.AiProvider == "openai" && !string.IsNullOrWhiteSpace(s.CustomApiKey) && !string.IsNullOrWhiteSpace(s.CustomApiUrl));
        }

        /// <summary>
        /// Returns null when no provider branch matches, and callers then use their fallback.
        /// Exceptions become a warning text that includes the provider name and message, and that
        /// text is returned like a normal reply.
        /// </summary>
        private static async Task<string> CallExternalAiAsync(string prompt, BrowserSettings s)
        {
            try
            {
                if (s.AiProvider == "gemini" && !string.IsNullOrWhiteSpace(s.GeminiApiKey))
                {
                    return await CallGeminiAsync(prompt, s.GeminiApiKey.Trim(), string.IsNullOrWhiteSpace(s.GeminiModel) ? "gemini-2.5-flash" : s.GeminiModel.Trim());
                }
                if (s.AiProvider == "ollama" && !string.IsNullOrWhiteSpace(s.OllamaUrl))
                {
                    // The trailing slash is trimmed so that adding "/api/chat" never produces a
                    // double slash.
                    return await CallOllamaAsync(prompt, s.OllamaUrl.Trim().TrimEnd('/'), string.IsNullOrWhiteSpace(s.OllamaModel) ? "llama3.2" : s.OllamaModel.Trim());
                }
                // This branch does not check CustomApiUrl itself. It relies on the Trim call on
                // the next line, which throws for a null URL, and that exception is caught below.
                if (s.AiProvider == "openai" && !string.IsNullOrWhiteSpace(s.CustomApiKey))
                {
                    return await CallOpenAiCompatibleAsync(prompt, s.CustomApiUrl.Trim(), s.CustomApiKey.Trim(), string.IsNullOrWhiteSpace(s.CustomModel) ? "gpt-4o-mini" : s.CustomModel.Trim());
                }
            }
            catch (Exception ex)
            {
                return "⚠ AI provider error (" + s.AiProvider + "): " + ex.Message + "\nCheck ⚙ AI Setup to verify your key/endpoint.";
            }
            return null;
        }

        /// <summary>
        /// Sends one user turn and reads candidates[0].content.parts[0].text. A missing or
        /// differently shaped field returns null, not an error.
        /// </summary>
        private static async Task<string> CallGeminiAsync(string prompt, string apiKey, string model)
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // The key travels as a query parameter, and both the model name and the key are
            // escaped.
            string url = "https://generativelanguage.googleapis.com/v1beta/models/" + Uri.EscapeDataString(model) + ":generateContent?key=" + Uri.EscapeDataString(apiKey);

            var body = new {
                contents = new[] {
                    new { parts = new[] { new { text = prompt } } }
                }
            };

            using (var content = new StringContent(ser.Serialize(body), Encoding.UTF8, "application/json"))
            using (var resp = await Http.PostAsync(url, content))
            {
                var respStr = await resp.Content.ReadAsStringAsync();
                // On a non-success status, up to 220 characters of the body go into the exception,
                // which CallExternalAiAsync turns into the warning text.
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {Truncate(respStr, 220)}");

                var root = ser.Deserialize<Dictionary<string, object>>(respStr);
                if (root != null && root.TryGetValue("candidates", out var candidatesObj))
                {
                    if (candidatesObj is ArrayList candidates && candidates.Count > 0 && candidates[0] is Dictionary<string, object> first)
                    {
                        if (first.TryGetValue("content", out var contentObj) && contentObj is Dictionary<string, object> chunk)
                        {
                            if (chunk.TryGetValue("parts", out var partsObj) && partsObj is ArrayList parts && parts.Count > 0)
                            {
                                if (parts[0] is Dictionary<string, object> part && part.TryGetValue("text", out var textObj))
                                {
                                    return textObj?.ToString()?.Trim();
                                }
                            }
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// stream=false asks for one complete JSON reply, and message.content is read from it.
        /// </summary>
        private static async Task<string> CallOllamaAsync(string prompt, string baseUrl, string model)
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var body = new {
                model = model,
                stream = false,
                messages = new[] {
                    new { role = "user", content = prompt }
                }
            };

            using (var content = new StringContent(ser.Serialize(body), Encoding.UTF8, "application/json"))
            using (var resp = await Http.PostAsync(baseUrl + "/api/chat", content))
            {
                var respStr = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {Truncate(respStr, 200)}");

                var root = ser.Deserialize<Dictionary<string, object>>(respStr);
                if (root != null && root.TryGetValue("message", out var messageObj))
                {
                    if (messageObj is Dictionary<string, object> message && message.TryGetValue("content", out var textObj))
                    {
                        return textObj?.ToString()?.Trim();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The endpoint is used exactly as configured, so it must be the full chat-completions URL.
        /// The reply text is read from choices[0].message.content.
        /// </summary>
        private static async Task<string> CallOpenAiCompatibleAsync(string prompt, string endpoint, string apiKey, string model)
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                var body = new {
                    model = model,
                    messages = new[] {
                        new { role = "user", content = prompt }
                    }
                };
                req.Content = new StringContent(ser.Serialize(body), Encoding.UTF8, "application/json");

                using (var resp = await Http.SendAsync(req))
                {
                    var respStr = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {Truncate(respStr, 200)}");

                    var root = ser.Deserialize<Dictionary<string, object>>(respStr);
                    if (root != null && root.TryGetValue("choices", out var choicesObj))
                    {
                        if (choicesObj is ArrayList choices && choices.Count > 0 && choices[0] is Dictionary<string, object> first)
                        {
                            if (first.TryGetValue("message", out var msgObj) && msgObj is Dictionary<string, object> message)
                            {
                                if (message.TryGetValue("content", out var textObj))
                                {
                                    return textObj?.ToString()?.Trim();
                                }
                            }
                        }
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Builds a heading, a read-time line and up to five key sentences without any network
        /// call. Read time assumes 220 words per minute and at least 1 minute. Example: 1000 words
        /// → 4.55 → 5 min.
        /// </summary>
        private static string BuildLocalExtractiveSummary(PageContext ctx, string lang)
        {
            var wordCount = Math.Max(1, ctx.WordCount);
            var readMins = Math.Max(1, (int)Math.Ceiling(wordCount / 220.0));

            // Splits after '.', '!', '?' or the Arabic question mark when whitespace follows, and
            // at every line break. It keeps sentences of 45 to 340 characters, removes exact
            // duplicates and takes the first 80.
            var sentences = Regex.Split(ctx.BodyText, @"(?<=[\.\!\?؟])\s+|\r?\n+")
                .Select(s => Regex.Replace(s, @"\s+", " ").Trim())
                .Where(s => s.Length >= 45 && s.Length <= 340)
                .Distinct()
                .Take(80)
                .ToList();

            var sb = new StringBuilder();
            if (ctx.IsYouTube)
                sb.AppendLine("▶ " + ctx.Title + (string.IsNullOrEmpty(ctx.YouTubeChannel) ? "" : " — " + ctx.YouTubeChannel));
            else
                sb.AppendLine("📄 " + ctx.Title);

            sb.AppendLine(lang == "ar" ? $"⏱ وقت القراءة التقديري: ~{readMins} دقيقة ({wordCount:N0} كلمة)\n" : $"⏱ Est. read time: ~{readMins} min ({wordCount:N0} words)\n");

            // When no sentence fits the length window, the first 500 characters of the raw body
            // are shown instead.
            if (sentences.Count == 0)
            {
                sb.AppendLine(TrimForPrompt(ctx.BodyText, 500));
                return sb.ToString();
            }

            // Word frequency and first-sentence importance scoring
            var freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in sentences)
            {
                // Only words of four or more letters are counted, which leaves out most short
                // function words and any token that contains a digit.
                foreach (Match m in Regex.Matches(s, @"\b[\p{L}]{4,}\b"))
                {
                    var w = m.Value.ToLowerInvariant();
                    freq[w] = freq.TryGetValue(w, out int v) ? v + 1 : 1;
                }
            }

            var scored = sentences
                .Select((s, idx) =>
                {
                    double score = 0;
                    int tok = 0;
                    foreach (Match m in Regex.Matches(s, @"\b[\p{L}]{4,}\b"))
                    {
                        if (freq.TryGetValue(m.Value.ToLowerInvariant(), out int fv))
                            score += fv;
                        tok++;
                    }
                    if (tok > 0)
                        score /= Math.Sqrt(tok);

                    if (idx < 3) score *= 1.35; // Boost opening sentences
                    return (Text: s, Index: idx, Score: score);
                })
                .OrderByDescending(x => x.Score)
                .Take(5)
                .OrderBy(x => x.Index)
                .Select(x => x.Text)
                .ToList();

            foreach (var p in scored)
                sb.AppendLine("• " + p);

            sb.AppendLine();
            sb.Append(lang == "ar" 
                ? "✨ ملخص فوري محلي (صفر تكلفة) — أضف مفتاح Gemini المجاني أو Ollama في «⚙ إعداد الذكاء» لتلخيص توليدي متقدم."
                : "✨ Instant Built-in Summary (0 KB overhead) — Add a free Gemini key or Local Ollama in ⚙ AI Setup for generative AI.");

            return sb.ToString();
        }

        /// <summary>
        /// Ranks sentences by how many distinct query keywords (letters or digits, three or more
        /// characters) appear in them. Example: "How old is Rome" gives "how", "old" and "rome",
        /// and "is" is dropped.
        /// </summary>
        private static List<string> FindRelevantPassages(string body, string query, int maxCount)
        {
            var keywords = Regex.Matches(query, @"[\p{L}\p{N}]{3,}")
                .Cast<Match>()
                .Select(m => m.Value.ToLowerInvariant())
                .Distinct()
                .ToList();

            // A question with no keyword of three or more characters returns an empty list, so the
            // caller shows its fixed message.
            if (keywords.Count == 0) return new List<string>();

            return Regex.Split(body, @"(?<=[\.\!\?؟])\s+|\r?\n+")
                .Select(s => Regex.Replace(s, @"\s+", " ").Trim())
                .Where(s => s.Length >= 30 && s.Length <= 340)
                .Select(s =>
                {
                    // This is a case-insensitive substring test, so "old" also counts inside
                    // "gold". Each keyword adds at most 1 point per sentence, however often it
                    // appears.
                    var score = keywords.Count(k => s.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
                    return (Text: s, Score: score);
                })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .Take(maxCount)
                .Select(x => x.Text)
                .ToList();
        }

        /// <summary>
        /// The result can be one character longer than maxLen because of the added ellipsis.
        /// </summary>
        private static string TrimForPrompt(string s, int maxLen)
        {
            if (s.Length > maxLen)
                return s.Substring(0, maxLen) + "…";
            return s;
        }

        /// <summary>
        /// Has the same logic as TrimForPrompt and is used to shorten error bodies in exception
        /// messages.
        /// </summary>
        private static string Truncate(string s, int maxLen)
        {
            if (s.Length > maxLen)
                return s.Substring(0, maxLen) + "…";
            return s;
        }

        #endregion

        /// <summary>
        /// Is written concurrently by translate calls. In this class, entries are only added, never
        /// removed.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _translateCache = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
    }
}
