/*
 * Parses amounts from text or boxed values into doubles, and returns 0 when nothing parses.
 */
using System;
using System.Globalization;
using App.Strings;

namespace Ledger;

public static class NumberParser
{
    /// <summary>
    /// AllowTrailingSign lets "12-" parse as -12, and AllowThousands lets "1,234.5" parse as
    /// 1234.5.
    /// </summary>
    private const NumberStyles Styles = NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign;

    public static double ParseDouble(string value)
    {
        return TryParseDouble(value, out var n) ? n : 0;
    }

    public static bool TryParseDouble(string value, out double amount)
    {
        // Null input and the markers "(-)" and "−" are replaced with StringTable.DecodedString35()
        // before invariant-culture parsing.
        var raw = (value ?? StringTable.DecodedString35()).Replace("(-)", StringTable.DecodedString35()).Replace("−", StringTable.DecodedString35()).Trim();
        return double.TryParse(raw, Styles, CultureInfo.InvariantCulture, out amount);
    }

    /// <summary>
    /// Numeric boxes convert directly. Other values go through ToString with "Rs." and "₹" also
    /// replaced, and are parsed in the current culture first, then the invariant culture, with 0 if
    /// both fail.
    /// </summary>
    public static double ToDouble(object value)
    {
        if (value == null || value is DBNull)
        {
            return 0;
        }

        if (value is double d)
        {
            return d;
        }

        if (value is float f)
        {
            return f;
        }

        if (value is decimal m)
        {
            return (double)m;
        }

        if (value is int i)
        {
            return i;
        }

        if (value is long l)
        {
            return l;
        }

        var raw = value.ToString()
            .Replace("(-)", StringTable.DecodedString35())
            .Replace("Rs.", StringTable.DecodedString35())
            .Replace("−", StringTable.DecodedString35())
            .Replace("₹", StringTable.DecodedString35())
            .Trim();
        if (raw.Length == 0)
        {
            return 0;
        }

        if (double.TryParse(raw, Styles, CultureInfo.CurrentCulture, out var d1))
        {
            return d1;
        }

        return double.TryParse(raw, Styles, CultureInfo.InvariantCulture, out var d2) ? d2 : 0;
    }
}
