/*
 * Text and XML helpers for cleaning input, parsing XML, encoding and decoding placeholder
 * sequences, cutting text out from between tag-like markers, and converting loosely typed values.
 * ParseXml runs SanitizeInput before loading. SanitizeInput strips control characters first. Only
 * when the marker is present does it apply a regex replacement and then EscapeUnknownPrefixedTags.
 * EncodePlaceholders and DecodePlaceholders are paired: WrapValue encodes, and
 * ExtractDecodedBetween decodes what it extracts. ParseIntTuple reads four integers through
 * ExtractBetween.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using App.Strings;

namespace Ledger
{
    public static class TextHelper
    {
        public static string SanitizeInput(string input)
        {
            // Null and empty strings are returned as they are, so callers can get null back.
            if (string.IsNullOrEmpty(input))
                return input;

            // 1. Strip ASCII control characters BEFORE the XmlTextReader ever sees them.
            input = StripControlCharacters(input);

            // 2. Nothing more to do unless the marker appears in the string
            if (input.IndexOf(StringTable.aQS(), StringComparison.Ordinal) < 0)
                return input;

            // Matches of aQs are replaced with DecodedString35 before the tag escaping runs. Each
            // regex step here has a five-second timeout and throws RegexMatchTimeoutException if
            // that is exceeded.
            return EscapeUnknownPrefixedTags(System.Text.RegularExpressions.Regex.Replace(input, StringTable.aQs(),
                StringTable.DecodedString35(), System.Text.RegularExpressions.RegexOptions.None,
                TimeSpan.FromSeconds(5)));
        }

        // Removes C0 control characters. Keeps tab / CR / LF.
        // C1 controls (0x80-0x9F) pass through — they are escaped data content.
        private static string StripControlCharacters(string input)
        {
            // Fast pre-scan: bail without allocating if nothing needs stripping.
            int index = 0;
            // The loop stops at the first character to drop. If none is found, index equals Length
            // and the original string is returned.
            for (; index < input.Length; index++)
            {
                char current = input[index];
                if (current < 0x20 && current != '\t' && current != '\r' && current != '\n') break;
            }
            if (index == input.Length) return input;

            var builder = new StringBuilder(input.Length);
            builder.Append(input, 0, index);
            for (; index < input.Length; index++)
            {
                char character = input[index];
                if (character >= 0x20 || character == '\t' || character == '\r' || character == '\n')
                    builder.Append(character);
            }
            return builder.ToString();
        }

        private static string EscapeUnknownPrefixedTags(string input)
        {
            var knownTags = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

            // Without a colon, nothing is rewritten.
            if (string.IsNullOrEmpty(input) || input.IndexOf(':') < 0)
                return input;

            // In the first pass, group 1 of every aQT match is recorded as a known name, compared
            // ordinally and case-sensitively.
            foreach (Match tagMatch in Regex.Matches(input, StringTable.aQT()))
                knownTags.Add(tagMatch.Groups[1].Value);

            // In the second pass, each aQt match whose group 2 is not a known name is rebuilt from
            // kN, groups 1 and 2, lh and group 3. Matches with known names are kept verbatim.
            return Regex.Replace(input, StringTable.aQt(),
                match => !knownTags.Contains(match.Groups[2].Value)
                    ? StringTable.kN() + match.Groups[1].Value + match.Groups[2].Value + StringTable.lh() + match.Groups[3].Value
                    : match.Value,
                RegexOptions.None,
                TimeSpan.FromSeconds(5));
        }

        public static XmlDocument ParseXml(string xml)
        {
            var document = new XmlDocument();
            // Blank input gives an empty document instead of a parse error.
            if (string.IsNullOrWhiteSpace(xml)) return document;

            // With Namespaces off, prefixed names are read as plain names. A null XmlResolver
            // keeps external resources from being resolved. Malformed text makes Load throw
            // XmlException.
            using (var stringReader = new System.IO.StringReader(SanitizeInput(xml)))
            using (var xmlReader = new XmlTextReader(stringReader) { Namespaces = false, XmlResolver = null })
            document.Load(xmlReader);

            return document;
        }

        public static string EncodePlaceholders(string text)
        {
            if (string.IsNullOrEmpty(text))
                return StringTable.DecodedString35();

            // DecodePlaceholders reverses these five replacements in the opposite order, undoing
            // the rx mapping last.
            return text.Replace(StringTable.rx(), StringTable.rX())
                    .Replace(StringTable.kN(), StringTable.rY())
                    .Replace(StringTable.My(), StringTable.ry())
                    .Replace(StringTable.GetString1014(), StringTable.rz())
                    .Replace(StringTable.CachedString370(), StringTable.rZ());
        }

        public static string ExtractBetween(string text, string tagName)
        {
            string openTag = StringTable.kN() + tagName + StringTable.My();
            string closeTag = StringTable.kn() + tagName + StringTable.My();
            // Matching is case-insensitive and uses the first occurrence of each tag. If the first
            // closing tag comes before the opening tag, the result is null even when a later
            // closing tag exists.
            int openIndex = text.IndexOf(openTag, StringComparison.OrdinalIgnoreCase);
            int closeIndex = text.IndexOf(closeTag, StringComparison.OrdinalIgnoreCase);

            if (openIndex < 0 || closeIndex <= openIndex) return null;

            // For example, an opening tag of length 5 at index 0 and a closing tag at 9 give
            // Substring(5, 4).
            return text.Substring(openIndex + openTag.Length, closeIndex - openIndex - openTag.Length);
        }

        public static string DecodePlaceholders(string text)
        {
            if (string.IsNullOrEmpty(text))
                return StringTable.DecodedString35();

            string decoded = System.Text.RegularExpressions.Regex.Replace(
                    text, StringTable.aQU(),
                    match =>
                    {
                        try
                        {
                            // When group 1 is non-empty, group 2 is read as hex; otherwise it is
                            // read as decimal. Surrogate values such as 0xD800 make
                            // ConvertFromUtf32 throw, and the catch turns them into
                            // DecodedString35, as it does for unparseable numbers.
                            int codePoint = match.Groups[1].Value.Length > 0
                                ? Convert.ToInt32(match.Groups[2].Value, 16)
                                : int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                            return codePoint >= 0 && codePoint <= 0x10FFFF ? char.ConvertFromUtf32(codePoint) : StringTable.DecodedString35();
                        }
                        catch { return StringTable.DecodedString35(); }
                    })
                .Replace(StringTable.rY(), StringTable.kN())
                .Replace(StringTable.ry(), StringTable.My())
                .Replace(StringTable.rZ(), StringTable.CachedString370())
                .Replace(StringTable.rz(), StringTable.GetString1014())
                .Replace(StringTable.rX(), StringTable.rx());

            // Characters below 0x20 are dropped except tab, so CR and LF are also removed here,
            // unlike in StripControlCharacters. The result is then trimmed.
            var builder = new StringBuilder(decoded.Length);
            foreach (char character in decoded)
                if (character >= 0x20 || character == '\t') builder.Append(character);

            return builder.ToString().Trim();
        }

        public static string ExtractDecodedBetween(string text, string tagName)
        {
            string openTag = StringTable.kN() + tagName + StringTable.My();
            string closeTag = StringTable.kn() + tagName + StringTable.My();
            // Unlike ExtractBetween, these lookups use the culture-sensitive, case-sensitive
            // IndexOf overload. A missing tag gives DecodedString35 instead of null.
            int openIndex = text.IndexOf(openTag);
            int closeIndex = text.IndexOf(closeTag);

            if (openIndex < 0 || closeIndex <= openIndex) return StringTable.DecodedString35();

            return DecodePlaceholders(text.Substring(openIndex + openTag.Length, closeIndex - openIndex - openTag.Length));
        }

        public static IEnumerable<XmlElement> SelectAttributedElements(XmlDocument document, string elementName)
        {
            // The path is asw followed by elementName. Elements are yielded lazily, only while the
            // caller enumerates.
            var nodes = document.SelectNodes(StringTable.asw() + elementName);
            if (nodes == null) yield break;

            foreach (XmlNode node in nodes)
                if (node is XmlElement element && element.GetAttribute(StringTable.DecodedString258()).Trim().Length > 0)
                    yield return element;
        }

        public static string GetChildText(XmlElement parent, string childName)
        {
            // Only direct children are searched, and the first match by case-insensitive name
            // wins.
            foreach (XmlNode node in parent.ChildNodes)
                if (node is XmlElement child && child.Name.Equals(childName, StringComparison.OrdinalIgnoreCase))
                    return (child.InnerText ?? StringTable.DecodedString35()).Trim();

            return StringTable.DecodedString35();
        }

        public static string ToStringOrEmpty(object value)
        {
            // DBNull is treated like null.
            if (value == null || value is DBNull)
                return StringTable.DecodedString35();

            return value.ToString();
        }

        public static double ToDouble(object value)
        {
            if (value == null || value is DBNull)
                return 0;

            // Non-string convertible values are converted with the invariant culture.
            if (value is IConvertible && !(value is string))
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);

            // Strings lose every DecodedString282 before parsing. NumberStyles.Float accepts no
            // group separators, and any failure yields 0.
            return !double.TryParse(
                       value.ToString().Replace(StringTable.DecodedString282(), StringTable.DecodedString35()),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out double result)
                ? 0 : result;
        }

        /// <summary>
        /// The same format is the first exact pattern tried by ParseDate.
        /// </summary>
        public static string FormatDate(DateTime date) => date.ToString(StringTable.DecodedString167());

        public static DateTime? ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            string trimmed = text.Trim();

            // Exact-format attempts omit DateTimeStyles.AllowWhiteSpaces so that .Trim()
            // above remains the single source of truth for whitespace normalisation.
            string[] formats =
            {
                StringTable.DecodedString167(), StringTable.qG(), StringTable.GetString914(), StringTable.DecodedString55(), StringTable.GetString928(),
                StringTable.GetString920()
            };

            // Exact patterns are tried first. The general invariant parse is the fallback, and
            // null is returned when both fail.
            if (DateTime.TryParseExact(
                    trimmed, formats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime parsed))
                return parsed;

            return DateTime.TryParse(
                       trimmed,
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.None,
                       out parsed) ? parsed : null;
        }

        public static string WrapValue(string value, string suffix) =>
            $"{StringTable.aQu()}{EncodePlaceholders(value)}{StringTable.aQV()}{suffix}{StringTable.aQv()}";

        public static (int, int, int, int) ParseIntTuple(string text) =>
            (   int.TryParse(ExtractBetween(text, StringTable.ts()), out int first) ? first : 0,
                int.TryParse(ExtractBetween(text, StringTable.aQW()), out int second) ? second : 0,
                int.TryParse(ExtractBetween(text, StringTable.tT()), out int third) ? third : 0,
                int.TryParse(ExtractBetween(text, StringTable.aQw()), out int fourth)   ? fourth : 0);
    }
}
