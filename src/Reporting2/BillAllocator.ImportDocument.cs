/*
 * Builds one import document per grouped line as text, by appending fixed message fragments and
 * formatted values to a single StringBuilder. BuildReport drives the whole path: a header, the
 * first voucher's amount with its allocations, one block per voucher, then gross and net group
 * entries, a tax line, an optional discount adjustment and a closing balancing entry.
 * GroupAmounts, FormatAllocations, AppendSummaryLine and AppendAccountSection either feed amounts
 * to that path or write into the same builder. Shared state lives in the PageRecord passed by
 * reference to ApplyFactorAdjustment. Its amount field is zeroed before the adjustments and
 * subtracted from the round-off sum at the end. AllocateBills, CloneBills and ParseRate stand
 * apart: they split an amount over a party's bills, copy a bill list, and turn a percentage text
 * into a fraction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TaldeTor.Models;

namespace Reporting2;

public static partial class BillAllocator
{
    /// <summary>
    /// Returns null rather than text when the line is null, has no vouchers, or has a blank
    /// narration, so a caller that writes the result must handle null.
    /// </summary>
    static string BuildReport(CartLine line)
    {
        // PageRecord must be a value type here, since its fields are assigned right after default
        // without a constructor; passing it by ref lets ApplyFactorAdjustment change this same
        // copy's builder and amount.
        PageRecord report;
        string groupName;
        double firstAmount;
        double taxTotal;
        double discountTotal;
        double roundOffTotal;
        string itemName;
        report = default(PageRecord);
        report.line = line;
        if (report.line == null || report.line.Vouchers.Count == 0 || string.IsNullOrWhiteSpace(report.line.Narration))
        {
            return null;
        }
        report.builder = new StringBuilder();
        // With no group name, today's date is used, formatted with a message format string under
        // the invariant culture so the text does not vary with machine settings.
        groupName = report.line.GroupName ?? DateTime.Today.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture);
        // First() cannot throw here because the guard above already rejected an empty voucher
        // list.
        firstAmount = report.line.Vouchers.First().BillTotal;
        // Tax, discount and round-off totals are summed once over all vouchers and reused by the
        // closing steps below.
        taxTotal = report.line.Vouchers.Sum(DelegateCache.Instance.SelectAmountTax);
        discountTotal = report.line.Vouchers.Sum(DelegateCache.Instance.SelectAmountDiscount);
        roundOffTotal = report.line.Vouchers.Sum(DelegateCache.Instance.SelectAmountRoundOff);
        itemName = report.line.ItemName ?? Resources.Messages.s();
        report.builder.AppendLine(Resources.Messages.ass());
        // Free text always passes through ColumnFormatter.C before insertion, while amounts go
        // through FormatInvariant, so number formatting is culture independent.
        report.builder.AppendLine($"{Resources.Messages.asT()}{WebHost.ColumnFormatter.C(report.line.Narration)}{Resources.Messages.ast()}");
        report.builder.AppendLine($"{Resources.Messages.Xq()}{WebHost.ColumnFormatter.C(groupName)}{Resources.Messages.uF()}");
        report.builder.AppendLine($"{Resources.Messages.auS()}{WebHost.ColumnFormatter.C(groupName)}{Resources.Messages.aus()}");
        // IsExcluded selects which pair of fragments wraps the ledger name; the unit line is
        // written only on the other branch and only when Unit() is not blank.
        if (report.line.IsExcluded)
        {
            report.builder.AppendLine($"{Resources.Messages.xa()}{WebHost.ColumnFormatter.C(report.line.LedgerName ?? Resources.Messages.s())}{Resources.Messages.Qv()}");
        }
        else
        {
            report.builder.AppendLine($"{Resources.Messages.Xu()}{WebHost.ColumnFormatter.C(report.line.LedgerName ?? Resources.Messages.s())}{Resources.Messages.hR()}");
            if (!string.IsNullOrWhiteSpace(report.line.Unit))
            {
                report.builder.AppendLine($"{Resources.Messages.auT()}{WebHost.ColumnFormatter.C(report.line.Unit)}{Resources.Messages.hS()}");
            }
        }
        report.builder.AppendLine($"{Resources.Messages.Xt()}{WebHost.ColumnFormatter.C(report.line.Narration)}{Resources.Messages.hV()}");
        report.builder.AppendLine(Resources.Messages.aut());
        report.builder.AppendLine(Resources.Messages.auU());
        report.builder.AppendLine(Resources.Messages.auu());
        report.builder.AppendLine(Resources.Messages.auV());
        report.builder.AppendLine($"{Resources.Messages.Xy()}{WebHost.ColumnFormatter.C(itemName)}{Resources.Messages.auv()}");
        report.builder.AppendLine($"{Resources.Messages.Xw()}{WebHost.ColumnFormatter.C(itemName)}{Resources.Messages.tW()}");
        report.builder.AppendLine($"{Resources.Messages.auW()}{WebHost.ColumnFormatter.C(report.line.Currency ?? Resources.Messages.s())}{Resources.Messages.zO()}");
        report.builder.AppendLine(Resources.Messages.auw());
        report.builder.AppendLine(Resources.Messages.auX());
        report.builder.AppendLine($"{Resources.Messages.XT()}{WebHost.ColumnFormatter.C(report.line.Currency ?? Resources.Messages.s())}{Resources.Messages.Jj()}");
        report.builder.AppendLine($"{Resources.Messages.aux()}{WebHost.ColumnFormatter.C(itemName)}{Resources.Messages.auY()}");
        report.builder.AppendLine($"{Resources.Messages.auy()}{WebHost.ColumnFormatter.C(itemName)}{Resources.Messages.auZ()}");
        report.builder.AppendLine($"{Resources.Messages.auz()}{WebHost.ColumnFormatter.C(report.line.Currency ?? Resources.Messages.s())}{Resources.Messages.aVA()}");
        report.builder.AppendLine(Resources.Messages.aVa());
        report.builder.AppendLine(Resources.Messages.aVB());
        report.builder.AppendLine(Resources.Messages.aVb());
        report.builder.AppendLine($"{Resources.Messages.xY()}{WebHost.ColumnFormatter.C(itemName)}{Resources.Messages.asu()}");
        report.builder.AppendLine(Resources.Messages.asX());
        report.builder.AppendLine(Resources.Messages.asv());
        report.builder.AppendLine(Resources.Messages.aVC());
        // Only the first voucher's amount is written at this point, and it is also the fallback
        // amount FormatAllocations uses when no allocation entry qualifies.
        report.builder.AppendLine($"{Resources.Messages.acR()}{Reconciliation.DecimalSettings.FormatInvariant(firstAmount)}{Resources.Messages.Ro()}");
        // Append rather than AppendLine, because FormatAllocations always returns at least one
        // block and every block ends with a line break.
        report.builder.Append(FormatAllocations(report.line.Allocations, report.line.LedgerName, firstAmount));
        report.builder.AppendLine(Resources.Messages.aVc());
        foreach (Bill bill in report.line.Vouchers)
        {
            // A voucher with a blank k() gets a fixed label, which is then reused in both date
            // lines of its block.
            string label = (string.IsNullOrWhiteSpace(bill.Group) ? Resources.Messages.aUZ() : bill.Group);
            report.builder.AppendLine(Resources.Messages.aVD());
            report.builder.AppendLine($"{Resources.Messages.xh()}{WebHost.ColumnFormatter.C(bill.Name())}{Resources.Messages.aVd()}");
            report.builder.AppendLine(Resources.Messages.asV());
            report.builder.AppendLine($"{Resources.Messages.xi()}{bill.UnitAmount.ToString(Resources.Messages.db(), CultureInfo.InvariantCulture)}{Resources.Messages.gr()}{WebHost.ColumnFormatter.C(label)}{Resources.Messages.aVE()}");
            report.builder.AppendLine($"{Resources.Messages.xZ()}{Reconciliation.DecimalSettings.FormatInvariant(bill.Amount())}{Resources.Messages.Ro()}");
            report.builder.AppendLine($"{Resources.Messages.xj()}{WebHost.DateFormatter.FormatInvariant(bill.EntryValue)}{Resources.Messages.t()}{WebHost.ColumnFormatter.C(label)}{Resources.Messages.aVe()}");
            report.builder.AppendLine($"{Resources.Messages.aVF()}{WebHost.DateFormatter.FormatInvariant(bill.EntryValue)}{Resources.Messages.t()}{WebHost.ColumnFormatter.C(label)}{Resources.Messages.aVf()}");
            // The reference sub-block is written only when L() is not blank; its reference text
            // comes from FirstNonEmpty over l() and a fixed fallback.
            if (!string.IsNullOrWhiteSpace(bill.RateText()))
            {
                string reference = global::WebHost.ColumnFormatter.C(FirstNonEmpty(new string[2]
                { bill.Narration, Resources.Messages.Wp() }));
                report.builder.AppendLine(Resources.Messages.aVG());
                report.builder.AppendLine($"{Resources.Messages.xl()}{reference}{Resources.Messages.aVg()}");
                report.builder.AppendLine($"{Resources.Messages.aVH()}{WebHost.ColumnFormatter.C(bill.RateText())}{Resources.Messages.aVh()}");
                // The m() line is optional inside the sub-block and is skipped when m() has no
                // value.
                if (bill.Date().HasValue)
                {
                    report.builder.AppendLine($"{Resources.Messages.aVI()}{bill.Date().Value.ToString(Resources.Messages.BU(), CultureInfo.InvariantCulture)}{Resources.Messages.aVi()}");
                }
                report.builder.AppendLine($"{Resources.Messages.aVJ()}{reference}{Resources.Messages.aVj()}");
                report.builder.AppendLine($"{Resources.Messages.xN()}{Reconciliation.DecimalSettings.FormatInvariant(bill.Amount())}{Resources.Messages.Ro()}");
                report.builder.AppendLine($"{Resources.Messages.aVK()}{WebHost.DateFormatter.FormatInvariant(bill.EntryValue)}{Resources.Messages.t()}{WebHost.ColumnFormatter.C(label)}{Resources.Messages.aVe()}");
                report.builder.AppendLine($"{Resources.Messages.aVk()}{WebHost.DateFormatter.FormatInvariant(bill.EntryValue)}{Resources.Messages.t()}{WebHost.ColumnFormatter.C(label)}{Resources.Messages.aVf()}");
                report.builder.AppendLine(Resources.Messages.aVL());
            }
            report.builder.AppendLine(Resources.Messages.aVl());
            // The account for each voucher comes from FirstNonEmpty over the voucher's c() and the
            // line's Category().
            string account = FirstNonEmpty(new string[2]
            { bill.Code(), report.line.Category });
            report.builder.AppendLine($"{Resources.Messages.xT()}{WebHost.ColumnFormatter.C(account)}{Resources.Messages.asu()}");
            report.builder.AppendLine(Resources.Messages.aTA());
            report.builder.AppendLine($"{Resources.Messages.xN()}{Reconciliation.DecimalSettings.FormatInvariant(bill.Amount())}{Resources.Messages.Ro()}");
            report.builder.AppendLine(Resources.Messages.aVM());
            report.builder.AppendLine(Resources.Messages.aVm());
        }
        // amount starts at zero so the closing balancing amount reflects only the adjustments applied
        // below.
        report.amount = 0.0;
        // GroupAmounts yields one pair per group, or a single pair when no rates apply, and each
        // pair is passed with the report by ref so the adjustment can append to builder and update
        // amount.
        foreach (var (grossName, grossAmount) in GroupAmounts(report.line, Resources.Messages.lv(), DelegateCache.Instance.SelectAmountGrossCopy, FirstNonEmpty(new string[2]
                 {
                                report.line.Subgroup,
                                     Resources.Messages.lv()
                 })))
        {
            ApplyFactorAdjustment(grossName, grossAmount, ref report);
        }
        foreach (var (netName, netAmount) in GroupAmounts(report.line, Resources.Messages.ix(), DelegateCache.Instance.SelectAmountNetCopy, FirstNonEmpty(new string[2]
                 {
                                report.line.Remarks,
                     Resources.Messages.ix()
                 })))
        {
            ApplyFactorAdjustment(netName, netAmount, ref report);
        }
        // The tax line is skipped when its total is within RoundingEpsilon of zero.
        AppendSummaryLine(report.builder, Resources.Messages.iy(), taxTotal);
        // The discount adjustment runs only when the line has a non-blank Code().
        if (!string.IsNullOrWhiteSpace(report.line.Code))
        {
            ApplyFactorAdjustment(report.line.Code, discountTotal, ref report);
        }
        // The balancing amount is the round-off total minus the adjusted sum, rounded to six
        // places; for example a round-off total of 0.5 with amount 0.2 gives 0.3, while a result
        // within RoundingEpsilon writes nothing.
        AppendAccountSection(report.builder, FirstNonEmpty(new string[2]
        { report.line.Label, Resources.Messages.aUi() }), Math.Round(roundOffTotal - report.amount, 6));
        report.builder.AppendLine(Resources.Messages.asx());
        report.builder.AppendLine(Resources.Messages.aEl());
        return report.builder.ToString();
    }

    /// <summary>
    /// Returns a single pair of suffix and summed amount when there is no rate set or it lacks the
    /// key; otherwise vouchers are grouped case-insensitively by built key, so keys differing only
    /// in letter case share one group and one pair.
    /// </summary>
    private static List<(string, double)> GroupAmounts(CartLine line, string key, Func<Bill, double> amount, string suffix)
    {
        // The builder holds key, suffix, selector and rates so its methods can be handed to the
        // LINQ chain as delegates.
        GroupKeyBuilder context = new GroupKeyBuilder();
        context.Key = key;
        context.Suffix = suffix;
        context.Amount = amount;
        // A null Summary() leaves Rates null, which takes the single-pair path.
        context.Rates = line.Summary?.Ledger;
        if (context.Rates == null || !context.Rates.ContainsLedger(context.Key))
        {
            return new List<(string, double)>
            {
                (context.Suffix, line.Vouchers.Sum(context.Amount))
            };
        }
        return line.Vouchers
            .Select(context.ToKeyedItem)
            .GroupBy(context.BuildKey, StringComparer.OrdinalIgnoreCase)
            .Select(context.Summarize)
            .OrderBy(DelegateCache.Instance.NextRandomIndex)
            .Select(DelegateCache.Instance.NextRandomSeed)
            .ToList();
    }

    /// <summary>
    /// Writes nothing for an amount within RoundingEpsilon of zero; otherwise the sign picks one of
    /// two side fragments, the same pair FormatAllocations uses, and the amount is written with its
    /// sign, so -12.5 gives the first fragment and -12.5.
    /// </summary>
    private static void AppendSummaryLine(StringBuilder builder, string account, double amount)
    {
        // The test is written as a negated less-or-equal, so a NaN amount fails the comparison and
        // is written rather than skipped.
        if (!(Math.Abs(amount) <= global::Reconciliation.DecimalSettings.RoundingEpsilon))
        {
            builder.AppendLine(Resources.Messages.aVb());
            builder.AppendLine($"{Resources.Messages.xY()}{WebHost.ColumnFormatter.C(account)}{Resources.Messages.asu()}");
            builder.AppendLine($"{Resources.Messages.aVN()}{((amount < 0.0) ? Resources.Messages.Ef() : Resources.Messages.hs())}{Resources.Messages.aVn()}");
            builder.AppendLine($"{Resources.Messages.xZ()}{Reconciliation.DecimalSettings.FormatInvariant(amount)}{Resources.Messages.Ro()}");
            builder.AppendLine(Resources.Messages.aVc());
        }
    }

    /// <summary>
    /// Writes the balancing entry only when the amount is outside RoundingEpsilon, using a rounding
    /// rule loaded for the account for both the mode line and the formatted rule line; the amount
    /// appears twice.
    /// </summary>
    private static void AppendAccountSection(StringBuilder builder, string account, double amount)
    {
        if (!(Math.Abs(amount) <= global::Reconciliation.DecimalSettings.RoundingEpsilon))
        {
            global::Reporting2.RoundingRules.RoundingRule rule = global::Reporting2.RoundingRules.LoadRoundingRule(account, null);
            builder.AppendLine(Resources.Messages.aVb());
            builder.AppendLine($"{Resources.Messages.Yg()}{WebHost.ColumnFormatter.C(rule.GetMode())}{Resources.Messages.aVO()}");
            builder.AppendLine($"{Resources.Messages.xY()}{WebHost.ColumnFormatter.C(account)}{Resources.Messages.asu()}");
            builder.AppendLine(Resources.Messages.aVo());
            builder.AppendLine(Resources.Messages.aVP());
            builder.AppendLine(Resources.Messages.asV());
            builder.AppendLine(Resources.Messages.aVp());
            builder.AppendLine(Resources.Messages.aVQ());
            builder.AppendLine(Resources.Messages.aVq());
            builder.AppendLine($"{Resources.Messages.Yh()}{RoundingRules.FormatRule(rule)}{Resources.Messages.aVR()}");
            builder.AppendLine($"{Resources.Messages.xZ()}{Reconciliation.DecimalSettings.FormatInvariant(amount)}{Resources.Messages.Ro()}");
            builder.AppendLine($"{Resources.Messages.aVr()}{Reconciliation.DecimalSettings.FormatInvariant(amount)}{Resources.Messages.aVS()}");
            builder.AppendLine(Resources.Messages.aVc());
        }
    }

    /// <summary>
    /// Writes one block per usable allocation, falling back to the ledger name when a()'s value is
    /// blank and to a fixed type when A()'s value is blank; the side fragment is chosen by a
    /// case-insensitive match of b() against one message value.
    /// </summary>
    private static string FormatAllocations(List<BillAllocation> allocations, string ledger, double amount)
    {
        StringBuilder builder;
        bool written;
        string name;
        string type;
        string side;
        builder = new StringBuilder();
        written = false;
        List<BillAllocation> list = allocations ?? new List<BillAllocation>();
        foreach (BillAllocation allocation in list)
        {
            // Null entries and entries whose GetAmount() is zero or negative are skipped, so a list
            // holding values 0 and 5 writes a single block.
            if (allocation != null && !(allocation.GetAmount() <= 0.0))
            {
                name = (string.IsNullOrWhiteSpace(allocation.GetName()) ? ledger : allocation.GetName());
                type = (string.IsNullOrWhiteSpace(allocation.GetKind()) ? Resources.Messages.nw() : allocation.GetKind());
                side = (string.Equals(allocation.GetSide(), Resources.Messages.nV(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.Ef() : Resources.Messages.hs());
                builder.AppendLine(Resources.Messages.asY());
                builder.AppendLine($"{Resources.Messages.YA()}{WebHost.ColumnFormatter.C(name)}{Resources.Messages.asy()}");
                builder.AppendLine($"{Resources.Messages.asZ()}{WebHost.ColumnFormatter.C(type)}{Resources.Messages.asz()}");
                builder.AppendLine($"{Resources.Messages.aVs()}{side}{Resources.Messages.aVn()}");
                builder.AppendLine($"{Resources.Messages.aVT()}{Reconciliation.DecimalSettings.FormatInvariant(allocation.GetAmount())}{Resources.Messages.Ro()}");
                builder.AppendLine(Resources.Messages.aTa());
                written = true;
            }
        }

        // A null list, or one where every entry was skipped, still yields one default block
        // carrying the ledger and the given amount.
        if (!written)
        {
            builder.AppendLine(Resources.Messages.asY());
            builder.AppendLine($"{Resources.Messages.YA()}{WebHost.ColumnFormatter.C(ledger ?? Resources.Messages.s())}{Resources.Messages.asy()}");
            builder.AppendLine(Resources.Messages.aVt());
            builder.AppendLine(Resources.Messages.aVU());
            builder.AppendLine($"{Resources.Messages.aVT()}{Reconciliation.DecimalSettings.FormatInvariant(amount)}{Resources.Messages.Ro()}");
            builder.AppendLine(Resources.Messages.aTa());
        }

        return builder.ToString();
    }

    /// <summary>
    /// Walks the party's bills in list order. Bills on one side consume the remaining amount, and
    /// the others add to it in full. The leftover above 0.005 becomes one extra entry under
    /// fallbackName. Bill objects are changed through A(...), and matching bills are removed from
    /// the caller's list.
    /// </summary>
    private static List<BillAllocation> AllocateBills(string party, double amount, List<Transaction> bills, bool isNew, string fallbackName)
    {
        List<BillAllocation> result;
        double remaining;
        string side;
        BillAllocation settled;
        BillAllocation opened;
        result = new List<BillAllocation>();
        remaining = amount;
        // The filter compares B() to party with ==, which is ordinal and case-sensitive, and
        // ToList takes a snapshot before the list is changed.
        foreach (Transaction bill in bills.Where((Transaction candidate) => candidate.GetBillName() == party).ToList())
        {
            // A bill whose D() matches one message value case-insensitively goes to the adding
            // side; every other bill consumes.
            side = (string.Equals(bill.GetSide(), Resources.Messages.eO(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.nv() : Resources.Messages.nV());
            if (side == Resources.Messages.nV())
            {
                // The applied part is capped by what remains: with 100 remaining and bills whose
                // C() values are 60 and 70, the first takes 60 and leaves 40, and the second takes
                // 40 and is set to 30.
                double applied = RoundWithDigits(Math.Min(bill.GetAmount(), remaining));
                // Once remaining is 0.005 or less, later consuming bills produce no entry and are
                // left unchanged.
                if (!(applied <= 0.005))
                {
                    settled = new BillAllocation();
                    // A is called twice with different argument types: first with the type text,
                    // chosen from B() matching one message value case-insensitively, then with the
                    // amount.
                    settled.SetKind(string.Equals(bill.GetBillName(), Resources.Messages.cf(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.cf() : Resources.Messages.nW());
                    settled.SetName(bill.GetBillName());
                    settled.SetAmount(applied);
                    settled.SetSide(Resources.Messages.nV());
                    result.Add(settled);
                    bill.SetAmount(RoundWithDigits(bill.GetAmount() - applied));
                    remaining = RoundWithDigits(remaining - applied);
                }

                continue;
            }

            // Bills on the adding side are always taken in full, raise the remaining amount by
            // C(), and are set to zero.
            opened = new BillAllocation();
            opened.SetKind(string.Equals(bill.GetBillName(), Resources.Messages.cf(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.cf() : Resources.Messages.nW());
            opened.SetName(bill.GetBillName());
            opened.SetAmount(bill.GetAmount());
            opened.SetSide(Resources.Messages.nv());
            result.Add(opened);
            remaining = RoundWithDigits(remaining + bill.GetAmount());
            bill.SetAmount(0.0);
        }

        // Removal happens after the loop, on the list the caller passed in, for every bill matched
        // by IsSettled.
        bills.RemoveAll(DelegateCache.Instance.IsSettled);
        if (remaining > 0.005)
        {
            BillAllocation rest;
            rest = new BillAllocation();
            // isNew selects both the type and the side fragment of the leftover entry.
            rest.SetKind(isNew ? Resources.Messages.nw() : Resources.Messages.cf());
            rest.SetName(fallbackName);
            rest.SetAmount(remaining);
            rest.SetSide(isNew ? Resources.Messages.nV() : Resources.Messages.nv());
            result.Add(rest);
        }

        return result;
    }

    /// <summary>
    /// Always returns a non-null list: a null input gives a new empty list, otherwise a new list of
    /// CopyBill results, so later removals leave the input list's membership alone.
    /// </summary>
    private static List<Transaction> CloneBills(List<Transaction> bills)
    {
        return ((bills != null) ? bills.Select(DelegateCache.Instance.CopyBill).ToList() : null) ?? new List<Transaction>();
    }

    /// <summary>
    /// Returns 0 for blank or unparsable text; otherwise one message fragment is stripped and the
    /// text trimmed, parsed with NumberStyles.Any under the invariant culture, and divided by 100,
    /// so "12.5" gives 0.125.
    /// </summary>
    private static double ParseRate(FileRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.CategoryName))
        {
            return 0.0;
        }
        double result;
        if (!double.TryParse(record.CategoryName.Replace(Resources.Messages.wQ(), Resources.Messages.s()).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
        {
            return 0.0;
        }
        return result / 100.0;
    }
}
