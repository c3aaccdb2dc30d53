/*
 * An item's tax as of one date, as ValueFormatter evaluates it: its rate, if any, and the fees
 * charged with it.
 */
namespace Reconciliation
{
    public sealed class LedgerFlags
    {
        private readonly double? rate;
        private readonly FeeSchedule fees;

        public LedgerFlags(double? rate, FeeSchedule fees)
        {
            this.rate = rate;
            this.fees = fees;
        }

        public double? RatePercent() => rate;
        public FeeSchedule Fees() => fees;
        public bool SameRateAs(LedgerFlags other) => other != null && rate == other.rate;

        // Exempt: a known rate of zero.
        public bool FlagOne() => rate == 0;
        // A percentage fee applies.
        public bool FlagTwo() => fees.Percent > 0;
        // A fixed fee applies.
        public bool FlagThree() => fees.Fixed > 0;
    }
}
