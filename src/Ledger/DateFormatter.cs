/*
 * Turns date text into a local DateTime by trying a fixed list of exact formats and then a general
 * invariant-culture parse. FormatDate re-renders that value in a chosen pattern and returns the
 * input text unchanged when it cannot be parsed.
 */
using System;
using System.Globalization;
using App.Strings;

namespace Ledger
{
    public static class DateFormatter
    {
        public static DateTime? ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (!DateTime.TryParseExact(text.Trim(), AcceptedFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && !DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return null;
            // Values not marked Local, including Unspecified ones, are read as UTC and shifted to
            // local time.
            return parsed.Kind == DateTimeKind.Local ? parsed : DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToLocalTime();
        }

        public static string FormatDate(string text, string format = "yyyy-MM-dd HH:mm:ss")
        {
            var parsed = ParseDate(text);
            if (!parsed.HasValue) return text ?? StringTable.DecodedString35();
            return parsed.Value.ToString(format, CultureInfo.InvariantCulture);
        }

        private static readonly string[] AcceptedFormats = new[] { StringTable.DecodedString257(), StringTable.aQR(), StringTable.aQr(), StringTable.DecodedString106() };
    }
}
