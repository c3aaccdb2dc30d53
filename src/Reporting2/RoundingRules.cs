/*
 * Stores a rounding rule per name as a mode and an increment in one setting string. It reads the
 * string back into a RoundingRule, and applies it by snapping an amount to a multiple of the
 * increment.
 */
using System;
using System.Globalization;
using Reconciliation;
using global::Resources;

namespace Reporting2 {
  public static class RoundingRules{
	public readonly struct RoundingRule
	{
		private readonly string mode;

		private readonly double increment;

		private readonly bool enabled;

		public RoundingRule(string mode, double increment, bool enabled)
		{
			this.mode = mode;
			this.increment = increment;
			this.enabled = enabled;
		}

		public string GetMode()
		{
			return mode;
		}

		public double GetIncrement()
		{
			return increment;
		}

		public bool IsEnabled()
		{
			return enabled;
		}
	}

	public const string NormalRounding = "Normal Rounding";

	public const string UpwardRounding = "Upward Rounding";

	public const string DownwardRounding = "Downward Rounding";

	/// <summary>
	/// Both are disabled. An increment of 0 makes RoundWithRule round plainly, while DefaultRule's
	/// 1 snaps to whole units.
	/// </summary>
	public static readonly RoundingRule DefaultRule = new(Messages.aoj(), 1.0, enabled: false);

	public static readonly RoundingRule NoRule = new(Messages.aoj(), 0.0, enabled: false);

	private static string BuildKey(string name)
	{
		return Messages.aoI() + (name ?? Messages.s()).Trim();
	}

	/// <summary>
	/// Blank names, unknown modes and negative increments are dropped silently; the
	/// invariant-culture increment parses back on any locale.
	/// </summary>
	public static void SaveRoundingRule(string company, string name, string mode, double increment)
	{
		if (!string.IsNullOrWhiteSpace(name))
		{
			string text = NormalizeMode(mode);
			if (text != null && increment >= 0.0)
			{
				SettingStore.SetSetting(BuildKey(name), text + Messages.dB() + increment.ToString(CultureInfo.InvariantCulture), company);
			}
		}
	}

	/// <summary>
	/// Needs exactly two '|'-separated parts, else DefaultRule. Unlike TryLoadRoundingRule, it
	/// accepts an increment of 0.
	/// </summary>
	public static RoundingRule LoadRoundingRule(string name, string company = null)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return DefaultRule;
		}
		string[] array = (SettingStore.GetSetting(BuildKey(name), Messages.s(), company) ?? Messages.s()).Split('|');
		if (array.Length == 2)
		{
			string text = NormalizeMode(array[0]);
			if (text != null && double.TryParse(array[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var result) && result >= 0.0)
			{
				return new RoundingRule(text, result, true);
			}
		}
		return DefaultRule;
	}

	public static bool TryLoadRoundingRule(string name, string company, out RoundingRule rule)
	{
		rule = DefaultRule;
		if (string.IsNullOrWhiteSpace(name))
		{
			return false;
		}
		string[] array = (SettingStore.GetSetting(BuildKey(name), Messages.s(), company) ?? Messages.s()).Split('|');
		if (array.Length != 2)
		{
			return false;
		}
		string text = NormalizeMode(array[0]);
		if (text == null || !double.TryParse(array[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var result) || result <= 0.0)
		{
			return false;
		}
		rule = new RoundingRule(text, result, true);
		return true;
	}

	/// <summary>
	/// Writes an empty value only when a non-empty one is stored.
	/// </summary>
	public static void ClearRoundingRule(string company, string name)
	{
		if (!string.IsNullOrWhiteSpace(name) && (SettingStore.GetSetting(BuildKey(name), Messages.s(), company) ?? Messages.s()).Length > 0)
		{
			SettingStore.SetSetting(BuildKey(name), Messages.s(), company);
		}
	}

	/// <summary>
	/// Example: 12.34 with increment 0.5 gives 24.68 steps. The aoi mode takes the ceiling (12.5),
	/// the aoJ mode the floor (12.0), and any other mode rounds to 25 steps (12.5). The result then
	/// goes through RoundAmount.
	/// </summary>
	public static double RoundWithRule(double value, RoundingRule rule, int decimals)
	{
		if (rule.GetIncrement() <= 0.0)
		{
			return DecimalSettings.RoundAmount(value, decimals);
		}
		// The decimal cast throws OverflowException for NaN, infinities or values outside
		// decimal's range.
		decimal num = Math.Round((decimal)value, Math.Clamp(decimals, 0, 4), MidpointRounding.AwayFromZero);
		decimal num2 = (decimal)rule.GetIncrement();
		decimal num3 = num / num2;
		return DecimalSettings.RoundAmount((double)((rule.GetMode() == Messages.aoi() ? Math.Ceiling(num3) : (rule.GetMode() == Messages.aoJ() ? Math.Floor(num3) : Math.Round(num3, MidpointRounding.AwayFromZero))) * num2), decimals);
	}

	public static string FormatRule(RoundingRule rule)
	{
		return rule.GetIncrement().ToString(Messages.ub(), CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Returns the canonical spelling, or null, which callers treat as invalid.
	/// </summary>
	private static string NormalizeMode(string mode)
	{
		string text = (mode ?? Messages.s()).Trim();
		if (text.Equals(Messages.aoj(), StringComparison.OrdinalIgnoreCase))
		{
			return Messages.aoj();
		}
		if (text.Equals(Messages.aoi(), StringComparison.OrdinalIgnoreCase))
		{
			return Messages.aoi();
		}
		if (text.Equals(Messages.aoJ(), StringComparison.OrdinalIgnoreCase))
		{
			return Messages.aoJ();
		}
		return null;
	}
    }
}
