/*
 * Rounds quantities and amounts and writes them as text: shown amounts to a given number of
 * decimals, request amounts in the invariant form.
 */
using System;
using System.Globalization;

namespace WebHost
{
    public static class DateFormatter
    {
        // Drops the noise that repeated subtraction leaves in a double.
        public static double DropNoise(double value) => Math.Round(value, 6);

        public static double Round(double value, int? decimals) => Math.Round(value, decimals ?? 2, MidpointRounding.AwayFromZero);

        public static double Round(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        // With no decimal count, up to four decimals are shown.
        public static string FormatNumber(double value, int? decimals = null)
            => decimals.HasValue ? value.ToString("N" + decimals.Value, CultureInfo.CurrentCulture) : DropNoise(value).ToString("#,0.####", CultureInfo.CurrentCulture);

        public static string FormatInvariant(double value) => DropNoise(value).ToString("0.######", CultureInfo.InvariantCulture);

        // A rate written in the text, else the fallback, else 0.
        public static double ResolveRate(string text, double? fallback)
            => Reconciliation.NumberConverter.TryParseLoose(text, out double rate) ? rate : fallback ?? 0;
    }
}
