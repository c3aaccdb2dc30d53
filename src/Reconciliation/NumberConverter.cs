/*
 * Reads numbers from loosely written text: spaces and thousands separators are ignored, and a
 * value in brackets is negative.
 */
using System.Globalization;

namespace Reconciliation
{
    public static class NumberConverter
    {
        public static bool TryParseLoose(string text, out double value)
        {
            value = 0;
            string clean = (text ?? string.Empty).Replace(",", string.Empty).Replace(" ", string.Empty).Trim();
            bool negative = clean.Length > 2 && clean[0] == '(' && clean[clean.Length - 1] == ')';
            if (negative) clean = clean.Substring(1, clean.Length - 2);
            if (!double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
            if (negative) value = -value;
            return true;
        }

        public static double ParseLoose(string text) => TryParseLoose(text, out double value) ? value : 0;

        public static double ToDouble(object value)
        {
            switch (value)
            {
                case null: return 0;
                case double d: return d;
                case int i: return i;
                case long l: return l;
                case decimal m: return (double)m;
                default: return ParseLoose(value.ToString());
            }
        }
    }
}
