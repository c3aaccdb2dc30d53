/*
 * Rounds doubles through decimal with midpoint-away-from-zero to at most four places and formats
 * them. A null digit count means four places.
 */
using System;
using System.Globalization;

namespace Ledger;

public static class DecimalRounding
{
    public const int DecimalPlaces = 4;

    /// <summary>
    /// Digits are clamped to 0–4. RoundTo(2.34565, null) gives 2.3457, and RoundTo(x, 7) still uses
    /// four places.
    /// </summary>
    public static double RoundTo(double value, int? digits) =>
        (double)Math.Round((decimal)value, RoundingDigits(digits), MidpointRounding.AwayFromZero);

    public static double Round(double value) => RoundTo(value, DecimalPlaces);

    public static int FloorToInt(double value) => (int)Math.Floor(Round(value));

    public static string FormatAmount(double value, int? digits = null)
    {
        if (!digits.HasValue)
        {
            // Plain "N" uses the current culture's default decimal count after rounding to four
            // places.
            return Round(value).ToString("N", CultureInfo.CurrentCulture);
        }

        var rounded = RoundTo(value, digits);
        return rounded.ToString("N" + RoundingDigits(digits).ToString(), CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Gives up to four decimals with no group separator, for example 1234.5 as "1234.5".
    /// </summary>
    public static string FormatInvariant(double value) => Round(value).ToString("0.####", CultureInfo.InvariantCulture);

    private static int RoundingDigits(int? digits)
    {
        if (!digits.HasValue)
        {
            return DecimalPlaces;
        }

        return Math.Clamp(digits.Value, 0, DecimalPlaces);
    }
}
