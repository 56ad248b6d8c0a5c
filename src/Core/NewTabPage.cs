/*
 * Produces the complete HTML for the new-tab page as a single string. The page is localized by
 * language code, submits its search box to the chosen engine, and shows four live statistics
 * passed in by the caller. All text is picked with nested conditionals: Arabic, then Turkish, then
 * English for any other code. The pieces are then spliced into one interpolated verbatim template.
 * The method keeps no state, so every call rebuilds the page from the values it is given.
 */
using System;
using System.Net;

namespace GalteVio.Core
{
    /// <summary>
    /// Localized New Tab Page (meltevan://newtab).
    /// </summary>
    public static class NewTabPage
    {
        /// <summary>
        /// Fixed address under which the generated page is identified; BuildHtml itself never reads
        /// it.
        /// </summary>
        public const string Url = "meltevan://newtab";

        /// <summary>
        /// ramMb and savedRamMb are printed with one decimal place and blockedCount with group
        /// separators. Interpolation formats them with the current thread culture, so the
        /// separators follow the user's regional settings. logoDataUri is inserted into an img src
        /// attribute as given, and an empty or null value switches to the built-in SVG logo.
        /// </summary>
        public static string BuildHtml(string lang, string searchEngine, long blockedCount, int sleptCount, double ramMb, double savedRamMb, bool isCleanSession, bool isSupporter, string logoDataUri = "")
        {
            // Only "ar" turns the page right-to-left; every other code, including unknown ones,
            // renders left-to-right.
            var dir = lang == "ar" ? "rtl" : "ltr";
            
            // Each text choice uses the same fallback order as Locales.Tr: "ar", then "tr", then
            // English for anything else, such as "de".
            string tagline = lang == "ar"
                ? "متصفح حمام — خفيف كالريشة. ذكي بصمت."
                : (lang == "tr" ? "GalteVio — Tüy Gibi Hafif. Sessiz Zeka." : "GalteVio — Featherlight. Smart. Zero Bloat.");

            string desc = lang == "ar" 
                ? "متصفح ذكي فائق الخفة مع درع حظر إعلانات مدمج، حارس رام تلقائي، ومساعد ذكي لا يستهلك الذاكرة."
                : (lang == "tr" 
                    ? "Dahili reklam kalkanı, akıllı RAM koruyucu ve sıfır yük yapay zeka asistanlı ultra hafif tarayıcı."
                    : "Zero-Bloat Smart Browser • Built-in Ad Shield • Adaptive RAM Guardian • Silent AI Sidekick");

            // These labels pair one-to-one with the four stat cards in the template, in the same
            // order: blocked, hibernated, live RAM, reclaimed RAM.
            string placeholder = lang == "ar" ? "ابحث بحرية أو اكتب عنوان موقع..." : (lang == "tr" ? "Özgürce arayın veya bir web adresi yazın..." : "Search privately or enter a web address...");
            string blockedLbl = lang == "ar" ? "متتبعات محظورة" : (lang == "tr" ? "Engellenen İzleyici" : "Trackers Blocked");
            string sleptLbl = lang == "ar" ? "تبويبات في الإسبات" : (lang == "tr" ? "Uyutulan Sekme" : "Tabs Hibernated");
            string ramLbl = lang == "ar" ? "الرام الحي الآن" : (lang == "tr" ? "Canlı RAM" : "Live Process RAM");
            string savedLbl = lang == "ar" ? "رام تم استعادته" : (lang == "tr" ? "Kazanılan RAM" : "RAM Reclaimed");
            string tip = lang == "ar" ? "💡 ظلل أي نص في أي موقع للترجمة الفورية 🕊  •  اضغط Ctrl+Shift+A للمساعد الذكي  •  اكتب ? سؤالك أو = 25*40 في شريط العنوان" : (lang == "tr" ? "💡 Herhangi bir metni seçip anında çevirin 🕊  •  AI Asistan için Ctrl+Shift+A  •  Adres çubuğunda ? soru veya = 25*40 yazın" : "💡 Highlight any text on any site for instant 🕊 Translate  •  Ctrl+Shift+A for AI Sidekick  •  Type ? question or = 25*40 in address bar");

            // Appended to the description before encoding, so it appears on the same subtitle
            // line. Any language other than Arabic receives the English badge text.
            var cleanBadge = isCleanSession ? (lang == "ar" ? " • جلسة نظيفة معزولة" : " • Isolated Clean Session") : "";
            // Raw HTML, not encoded, because it must render as a styled span styled by the .pro
            // class.
            var proBadge = isSupporter ? " <span class=\"pro\">PRO</span>" : "";

            // Search Engine URL & Param
            var searchBase = searchEngine == "google" ? "https://www.google.com/search" : (searchEngine == "wiki" ? "https://en.wikipedia.org/w/index.php" : "https://duckduckgo.com/");
            var searchParam = searchEngine == "wiki" ? "search" : "q";
            // Becomes the visible text of the submit button.
            var searchLabel = searchEngine == "google" ? "Google" : (searchEngine == "wiki" ? "Wikipedia" : "DuckDuckGo");

            // The image gets inline size and shadow styles, while the fallback reuses the
            // .logo-wrap class so both versions take up the same space above the title.
            var logoHtml = !string.IsNullOrEmpty(logoDataUri)
                ? $"<img src=\"{logoDataUri}\" style=\"width:78px;height:78px;border-radius:20px;box-shadow:0 14px 32px rgba(5,150,105,0.22);margin-bottom:14px;\" alt=\"GalteVio\"/>"
                : "<div class=\"logo-wrap\"><svg width=\"46\" height=\"46\" viewBox=\"0 0 64 64\" fill=\"none\"><path d=\"M54 14C46 16 39 20 33 27C29 19 21 15 12 16C17 22 20 27 21 33C16 35 12 39 10 44C18 45 25 43 31 39C35 45 43 48 53 47C45 42 41 37 40 31C46 27 51 21 54 14Z\" fill=\"#FFFFFF\"/></svg></div>";

            // A verbatim interpolated string, so literal CSS braces are written as {{ }} and
            // attribute quotes as doubled "". Translated text passes through WebUtility.HtmlEncode
            // before insertion, while numbers are inserted directly through format specifiers, for
            // example blockedCount 12345 with N0 shows as "12,345" under an English culture. The
            // .stats grid uses four columns to match the four cards and the .tiles grid uses five
            // to match the five shortcut links.
            return $@"<!doctype html>
<html lang=""{lang}"" dir=""{dir}"">
<head>
<meta charset=""utf-8"">
<title>{WebUtility.HtmlEncode(tagline)}</title>
<style>
  * {{ box-sizing: border-box; margin: 0; padding: 0; }}
  body {{
    min-height: 100vh;
    font-family: 'Segoe UI', system-ui, -apple-system, sans-serif;
    color: #0F172A;
    background:
      radial-gradient(circle at 18% 18%, rgba(16,185,129,0.12), transparent 42%),
      radial-gradient(circle at 82% 82%, rgba(2,132,199,0.11), transparent 46%),
      linear-gradient(155deg, #F8FAFC 0%, #F1F5F9 55%, #ECF3F8 100%);
    display: flex; flex-direction: column; align-items: center; justify-content: center;
    padding: 30px 20px;
  }}
  .hero {{ width: 100%; max-width: 760px; text-align: center; }}
  .logo-wrap {{
    width: 76px; height: 76px; margin: 0 auto 14px; border-radius: 22px;
    background: linear-gradient(135deg, #10B981 0%, #0284C7 100%);
    display: flex; align-items: center; justify-content: center;
    box-shadow: 0 14px 32px rgba(5,150,105,0.22);
  }}
  h1 {{ font-size: 34px; font-weight: 900; letter-spacing: -0.6px; display: inline-flex; align-items: center; gap: 6px; }}
  h1 span {{ color: #059669; }}
  .pro {{
    font-size: 11px; font-weight: 900; color: #FFFFFF; background: linear-gradient(135deg,#F59E0B,#D97706);
    padding: 3px 8px; border-radius: 999px; letter-spacing: 0.6px;
  }}
  .sub {{ font-size: 14px; color: #475569; margin-top: 6px; }}
  .search-box {{
    margin: 24px auto 0; max-width: 660px;
    display: flex; align-items: center; gap: 10px;
    background: #FFFFFF; border: 1.5px solid #CBD5E1; border-radius: 16px;
    padding: 8px 10px 8px 18px;
    box-shadow: 0 10px 30px rgba(15,23,42,0.06);
    transition: border-color 0.15s, box-shadow 0.15s;
  }}
  .search-box:focus-within {{
    border-color: #059669;
    box-shadow: 0 12px 32px rgba(5,150,105,0.14);
  }}
  .search-box input {{
    flex: 1; border: none; outline: none; font-size: 16px; color: #0F172A; background: transparent;
  }}
  .search-btn {{
    background: #059669; color: #FFFFFF; border: none; border-radius: 11px;
    padding: 10px 20px; font-size: 14px; font-weight: 700; cursor: pointer;
  }}
  .search-btn:hover {{ background: #047857; }}
  .tip-pill {{
    margin: 14px auto 0; max-width: 680px;
    background: rgba(255,255,255,0.82); border: 1px solid #E2E8F0; border-radius: 999px;
    padding: 7px 16px; font-size: 12px; color: #334155; font-weight: 600;
  }}
  .stats {{
    display: grid; grid-template-columns: repeat(4, 1fr); gap: 12px;
    margin: 22px auto 0; max-width: 680px;
  }}
  .stat {{
    background: #FFFFFF; border: 1px solid #CBD5E1; border-radius: 14px;
    padding: 13px 12px; text-align: center;
    box-shadow: 0 6px 18px rgba(15,23,42,0.04);
  }}
  .stat-v {{ font-size: 20px; font-weight: 900; color: #059669; }}
  .stat-v.blue {{ color: #0284C7; }}
  .stat-v.amber {{ color: #D97706; }}
  .stat-v.violet {{ color: #7C3AED; }}
  .stat-l {{ font-size: 11.5px; color: #64748B; font-weight: 600; margin-top: 3px; }}
  .tiles {{
    display: grid; grid-template-columns: repeat(5, 1fr); gap: 12px;
    margin: 20px auto 0; max-width: 680px;
  }}
  .tile {{
    background: #FFFFFF; border: 1px solid #CBD5E1; border-radius: 13px;
    padding: 13px 8px; text-decoration: none; color: #0F172A;
    font-size: 13px; font-weight: 700; display: flex; flex-direction: column; align-items: center; gap: 6px;
    box-shadow: 0 4px 12px rgba(15,23,42,0.03); transition: transform 0.12s, border-color 0.12s;
  }}
  .tile:hover {{ transform: translateY(-2px); border-color: #059669; color: #059669; }}
  .tico {{
    width: 34px; height: 34px; border-radius: 10px; background: #ECFDF5; color: #059669;
    display: flex; align-items: center; justify-content: center; font-size: 15px; font-weight: 900;
  }}
  .foot {{ margin-top: 26px; font-size: 12px; color: #64748B; }}
</style>
</head>
<body>
  <div class=""hero"">
    {logoHtml}
    <div><h1>Meltevan <span>Browser</span>{proBadge}</h1></div>
    <div class=""sub"">{WebUtility.HtmlEncode(desc + cleanBadge)}</div>

    <form class=""search-box"" action=""{searchBase}"" method=""get"">
      <input type=""text"" name=""{searchParam}"" placeholder=""{WebUtility.HtmlEncode(placeholder)}"" autofocus autocomplete=""off"" />
      <button class=""search-btn"" type=""submit"">{searchLabel}</button>
    </form>

    <div class=""tip-pill"">{WebUtility.HtmlEncode(tip)}</div>

    <div class=""stats"">
      <div class=""stat"">
        <div class=""stat-v"">{blockedCount:N0}</div>
        <div class=""stat-l"">{WebUtility.HtmlEncode(blockedLbl)}</div>
      </div>
      <div class=""stat"">
        <div class=""stat-v blue"">{sleptCount}</div>
        <div class=""stat-l"">{WebUtility.HtmlEncode(sleptLbl)}</div>
      </div>
      <div class=""stat"">
        <div class=""stat-v amber"">{ramMb:0.0} MB</div>
        <div class=""stat-l"">{WebUtility.HtmlEncode(ramLbl)}</div>
      </div>
      <div class=""stat"">
        <div class=""stat-v violet"">{savedRamMb:0.0} MB</div>
        <div class=""stat-l"">{WebUtility.HtmlEncode(savedLbl)}</div>
      </div>
    </div>

    <div class=""tiles"">
      <a class=""tile"" href=""https://en.wikipedia.org/wiki/Windows_11""><div class=""tico"">W</div><span>Wikipedia</span></a>
      <a class=""tile"" href=""https://duckduckgo.com/""><div class=""tico"">D</div><span>DuckDuckGo</span></a>
      <a class=""tile"" href=""https://news.ycombinator.com/""><div class=""tico"">Y</div><span>Hacker News</span></a>
      <a class=""tile"" href=""https://www.youtube.com/""><div class=""tico"">▶</div><span>YouTube</span></a>
      <a class=""tile"" href=""https://github.com/""><div class=""tico"">GH</div><span>GitHub</span></a>
    </div>

    <div class=""foot"">GalteVio v0.2 • Pure Light Smart Browser • © 2026 Meltevan Tech • All Rights Reserved • Zero Telemetry</div>
  </div>
</body>
</html>";
        }
    }
}
