/*
 * Normalizes text for loose matching by keeping only letters and digits, lowercased, and tests
 * containment and prefixes on the normalized forms.
 */
using System;
using System.Text;
using App.Strings;

namespace Ledger;

public static class TextNormalizer
{
    public static string Normalize(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return StringTable.DecodedString35();
        }

        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                // "A-1 b" normalizes to "a1b".
                sb.Append(char.ToLowerInvariant(ch));
            }
        }
        return sb.ToString();
    }

    public static bool ContainsNormalized(string source, string term)
    {
        if (string.IsNullOrEmpty(source) || string.IsNullOrWhiteSpace(term))
        {
            return false;
        }
        var needle = Normalize(term);
        // A term made only of punctuation, such as "-", normalizes to nothing, so the trimmed raw
        // term is searched case-insensitively instead.
        if (needle.Length == 0)
        {
            return source.IndexOf(term.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }
        return Normalize(source).Contains(needle, StringComparison.Ordinal);
    }

    public static bool StartsWithNormalized(string source, string term)
    {
        var needle = Normalize(term);
        // Returns false when the term has no letters or digits.
        return needle.Length > 0 && Normalize(source).StartsWith(needle, StringComparison.Ordinal);
    }
}
