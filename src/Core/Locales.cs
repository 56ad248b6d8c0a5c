/*
 * Maps a language code and a key to an interface string, drawing on one static table per language
 * (English, Arabic, Turkish). Callers only need the static Tr method, which can be called at any
 * time because the table is built when the class is first used. Some entries, such as slept_msg
 * and trimmed_msg, are composite-format templates with a {0} slot. Tr returns them unformatted, so
 * the caller must fill in the count with string.Format. Every lookup falls back to English and
 * finally to the key itself, so missing text shows up as the raw key instead of failing.
 */
using System;
using System.Collections.Generic;

namespace GalteVio.Core
{
    /// <summary>
    /// Localized UI strings (English, Arabic, Turkish) with English fallback.
    /// </summary>
    public static class Locales
    {
        /// <summary>
        /// Outer keys are language codes and inner keys are string identifiers, both compared with
        /// the default case-sensitive comparer, so "EN" and "en" are different codes. All three
        /// tables carry the same 28 keys, so the fallback in Tr only comes into play for an unknown
        /// language code or an unknown key. A key added to one table should be added to all three;
        /// otherwise that language silently shows the English text. Nothing writes to the table
        /// after it is built, so concurrent reads need no locking.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Strings =
            new Dictionary<string, Dictionary<string, string>>
            {
                ["en"] = new Dictionary<string, string>
                {
                    ["new_tab"] = "New Tab",
                    ["url_placeholder"] = "Search, enter URL, calculate (= 25*40), or ask AI (? question)...",
                    ["shield_on"] = "Ad & Tracker Shield ON",
                    ["shield_off"] = "Ad & Tracker Shield OFF",
                    ["sleep_others"] = "Sleep Tabs",
                    ["trim_ram"] = "Optimize RAM",
                    ["sleep_tooltip"] = "Hibernate inactive tabs to reclaim real RAM immediately",
                    ["ram_tooltip"] = "Live memory footprint of GalteVio and active tab processes (click to optimize RAM)",
                    ["clean_mode"] = "Clean Session",
                    ["status_ready"] = "GalteVio v0.2 • Featherlight • Smart • Zero Telemetry",
                    ["slept_msg"] = "Hibernated {0} inactive tab(s) — RAM optimized!",
                    ["trimmed_msg"] = "Memory optimized across {0} active process(es)!",
                    ["find_placeholder"] = "Find in page...",
                    ["autosleep_label"] = "Auto-Sleep:",
                    ["ai_btn"] = "AI Sidekick",
                    ["ai_tooltip"] = "Open Meltevan Smart AI Sidekick (Ctrl+Shift+A) — 0 MB RAM when closed",
                    ["reader_tooltip"] = "Toggle Zen Reader Mode (Ctrl+Shift+R) — distraction-free article view",
                    ["translate_page_tooltip"] = "Translate full webpage in-place (Alt+T) — click again to restore original",
                    ["all_tabs_tooltip"] = "View and switch between all open tabs",
                    ["support_btn"] = "Support",
                    ["support_tooltip"] = "Support independent GalteVio development or activate Supporter Pro",
                    ["ai_summarize"] = "📄 Summarize",
                    ["ai_translate"] = "🌍 Translate",
                    ["ai_youtube"] = "▶ YouTube",
                    ["ai_clear"] = "Clear",
                    ["ai_settings"] = "⚙ AI Setup",
                    ["ai_ask_placeholder"] = "Ask anything about this page...",
                    ["ai_send"] = "Ask"
                },
                ["ar"] = new Dictionary<string, string>
                {
                    ["new_tab"] = "تبويبة جديدة",
                    ["url_placeholder"] = "ابحث، اكتب رابطاً، احسب (= 25*40)، أو اسأل الذكاء (? سؤالك)...",
                    ["shield_on"] = "درع حظر الإعلانات مفعّل",
                    ["shield_off"] = "درع حظر الإعلانات متوقف",
                    ["sleep_others"] = "إسبات التبويبات",
                    ["trim_ram"] = "تخفيف الرام",
                    ["sleep_tooltip"] = "تجميد التبويبات غير النشطة لاسترجاع الرام الحقيقي فوراً",
                    ["ram_tooltip"] = "استهلاك الذاكرة الحيّ لمتصفح حمام وجميع تبويباته (اضغط لتحسين الرام)",
                    ["clean_mode"] = "جلسة نظيفة",
                    ["status_ready"] = "متصفح حمام v0.2 • خفّة الريشة • ذكاء صامت • صفر تتبع",
                    ["slept_msg"] = "تم إسبات {0} تبويبة خاملة وتحرير الرام بنجاح!",
                    ["trimmed_msg"] = "تم تحسين الذاكرة عبر {0} عمليات!",
                    ["find_placeholder"] = "بحث داخل الصفحة...",
                    ["autosleep_label"] = "إسبات تلقائي:",
                    ["ai_btn"] = "المساعد الذكي",
                    ["ai_tooltip"] = "فتح المساعد الذكي الجانبي (Ctrl+Shift+A) — يستهلك 0 MB وهو مغلق",
                    ["reader_tooltip"] = "وضع القراءة الهادئ (Ctrl+Shift+R) — قراءة صافية بدون إعلانات",
                    ["translate_page_tooltip"] = "ترجمة الصفحة بالكامل فوراً (Alt+T) — اضغط مجدداً للعودة للنص الأصلي",
                    ["all_tabs_tooltip"] = "عرض والتنقل السريع بين جميع التبويبات المفتوحة",
                    ["support_btn"] = "ادعمنا",
                    ["support_tooltip"] = "ادعم تطوير متصفح حمام المستقل أو فعّل نسخة الداعمين",
                    ["ai_summarize"] = "📄 تلخيص",
                    ["ai_translate"] = "🌍 ترجمة",
                    ["ai_youtube"] = "▶ يوتيوب",
                    ["ai_clear"] = "مسح",
                    ["ai_settings"] = "⚙ إعداد الذكاء",
                    ["ai_ask_placeholder"] = "اسأل أي شيء عن هذه الصفحة...",
                    ["ai_send"] = "اسأل"
                },
                ["tr"] = new Dictionary<string, string>
                {
                    ["new_tab"] = "Yeni Sekme",
                    ["url_placeholder"] = "Ara, adres yaz, hesapla (= 25*40) veya AI'a sor (? soru)...",
                    ["shield_on"] = "Reklam ve İzleyici Kalkanı AÇIK",
                    ["shield_off"] = "Reklam ve İzleyici Kalkanı KAPALI",
                    ["sleep_others"] = "Sekmeleri Uyut",
                    ["trim_ram"] = "RAM Optimize Et",
                    ["sleep_tooltip"] = "Gerçek RAM kazanmak için pasif sekmeleri uyut",
                    ["ram_tooltip"] = "GalteVio canlı bellek kullanımı (optimize etmek için tıkla)",
                    ["clean_mode"] = "Temiz Oturum",
                    ["status_ready"] = "GalteVio v0.2 • Tüy Gibi Hafif • Akıllı • Sıfır Telemetri",
                    ["slept_msg"] = "{0} pasif sekme uyutuldu ve RAM boşaltıldı!",
                    ["trimmed_msg"] = "{0} süreçte bellek optimize edildi!",
                    ["find_placeholder"] = "Sayfada bul...",
                    ["autosleep_label"] = "Otomatik Uyku:",
                    ["ai_btn"] = "AI Asistan",
                    ["ai_tooltip"] = "Meltevan AI Asistanını aç (Ctrl+Shift+A) — kapalıyken 0 MB RAM",
                    ["reader_tooltip"] = "Zen Okuma Modu (Ctrl+Shift+R) — reklamsız temiz okuma",
                    ["translate_page_tooltip"] = "Tüm sayfayı anında çevir (Alt+T) — orijinale dönmek için tekrar tıkla",
                    ["all_tabs_tooltip"] = "Tüm açık sekmeleri görüntüle ve hızlıca geç",
                    ["support_btn"] = "Destekle",
                    ["support_tooltip"] = "Bağımsız GalteVio projesini destekle",
                    ["ai_summarize"] = "📄 Özetle",
                    ["ai_translate"] = "🌍 Çevir",
                    ["ai_youtube"] = "▶ YouTube",
                    ["ai_clear"] = "Temizle",
                    ["ai_settings"] = "⚙ AI Ayar",
                    ["ai_ask_placeholder"] = "Bu sayfa hakkında bir şey sor...",
                    ["ai_send"] = "Sor"
                }
            };

        /// <summary>
        /// Looks up in three steps: the requested language, then English, then the key itself. For
        /// example, Tr("tr", "ai_send") gives "Sor", Tr("de", "ai_send") gives "Ask", and Tr("ar",
        /// "no_such_key") gives "no_such_key". Neither argument may be null, because a Dictionary
        /// lookup with a null key throws ArgumentNullException.
        /// </summary>
        public static string Tr(string lang, string key)
        {
            // Both lookups must succeed to return here; a known language that lacks the key drops
            // through to the English fallback.
            if (Strings.TryGetValue(lang, out var dict) && dict.TryGetValue(key, out var v)) return v;
            // Indexing "en" directly is safe because that entry always exists in the static table;
            // returning the key keeps the UI readable when a key is misspelled.
            return Strings["en"].TryGetValue(key, out var fallback) ? fallback : key;
        }
    }
}
