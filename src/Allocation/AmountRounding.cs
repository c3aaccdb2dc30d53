using System;
using System.Globalization;
using Ledger;

namespace Allocation;

/// <summary>
/// The number of decimals a company's amounts carry, and rounding to it.
/// </summary>
public static class AmountRounding
{
    private const string DecimalsKey = "AmountDecimals";
    private const int DefaultDecimals = 2;

    /// <summary>The stored decimals of the company (the current one when blank), 2 when none is stored.</summary>
    public static int GetDecimals(string company) =>
        int.TryParse(SettingsStore.GetSetting(DecimalsKey, "", company), NumberStyles.Integer, CultureInfo.InvariantCulture, out int decimals) && decimals >= 0
            ? Math.Min(decimals, DecimalRounding.DecimalPlaces) : DefaultDecimals;

    public static void SetDecimals(string company, int decimals) =>
        SettingsStore.SetSetting(DecimalsKey, decimals.ToString(CultureInfo.InvariantCulture), company);

    public static double RoundAmount(double value, int decimals) => DecimalRounding.RoundTo(value, decimals);

    /// <summary>Half of the smallest unit at the given decimals: amounts within it count as zero.</summary>
    public static double HalfUnitFor(int decimals) => 0.5 / Math.Pow(10, Math.Max(0, decimals));

    public static string FormatAmount(double value) => DecimalRounding.FormatAmount(value, GetDecimals(null));
}
