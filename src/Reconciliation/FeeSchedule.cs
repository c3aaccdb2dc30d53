/*
 * Holds a fee made of a percentage and a fixed part, both kept non-negative. Create builds a fee
 * from a text cell and two amount strings. Format and Parse turn it into one stored string and
 * back. CalculateFee applies it to amounts, and Describe renders it for display. Zero is the
 * result for every empty or unusable input.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Reconciliation
{
    public readonly struct FeeSchedule
    {
        public double Percent { get; }
        public double Fixed { get; }

        public FeeSchedule(double percent, double fixedAmount)
        {
            // Negative values and NaN both fail the > 0 test, so they become 0.
            Percent = percent > 0 ? percent : 0;
            Fixed = fixedAmount > 0 ? fixedAmount : 0;
        }

        public bool IsPositive => Percent > 0 || Fixed > 0;

        public static FeeSchedule Create(string camScr, string ledAmount, string accIdAmount)
        {
            var trimmed = new string((camScr ?? Resources.Messages.s()).Where(aa => !char.IsControl(aa)).ToArray()).Trim();
            // Text that is empty after control characters are dropped, or that starts with the
            // resource prefix, means no fee.
            if (trimmed.Length == 0 || trimmed.StartsWith(Resources.Messages.Ok(), StringComparison.OrdinalIgnoreCase))
                return Zero;

            var led = ParseAmount(ledAmount);
            var acc = ParseAmount(accIdAmount);
            bool isPayment = trimmed.IndexOf(Resources.Messages.OL(), StringComparison.OrdinalIgnoreCase) >= 0;
            bool isReceipt = trimmed.IndexOf(Resources.Messages.bQ(), StringComparison.OrdinalIgnoreCase) >= 0;
            // When neither marker is present, the amounts decide the kind: led "1.5" with acc ""
            // gives Percent 1.5 and Fixed 0.
            if (!isPayment && !isReceipt)
            {
                isPayment = led > 0;
                isReceipt = acc > 0;
            }

            return new FeeSchedule(isPayment ? led : 0, isReceipt ? acc : 0);
        }

        private static double ParseAmount(string das)
        {
            var match = Regex.Match((das ?? Resources.Messages.s()).Replace(Resources.Messages.Eg(), Resources.Messages.s()), Resources.Messages.Ol());
            return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var num) ? num : 0;
        }

        public static string Format(FeeSchedule fee) => fee.Percent.ToString(Resources.Messages.Jr(), CultureInfo.InvariantCulture) + Resources.Messages.dB() + fee.Fixed.ToString(Resources.Messages.Jr(), CultureInfo.InvariantCulture);

        public static FeeSchedule Parse(string bj)
        {
            // Exactly two parts are required. "2.5|10" gives 2.5 and 10, "1|2|3" gives Zero, and a
            // part that fails to parse becomes 0.
            var parts = (bj ?? Resources.Messages.s()).Split('|');
            if (parts.Length != 2)
                return Zero;

            double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var p);
            double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var q);
            return new FeeSchedule(p, q);
        }

        public double CalculateFee(double ledAmount, double accAmount)
            => ledAmount * this.Percent / 100 + accAmount * this.Fixed;

        public string Describe => IsPositive ? string.Join(Resources.Messages.iS(), new[] { Percent > 0 ? Percent.ToString(Resources.Messages.OM(), CultureInfo.InvariantCulture) + Resources.Messages.Om() : null, Fixed > 0 ? Fixed.ToString(Resources.Messages.OM(), CultureInfo.InvariantCulture) + Resources.Messages.ON() : null }.Where(aa => aa != null)) : Resources.Messages.s();

        public static readonly FeeSchedule Zero = new FeeSchedule(0, 0);
    }
}
