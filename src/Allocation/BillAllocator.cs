/*
 * Splits a payment amount for one party across that party's open bills and reports how much each
 * bill takes. FilterBills picks the party's usable bills and orders them by date, then
 * BuildAllocations walks them and records each share in a caller-supplied dictionary keyed by
 * BuildKey. Because that dictionary is written back, repeated calls that pass the same dictionary
 * treat earlier shares as already used. TotalAllocated nets the same filtered bills into one
 * signed sum. A bill's side comes from its Notes, using the same comparison in IsOnSide,
 * BuildAllocations and TotalAllocated.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Accounting;
using App.Strings;
using TaldeTor.Models;

namespace Allocation;

/// <summary>
/// Reference-wise bill allocation engine.
/// </summary>
public static class BillAllocator
{
    public static List<BillAllocation> BuildAllocations(string partyName, double amount, bool useAlternateSide, IEnumerable<AccountRecord>? bills, Dictionary<string, double>? allocated, DateTime? cutoffDate = null, string? referenceName = null, int decimals = 2)
    {
        var precision = decimals;
        var allocations = new List<BillAllocation>();
        double threshold = AmountRounding.HalfUnitFor(precision);
        // The sign of amount is dropped, so direction comes only from useAlternateSide. An amount
        // at or below the HalfUnitFor threshold counts as zero and yields an empty list.
        amount = AmountRounding.RoundAmount(Math.Abs(amount), precision);
        if (amount <= threshold || string.IsNullOrWhiteSpace(partyName))
            return allocations;

        // When no dictionary is passed, allocations are tracked only within this call.
        if (allocated == null) allocated = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var side = useAlternateSide ? StringTable.GetString945() : StringTable.GetString944();
        double remaining = amount;
        var candidates = FilterBills(partyName, bills, cutoffDate, threshold).ToList();
        // Opposite-side bills come first so they raise remaining before same-side bills draw it
        // down; each group keeps its date order. Example: amount 100 with an opposite bill open
        // 30, then same-side bills open 80 and 60. The 30 lifts remaining to 130, the 80 bill
        // takes 80 leaving 50, and the 60 bill takes 50, so no leftover line is added.
        var ordered = candidates.Where(bill => !IsOnSide(bill, side)).Concat(candidates.Where(bill => IsOnSide(bill, side)));
        foreach (var bill in ordered)
        {
            var key = BuildKey(partyName, bill);
            double alreadyAllocated = allocated.TryGetValue(key, out var existing) ? existing : 0;
            // The open balance is the bill amount less what the dictionary already holds for its
            // key, so fully used bills are skipped.
            double open = AmountRounding.RoundAmount(bill.Amount - alreadyAllocated, precision);
            if (open <= threshold)
                continue;

            var billSide = string.Equals(bill.Notes, StringTable.DecodedString350(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetString945() : StringTable.GetString944();
            double applied;
            if (string.Equals(billSide, side, StringComparison.OrdinalIgnoreCase))
            {
                if (remaining <= threshold)
                    continue;

                // A same-side bill takes at most what remains, so a partly covered bill gets the
                // remainder and later same-side bills get nothing.
                applied = AmountRounding.RoundAmount(Math.Min(open, remaining), precision);
                if (applied <= threshold)
                    continue;

                remaining = AmountRounding.RoundAmount(remaining - applied, precision);
            }
            else
            {
                // An opposite-side bill is taken whole, and its amount is added to what must still
                // be spread over the same-side bills.
                applied = open;
                remaining = AmountRounding.RoundAmount(remaining + applied, precision);
            }

            // Writing back into the dictionary is what lets a later call with the same dictionary
            // see this bill as partly or fully used.
            allocated[key] = alreadyAllocated + applied;
            var allocation = new BillAllocation();
            // Placeholder bills are reported with the GetString947 kind and the DecodedString35
            // name instead of their ledger name.
            allocation.SetKind(IsPlaceholderBill(bill) ? StringTable.GetString947() : StringTable.GetString946());
            allocation.SetName(IsPlaceholderBill(bill) ? StringTable.DecodedString35() : bill.LedgerName);
            allocation.SetAmount(applied);
            allocation.SetSide(billSide);
            allocations.Add(allocation);
        }

        // Whatever the bills did not absorb becomes one extra line on the payment's side. It is
        // named after referenceName when one is given; otherwise it uses the same kind and name as
        // a placeholder bill.
        if (remaining > threshold)
        {
            bool hasReference = !string.IsNullOrWhiteSpace(referenceName);
            var allocation = new BillAllocation();
            allocation.SetKind(hasReference ? StringTable.GetString948() : StringTable.GetString947());
            allocation.SetName(hasReference ? referenceName!.Trim() : StringTable.DecodedString35());
            allocation.SetAmount(remaining);
            allocation.SetSide(side);
            allocations.Add(allocation);
        }

        return allocations;
    }

    public static double TotalAllocated(string partyName, IEnumerable<AccountRecord>? bills, DateTime? cutoffDate, int decimals = 2)
    {
        double threshold = AmountRounding.HalfUnitFor(decimals);
        // Bills whose Notes match DecodedString350 add and all others subtract, so the total is
        // net of both sides.
        return AmountRounding.RoundAmount(FilterBills(partyName, bills, cutoffDate, threshold).Sum(bill => string.Equals(bill.Notes, StringTable.DecodedString350(), StringComparison.OrdinalIgnoreCase) ? bill.Amount : -bill.Amount), decimals);
    }

    private static IEnumerable<AccountRecord> FilterBills(string partyName, IEnumerable<AccountRecord>? bills, DateTime? cutoffDate, double minimumAmount)
    {
        // Keeps bills of this party (case-insensitive) that have a ledger name other than the aKG
        // value, an amount above the minimum and no date after the cutoff. It sorts them by the
        // date in GroupName, then by ledger name. The list is materialized so callers can
        // enumerate it more than once.
        return (bills ?? Enumerable.Empty<AccountRecord>())
            .Where(bill => bill != null
                && string.Equals(bill.PartyName, partyName, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(bill.LedgerName)
                && !string.Equals(bill.LedgerName, StringTable.aKG(), StringComparison.OrdinalIgnoreCase)
                && bill.Amount > minimumAmount
                && !IsAfterCutoff(bill, cutoffDate))
            .OrderBy(bill => ParseDateOrMax(bill.GroupName))
            .ThenBy(bill => bill.LedgerName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsOnSide(AccountRecord bill, string side)
    {
        return string.Equals(string.Equals(bill.Notes, StringTable.DecodedString350(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetString945() : StringTable.GetString944(), side, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAfterCutoff(AccountRecord bill, DateTime? cutoffDate)
    {
        // Bills are kept when there is no cutoff or when GroupName is not a parseable date. Only
        // calendar dates are compared, so bills dated on the cutoff day pass.
        if (!cutoffDate.HasValue)
            return false;
        if (TryParseDate(bill.GroupName, out DateTime billDate))
            return billDate.Date > cutoffDate.Value.Date;
        return false;
    }

    private static bool IsPlaceholderBill(AccountRecord bill)
    {
        // A bill is a placeholder when either its Category or its LedgerName equals the
        // GetString947 label.
        return string.Equals(bill.Category, StringTable.GetString947(), StringComparison.OrdinalIgnoreCase) ||
               string.Equals(bill.LedgerName, StringTable.GetString947(), StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildKey(string partyName, AccountRecord bill)
    {
        // The key joins party and bill fields with the amount in invariant format, so two bills
        // identical in all these fields share one dictionary entry and one open balance.
        return string.Join(StringTable.CachedString498(), new[]
        {
            partyName ?? StringTable.DecodedString35(),
            bill.LedgerName ?? StringTable.DecodedString35(),
            bill.Category ?? StringTable.DecodedString35(),
            bill.Notes ?? StringTable.DecodedString35(),
            bill.GroupName ?? StringTable.DecodedString35(),
            bill.Amount.ToString(StringTable.GetString949(), CultureInfo.InvariantCulture)
        });
    }

    private static DateTime ParseDateOrMax(string value)
    {
        if (!TryParseDate(value, out DateTime date))
            return DateTime.MaxValue;
        return date;
    }

    private static bool TryParseDate(string value, out DateTime date)
    {
        // The fixed DecodedString167 format is tried first with the invariant culture. The
        // fallback parse uses the current culture, and a null value fails there.
        if (DateTime.TryParseExact(value ?? StringTable.DecodedString35(), StringTable.DecodedString167(), CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return true;
        return DateTime.TryParse(value, out date);
    }
}
