/*
 * Reads a percentage rate from settings, using one key and a fallback of 2 when the input is zero,
 * and another key and a fallback of 1 otherwise.
 */
namespace Reporting2;

internal static class RateSettings {
    public static double ReadRate(double value) {
        bool isZero = value == 0;
        string key = value == 0 ? Resources.Messages.arn() : Resources.Messages.arN();
        double fallback = isZero ? 2 : 1;
        // Unparsable or negative stored values use the fallback.
        return double.TryParse((global::Reconciliation.SettingStore.GetSetting(key, Resources.Messages.s(), null) ?? Resources.Messages.s()).Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsed) && parsed >= 0
            ? parsed
            : fallback;
    }

/// <summary>
/// For example, a stored "15" gives 0.15.
/// </summary>
public static double GetPercent(double value) {
        return ReadRate(value) / 100.0;
    }
}
