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
            // Each of the two keys is put into a fresh PageRenderer through ghe. The renderer's A
            // then serves as the grouping key and its a as the summed value, so the same entries
            // are grouped once per key.
            for (int i = 0; i < keys.Length; i++)
            {
                PageRenderer renderer = new PageRenderer();
                renderer.ghe = keys[i];
                // The filter is lazy and runs again on every pass of the outer loop, so entries
                // are re-tested for each key.
                IEnumerable<AllocationEntry> active = entries.Where(new Func<AllocationEntry, bool>(DelegateCache.Instance.IsPartyNotActive));
                foreach (IGrouping<string, AllocationEntry> group in active.GroupBy(new Func<AllocationEntry, string>(renderer.A), StringComparer.OrdinalIgnoreCase))
                {
                    double sum = group.Sum(new Func<AllocationEntry, double>(renderer.a));
                    // Only the difference the rule set makes to each group's sum is added. A group
                    // whose GetAmount returns its own sum contributes 0.
                    adjustment += cachedRuleSet.GetAmount(group.Key, sum) - sum;
                }
            }
            // A non-blank currency on the rule set adds one more adjustment, measured against the
            // whole amount passed in rather than any group sum.
            if (!string.IsNullOrWhiteSpace(cachedRuleSet.Currency()))
            {
                adjustment += cachedRuleSet.GetAmount(cachedRuleSet.Currency(), amount) - amount;
            }
            return adjustment;
        }

        private static double ComputeRoundedAmount(double quantity, double unitPrice, double rate, bool exempt, double limit, double minFraction = 0.7, FeeSchedule fee = default)
        {
            // The price, exemption, rate, fee and limit are packed once into the snapshot, which
            // FitsWithinLimits reads by ref on every try.
            PageSnapshot snapshot = default;
            snapshot.A = unitPrice;
            snapshot.ghh = exempt;
            snapshot.a = rate;
            snapshot.ghi = fee;
            snapshot.B = limit;
            int whole = DateFormatter.a(quantity);
            double fraction = DateFormatter.A(quantity - whole);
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
            int maxUnits = PickUnitCount(snapshot.A, snapshot.ghh, snapshot.B, snapshot.a, snapshot.ghi);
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
            state.A = unitPrice;
            state.ghj = exempt;
            state.a = rate;
            state.ghk = fee;
            state.B = limit;
            int whole = DateFormatter.a(quantity);
            double fraction = DateFormatter.A(quantity - whole);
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
            units = Math.Min(units, (int)Math.Floor((state.B + 0.01) / unitCost) + 1);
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
            bool applyFee = !exempt && fee.IsPositive();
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
            if (item != null && !item.IsCredit())
            {
                if (item.Rule().IsPositive())
                {
                    return RoundWithDigits(item.Rule().CalculateFee(amount, units));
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
            foreach (AllocationEntry entry in record.Entries())
            {
                // An entry with no item is indexed under Messages.s() after trimming.
                string name = (entry.Item()?.Name() ?? Resources.Messages.s()).Trim();
                if (!index.TryGetValue(name, out double nameTotal))
                {
                    nameTotal = 0d;
                }
                // Each entry adds its value to the name total, the name-and-group total, and the
                // ledger total when a ledger is set. A single value is therefore counted under up
                // to three keys.
                index[name] = nameTotal + entry.Value();
                // These keys are built by PortfolioReportBuilder's JoinKey and JoinCompositeKey,
                // not by this class's JoinKey.
                string groupKey = PortfolioReportBuilder.JoinKey(name, entry.Item()?.Group());
                if (!index.TryGetValue(groupKey, out double groupTotal))
                {
                    groupTotal = 0d;
                }
                index[groupKey] = groupTotal + entry.Value();
                // Entries with a blank ledger get no three-part key, so their values appear only
                // in the name and name-and-group totals.
                if (!string.IsNullOrWhiteSpace(entry.Item()?.Ledger()))
                {
                    string ledgerKey = PortfolioReportBuilder.JoinCompositeKey(name, entry.Item().Group(), entry.Item().Ledger());
                    if (!index.TryGetValue(ledgerKey, out double ledgerTotal))
                    {
                        ledgerTotal = 0d;
                    }
                    index[ledgerKey] = ledgerTotal + entry.Value();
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
                // Capacity hints of 10 literal characters and 1 hole. Example: 11 items give the
                // first 8 joined, then 3 placed between the eT and JH literals.
                DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(10, 1);
                handler.AppendLiteral(Resources.Messages.eT());
                handler.AppendFormatted(items.Count - 8);
                handler.AppendLiteral(Resources.Messages.JH());
                tail = handler.ToStringAndClear();
            }
            return head + tail;
        }

        private static void ApplyFactorAdjustment(string key, double amount, ref PageRecord record)
        {
            // The record's summary may change the amount for this key. Without a summary the
            // amount stays as given.
            double adjusted = record.A.Summary()?.GetAmount(key, amount) ?? amount;
            // Only the difference is accumulated into ggq, while the summary line records the
            // adjusted amount. The record is taken by ref so the increment reaches the caller.
            record.ggq += adjusted - amount;
            AppendSummaryLine(record.ggr, key, adjusted);
        }

        /// <summary>
        /// Cost, tax and fee are each rounded before being added, and tax and fee are both worked
        /// out from the rounded cost. An exempt item pays neither tax nor fee. The sum may exceed
        /// the limit by up to one cent, so totals pushed over by rounding still fit.
        /// </summary>
        private static bool FitsWithinLimits(double units, ref PageSnapshot snapshot) => RoundWithDigits(units * snapshot.A) + (snapshot.ghh ? 0d : RoundWithDigits(RoundWithDigits(units * snapshot.A) * snapshot.a)) + (snapshot.ghh || !snapshot.ghi.IsPositive() ? 0d : RoundWithDigits(snapshot.ghi.CalculateFee(RoundWithDigits(units * snapshot.A), units))) <= snapshot.B + 0.01;

        /// <summary>
        /// Same formula as FitsWithinLimits, applied to a PageState. The fee is inside the
        /// non-exempt branch, so exemption drops tax and fee together.
        /// </summary>
        private static double ComputeTotalCost(double units, ref PageState state)
        {
            double cost = RoundWithDigits(units * state.A);
            return cost + (state.ghj ? 0d : RoundWithDigits(cost * state.a) + (state.ghk.IsPositive() ? RoundWithDigits(state.ghk.CalculateFee(cost, units)) : 0d));
        }

        /// <summary>
        /// Allows the same one-cent margin over the limit as FitsWithinLimits and PickUnitCount.
        /// </summary>
        private static bool FitsCostLimit(double units, ref PageState state) => ComputeTotalCost(units, ref state) <= state.B + 0.01;

        /// <summary>
        /// Holds a key with a ratio and a minimum and maximum, each read and written through a
        /// same-named getter and setter pair.
        /// </summary>
        private sealed class RateParameters
        {
            private string key;
            private double ratio;
            private double minimum;
            private double maximum;

            public string Key() => key;
            public void Key(string value) => key = value;
            public double Ratio() => ratio;
            public void Ratio(double value) => ratio = value;
            public double Minimum() => minimum;
            public void Minimum(double value) => minimum = value;
            public double Maximum() => maximum;
            public void Maximum(double value) => maximum = value;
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
            private string name;
            private string ledger;
            private string group;
            private DateTime? date;
            private double amount;
            private string narration;
            private string reference;
            private double rate;
            private bool isCredit;
            private double quantity;
            private FeeSchedule rule;
            private double tax;

            public string Name() => name;
            public void Name(string value) => name = value;
            public string Ledger() => ledger;
            public void Ledger(string value) => ledger = value;
            public string Group() => group;
            public void Group(string value) => group = value;
            public DateTime? Date() => date;
            public void Date(DateTime? value) => date = value;
            public double Amount() => amount;
            public void Amount(double value) => amount = value;
            public string Narration() => narration;
            public void Narration(string value) => narration = value;
            public string Reference() => reference;
            public void Reference(string value) => reference = value;
            public double Rate() => rate;
            public void Rate(double value) => rate = value;
            public bool IsCredit() => isCredit;
            public void IsCredit(bool value) => isCredit = value;
            public double Quantity() => quantity;
            public void Quantity(double value) => quantity = value;
            public FeeSchedule Rule() => rule;
            public void Rule(FeeSchedule value) => rule = value;
            public double Tax() => tax;
            public void Tax(double value) => tax = value;
        }

        /// <summary>
        /// Settings for a calculation run. Filter is a property, unlike the method pairs used for
        /// the other members.
        /// </summary>
        private sealed class CalcOptions
        {
            private double factor;
            private DateTime? cutoff;
            private double tolerance;
            private bool useCeiling;
            private Func<BillItem, double> selector;
            private Func<List<(BillItem, double)>, bool> filter;

            public double Factor() => factor;
            public void Factor(double value) => factor = value;
            public DateTime? Cutoff() => cutoff;
            public void Cutoff(DateTime? value) => cutoff = value;
            public double Tolerance() => tolerance;
            public void Tolerance(double value) => tolerance = value;
            public bool UseCeiling() => useCeiling;
            public void UseCeiling(bool value) => useCeiling = value;
            public Func<BillItem, double> Selector() => selector;
            public void Selector(Func<BillItem, double> value) => selector = value;

            public Func<List<(BillItem, double)>, bool> Filter
            {
                get => filter;
                set => filter = value;
            }
        }

        /// <summary>
        /// One allocated share of a bill item. Value is the amount BuildAmountIndex sums and
        /// CalculateGroupAdjustment's filter runs over, and Override is null when no override
        /// amount is set.
        /// </summary>
        private sealed class AllocationEntry
        {
            private BillItem item;
            private double value;
            private double? overrideAmount;
            private double share;
            private double adjustment;
            private double total;
            private double balance;

            public BillItem Item() => item;
            public void Item(BillItem newItem) => item = newItem;
            public double Value() => value;
            public void Value(double newValue) => value = newValue;
            public double? Override() => overrideAmount;
            public void Override(double? newValue) => overrideAmount = newValue;
            public double Share() => share;
            public void Share(double newValue) => share = newValue;
            public double Adjustment() => adjustment;
            public void Adjustment(double newValue) => adjustment = newValue;
            public double Total() => total;
            public void Total(double newValue) => total = newValue;
            public double Balance() => balance;
            public void Balance(double newValue) => balance = newValue;
        }

        /// <summary>
        /// A bill with its entries and allocations, both lists starting empty rather than null.
        /// </summary>
        private sealed class BillRecord
        {
            private int number;
            private DateTime date;
            private DateTime dueDate;
            private bool isPaid;
            private string party;
            private string memo;
            private bool isCancelled;
            private string currency;
            private string reference;
            private double total;
            private double paid;
            private List<AllocationEntry> entries = new List<AllocationEntry>();
            private List<BillAllocation> allocations = new List<BillAllocation>();

            public int Number() => number;
            public void Number(int value) => number = value;
            public DateTime Date() => date;
            public void Date(DateTime value) => date = value;
            public DateTime DueDate() => dueDate;
            public void DueDate(DateTime value) => dueDate = value;
            public bool IsPaid() => isPaid;
            public void IsPaid(bool value) => isPaid = value;
            public string Party() => party;
            public void Party(string value) => party = value;
            public string Memo() => memo;
            public void Memo(string value) => memo = value;
            public bool IsCancelled() => isCancelled;
            public void IsCancelled(bool value) => isCancelled = value;
            public string Currency() => currency;
            public void Currency(string value) => currency = value;
            public string Reference() => reference;
            public void Reference(string value) => reference = value;
            public double Total() => total;
            public void Total(double value) => total = value;
            public double Paid() => paid;
            public void Paid(double value) => paid = value;
            public List<AllocationEntry> Entries() => entries;
            /// <summary>
            /// This overload of Allocations, taking entries, replaces the entry list that Entries
            /// returns, not the allocation list.
            /// </summary>
            public void Allocations(List<AllocationEntry> value) => entries = value;
            public List<BillAllocation> Allocations() => allocations;
            public void Allocations(List<BillAllocation> value) => allocations = value;
        }

        private sealed partial class LedgerContext
        {
            private string companyName;
            private string period;
            private string currency;
            private RateCalculator.GstRateTable ledger;
            private int precision;

            public string CompanyName() => companyName;
            private void CompanyName(string value) => companyName = value;
            public string Period() => period;
            private void Period(string value) => period = value;
            public string Currency() => currency;
            private void Currency(string value) => currency = value;
            public RateCalculator.GstRateTable Ledger() => ledger;
            private void Ledger(RateCalculator.GstRateTable value) => ledger = value;
            public Dictionary<string, RoundingRules.RoundingRule> Categories() => categories;
        }
    }
}
