/*
 * Chooses how many units of an item can go on a voucher so that the rounded cost, plus tax and any
 * fee, stays within a limit. Each part is rounded on its own to the digits in cachedLimit (2 when
 * unset), and a one-cent margin absorbs the rounding. ComputeRoundedAmount tries a random count at
 * or below PickUnitCount's maximum, while ComputeCappedAmount works from a target amount; both
 * step down through FitsWithinLimits or FitsCostLimit until a count fits. They add the quantity's
 * fractional part only when every whole unit is used. Rule-set state in cachedPeriod and
 * cachedRuleSet feeds the current amount and the group adjustments, one shared Random drives both
 * random picks, and BuildAmountIndex totals entry values under several keys.
 */
using WebHost;
using Reconciliation;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using TaldeTor;
using TaldeTor.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Reporting2
{
    public static partial class BillAllocator
    {
        /// <summary>
        /// Uses the cached period rule, or RoundingRules.DefaultRule when none is cached. The step
        /// is the full increment for one mode, half the increment for a second mode, and 0 for any
        /// other. Half a unit is taken off the step without going below zero, and the rule set's
        /// total (0 with no rule set) is added. Example: increment 1 in the full-increment mode
        /// gives max(0, 1 - 0.5) = 0.5 plus the total; in the half mode it gives max(0, 0.5 - 0.5)
        /// = 0, so only the total remains.
        /// </summary>
        private static double CalculateCurrentAmount()
        {
            RoundingRules.RoundingRule rule = cachedPeriod ?? RoundingRules.DefaultRule;
            double step = rule.GetMode() == Resources.Messages.aoi()
                ? rule.GetIncrement()
                : rule.GetMode() == Resources.Messages.aoj() ? rule.GetIncrement() / 2d : 0d;
            return Math.Max(0d, step - 0.5) + (cachedRuleSet?.Total() ?? 0d);
        }

        private static double CalculateGroupAdjustment(List<AllocationEntry> entries, double amount)
        {
            // With no rule set, or one without categories, no adjustment applies.
            if (cachedRuleSet == null || cachedRuleSet.Categories().Count == 0)
            {
                return 0d;
            }
            double adjustment = 0d;
            string[] keys = new string[] { Resources.Messages.lv(), Resources.Messages.ix() };
            // Each of the two keys is put into a fresh PageRenderer as its column. The renderer's
            // Format then serves as the grouping key and its Select as the summed value, so the same entries
            // are grouped once per key.
            for (int i = 0; i < keys.Length; i++)
            {
                PageRenderer renderer = new PageRenderer();
                renderer.column = keys[i];
                // The filter is lazy and runs again on every pass of the outer loop, so entries
                // are re-tested for each key.
                IEnumerable<AllocationEntry> active = entries.Where(new Func<AllocationEntry, bool>(DelegateCache.Instance.IsPartyNotActive));
                foreach (IGrouping<string, AllocationEntry> group in active.GroupBy(new Func<AllocationEntry, string>(renderer.Format), StringComparer.OrdinalIgnoreCase))
                {
                    double sum = group.Sum(new Func<AllocationEntry, double>(renderer.Select));
                    // Only the difference the rule set makes to each group's sum is added. A group
                    // whose GetAmount returns its own sum contributes 0.
                    adjustment += cachedRuleSet.GetAmount(group.Key, sum) - sum;
                }
            }
            // A non-blank currency on the rule set adds one more adjustment, measured against the
            // whole amount passed in rather than any group sum.
            if (!string.IsNullOrWhiteSpace(cachedRuleSet.Currency))
            {
                adjustment += cachedRuleSet.GetAmount(cachedRuleSet.Currency, amount) - amount;
            }
            return adjustment;
        }

        private static double ComputeRoundedAmount(double quantity, double unitPrice, double rate, bool exempt, double limit, double minFraction = 0.7, FeeSchedule fee = default)
        {
            // The price, exemption, rate, fee and limit are packed once into the snapshot, which
            // FitsWithinLimits reads by ref on every try.
            PageSnapshot snapshot = default;
            snapshot.amount = unitPrice;
            snapshot.roundUp = exempt;
            snapshot.minimum = rate;
            snapshot.schedule = fee;
            snapshot.maximum = limit;
            int whole = (int)Math.Floor(quantity);
            double fraction = DateFormatter.DropNoise(quantity - whole);
            // A quantity below one whole unit is either taken entirely, if its fraction is
            // positive and fits, or not at all.
            if (whole == 0)
            {
                if (!(fraction > 0d) || !FitsWithinLimits(fraction, ref snapshot))
                {
                    return 0d;
                }
                return fraction;
            }
            // Yields the largest whole count whose rounded cost, tax and fee fit the limit. It is
            // then clamped to the whole units actually available.
            int maxUnits = PickUnitCount(snapshot.amount, snapshot.roundUp, snapshot.maximum, snapshot.minimum, snapshot.schedule);
            if (maxUnits < 1)
            {
                return 0d;
            }
            if (maxUnits > whole)
            {
                maxUnits = whole;
            }
            // The lowest start is the given share of the maximum, truncated and never below 1.
            // Example: maxUnits 10 with minFraction 0.7 gives 7, so the start is drawn from 7 to
            // 10, because Random.Next excludes its upper bound, hence the + 1.
            int minUnits = Math.Max((int)(maxUnits * minFraction), 1);
            // The loop counts down to 1, not to minUnits, so a count below the random floor is
            // still returned when nothing higher fits.
            for (int units = random.Next(minUnits, maxUnits + 1); units >= 1; units--)
            {
                // Units plus the fraction are tried only at the full whole count, so the leftover
                // fraction is never split off a partial pick.
                if (units == whole && fraction > 0d && FitsWithinLimits(units + fraction, ref snapshot))
                {
                    return units + fraction;
                }
                if (FitsWithinLimits(units, ref snapshot))
                {
                    return units;
                }
            }
            return 0d;
        }

        private static double ComputeCappedAmount(double quantity, double unitPrice, double rate, bool exempt, double target, double limit, bool useCeiling, FeeSchedule fee = default)
        {
            // Same packing as ComputeRoundedAmount, but into a PageState for ComputeTotalCost and
            // FitsCostLimit.
            PageState state = default;
            state.amount = unitPrice;
            state.roundUp = exempt;
            state.minimum = rate;
            state.schedule = fee;
            state.maximum = limit;
            int whole = (int)Math.Floor(quantity);
            double fraction = DateFormatter.DropNoise(quantity - whole);
            if (whole == 0)
            {
                if (!(fraction > 0d) || !FitsCostLimit(fraction, ref state))
                {
                    return 0d;
                }
                return fraction;
            }
            // One unit's full rounded cost is the divisor for the estimates below. A zero or
            // negative unit cost returns 0 before any division.
            double unitCost = ComputeTotalCost(1d, ref state);
            if (unitCost <= 0d)
            {
                return 0d;
            }
            // The tiny epsilon keeps an exact multiple from being pushed to the next integer by
            // floating-point error. Example: target 30 and unit cost 10 give 3 in both modes, even
            // if the quotient comes out as 2.9999999999 or 3.0000000001.
            int units = useCeiling ? (int)Math.Ceiling(target / unitCost - 1e-09) : (int)Math.Floor(target / unitCost + 1e-09);
            if (units < 1)
            {
                // Below one unit, floor mode gives up, while ceiling mode still takes a single
                // unit.
                if (!useCeiling)
                {
                    return 0d;
                }
                units = 1;
            }
            units = Math.Min(units, whole);
            if (useCeiling)
            {
                // The ceiling estimate uses the rounded single-unit cost, so the rounded cost of
                // several units can still fall short. Units are raised until the total is within
                // half a cent of the target or all whole units are used.
                while (units < whole && ComputeTotalCost(units, ref state) < target - 0.005)
                {
                    units++;
                }
            }
            // Caps the count at one above the limit-based estimate, allowing a cent of margin. The
            // fit loop below then only has to step down a few times.
            units = Math.Min(units, (int)Math.Floor((state.maximum + 0.01) / unitCost) + 1);
            while (units >= 1 && !FitsCostLimit(units, ref state))
            {
                units--;
            }
            if (units < 1)
            {
                return 0d;
            }
            if (units == whole && fraction > 0d && FitsCostLimit(units + fraction, ref state))
            {
                return units + fraction;
            }
            return units;
        }

        /// <summary>
        /// A limit of zero or less means no unit can be afforded.
        /// </summary>
        private static int PickUnitCount(double unitPrice, bool exempt, double limit, double rate, FeeSchedule fee = default)
        {
            if (limit <= 0d)
            {
                return 0;
            }
            bool applyFee = !exempt && fee.IsPositive;
            // The starting guess divides the limit by one unit's price plus fee, with the divisor
            // floored at 1. It ignores tax, so the loop counts down from there. Example: limit
            // 100, price 30, rate 0.1, no fee starts at 3; cost 90 plus tax 9 is 99, which is
            // within 100.01, so 3 is returned.
            for (int count = Math.Max((int)(limit / Math.Max(unitPrice + (applyFee ? fee.CalculateFee(unitPrice, 1d) : 0d), 1d)), 1); count >= 1; count--)
            {
                // Prices below 1 are costed as 1 here, so for such prices this count can be lower
                // than what FitsWithinLimits would accept.
                double cost = RoundWithDigits(count * Math.Max(unitPrice, 1d));
                double tax = exempt ? 0d : RoundWithDigits(cost * rate);
                double feeAmount = applyFee ? RoundWithDigits(fee.CalculateFee(cost, count)) : 0d;
                if (cost + tax + feeAmount <= limit + 0.01)
                {
                    return count;
                }
            }
            return 0;
        }

        private static double ComputeItemAmount(BillItem item, double units, double amount)
        {
            // Null items, credit items and items without a positive fee rule yield 0. Otherwise
            // the rule's fee for the amount and units is rounded.
            if (item != null && !item.IsCredit)
            {
                if (item.Rule.IsPositive)
                {
                    return RoundWithDigits(item.Rule.CalculateFee(amount, units));
                }
            }
            return 0d;
        }

        private static int PickRandomCap(int count, int max = 4)
        {
            // Counts of 0 or 1 are returned unchanged, with no random draw.
            if (count < 2)
            {
                return count;
            }
            double roll = random.NextDouble();
            // A roll below 0.6 gives 2, below 0.85 gives 3, and otherwise 4, so 60, 25 and 15
            // percent. The result is then capped by max and by count. Example: count 3, roll 0.9
            // gives 4, which the count cap lowers to 3.
            return Math.Min(Math.Min(roll < 0.6 ? 2 : roll < 0.85 ? 3 : 4, max), count);
        }

        /// <summary>
        /// Every cost, tax and fee amount in this class goes through here, so changing cachedLimit
        /// changes every fit check at once.
        /// </summary>
        private static double RoundWithDigits(double value) => DecimalSettings.RoundAmount(value, cachedLimit ?? 2);

        private static double RoundToDefaultDigits() => DecimalSettings.RoundingTolerance(cachedLimit ?? 2);

        /// <summary>
        /// Created once and shared by ComputeRoundedAmount and PickRandomCap, so their picks come
        /// from one sequence.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Each side is trimmed, with null treated as Messages.s(), before the separator is placed
        /// between them.
        /// </summary>
        internal static string JoinKey(string left, string right) => (left ?? Resources.Messages.s()).Trim() + Resources.Messages.dB() + (right ?? Resources.Messages.s()).Trim();

        internal static string BuildDatedKey(string key, DateTime date) => key + Resources.Messages.dC() + date.ToString(Resources.Messages.BU());

        private static Dictionary<string, double> BuildAmountIndex(BillRecord record)
        {
            // Keys are compared ignoring case, so names differing only in case add into the same
            // total.
            Dictionary<string, double> index = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (AllocationEntry entry in record.Entries)
            {
                // An entry with no item is indexed under Messages.s() after trimming.
                string name = (entry.Item?.Name ?? Resources.Messages.s()).Trim();
                if (!index.TryGetValue(name, out double nameTotal))
                {
                    nameTotal = 0d;
                }
                // Each entry adds its value to the name total, the name-and-group total, and the
                // ledger total when a ledger is set. A single value is therefore counted under up
                // to three keys.
                index[name] = nameTotal + entry.Value;
                // These keys are built by PortfolioReportBuilder's JoinKey and JoinCompositeKey,
                // not by this class's JoinKey.
                string groupKey = PortfolioReportBuilder.JoinKey(name, entry.Item?.Group);
                if (!index.TryGetValue(groupKey, out double groupTotal))
                {
                    groupTotal = 0d;
                }
                index[groupKey] = groupTotal + entry.Value;
                // Entries with a blank ledger get no three-part key, so their values appear only
                // in the name and name-and-group totals.
                if (!string.IsNullOrWhiteSpace(entry.Item?.Ledger))
                {
                    string ledgerKey = PortfolioReportBuilder.JoinCompositeKey(name, entry.Item.Group, entry.Item.Ledger);
                    if (!index.TryGetValue(ledgerKey, out double ledgerTotal))
                    {
                        ledgerTotal = 0d;
                    }
                    index[ledgerKey] = ledgerTotal + entry.Value;
                }
            }
            return index;
        }

        /// <summary>
        /// Joins up to 8 items and appends the count of the rest.
        /// </summary>
        internal static string DescribeList(List<string> items)
        {
            string head = string.Join(Resources.Messages.fp(), Enumerable.Take(items, 8));
            string tail;
            if (items.Count <= 8)
            {
                tail = Resources.Messages.s();
            }
            else
            {
                // Example: 11 items give the first 8 joined, then 3 placed between the eT and JH
                // literals.
                tail = Resources.Messages.eT() + (items.Count - 8) + Resources.Messages.JH();
            }
            return head + tail;
        }

        private static void ApplyFactorAdjustment(string key, double amount, ref PageRecord record)
        {
            // The record's summary may change the amount for this key. Without a summary the
            // amount stays as given.
            double adjusted = record.line.Summary?.GetAmount(key, amount) ?? amount;
            // Only the difference is accumulated into amount, while the summary line records the
            // adjusted amount. The record is taken by ref so the increment reaches the caller.
            record.amount += adjusted - amount;
            AppendSummaryLine(record.builder, key, adjusted);
        }

        /// <summary>
        /// Cost, tax and fee are each rounded before being added, and tax and fee are both worked
        /// out from the rounded cost. An exempt item pays neither tax nor fee. The sum may exceed
        /// the limit by up to one cent, so totals pushed over by rounding still fit.
        /// </summary>
        private static bool FitsWithinLimits(double units, ref PageSnapshot snapshot) => RoundWithDigits(units * snapshot.amount) + (snapshot.roundUp ? 0d : RoundWithDigits(RoundWithDigits(units * snapshot.amount) * snapshot.minimum)) + (snapshot.roundUp || !snapshot.schedule.IsPositive ? 0d : RoundWithDigits(snapshot.schedule.CalculateFee(RoundWithDigits(units * snapshot.amount), units))) <= snapshot.maximum + 0.01;

        /// <summary>
        /// Same formula as FitsWithinLimits, applied to a PageState. The fee is inside the
        /// non-exempt branch, so exemption drops tax and fee together.
        /// </summary>
        private static double ComputeTotalCost(double units, ref PageState state)
        {
            double cost = RoundWithDigits(units * state.amount);
            return cost + (state.roundUp ? 0d : RoundWithDigits(cost * state.minimum) + (state.schedule.IsPositive ? RoundWithDigits(state.schedule.CalculateFee(cost, units)) : 0d));
        }

        /// <summary>
        /// Allows the same one-cent margin over the limit as FitsWithinLimits and PickUnitCount.
        /// </summary>
        private static bool FitsCostLimit(double units, ref PageState state) => ComputeTotalCost(units, ref state) <= state.maximum + 0.01;

        /// <summary>
        /// Holds a key with a ratio and a minimum and maximum.
        /// </summary>
        private sealed class RateParameters
        {
            public string Key { get; set; }
            public double Ratio { get; set; }
            public double Minimum { get; set; }
            public double Maximum { get; set; }
        }

        /// <summary>
        /// Pairs a voucher record with a count and a final-step flag.
        /// </summary>
        private sealed class CalculationStep
        {
            private FileRecord voucher;
            private int count;
            private bool isFinal;

            public FileRecord Voucher() => voucher;
            public void Voucher(FileRecord value) => voucher = value;
            public int Count() => count;
            public void Count(int value) => count = value;
            public bool IsFinal() => isFinal;
            public void IsFinal(bool value) => isFinal = value;
        }

        /// <summary>
        /// The bill line the allocation reads. ComputeItemAmount returns 0 when IsCredit is set or
        /// Rule is not positive, and BuildAmountIndex keys totals on Name, Group and Ledger.
        /// </summary>
        private sealed class BillItem
        {
            public string Name { get; set; }
            public string Ledger { get; set; }
            public string Group { get; set; }
            public DateTime? Date { get; set; }
            public double Amount { get; set; }
            public string Narration { get; set; }
            public string Reference { get; set; }
            public double Rate { get; set; }
            public bool IsCredit { get; set; }
            public double Quantity { get; set; }
            public FeeSchedule Rule { get; set; }
            public double Tax { get; set; }
        }

        /// <summary>
        /// Settings for a calculation run.
        /// </summary>
        private sealed class CalcOptions
        {
            public double Factor { get; set; }
            public DateTime? Cutoff { get; set; }
            public double Tolerance { get; set; }
            public bool UseCeiling { get; set; }
            public Func<BillItem, double> Selector { get; set; }
            public Func<List<(BillItem, double)>, bool> Filter { get; set; }
        }

        /// <summary>
        /// One allocated share of a bill item. Value is the amount BuildAmountIndex sums and
        /// CalculateGroupAdjustment's filter runs over, and Override is null when no override
        /// amount is set.
        /// </summary>
        private sealed class AllocationEntry
        {
            public BillItem Item { get; set; }
            public double Value { get; set; }
            public double? Override { get; set; }
            public double Share { get; set; }
            public double Adjustment { get; set; }
            public double Total { get; set; }
            public double Balance { get; set; }
        }

        /// <summary>
        /// A bill with its entries and allocations, both lists starting empty rather than null.
        /// </summary>
        private sealed class BillRecord
        {
            public int Number { get; set; }
            public DateTime Date { get; set; }
            public DateTime DueDate { get; set; }
            public bool IsPaid { get; set; }
            public string Party { get; set; }
            public string Memo { get; set; }
            public bool IsCancelled { get; set; }
            public string Currency { get; set; }
            public string Reference { get; set; }
            public double Total { get; set; }
            public double Paid { get; set; }
            public List<AllocationEntry> Entries { get; set; } = new List<AllocationEntry>();
            public List<BillAllocation> Allocations { get; set; } = new List<BillAllocation>();
        }

        private sealed partial class LedgerContext
        {
            private int precision;

            public string CompanyName { get; private set; }
            public string Period { get; private set; }
            public string Currency { get; private set; }
            public RateCalculator.GstRateTable Ledger { get; private set; }
            public Dictionary<string, RoundingRules.RoundingRule> Categories() => categories;
        }
    }
}
