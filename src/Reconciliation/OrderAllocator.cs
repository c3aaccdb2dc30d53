/*
 * Allocates bill quantities to stock lines built from file records, first in first out. Records
 * are grouped by a(). A record with a blank i() sets the group's settings, and any other record
 * with a positive e() becomes a line with a remaining quantity and a per-unit fee. Bills are first
 * merged by BuildKey. Each merged bill then draws from its group's lines in date order, giving one
 * priced Bill per line it touches and a leftover Bill for what stays unmatched. Line remainders
 * are shared across bills, so bills earlier in the merged order take stock first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Reporting2;
using WebHost;

namespace Reconciliation;

public static class OrderAllocator
{
    /// <summary>
    /// Returns an empty list when either input is null. A bill with a blank D(), a non-positive
    /// d(), no matching group or a group with no lines is passed through unchanged, as its merged
    /// copy.
    /// </summary>
    public static List<Bill> Allocate(List<Bill>? bills, List<FileRecord>? records)
    {
        var result = new List<Bill>();
        if (bills == null || records == null)
            return result;

        // The decimal count is read once and captured by the local Round, so every amount in one
        // call rounds the same way.
        var digits = DecimalSettings.GetDecimals(null);
        var merged = MergeBills(bills);
        // Keys are compared case-insensitively, so records keyed "ab" and "AB" share one pool of
        // stock.
        var groups = new Dictionary<string, AllocationGroup>(StringComparer.OrdinalIgnoreCase);
        var formatter = ValueFormatter.ffx(SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s());
        // Read once per call. When false, rate-based pricing is off and a line without a fee gets
        // a unit fee of 0.
        var useRates = VoucherRateService.IsWithinWindow(null);

        foreach (var record in records)
        {
            if (string.IsNullOrWhiteSpace(record.Name))
                continue;
            if (!groups.TryGetValue(record.Name, out var group))
            {
                group = new AllocationGroup();
                groups[record.Name] = group;
            }

            // A settings record. A later one for the same key overwrites the earlier one, but a
            // blank label, category or code keeps the earlier value, while Active, Terms, Notes
            // and Balance are always replaced.
            if (string.IsNullOrWhiteSpace(record.IsBatchWiseOn))
            {
                if (!string.IsNullOrWhiteSpace(record.GstApplicable))
                    group.Label(record.GstApplicable);
                if (!string.IsNullOrWhiteSpace(record.HsnCode))
                    group.Category(record.HsnCode);
                if (!string.IsNullOrWhiteSpace(record.CategoryName))
                    group.Code(record.CategoryName);
                group.Active(record.DiscardMaintainInventory);
                group.Terms(new FeeSchedule(record.FeePercent, record.FeeFixed));
                group.Notes(record.Alias ?? Resources.Messages.s());
                group.Balance(record.ClosingQuantity);
                continue;
            }

            // Non-positive quantities are skipped, so the e() > 0 test below always holds.
            if (record.ClosingQuantity <= 0)
                continue;

            double unitFee;
            // The unit fee is |f()| / e() rounded to 2 places. For example, f() = -25 and e() = 4
            // give 6.25.
            if (record.ClosingQuantity > 0 && Math.Abs(record.ClosingValue) > 0)
                unitFee = Math.Round(Math.Abs(record.ClosingValue) / record.ClosingQuantity, 2);
            else
                unitFee = useRates ? VoucherRateService.ParseRate(record.IsBatchWiseOn) : 0;

            var line = new AllocationLine();
            line.Item(record);
            line.Remaining(record.ClosingQuantity);
            line.Fee(unitFee);
            group.Entries().Add(line);
        }

        // Lines are sorted by J() ascending, with a missing date taken as 1900-01-01 so it sorts
        // first. Ties are broken by i() in ordinal order, which keeps the allocation order
        // deterministic.
        foreach (var group in groups.Values)
            group.Entries().Sort(static (left, right) =>
            {
                var leftDate = left.Item().BatchDate ?? new DateTime(1900, 1, 1);
                var rightDate = right.Item().BatchDate ?? new DateTime(1900, 1, 1);
                var order = leftDate.CompareTo(rightDate);
                return order == 0 ? string.Compare(left.Item().IsBatchWiseOn, right.Item().IsBatchWiseOn, StringComparison.Ordinal) : order;
            });

        // When any bill carries a memo, bills are regrouped by the first-seen order of D(),
        // case-insensitively. Within one D(), bills with a memo come first, so they claim their
        // matching lines before unrestricted bills consume them. OrderBy is stable, so the
        // original order holds otherwise.
        if (merged.Any(static bill => !string.IsNullOrWhiteSpace(bill.Memo)))
        {
            var ranks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var bill in merged)
                ranks.TryAdd(bill.Name() ?? Resources.Messages.s(), ranks.Count);
            merged = merged.OrderBy(bill => ranks[bill.Name() ?? Resources.Messages.s()]).ThenBy(static bill => string.IsNullOrWhiteSpace(bill.Memo) ? 1 : 0).ToList();
        }

        foreach (var bill in merged)
        {
            if (string.IsNullOrWhiteSpace(bill.Name()) || bill.EntryValue <= 0 || !groups.TryGetValue(bill.Name(), out var group) || group.Entries().Count == 0)
            {
                result.Add(bill);
                continue;
            }

            // c() is used when set. Otherwise the code is built through Reporting2.K.A from C(),
            // or, when C() is blank, from 0 or ParsePercent(group.Code()) * 100; a code parsing to
            // 0.05 gives 5.
            var code = !string.IsNullOrWhiteSpace(bill.Code()) ? bill.Code() : Reporting2.ItemLedgers.Find(string.IsNullOrWhiteSpace(bill.PartyName()) ? Reporting2.ItemLedgers.VoucherTypeForRate(formatter.a() ? 0 : ParsePercent(group.Code()) * 100d, null) : bill.PartyName(), bill.Name(), group.Label(), null).Ledger();
            // The percentage is turned into a fraction. Fees are computed only when this rate is
            // positive, and otherwise stay FeeSchedule.Zero.
            var taxRate = formatter.ffx(group.Code(), group.Active(), code, group.Notes()) / 100d;
            var fees = taxRate > 0 ? formatter.ffx(group.Terms(), group.Code(), group.Active(), code, group.Notes()) : FeeSchedule.Zero;
            var totalRate = taxRate + fees.Percent / 100d;
            // The bill's own e() is used as a percentage when F() is set or e() is positive; e() =
            // 20 gives 0.2. Otherwise the markup comes from RateSettings.GetPercent.
            var markup = bill.HasTaxPercent() || bill.TaxPercent() > 0 ? bill.TaxPercent() / 100d : RateSettings.GetPercent(taxRate);
            // When a memo is set, only lines whose trimmed I() equals it, ignoring case, can be
            // drawn.
            var memo = string.IsNullOrWhiteSpace(bill.Memo) ? null : bill.Memo.Trim();
            var remaining = bill.EntryValue;
            foreach (var line in group.Entries())
            {
                // The 0.0001 tolerance absorbs floating-point residue left by repeated
                // subtraction.
                if (remaining <= 0.0001)
                    break;
                if (line.Remaining() <= 0.0001)
                    continue;
                if (memo != null && !string.Equals(line.Item().InventoryValuesAffected?.Trim(), memo, StringComparison.OrdinalIgnoreCase))
                    continue;

                // For example, a line with 3 left and a bill needing 5 gives 3 here, and the
                // remaining 2 moves on to the next line.
                var quantity = Math.Min(line.Remaining(), remaining);
                var rate = useRates ? VoucherRateService.ParseRate(line.Item().IsBatchWiseOn) : 0;
                double price;
                // Price priority: the bill's fixed E() when f() is set, then the rate parsed from
                // the line's i(), then the line's unit fee, else 0.
                if (bill.IsDiscounted() && bill.UnitAmount > 0)
                    price = bill.UnitAmount;
                else if (rate > 0)
                {
                    var rateMarkup = markup;
                    var gross = rate * (1d + rateMarkup);
                    // The price is chosen so that the amount including totalRate lands on a tick.
                    // For example, rate 40 with markup 0.25 gives gross 50. With totalRate 0.1, 55
                    // stays 55 on a 0.5 tick, and 55 / 1.1 gives a price of 50.
                    price = totalRate == 0 ? RoundToTick(gross) : Math.Round(RoundToTick(gross * (1d + totalRate)) / (1d + totalRate), 2);
                }
                else if (line.Fee() > 0)
                {
                    var feeMarkup = markup;
                    var gross = line.Fee() * (1d + feeMarkup);
                    price = totalRate == 0 ? RoundToTick(gross) : Math.Round(RoundToTick(gross * (1d + totalRate)) / (1d + totalRate), 2);
                }
                else
                {
                    price = 0;
                }

                price = Math.Round(price, 2);
                var amount = Round(quantity * price);
                // The tax is split into two equal halves, stored in C() and c(), and both are
                // added to the total. For example, amount 100 at 0.1 gives 5 each and 110 before
                // fees.
                var tax = taxRate == 0 ? 0 : Round(amount * taxRate / 2);
                // The fee comes from the schedule only when it is positive, then goes through the
                // same rounding.
                var fee = fees.IsPositive ? Round(fees.CalculateFee(amount, quantity)) : 0;

                // The allocated bill copies the source bill's identifying fields. It takes
                // quantity, price, tax and fee from this line, and records the line's i(), J() and
                // I(), so each output traces back to one record.
                var entry = new Bill();
                entry.DateText = bill.DateText;
                entry.PeriodText = bill.PeriodText;
                entry.VoucherNumber = bill.Alias();
                entry.Party = bill.PartyName();
                entry.SetClassification(code);
                entry.ItemName = bill.Name();
                entry.EntryValue = quantity;
                entry.UnitAmount = price;
                entry.SetDiscounted(bill.IsDiscounted() && bill.UnitAmount > 0);
                entry.Share = amount;
                entry.SetCentralTax(tax);
                entry.SetStateTax(tax);
                entry.SetCess(fee);
                entry.SetTaxAmount(0d);
                entry.Paid = 0d;
                entry.BillTotal = Round(amount + tax + tax + fee);
                entry.SetPartyCode(bill.PartyCode());
                entry.d(bill.K());
                entry.Group = !string.IsNullOrWhiteSpace(group.Category()) ? group.Category() : bill.Group;
                entry.SetRateText(line.Item().IsBatchWiseOn);
                entry.ItemDate = line.Item().BatchDate;
                entry.Narration = line.Item().InventoryValuesAffected;
                entry.Memo = memo;
                entry.SetGroupKey(bill.GroupKey());
                entry.LineValue = bill.LineValue > 0 ? bill.LineValue : bill.EntryValue;
                entry.Status = bill.StatusText();
                entry.StatusNote = bill.StatusNote;
                entry.Allocations = bill.Allocations;
                result.Add(entry);
                // Decrementing the shared line is what lets later bills in the same call see
                // reduced stock.
                line.Remaining(DateFormatter.DropNoise(line.Remaining() - quantity));
                remaining = DateFormatter.DropNoise(remaining - quantity);
            }

            // The unmatched quantity becomes one extra bill priced at the source E(), with no tax
            // or fee, and with a note built from the remainder, the category and the memo.
            if (remaining <= 0.0001)
                continue;
            var leftover = new Bill();
            leftover.DateText = bill.DateText;
            leftover.PeriodText = bill.PeriodText;
            leftover.VoucherNumber = bill.Alias();
            leftover.Party = bill.PartyName();
            leftover.SetClassification(bill.Code());
            leftover.ItemName = bill.Name();
            leftover.EntryValue = remaining;
            leftover.UnitAmount = bill.UnitAmount;
            leftover.Share = Round(remaining * bill.UnitAmount);
            leftover.SetCentralTax(0d);
            leftover.SetStateTax(0d);
            leftover.SetTaxAmount(0d);
            leftover.Paid = 0d;
            leftover.BillTotal = Round(remaining * bill.UnitAmount);
            leftover.SetPartyCode(bill.PartyCode());
            leftover.d(bill.K());
            leftover.Group = bill.Group;
            leftover.SetRateText(bill.RateText());
            leftover.Narration = memo ?? bill.Narration;
            leftover.Memo = memo;
            leftover.SetGroupKey(bill.GroupKey());
            leftover.LineValue = bill.LineValue > 0 ? bill.LineValue : bill.EntryValue;
            leftover.Status = Resources.Messages.aHj();
            leftover.StatusNote = Resources.Messages.aHK() + DateFormatter.FormatNumber(remaining) + Resources.Messages.t() + group.Category() + (memo != null ? Resources.Messages.qj() + memo : Resources.Messages.s());
            leftover.Allocations = bill.Allocations;
            result.Add(leftover);
        }

        return result;

        // A local function, so it captures the digits read at the start of the call.
        double Round(double value)
        {
            return DecimalSettings.RoundAmount(value, digits);
        }
    }

    /// <summary>
    /// Removes three marker strings, parses with the invariant culture and returns a fraction:
    /// "12.5" gives 0.125. Blank or unparseable text gives 0.
    /// </summary>
    private static double ParsePercent(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
        text = text.Replace(Resources.Messages.wQ(), Resources.Messages.s()).Replace(Resources.Messages.aHk(), Resources.Messages.s()).Replace(Resources.Messages.Go(), Resources.Messages.s()).Trim();
        return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value / 100d : 0;
    }

    /// <summary>
    /// The tick grows with magnitude: 5 at 1000 and above, 1 at 100, 0.5 at 20, else 0.1. For
    /// example, 123.4 becomes 123 and 17.26 becomes 17.3. The final 2-place round strips binary
    /// noise left by the multiply.
    /// </summary>
    public static double RoundToTick(double value)
    {
        var magnitude = Math.Abs(value);
        var tick = magnitude >= 1000 ? 5d : magnitude >= 100 ? 1d : magnitude >= 20 ? 0.5 : 0.1;
        return Math.Round(RoundToStep(value, tick), 2);
    }

    /// <summary>
    /// Math.Round uses round-half-to-even here, so 52.5 on step 5 gives 10.5, which rounds to 10,
    /// giving 50. A step of 0 returns the value unchanged.
    /// </summary>
    private static double RoundToStep(double value, double step)
    {
        return step == 0 ? value : Math.Round(value / step) * step;
    }

    /// <summary>
    /// Null bills are dropped and the rest are grouped by BuildKey, compared ordinally. The first
    /// bill of a group supplies every field but the amounts, which are summed over the group. The
    /// quantity is its n() when positive, else the sum of d(); bills of 2, 3 and 5 give 10. The
    /// key is stored through G().
    /// </summary>
    private static List<Bill> MergeBills(List<Bill> bills)
    {
        var merged = new List<Bill>();
        foreach (var group in bills.Where(static bill => bill != null).GroupBy(BuildKey, StringComparer.Ordinal))
        {
            var first = group.First();
            var quantity = first.LineValue > 0 ? first.LineValue : group.Sum(static bill => bill.EntryValue);
            var copy = new Bill();
            copy.SetId(first.Id());
            copy.DateText = first.DateText;
            copy.PeriodText = first.PeriodText;
            copy.VoucherNumber = first.Alias();
            copy.Party = first.PartyName();
            copy.SetClassification(first.Code());
            copy.ItemName = first.Name();
            copy.EntryValue = quantity;
            copy.UnitAmount = first.UnitAmount;
            copy.SetTaxPercent(first.TaxPercent());
            copy.SetHasTaxPercent(first.HasTaxPercent());
            copy.SetDiscounted(first.IsDiscounted());
            copy.Share = group.Sum(static bill => bill.Amount());
            copy.SetCentralTax(group.Sum(static bill => bill.CentralTax()));
            copy.SetStateTax(group.Sum(static bill => bill.StateTax()));
            copy.SetCess(group.Sum(static bill => bill.Cess()));
            copy.SetTaxAmount(group.Sum(static bill => bill.TaxAmount()));
            copy.Paid = group.Sum(static bill => bill.Paid);
            copy.BillTotal = group.Sum(static bill => bill.BillTotal);
            copy.SetPartyCode(first.PartyCode());
            copy.d(first.K());
            copy.Group = first.Group;
            copy.SetRateText(first.RateText());
            copy.Narration = first.Narration;
            copy.Memo = first.Memo;
            copy.SetGroupKey(group.Key);
            copy.LineValue = quantity;
            copy.Status = first.StatusText();
            copy.StatusNote = first.StatusNote;
            copy.Allocations = first.Allocations;
            merged.Add(copy);
        }

        return merged;
    }

    /// <summary>
    /// A non-blank N() is the key itself, so bills sharing it always merge. Otherwise the listed
    /// fields are joined, and the trimmed upper-case memo is appended so that differing memos stay
    /// apart. The result is hashed with SHA-256 to 64 upper-case hex characters.
    /// </summary>
    private static string BuildKey(Bill bill)
    {
        if (!string.IsNullOrWhiteSpace(bill.GroupKey()))
            return bill.GroupKey();
        var key = string.Join(Resources.Messages.dB(), bill.DateText ?? Resources.Messages.s(), bill.PeriodText ?? Resources.Messages.s(), bill.Alias() ?? Resources.Messages.s(), bill.PartyName() ?? Resources.Messages.s(), bill.Code() ?? Resources.Messages.s(), bill.Name() ?? Resources.Messages.s(), bill.PartyCode() ?? Resources.Messages.s(), bill.K() ?? Resources.Messages.s());
        if (!string.IsNullOrWhiteSpace(bill.Memo))
            key = key + Resources.Messages.aHL() + bill.Memo.Trim().ToUpperInvariant();
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)));
    }

    /// <summary>
    /// Per-key state for one call. Its entry list is sorted once, then mutated as bills draw
    /// quantity, and the code starts from a default until a settings record replaces it.
    /// </summary>
    private sealed class AllocationGroup
    {
        private readonly List<AllocationLine> entries = [];
        private bool? active;
        private string label = Resources.Messages.s();
        private string category = Resources.Messages.s();
        private string code = Resources.Messages.aHM();
        private string notes = Resources.Messages.s();
        private double balance;
        private FeeSchedule terms;

        public string Label()
        {
            return label;
        }

        public void Label(string value)
        {
            label = value;
        }

        public string Category()
        {
            return category;
        }

        public void Category(string value)
        {
            category = value;
        }

        public string Code()
        {
            return code;
        }

        public void Code(string value)
        {
            code = value;
        }

        public bool? Active()
        {
            return active;
        }

        public void Active(bool? value)
        {
            active = value;
        }

        public FeeSchedule Terms()
        {
            return terms;
        }

        public void Terms(FeeSchedule value)
        {
            terms = value;
        }

        public string Notes()
        {
            return notes;
        }

        public void Notes(string value)
        {
            notes = value;
        }

        public double Balance()
        {
            return balance;
        }

        public void Balance(double value)
        {
            balance = value;
        }

        public List<AllocationLine> Entries()
        {
            return entries;
        }
    }

    /// <summary>
    /// A reference type, so setting Remaining on an instance changes the entry held in the group's
    /// list.
    /// </summary>
    private sealed class AllocationLine
    {
        private FileRecord item;
        private double remaining;
        private double fee;

        public FileRecord Item()
        {
            return item;
        }

        public void Item(FileRecord value)
        {
            item = value;
        }

        public double Remaining()
        {
            return remaining;
        }

        public void Remaining(double value)
        {
            remaining = value;
        }

        public double Fee()
        {
            return fee;
        }

        public void Fee(double value)
        {
            fee = value;
        }
    }
}
