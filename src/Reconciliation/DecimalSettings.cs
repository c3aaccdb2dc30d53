/*
 * Reads and writes a per-entity amount precision through SettingStore and uses it to round,
 * compare and format amounts. Unparseable values, or values outside 0 to 4, read back as 2.
 */
using System.Globalization;

namespace Reconciliation;

// Company amount precision: a persisted 0..4 decimal-place setting, stored per entity.
public static class DecimalSettings
{
    private const string Key = "Company.AmountDecimals";
    public const int DefaultDecimals = 2;

    // The persisted setting, validated to 0-4; garbage falls back to the default.
    public static int GetDecimals(string entityRoot = null)
    {
        // For example, "3" gives 3, while "7", "abc" or an empty setting give 2.
        if (!int.TryParse(SettingStore.GetSetting(Key, Resources.Messages.Empty(), entityRoot),
                          NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n is < 0 or > 4) return DefaultDecimals;
        return n;
    }

    /// <summary>
    /// Writes without a range check. GetDecimals later maps any out-of-range value back to the
    /// default.
    /// </summary>
    public static void SetDecimals(string entityRoot, int decimals) =>
        SettingStore.SetSetting(Key, decimals.ToString(CultureInfo.InvariantCulture), entityRoot);

    /// <summary>
    /// Rounds through decimal, so 2.345 at 2 places gives 2.35. Values beyond the range of decimal
    /// throw OverflowException.
    /// </summary>
    public static double RoundAmount(double value, int decimals) =>
        (double)Math.Round((decimal)value, Math.Clamp(decimals, 0, 4), MidpointRounding.AwayFromZero);

    // Half a displayed unit.
    public static double RoundingTolerance(int decimals) => 0.5 * Math.Pow(10, -Math.Clamp(decimals, 0, 4));

    public static string FormatInvariant(double value) =>
        value.ToString(Resources.Messages.InvariantAmountFormat(), CultureInfo.InvariantCulture);

    public static string FormatAmount(double value, string entityRoot = null) =>
        value.ToString(BuildNumberFormat(entityRoot), CultureInfo.CurrentCulture);

    // The custom numeric format for the entity's chosen precision.
    public static string BuildNumberFormat(string entityRoot = null) => Resources.Messages.NumberFormatPrefix() + GetDecimals(entityRoot).ToString();

    /// <summary>
    /// Half a unit at 4 places, which is 0.00005.
    /// </summary>
    public static readonly double RoundingEpsilon = RoundingTolerance(4);
}
