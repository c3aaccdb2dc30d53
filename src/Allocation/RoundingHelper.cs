using App.Strings;

namespace Allocation
{
    /// <summary>
    /// Saves, loads and applies the rounding rule of a profile's summary calculation.
    /// </summary>
    public static class RoundingHelper
    {
        public const string NormalRounding = "Normal Rounding";
        public const string UpwardRounding = "Upward Rounding";
        public const string DownwardRounding = "Downward Rounding";

        /// <summary>
        /// Profile-scoped settings key for the rounding rule.
        /// </summary>
        private static string RoundingKey(string profileName)
            => StringTable.qT() + (profileName ?? StringTable.DecodedString35()).Trim();

        /// <summary>
        /// Persists the summary-calculation rounding method and value of a profile.
        /// </summary>
        /// <param name="companyRoot">Company root the setting is stored for.</param>
        /// <param name="profileName">The profile that owns the preset.</param>
        /// <param name="roundingMethod">The rounding method.</param>
        /// <param name="roundingValue">The rounding value.</param>
        public static void SaveRounding(string companyRoot, string profileName, string roundingMethod, double roundingValue)
        {
            if (string.IsNullOrWhiteSpace(profileName)) return;

            var method = NormalizeMethod(roundingMethod);
            if (method == null || roundingValue < 0d) return;

            SettingsStore.SetSetting(RoundingKey(profileName), method + StringTable.DecodedString222() + roundingValue.ToString(System.Globalization.CultureInfo.InvariantCulture), companyRoot);
        }

        /// <summary>
        /// Reads the persisted summary-calculation rounding method and value of a
        /// profile for the live (or supplied) company.
        /// </summary>
        /// <param name="profileName">The profile that owns the preset.</param>
        /// <param name="companyRoot">Company root override; <see langword="null"/> uses the live company.</param>
        /// <returns>The rounding rule, or <see cref="DefaultRule"/> when nothing valid is stored.</returns>
        public static RoundingRule LoadRounding(string profileName, string companyRoot = null)
        {
            if (string.IsNullOrWhiteSpace(profileName)) return DefaultRule;

            var raw = SettingsStore.GetSetting(RoundingKey(profileName), StringTable.DecodedString35(), companyRoot) ?? StringTable.DecodedString35();
            var parts = raw.Split('|');
            if (parts.Length == 2)
            {
                var method = NormalizeMethod(parts[0]);
                if (method != null && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var nudge) && nudge >= 0d)
                    return new RoundingRule(method, nudge, true);
            }

            return DefaultRule;
        }

        /// <summary>
        /// Rounds the amount to the requested decimals, then to a multiple of the
        /// rule's step in the rule's direction, and rounds the result once more.
        /// </summary>
        /// <param name="value">The amount to round.</param>
        /// <param name="rounding">The persisted summary-calculation rounding.</param>
        /// <param name="digits">Decimal places for the result.</param>
        /// <returns>The rounded amount.</returns>
        public static double ApplyRounding(double value, RoundingRule rounding, int digits)
        {
            if (rounding.Step <= 0d) return AmountRounding.RoundAmount(value, digits);

            decimal p = System.Math.Round((decimal)value, System.Math.Clamp(digits, 0, 4), System.MidpointRounding.AwayFromZero);
            decimal nudge = (decimal)rounding.Step;
            decimal blocks = p / nudge;
            decimal roundedBlocks =
                rounding.Mode == StringTable.qt() ? System.Math.Ceiling(blocks) :
                rounding.Mode == StringTable.qU() ? System.Math.Floor(blocks) :
                System.Math.Round(blocks, System.MidpointRounding.AwayFromZero);
            return AmountRounding.RoundAmount((double)(roundedBlocks * nudge), digits);
        }

        /// <summary>
        /// Formats the rounding step for the Round Off narration.
        /// </summary>
        /// <param name="rounding">The persisted rounding.</param>
        /// <returns>The formatted rounding value.</returns>
        public static string FormatStep(RoundingRule rounding)
            => rounding.Step.ToString(StringTable.qu(), System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Normalises a persisted rounding-method value to a known method, or
        /// <see langword="null"/> when the value is not a known method.
        /// </summary>
        private static string NormalizeMethod(string value)
        {
            var method = (value ?? StringTable.DecodedString35()).Trim();
            if (method.Equals(StringTable.qV(), System.StringComparison.OrdinalIgnoreCase)) return StringTable.qV();
            if (method.Equals(StringTable.qt(), System.StringComparison.OrdinalIgnoreCase)) return StringTable.qt();
            if (method.Equals(StringTable.qU(), System.StringComparison.OrdinalIgnoreCase)) return StringTable.qU();
            return null;
        }

        /// <summary>
        /// Rule used when no valid rounding is stored.
        /// </summary>
        public static readonly RoundingRule DefaultRule =
            new RoundingRule(StringTable.qV(), 1d, false);

        /// <summary>A rounding method together with its step.</summary>
        public readonly struct RoundingRule
        {
            private readonly string mode;
            private readonly double step;
            private readonly bool isValid;

            /// <summary>Initialises a new rule with the rounding method, the step and whether it was read from storage.</summary>
            public RoundingRule(string mode, double step, bool isValid)
            {
                this.mode = mode;
                this.step = step;
                this.isValid = isValid;
            }

            /// <summary>The rounding method.</summary>
            public string Mode
                => mode;

            /// <summary>The step to round to.</summary>
            public double Step
                => step;

            /// <summary>Whether the rule was read from a valid stored value.</summary>
            public bool IsValid
                => isValid;
        }
    }
}
