/*
 * Turns address-bar text into an OmniboxResolution, either as a hint while typing (TryPreview) or
 * as the final action on Enter (ResolveOnEnter). Both run the same ordered checks: a "?" question,
 * a "!tr " translation, unit conversion, then arithmetic. The Enter path then goes on to site
 * search shortcuts, explicit http(s) addresses and bare domain-like tokens, and finally falls back
 * to a search URL built from settings. Conversion uses a fixed regex and a table of unit pairs.
 * Arithmetic passes length, operator and character filters, then goes to a small recursive-descent
 * parser whose only state is its own cursor.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalteVio.Core
{
    /// <summary>
    /// Algorithmic Spotlight / Raycast-style omnibox resolution: prefix handoffs, search shortcuts,
    /// URL detection, unit conversion, and safe math — all on-device, no AI.
    /// </summary>
    public static class SmartOmnibox
    {
        /// <summary>
        /// Matches only the whole input: a signed number with an optional "." or "," decimal part,
        /// a source unit, a separator and a target unit. "5,5 km to mi" matches, but "5 km to mi
        /// please" does not, so any extra text sends the input on to later checks.
        /// </summary>
        private static readonly Regex UnitRegex = new Regex(
            @"^\s*(-?\d+(?:[.,]\d+)?)\s*(km|mi|miles|m|ft|feet|cm|in|inch|inches|kg|lb|lbs|c|celsius|f|fahrenheit|mb|gb|tb)\s+(?:to|in|->|=)\s*(km|mi|miles|m|ft|feet|cm|in|inch|inches|kg|lb|lbs|c|celsius|f|fahrenheit|mb|gb|tb)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A character filter only; it lets letters through so function names can pass. The parser
        /// later rejects any word other than pi, sqrt, abs and round, so "example.com/a-b" passes
        /// this regex but fails evaluation.
        /// </summary>
        private static readonly Regex MathCandidateRegex = new Regex(
            @"^[0-9\s\+\-\*\/\^\(\)\.,%a-zA-Z]+$",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns a hint for the text as typed, or null when nothing can be previewed; unlike
        /// ResolveOnEnter it never builds navigation targets or search URLs.
        /// </summary>
        public static OmniboxResolution TryPreview(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;

            var trimmed = input.Trim();

            // Needs at least two characters after "?" before it previews, so "?a" shows no hint
            // even though Enter still sends it as a question.
            if (trimmed.StartsWith("?") && trimmed.Length > 2)
            {
                var query = trimmed.Substring(1).Trim();
                return new OmniboxResolution(OmniboxActionKind.AskAi, query, $"✨ Ask Meltevan AI: \"{query}\" (Press Enter)");
            }

            if (trimmed.StartsWith("!tr ", StringComparison.OrdinalIgnoreCase) && trimmed.Length > 4)
            {
                var text = trimmed.Substring(4).Trim();
                return new OmniboxResolution(OmniboxActionKind.TranslateText, text, $"🕊 Instant Translate: \"{text}\" (Press Enter)");
            }

            // Conversion is checked before math, so "-5 km to mi" becomes a conversion even though
            // its minus sign would also let it reach the math checks.
            if (TryConvertUnit(trimmed, out var converted))
                return new OmniboxResolution(OmniboxActionKind.InstantAnswer, converted, $"📐 {converted}  (Enter to copy)");

            // For example, "2+3*4" previews "= 14".
            if (TryEvaluateMath(trimmed, out var mathFormatted))
                return new OmniboxResolution(OmniboxActionKind.InstantAnswer, mathFormatted, $"🧮 = {mathFormatted}  (Enter to copy)");

            return null;
        }

        /// <summary>
        /// Always returns a non-null resolution, with a web search as the last resort. The checks
        /// run in order and the first match wins, so moving one changes which meaning ambiguous
        /// text takes.
        /// </summary>
        public static OmniboxResolution ResolveOnEnter(string rawInput, BrowserSettings settings)
        {
            var input = rawInput.Trim();
            // Empty input and the new-tab address both lead to the new-tab page.
            if (string.IsNullOrEmpty(input) || input.Equals(NewTabPage.Url, StringComparison.OrdinalIgnoreCase))
                return new OmniboxResolution(OmniboxActionKind.Navigate, NewTabPage.Url, "");

            // Here one character after "?" is enough, so "?a" asks the assistant.
            if (input.StartsWith("?") && input.Length > 1)
                return new OmniboxResolution(OmniboxActionKind.AskAi, input.Substring(1).Trim(), "");

            if (input.StartsWith("!tr ", StringComparison.OrdinalIgnoreCase) && input.Length > 4)
                return new OmniboxResolution(OmniboxActionKind.TranslateText, input.Substring(4).Trim(), "");

            // "5 km to mi" gives the answer "5 KM = 3.11 MI" instead of a navigation.
            if (TryConvertUnit(input, out var converted))
                return new OmniboxResolution(OmniboxActionKind.InstantAnswer, converted, "");

            if (TryEvaluateMath(input, out var mathResult))
                return new OmniboxResolution(OmniboxActionKind.InstantAnswer, mathResult, "");

            // Each shortcut strips its prefix and escapes the rest for a query string, so "!yt
            // cats & dogs" searches for "cats%20%26%20dogs". Each prefix ends in a space, so "!gh
            // x" never matches the "!g " check.
            if (input.StartsWith("!yt ", StringComparison.OrdinalIgnoreCase))
                return new OmniboxResolution(OmniboxActionKind.Navigate, $"https://www.youtube.com/results?search_query={Uri.EscapeDataString(input.Substring(4).Trim())}", "");

            if (input.StartsWith("!w ", StringComparison.OrdinalIgnoreCase))
                return new OmniboxResolution(OmniboxActionKind.Navigate, $"https://en.wikipedia.org/w/index.php?search={Uri.EscapeDataString(input.Substring(3).Trim())}", "");

            if (input.StartsWith("!gh ", StringComparison.OrdinalIgnoreCase))
                return new OmniboxResolution(OmniboxActionKind.Navigate, $"https://github.com/search?q={Uri.EscapeDataString(input.Substring(4).Trim())}", "");

            if (input.StartsWith("!g ", StringComparison.OrdinalIgnoreCase))
                return new OmniboxResolution(OmniboxActionKind.Navigate, $"https://www.google.com/search?q={Uri.EscapeDataString(input.Substring(3).Trim())}", "");

            if (input.StartsWith("!ddg ", StringComparison.OrdinalIgnoreCase))
                return new OmniboxResolution(OmniboxActionKind.Navigate, $"https://duckduckgo.com/?q={Uri.EscapeDataString(input.Substring(5).Trim())}", "");

            if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return new OmniboxResolution(OmniboxActionKind.Navigate, input, "");

            // domain-like single token
            if (!input.Contains(" ") && input.Contains(".") && !input.StartsWith("."))
                return new OmniboxResolution(OmniboxActionKind.Navigate, "https://" + input, "");

            // Anything left, including several words that contain a dot, becomes a search through
            // the URL the settings build.
            return new OmniboxResolution(OmniboxActionKind.Navigate, settings.BuildSearchUrl(input), "");
        }

        /// <summary>
        /// Returns true with a line such as "5 KM = 3.11 MI" only when the regex matches, the
        /// number parses and the normalized pair is in the table.
        /// </summary>
        private static bool TryConvertUnit(string s, out string result)
        {
            result = "";
            var m = UnitRegex.Match(s);
            if (!m.Success) return false;
            // Commas become dots and parsing uses the invariant culture, so "2,5" and "2.5" both
            // read as 2.5 whatever the system locale.
            if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return false;

            var from = NormalizeUnit(m.Groups[2].Value);
            var to = NormalizeUnit(m.Groups[3].Value);
            // The same unit on both sides, as in "5 km to km", does not count as a conversion.
            if (from == to) return false;

            // Pairs missing from the table, such as km to ft, give null and count as no
            // conversion. Storage units use 1024 per step, so 2048 MB to GB is 2.00. 100 F to C is
            // (100 - 32) * 5 / 9 = 37.78.
            double? converted = (from, to) switch
            {
                ("km", "mi") => value * 0.621371,
                ("mi", "km") => value / 0.621371,
                ("m", "ft")  => value * 3.28084,
                ("ft", "m")  => value / 3.28084,
                ("cm", "in") => value / 2.54,
                ("in", "cm") => value * 2.54,
                ("kg", "lb") => value * 2.20462,
                ("lb", "kg") => value / 2.20462,
                ("c", "f")   => (value * 9 / 5) + 32,
                ("f", "c")   => (value - 32) * 5 / 9,
                ("mb", "gb") => value / 1024,
                ("gb", "mb") => value * 1024,
                ("gb", "tb") => value / 1024,
                ("tb", "gb") => value * 1024,
                ("tb", "mb") => value * 1024 * 1024,
                ("mb", "tb") => value / (1024 * 1024),
                _ => null
            };

            if (!converted.HasValue) return false;
            // Shows the input with up to six significant digits and the result with two decimals
            // and group separators, so 1 TB to MB shows "1 TB = 1,048,576.00 MB".
            result = $"{value.ToString("G6", CultureInfo.InvariantCulture)} {from.ToUpperInvariant()} = {converted.Value.ToString("N2", CultureInfo.InvariantCulture)} {to.ToUpperInvariant()}";
            return true;
        }

        /// <summary>
        /// Maps the long spellings the regex accepts onto the short keys used in the conversion
        /// table; short units pass through lowercased.
        /// </summary>
        private static string NormalizeUnit(string u)
        {
            var x = u.ToLowerInvariant();
            return x switch
            {
                "miles" => "mi",
                "feet" => "ft",
                "inch" or "inches" => "in",
                "lbs" => "lb",
                "celsius" => "c",
                "fahrenheit" => "f",
                _ => x
            };
        }

        /// <summary>
        /// Gives a result only when the text passes every filter and the parser reads all of it
        /// without error. Any exception, NaN or infinity counts as not math.
        /// </summary>
        private static bool TryEvaluateMath(string input, out string formatted)
        {
            formatted = "";
            var trimmed = input.Trim();
            // A leading "=" marks the text as math on purpose and turns off the http check below.
            bool forced = trimmed.StartsWith("=");
            if (forced) trimmed = trimmed.Substring(1).Trim();
            // Length is counted after removing "=", so "=5" is rejected.
            if (trimmed.Length < 2 || trimmed.Length > 100) return false;

            // Needs an operator or a sqrt call, so a bare "42" or "pi" is never an answer, while
            // "-5" is one and shows "-5".
            bool hasOp = trimmed.IndexOfAny(new[] { '+', '-', '*', '/', '^', '%' }) >= 0
                || trimmed.IndexOf("sqrt(", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!hasOp) return false;

            // Stops text that contains "http" from being read as math unless "=" forces it.
            if (!forced && trimmed.IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            if (!MathCandidateRegex.IsMatch(trimmed))
                return false;

            try
            {
                // Commas become decimal points before parsing, so "1,5*2" evaluates to 3.
                var parser = new MathParser(trimmed.Replace(',', '.'));
                double result = parser.Parse();
                // AtEnd rejects anything the grammar did not read; "2+3)" stops at ")" and fails.
                if (!parser.AtEnd || double.IsNaN(result) || double.IsInfinity(result))
                    return false;

                // A result within 1e-9 of a whole number and below 1e15 prints as a grouped
                // integer (1234567 gives "1,234,567"). Any other result prints with four decimals
                // and its trailing zeros trimmed, so 2.5 gives "2.5". N4 always writes a decimal
                // point, so the trim stops there and never removes integer digits.
                formatted = Math.Abs(result - Math.Round(result)) < 1e-9 && Math.Abs(result) < 1e15
                    ? Math.Round(result).ToString("N0", CultureInfo.InvariantCulture)
                    : result.ToString("N4", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Recursive-descent evaluator with one method per precedence level, from lowest to
        /// highest: add and subtract, multiply, divide and modulo, power, unary sign, then numbers,
        /// parentheses and functions. Each instance reads one string once through the _pos cursor
        /// and reports errors as exceptions.
        /// </summary>
        private sealed class MathParser
        {
            private readonly string _s;
            private int _pos;
            public MathParser(string s) => _s = s;
            /// <summary>
            /// Skips trailing whitespace first, so "1+1  " still counts as fully read.
            /// </summary>
            public bool AtEnd { get { SkipWs(); return _pos >= _s.Length; } }
            public double Parse() => ParseAddSub();

            private void SkipWs() { while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos])) _pos++; }

            /// <summary>
            /// Works left to right, so "10-3-2" is (10-3)-2 = 5.
            /// </summary>
            private double ParseAddSub()
            {
                var x = ParseMulDiv();
                while (true)
                {
                    SkipWs();
                    if (_pos < _s.Length && _s[_pos] == '+') { _pos++; x += ParseMulDiv(); }
                    else if (_pos < _s.Length && _s[_pos] == '-') { _pos++; x -= ParseMulDiv(); }
                    else break;
                }
                return x;
            }

            /// <summary>
            /// Division and modulo by zero throw, and the caller's catch turns that into not math;
            /// % is the remainder, so "7%3" is 1.
            /// </summary>
            private double ParseMulDiv()
            {
                var x = ParsePow();
                while (true)
                {
                    SkipWs();
                    if (_pos < _s.Length && _s[_pos] == '*') { _pos++; x *= ParsePow(); }
                    else if (_pos < _s.Length && _s[_pos] == '/') { _pos++; var d = ParsePow(); if (d == 0) throw new DivideByZeroException(); x /= d; }
                    else if (_pos < _s.Length && _s[_pos] == '%') { _pos++; var d = ParsePow(); if (d == 0) throw new DivideByZeroException(); x %= d; }
                    else break;
                }
                return x;
            }

            /// <summary>
            /// Recurses on the right, so ^ groups from the right: 2^3^2 is 2^9 = 512. The base
            /// comes from ParseUnary, so "-2^2" is (-2)^2 = 4.
            /// </summary>
            private double ParsePow()
            {
                var b = ParseUnary();
                SkipWs();
                if (_pos < _s.Length && _s[_pos] == '^')
                {
                    _pos++;
                    return Math.Pow(b, ParsePow());
                }
                return b;
            }

            private double ParseUnary()
            {
                SkipWs();
                // Signs may repeat, so "--3" is 3.
                if (_pos < _s.Length && _s[_pos] == '-') { _pos++; return -ParseUnary(); }
                if (_pos < _s.Length && _s[_pos] == '+') { _pos++; return ParseUnary(); }
                return ParsePrimary();
            }

            private double ParsePrimary()
            {
                SkipWs();
                // Input that ends where a value is expected, as in "2+", throws FormatException.
                if (_pos >= _s.Length) throw new FormatException();

                if (_s[_pos] == '(')
                {
                    _pos++;
                    var v = ParseAddSub();
                    SkipWs();
                    if (_pos >= _s.Length || _s[_pos] != ')') throw new FormatException();
                    _pos++;
                    return v;
                }

                // Reads a run of letters as one lowercased word; "pi" is a constant, and any other
                // word must be followed by an argument in parentheses.
                if (char.IsLetter(_s[_pos]))
                {
                    int start = _pos;
                    while (_pos < _s.Length && char.IsLetter(_s[_pos])) _pos++;
                    string fn = _s.Substring(start, _pos - start).ToLowerInvariant();

                    if (fn == "pi") return Math.PI;

                    SkipWs();
                    if (_pos >= _s.Length || _s[_pos] != '(') throw new FormatException();
                    _pos++;
                    var arg = ParseAddSub();
                    SkipWs();
                    if (_pos >= _s.Length || _s[_pos] != ')') throw new FormatException();
                    _pos++;

                    // Math.Round rounds halves to even by default, so round(2.5) is 2; unknown
                    // names such as "sin" throw.
                    return fn switch
                    {
                        "sqrt" => Math.Sqrt(arg),
                        "abs" => Math.Abs(arg),
                        "round" => Math.Round(arg),
                        _ => throw new FormatException()
                    };
                }

                // Reads a run of digits and dots; "1.2.3" is read whole and then fails in
                // double.Parse.
                int begin = _pos;
                while (_pos < _s.Length && (char.IsDigit(_s[_pos]) || _s[_pos] == '.')) _pos++;
                if (_pos == begin) throw new FormatException();
                return double.Parse(_s.Substring(begin, _pos - begin), CultureInfo.InvariantCulture);
            }
        }
    }
}
