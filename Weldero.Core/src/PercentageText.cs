/*
 * Formats percentages to two decimals in US or German style, and rewrites percentage values and
 * hyphenated ranges inside text that may contain HTML tags. Normalize finds candidates with one
 * regex, skips those inside tags, paths or file-like names, and reformats each number through
 * NormalizeNumber and Number.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Weldero.Core
{
    public static class PercentageText
    {
        /// <summary>
        /// The lookbehind rejects numbers joined to letters, digits, underscores or dots; the
        /// optional second part captures ranges such as "5 – 10 %", keeping tags between the
        /// numbers.
        /// </summary>
        static readonly Regex Percentages = new(@"(?<![\p{L}\p{N}_.])(?<number>[+−-]?\d+(?:[.,]\d+)?)(?<closing>(?:</[a-zA-Z]+>)*)(?:(?<separator>[ \u00a0]*[–—-][ \u00a0]*)(?<opening>(?:<[a-zA-Z][^>]*>)*)(?<upper>[+−-]?\d+(?:[.,]\d+)?)(?<upperClosing>(?:</[a-zA-Z]+>)*))?(?<space>[ \u00a0]*)%", RegexOptions.CultureInvariant);
        /// <summary>
        /// Rounds away from zero and turns negative zero into zero so no minus sign shows; 1234.5
        /// gives "1234.50", or "1234,50" in German, with no digit grouping.
        /// </summary>
        public static string Number(double percent, bool german = false) { if (double.IsNaN(percent) || double.IsInfinity(percent)) return german ? "nicht verfügbar" : "unavailable"; var rounded = Math.Round(percent, 2, MidpointRounding.AwayFromZero); rounded = rounded == 0 ? 0 : rounded; return rounded.ToString("0.00", CultureInfo.GetCultureInfo(german ? "de-DE" : "en-US")); }
        public static string Format(double percent, bool german = false) => Number(percent, german) + (double.IsNaN(percent) || double.IsInfinity(percent) ? "" : "%");
        public static string Normalize(string text, bool german = false)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Percentages.Replace(text, match =>
            {
                var before = text.LastIndexOf('<', match.Index);
                var angleClose = text.LastIndexOf('>', match.Index);
                // An unclosed '<' followed by a letter or '/', whose '>' lies at or after the
                // match, means the match sits inside a tag, so it is left unchanged.
                if (before > angleClose && before + 1 < text.Length && (char.IsLetter(text[before + 1]) || text[before + 1] == '/') && text.IndexOf('>', before) >= match.Index) return match.Value;
                if (match.Index > 0 && (text[match.Index - 1] == '/' || text[match.Index - 1] == '\\')) return match.Value;
                var dotIndex = match.Index + match.Length;
                if (dotIndex + 1 < text.Length && text[dotIndex] == '.' && char.IsLetter(text[dotIndex + 1])) return match.Value;
                var numbers = NormalizeNumber(match.Groups["number"].Value, german) + match.Groups["closing"].Value;
                if (match.Groups["upper"].Success) numbers += match.Groups["separator"].Value + match.Groups["opening"].Value + NormalizeNumber(match.Groups["upper"].Value, german) + match.Groups["upperClosing"].Value;
                return numbers + match.Groups["space"].Value + "%";
            });
        }
        static string NormalizeNumber(string number, bool german)
        {
            // Commas become dots first, so "1,5" parses as 1.5 in either style; unparsable text is
            // returned unchanged.
            if (!double.TryParse(number.Replace(',', '.').Replace('−', '-'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)) return number;
            var formatted = Number(value, german);
            // Restores a leading '+' or Unicode minus that Number drops or replaces, so "−5"
            // becomes "−5.00".
            if (number.StartsWith("+", StringComparison.Ordinal)) return "+" + formatted;
            return number.StartsWith("−", StringComparison.Ordinal) && formatted.StartsWith("-", StringComparison.Ordinal) ? "−" + formatted[1..] : formatted;
        }
    }
}
